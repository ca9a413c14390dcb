namespace JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message.Umas
{
    #region Using Directives

    using System.Linq;

    using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Data;

    #endregion

    /// <summary>
    /// The register device request, function 100: [unit id][0x64][buffer timeout in ms, 2 bytes
    /// big-endian][byte count][symbolic name in UTF-8, byte count long].
    /// </summary>
    /// <typeparam name="T">The collection that holds the symbolic name bytes.</typeparam>
    public class RegisterDeviceMessage<T> where T : ModbusCollection, new()
    {
        /// <summary>
        /// Gets the buffer timeout, in milliseconds.
        /// </summary>
        public ushort BufferTimeout { get; private set; }

        /// <summary>
        /// Gets the symbolic name bytes.
        /// </summary>
        public T Data { get; private set; }

        /// <summary>
        /// Reads the message from its frame.
        /// </summary>
        /// <param name="frame">The request, from the unit id on.</param>
        public void Initialize(byte[] frame)
        {
            this.BufferTimeout = (ushort)((frame[2] << 8) | frame[3]);
            this.Data = new T();
            foreach (byte nameByte in frame.Skip(5).Take(frame[4]))
            {
                this.Data.Add(nameByte);
            }
        }
    }
}
