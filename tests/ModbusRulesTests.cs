/*
 * Tests parts of the gateway in process: the serial exchange in ModbusExecution, the USB
 * controller lookup, CRC framing, the parsing of the register-device message, and the joining of
 * USB frames. DeviceStream plays the serial device. It records what is written and gives a fixed
 * answer, then throws TimeoutException when the answer runs out, or returns 0 once Ended is set.
 * That lets each case of a short or finished read be driven. The USB frame test reaches a private
 * handler by reflection, so it can feed frames to UsbCommunicationManager directly.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Tests
{
    #region Using Directives

    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;

    using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Data;
    using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message.Umas;
    using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.ModbusRtu;
    using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb;

    using Xunit;

    #endregion

    /// <summary>
    /// The serial exchange, the controller list, and the rules that the USB path rests on.
    /// </summary>
    public class ModbusRulesTests
    {
        [Fact]
        public void SerialExchangeReadsTheAnswerByItsLengthByteOrUntilTheTimeout()
        {
            // Reads 2 registers from unit 1; the answer's byte count 4 says how many data bytes
            // come before the CRC.
            byte[] read = ModbusRequestGenerator.AddCrc(new byte[] { 1, 3, 0, 0, 0, 2 });
            byte[] answer = ModbusRequestGenerator.AddCrc(new byte[] { 1, 3, 4, 0, 10, 0, 11 });
            // An extra 0xFF after the answer must not be read, because the length byte ends the
            // frame.
            var device = new DeviceStream(answer.Concat(new byte[] { 0xFF }).ToArray());
            Assert.Equal(answer, new ModbusExecution().ExecuteRequest(device, read, null, 2));
            // The request reaches the device exactly as given, CRC included.
            Assert.Equal(read, device.Written.ToArray());

            byte[] write = ModbusRequestGenerator.AddCrc(new byte[] { 1, 6, 0, 1, 0, 3 });
            // A Write Single Register (6) answer echoes the request, so the same 8 bytes come
            // back.
            Assert.Equal(write, new ModbusExecution().ExecuteRequest(new DeviceStream(write), write, null, 0));
        }

        [Fact]
        public async Task SerialExchangeRulesByFunction()
        {
            // Function 0x5A has no length byte; the answer is read until the device times out, and
            // all 7 bytes are returned.
            byte[] umas = { 1, 0x5A, 0, 2, 0xAA, 0xBB, 0xCC };
            Assert.Equal(umas, new ModbusExecution().ExecuteRequest(new DeviceStream(umas), new byte[] { 1, 0x5A, 0 }, null, 0));

            byte[] otherSlave = { 2, 3, 2, 0, 1, 0, 0 };
            // An answer from unit 2 to a request for unit 1 gives null.
            Assert.Null(new ModbusExecution().ExecuteRequest(new DeviceStream(otherSlave), new byte[] { 1, 3, 0, 0, 0, 1 }, null, 0));

            byte[] exception = { 1, 0x83, 2, 0xC0, 0xF1 };
            // An exception answer: the function with its high bit set (0x83), exception code 2,
            // then the CRC, 5 bytes in all.
            Assert.Equal(exception, new ModbusExecution().ExecuteRequest(new DeviceStream(exception), new byte[] { 1, 3, 0, 9, 0, 1 }, null, 0));

            byte[] cut = { 1, 3, 4, 0, 1 };
            // Byte count 4 but only 2 data bytes and no CRC: the timeout reaches the caller,
            // whether the third argument is null or 9.
            Assert.Throws<TimeoutException>(() => new ModbusExecution().ExecuteRequest(new DeviceStream(cut), new byte[] { 1, 3, 0, 0, 0, 2 }, null, 0));
            Assert.Throws<TimeoutException>(() => new ModbusExecution().ExecuteRequest(new DeviceStream(cut), new byte[] { 1, 3, 0, 0, 0, 2 }, 9, 0));

            // A stream that has ended gives 0 bytes: a whole answer is still returned, a cut one throws.
            Func<byte[], DeviceStream> ended = answer => new DeviceStream(answer) { Ended = true };
            // Runs on another task with a 10-second limit, so a read that keeps getting 0 bytes in
            // a loop fails the test instead of hanging it.
            Task endedStreams = Task.Run(() =>
            {
                Assert.Equal(umas, new ModbusExecution().ExecuteRequest(ended(umas), new byte[] { 1, 0x5A, 0 }, null, 0));
                Assert.Throws<EndOfStreamException>(() => new ModbusExecution().ExecuteRequest(ended(cut), new byte[] { 1, 3, 0, 0, 0, 2 }, null, 0));
                Assert.Throws<EndOfStreamException>(() => new ModbusExecution().ExecuteRequest(ended(cut), new byte[] { 1, 3, 0, 0, 0, 2 }, 9, 0));
            });
            Assert.Same(endedStreams, await Task.WhenAny(endedStreams, Task.Delay(10000)));
            await endedStreams;
        }

        [Fact]
        public void FindAllUsbDevicesListsThePluggedInControllers()
        {
            try
            {
                Environment.SetEnvironmentVariable("LIBUSB_STANDIN_DEVICES", "PLC1;PLC2");
                // The finder lists the devices named in the variable, in order, by their Info.
                Assert.Equal(new[] { "PLC1", "PLC2" }, DeviceFinderHelper.FindAllUsbDevices().Select(device => device.Info));

                Environment.SetEnvironmentVariable("LIBUSB_STANDIN_DEVICES", string.Empty);
                Assert.Empty(DeviceFinderHelper.FindAllUsbDevices());
            }
            finally
            {
                // Cleared afterwards, so later tests in this process see no such variable.
                Environment.SetEnvironmentVariable("LIBUSB_STANDIN_DEVICES", null);
            }
        }

        [Fact]
        public void AddCrcAppendsTheCrcLowByteFirst()
        {
            byte[] request = { 1, 3, 0, 0, 0, 10 };
            // The CRC of 01 03 00 00 00 0A is 0xCDC5, appended low byte first; a new array is
            // returned and the input keeps its 6 bytes.
            Assert.Equal(new byte[] { 1, 3, 0, 0, 0, 10, 0xC5, 0xCD }, ModbusRequestGenerator.AddCrc(request));
            Assert.Equal(6, request.Length);
        }

        [Fact]
        public void RegisterDeviceMessageReadsTimeoutAndCountedName()
        {
            var message = new RegisterDeviceMessage<ModbusCollection>();
            // Timeout bytes 0x01F4 give 500; the length byte 3 takes ABC, and the trailing X is
            // ignored.
            message.Initialize(new byte[] { 1, 0x64, 0x01, 0xF4, 3, (byte)'A', (byte)'B', (byte)'C', (byte)'X' });

            Assert.Equal(500, message.BufferTimeout);
            Assert.Equal("ABC", Encoding.UTF8.GetString(message.Data.NetworkBytes));
        }

        [Fact]
        public void UsbFramesAreJoinedUpToTheLastFrame()
        {
            var manager = new UsbCommunicationManager(new DeviceFinderHelper());
            // Read waits this many ms for a finished message before throwing TimeoutException.
            manager.SetBufferTimeout(50);
            // The handler is private, so it is found by reflection with its (byte[], int)
            // signature and fed frames as if they came from the device.
            MethodInfo receive = typeof(UsbCommunicationManager).GetMethod("UsbDeviceReaderDataReceived", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(byte[]), typeof(int) }, null);
            Action<byte[]> deliver = frame => receive.Invoke(manager, new object[] { frame, frame.Length });
            var buffer = new byte[8];

            // A frame starting with 0 is held; with no frame starting with 1 yet, Read times out.
            deliver(new byte[] { 0, 2, 0, 0, 1, 2, 0, 1, 0, 0, 3 });
            Assert.Throws<TimeoutException>(() => manager.Read(buffer, 0, 8));
            // A frame starting with 1 ends the message, and the data of both deliveries joined, 1
            // 2 3 4, is returned.
            deliver(new byte[] { 1, 1, 0, 0, 4 });
            Assert.Equal(4, manager.Read(buffer, 0, 8));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, buffer.Take(4));

            deliver(new byte[] { 1, 3, 0, 0, 5 });
            deliver(new byte[] { 1, 0, 0 });
            // These two frames yield no data for Read, which times out again.
            Assert.Throws<TimeoutException>(() => manager.Read(buffer, 0, 8));
            manager.Dispose();
        }

        /// <summary>
        /// Plays a serial device: keeps what is written, and gives the answer, then times out, or
        /// gives 0 bytes once it has ended.
        /// </summary>
        private class DeviceStream : MemoryStream
        {
            public DeviceStream(byte[] answer)
                : base(answer)
            {
                this.Written = new MemoryStream();
            }

            public MemoryStream Written { get; private set; }

            /// <summary>
            /// Settable here because Stream's own ReadTimeout throws, so code that sets a read
            /// timeout on the device can do so.
            /// </summary>
            public override int ReadTimeout { get; set; }

            public bool Ended { get; set; }

            /// <summary>
            /// Writes go to Written and never into the answer buffer, so the answer stays readable
            /// from its start.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                this.Written.Write(buffer, offset, count);
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                int read = base.Read(buffer, offset, count);
                // Out of answer bytes: a timeout, unless Ended is set, which gives 0 as a closed
                // stream would.
                if (read == 0 && !this.Ended)
                {
                    throw new TimeoutException();
                }

                return read;
            }

            public override int ReadByte()
            {
                var one = new byte[1];
                // Goes through Read, so single-byte reads time out the same way; -1 after the end.
                return this.Read(one, 0, 1) == 1 ? one[0] : -1;
            }
        }
    }
}
