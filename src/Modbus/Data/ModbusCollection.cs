namespace JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Data
{
    #region Using Directives

    using System.Collections.ObjectModel;
    using System.Linq;

    #endregion

    /// <summary>
    /// The data bytes of a Modbus message.
    /// </summary>
    public class ModbusCollection : Collection<byte>
    {
        /// <summary>
        /// Gets the bytes in the order they travel on the wire.
        /// </summary>
        public byte[] NetworkBytes
        {
            get { return this.ToArray(); }
        }
    }
}
