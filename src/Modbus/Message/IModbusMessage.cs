namespace JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message
{
    /// <summary>
    /// A Modbus message, addressed to one slave with one function code.
    /// </summary>
    public interface IModbusMessage
    {
        /// <summary>
        /// Gets the function code.
        /// </summary>
        byte FunctionCode { get; }

        /// <summary>
        /// Gets the slave address.
        /// </summary>
        byte SlaveAddress { get; }
    }
}
