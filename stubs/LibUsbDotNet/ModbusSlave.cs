// Stand-in for the controller behind a USB device: a small Modbus RTU slave over a table of
// holding registers, reached through USB frames of [0x00 fragment or 0x01 last frame, payload
// length, 0, 0] then up to 60 payload bytes.
namespace LibUsbDotNet
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Joins the USB frames of a request and answers it. The registers of a controller are kept
    /// by symbolic name, so they outlive one enumeration of the devices.
    /// </summary>
    internal class ModbusSlave
    {
        private const int MaxPayload = 60;

        private static readonly Dictionary<string, ushort[]> Tables = new Dictionary<string, ushort[]>();

        private readonly ushort[] _registers;
        private readonly List<byte> _request = new List<byte>();

        internal ModbusSlave(string symbolicName)
        {
            lock (Tables)
            {
                if (!Tables.TryGetValue(symbolicName, out this._registers))
                {
                    this._registers = new ushort[0x10000];
                    Tables.Add(symbolicName, this._registers);
                }
            }
        }

        /// <summary>
        /// Takes one frame; returns the answer frames when it was the last frame of a request that
        /// is answered, otherwise null.
        /// </summary>
        internal List<byte[]> Receive(byte[] frame)
        {
            this._request.AddRange(frame.Skip(4).Take(frame[1]));
            if (frame[0] != 0x01)
            {
                return null;
            }

            byte[] request = this._request.ToArray();
            this._request.Clear();
            byte[] answer = this.Answer(request);
            if (answer == null)
            {
                return null;
            }

            var frames = new List<byte[]>();
            for (int offset = 0; offset < answer.Length; offset += MaxPayload)
            {
                int length = Math.Min(MaxPayload, answer.Length - offset);
                byte type = (byte)(offset + length < answer.Length ? 0x00 : 0x01);
                frames.Add(new byte[] { type, (byte)length, 0, 0 }.Concat(answer.Skip(offset).Take(length)).ToArray());
            }

            return frames;
        }

        private static byte[] WithCrc(IEnumerable<byte> frame)
        {
            var bytes = frame.ToList();
            int crc = 0xFFFF;
            foreach (byte value in bytes)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc >> 1) ^ ((crc & 1) * 0xA001);
                }
            }

            bytes.Add((byte)crc);
            bytes.Add((byte)(crc >> 8));
            return bytes.ToArray();
        }

        /// <summary>
        /// Answers a Modbus RTU request: 0x03 reads, 0x06 and 0x10 write, any other function gets
        /// exception 01. A request whose CRC is wrong gets no answer.
        /// </summary>
        private byte[] Answer(byte[] request)
        {
            if (request.Length < 4 || !WithCrc(request.Take(request.Length - 2)).SequenceEqual(request))
            {
                return null;
            }

            byte unit = request[0];
            byte function = request[1];
            Func<byte, byte[]> exception = code => WithCrc(new byte[] { unit, (byte)(function | 0x80), code });
            if (function != 0x03 && function != 0x06 && function != 0x10)
            {
                return exception(0x01);
            }

            if (request.Length < 8)
            {
                return exception(0x03);
            }

            int start = (request[2] << 8) | request[3];
            int value = (request[4] << 8) | request[5];
            int quantity = function == 0x06 ? 1 : value;
            int maxQuantity = function == 0x10 ? 123 : 125;
            if (quantity < 1 || quantity > maxQuantity
                || (function == 0x10 && (request.Length < 9 + (2 * quantity) || request[6] != 2 * quantity)))
            {
                return exception(0x03);
            }

            if (start + quantity > this._registers.Length)
            {
                return exception(0x02);
            }

            lock (this._registers)
            {
                if (function == 0x03)
                {
                    var answer = new List<byte> { unit, function, (byte)(2 * quantity) };
                    foreach (ushort register in this._registers.Skip(start).Take(quantity))
                    {
                        answer.Add((byte)(register >> 8));
                        answer.Add((byte)register);
                    }

                    return WithCrc(answer);
                }

                for (int i = 0; i < quantity; i++)
                {
                    this._registers[start + i] = function == 0x06 ? (ushort)value : (ushort)((request[7 + (2 * i)] << 8) | request[8 + (2 * i)]);
                }

                return WithCrc(request.Take(6));
            }
        }
    }
}
