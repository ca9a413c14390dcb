// Stand-in for the LibUsbDotNet library: the types of its Main namespace that the gateway uses.
namespace LibUsbDotNet.Main
{
    using System;

    /// <summary>
    /// Result of a transfer.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>No error.</summary>
        None = 0,

        /// <summary>The device is not open.</summary>
        DeviceNotOpen = -5
    }

    /// <summary>
    /// Endpoints to read from.
    /// </summary>
    public enum ReadEndpointID : byte
    {
        /// <summary>Endpoint 2 in.</summary>
        Ep02 = 0x82
    }

    /// <summary>
    /// Endpoints to write to.
    /// </summary>
    public enum WriteEndpointID : byte
    {
        /// <summary>Endpoint 1 out.</summary>
        Ep01 = 0x01
    }

    /// <summary>
    /// A plugged-in device as the system lists it.
    /// </summary>
    public class UsbRegistry
    {
        internal UsbRegistry(string symbolicName)
        {
            this.SymbolicName = symbolicName;
            this.Vid = 0x16DE;
            this.Pid = 0x0035;
            this.Device = new UsbDevice(symbolicName);
        }

        /// <summary>
        /// Gets the device.
        /// </summary>
        public UsbDevice Device { get; private set; }

        /// <summary>
        /// Gets the symbolic name.
        /// </summary>
        public string SymbolicName { get; private set; }

        internal int Vid { get; private set; }

        internal int Pid { get; private set; }
    }

    /// <summary>
    /// Matches devices by vendor id and product id.
    /// </summary>
    public class UsbDeviceFinder
    {
        private readonly int _vid;
        private readonly int _pid;

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbDeviceFinder"/> class.
        /// </summary>
        public UsbDeviceFinder(int vid, int pid)
        {
            this._vid = vid;
            this._pid = pid;
        }

        /// <summary>
        /// Tells whether the device has this finder's ids.
        /// </summary>
        public bool Check(UsbRegistry usbRegistry)
        {
            return usbRegistry.Vid == this._vid && usbRegistry.Pid == this._pid;
        }
    }

    /// <summary>
    /// Data read from an endpoint.
    /// </summary>
    public class EndpointDataEventArgs : EventArgs
    {
        internal EndpointDataEventArgs(byte[] buffer, int count)
        {
            this.Buffer = buffer;
            this.Count = count;
        }

        /// <summary>
        /// Gets the data read.
        /// </summary>
        public byte[] Buffer { get; private set; }

        /// <summary>
        /// Gets the number of bytes read.
        /// </summary>
        public int Count { get; private set; }
    }

    /// <summary>
    /// A failed transfer.
    /// </summary>
    public class UsbError : EventArgs
    {
        internal UsbError(ErrorCode errorCode, string description)
        {
            this.ErrorCode = errorCode;
            this.Description = description;
        }

        /// <summary>
        /// Gets the error code.
        /// </summary>
        public ErrorCode ErrorCode { get; private set; }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description { get; private set; }

        /// <summary>
        /// Gets the system error number; 0 outside Windows.
        /// </summary>
        public int Win32ErrorNumber { get; private set; }

        /// <summary>
        /// Gets the system error text; empty outside Windows.
        /// </summary>
        public string Win32ErrorString
        {
            get { return string.Empty; }
        }
    }
}
