namespace JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message.Umas
{
    /// <summary>
    /// A response read from a controller: slave address, function code and data, without CRC.
    /// </summary>
    public class UmasBaseResponse : IModbusMessage
    {
        /// <summary>
        /// Gets the function code.
        /// </summary>
        public byte FunctionCode
        {
            get { return this.MessageFrame[1]; }
        }

        /// <summary>
        /// Gets the slave address.
        /// </summary>
        public byte SlaveAddress
        {
            get { return this.MessageFrame[0]; }
        }

        /// <summary>
        /// Gets the frame: slave address, function code, then the data.
        /// </summary>
        public byte[] MessageFrame { get; private set; }

        /// <summary>
        /// Reads the message from a frame without CRC.
        /// </summary>
        /// <param name="frame">Slave address, function code, then the data.</param>
        public void Initialize(byte[] frame)
        {
            this.MessageFrame = frame;
        }
    }
}
