// Stand-in for the LibUsbDotNet library and the controllers plugged in by USB, which cannot be
// had here: only the members that the gateway uses. The environment variable
// LIBUSB_STANDIN_DEVICES lists the symbolic names of the plugged-in controllers, separated by ';'.
namespace LibUsbDotNet
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    using LibUsbDotNet.Main;

    /// <summary>
    /// A plugged-in controller, seen as a whole USB device.
    /// </summary>
    public class UsbDevice : IUsbDevice
    {
        private readonly List<byte> _configs = new List<byte>();
        private readonly ModbusSlave _slave;
        private UsbEndpointReader _reader;

        internal UsbDevice(string symbolicName)
        {
            this.Info = symbolicName;
            this._slave = new ModbusSlave(symbolicName);
        }

        /// <summary>
        /// Raised when a transfer fails.
        /// </summary>
        public static event EventHandler<UsbError> UsbErrorEvent;

        /// <summary>
        /// Gets the plugged-in controllers, read from LIBUSB_STANDIN_DEVICES.
        /// </summary>
        public static List<UsbRegistry> AllLibUsbDevices
        {
            get
            {
                string names = Environment.GetEnvironmentVariable("LIBUSB_STANDIN_DEVICES") ?? string.Empty;
                return names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(name => new UsbRegistry(name)).ToList();
            }
        }

        /// <summary>
        /// Gets the configurations selected on the device.
        /// </summary>
        public IList<byte> Configs
        {
            get { return this._configs.AsReadOnly(); }
        }

        /// <summary>
        /// Gets a description of the device.
        /// </summary>
        public string Info { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the device is open.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Frees what the library holds; the stand-in holds nothing between devices.
        /// </summary>
        public static void Exit()
        {
        }

        /// <summary>
        /// Opens the device.
        /// </summary>
        public bool Open()
        {
            this.IsOpen = true;
            return true;
        }

        /// <summary>
        /// Closes the device; its configuration is dropped.
        /// </summary>
        public bool Close()
        {
            this.IsOpen = false;
            this._configs.Clear();
            return true;
        }

        /// <summary>
        /// Selects a configuration of the open device.
        /// </summary>
        public bool SetConfiguration(byte config)
        {
            if (this.IsOpen)
            {
                this._configs.Add(config);
            }

            return this.IsOpen;
        }

        /// <summary>
        /// Claims an interface of the open device.
        /// </summary>
        public bool ClaimInterface(int interfaceID)
        {
            return this.IsOpen;
        }

        /// <summary>
        /// Releases an interface of the open device.
        /// </summary>
        public bool ReleaseInterface(int interfaceID)
        {
            return this.IsOpen;
        }

        /// <summary>
        /// Opens the endpoint on which the device answers.
        /// </summary>
        public UsbEndpointReader OpenEndpointReader(ReadEndpointID readEndpointID)
        {
            this._reader = new UsbEndpointReader();
            return this._reader;
        }

        /// <summary>
        /// Opens the endpoint that takes the requests.
        /// </summary>
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID writeEndpointID)
        {
            return new UsbEndpointWriter(this);
        }

        /// <summary>
        /// Takes one USB frame; once the last frame of a request is in, the answer frames go to
        /// the reader on a thread of their own.
        /// </summary>
        internal ErrorCode Receive(byte[] frame)
        {
            if (!this.IsOpen)
            {
                EventHandler<UsbError> handler = UsbDevice.UsbErrorEvent;
                if (handler != null)
                {
                    handler(this, new UsbError(ErrorCode.DeviceNotOpen, "Write on a closed device"));
                }

                return ErrorCode.DeviceNotOpen;
            }

            List<byte[]> answer = this._slave.Receive(frame);
            UsbEndpointReader reader = this._reader;
            if (answer != null && reader != null)
            {
                new Thread(() => answer.ForEach(reader.Deliver)) { IsBackground = true }.Start();
            }

            return ErrorCode.None;
        }
    }

    /// <summary>
    /// A whole USB device, whose configuration and interface are selected by the caller.
    /// </summary>
    public interface IUsbDevice
    {
        /// <summary>
        /// Gets the selected configurations.
        /// </summary>
        IList<byte> Configs { get; }

        /// <summary>
        /// Selects a configuration.
        /// </summary>
        bool SetConfiguration(byte config);

        /// <summary>
        /// Claims an interface.
        /// </summary>
        bool ClaimInterface(int interfaceID);

        /// <summary>
        /// Releases an interface.
        /// </summary>
        bool ReleaseInterface(int interfaceID);
    }

    /// <summary>
    /// The endpoint on which the device answers, raising DataReceived for each frame.
    /// </summary>
    public class UsbEndpointReader : IDisposable
    {
        /// <summary>
        /// Raised for each frame read while DataReceivedEnabled is set.
        /// </summary>
        public event EventHandler<EndpointDataEventArgs> DataReceived;

        /// <summary>
        /// Gets or sets the size of one read.
        /// </summary>
        public int ReadBufferSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether frames are read and raised.
        /// </summary>
        public bool DataReceivedEnabled { get; set; }

        /// <summary>
        /// Discards what is waiting to be read; the stand-in raises each frame as it comes.
        /// </summary>
        public bool Flush()
        {
            return true;
        }

        /// <summary>
        /// Stops reading.
        /// </summary>
        public void Dispose()
        {
            this.DataReceivedEnabled = false;
        }

        internal void Deliver(byte[] frame)
        {
            EventHandler<EndpointDataEventArgs> handler = this.DataReceived;
            if (this.DataReceivedEnabled && handler != null)
            {
                handler(this, new EndpointDataEventArgs(frame, frame.Length));
            }
        }
    }

    /// <summary>
    /// The endpoint that takes the requests.
    /// </summary>
    public class UsbEndpointWriter : IDisposable
    {
        private UsbDevice _device;

        internal UsbEndpointWriter(UsbDevice device)
        {
            this._device = device;
        }

        /// <summary>
        /// Writes one USB frame.
        /// </summary>
        public ErrorCode Write(byte[] buffer, int offset, int count, int timeout, out int transferLength)
        {
            ErrorCode result = this._device == null ? ErrorCode.DeviceNotOpen : this._device.Receive(buffer.Skip(offset).Take(count).ToArray());
            transferLength = result == ErrorCode.None ? count : 0;
            return result;
        }

        /// <summary>
        /// Waits for pending writes; the stand-in writes at once.
        /// </summary>
        public bool Flush()
        {
            return true;
        }

        /// <summary>
        /// Closes the endpoint.
        /// </summary>
        public void Dispose()
        {
            this._device = null;
        }
    }
}
