namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb
{
    #region Using Directives

    using System;

    #endregion

    /// <summary>
    /// Exception thrown if device not found on PC
    /// </summary>
    public class DeviceNotFoundException : Exception
    {
        #region Constructors and Destructors

        /// <summary>
        /// Default Constructor. Initialize a new instance of the DeviceNotFoundException class with the specified message.
        /// </summary>
        /// <param name="message">The message.</param>
        public DeviceNotFoundException(string message)
            : base(message)
        {
        }

        #endregion
    }
}
