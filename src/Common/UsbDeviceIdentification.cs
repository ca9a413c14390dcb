namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.USB
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// USB identities of the supported controllers, each as (product id, vendor id).
    /// </summary>
    public static class UsbDeviceIdentification
    {
        private const int VendorId = 0x16DE;

        /// <summary>
        /// The M221 controller.
        /// </summary>
        public static readonly Tuple<int, int> M221Controller = Tuple.Create(0x0035, VendorId);

        /// <summary>
        /// The ME100 controller.
        /// </summary>
        public static readonly Tuple<int, int> Me100Controller = Tuple.Create(0x0036, VendorId);

        /// <summary>
        /// The ME200 controller.
        /// </summary>
        public static readonly Tuple<int, int> Me200Controller = Tuple.Create(0x0037, VendorId);
    }
}
