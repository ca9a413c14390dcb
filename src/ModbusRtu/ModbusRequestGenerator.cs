using System.Linq;

namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.ModbusRtu
{
    /// <summary>
    /// Builds Modbus RTU frames.
    /// </summary>
    public static class ModbusRequestGenerator
    {
        /// <summary>
        /// Returns a new array: the request followed by its CRC-16/Modbus, low byte first.
        /// </summary>
        /// <param name="request">The request without CRC.</param>
        /// <returns>The request with its CRC.</returns>
        public static byte[] AddCrc(byte[] request)
        {
            ushort crc = 0xFFFF;
            foreach (byte value in request)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }

            return request.Concat(new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) }).ToArray();
        }
    }
}
