namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading;

    using LibUsbDotNet;
    using LibUsbDotNet.Main;

    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
    using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message;
    using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message.Umas;
    using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Resources;

    using Unme.Common;

    #endregion

    /// <summary>
    /// USB Communication Manager
    /// </summary>
    public class UsbCommunicationManager : IDisposable, IUsbCommunicationManager
    {
        #region Constants

        /// <summary>
        /// First header byte of every USB frame: this value marks the final frame of a message, the
        /// next one a fragment with more to follow.
        /// </summary>
        private const byte UsbHeaderLastFrame = 0x01;

        private const byte UsbHeaderFragmentedFrame = 0x00;

        /// <summary>
        /// Payload bytes per USB frame. With the 4-byte header a frame is at most 64 bytes, the
        /// reader buffer size.
        /// </summary>
        private const int MaxModbusFrameSize = 60;

        private const int DefaultUmasMessageSize = 1024;

        /// <summary>
        /// Length of the USB frame header (type, payload length, two zero bytes). It is also the
        /// number of reply bytes read first in ReadUmasResponse.
        /// </summary>
        private const int ResponseFrameStartLength = 4;

        /// <summary>
        /// In milliseconds. Used when the configuration value is missing or not an integer.
        /// </summary>
        private const int DefaultBufferTimeout = 1000;

        #endregion

        #region Fields

        private UsbDevice _usbDevice;

        private UsbEndpointWriter _usbEndpointWriter;

        private UsbEndpointReader _usbEndpointReader;

        /// <summary>
        /// Set when a final frame arrives; the next fragment then starts a new message and clears
        /// the old payload.
        /// </summary>
        private bool _lastUsbFrameReceived;

        private readonly IDeviceFinderHelper _deviceFinderHelper;

        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Payload of the last complete message with headers removed. It is filled on the reader
        /// thread and consumed by Read.
        /// </summary>
        private readonly Queue<byte> _incomingData = new Queue<byte>();

        /// <summary>
        /// Received frames, headers included, held until a final frame completes the message.
        /// </summary>
        private readonly Queue<byte[]> _incomingFrames = new Queue<byte[]>();

        /// <summary>
        /// an object used to synchronize access to the incoming queue.
        /// </summary>
        private readonly object _syncRoot = new object();

        /// <summary>
        /// an object used to lock the send & receive operation.
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// In milliseconds. It is both the write timeout and how long Read waits for data.
        /// </summary>
        private int _bufferTimeout;

        /// <summary>
        /// Finalizes an instance of the <see cref="UsbCommunicationManager" /> class.
        /// </summary>
        ~UsbCommunicationManager()
        {
            this.Dispose(false);
        }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Initializes a new instance of the <see cref="UsbCommunicationManager"/> class.
        /// </summary>
        /// <param name="deviceFinderHelper">A FindDeviceHelper</param>
        /// <exception cref="ArgumentNullException">Argument null deviceFinderHelper</exception>
        public UsbCommunicationManager(IDeviceFinderHelper deviceFinderHelper)
        {
            if (deviceFinderHelper == null)
            {
                throw new ArgumentNullException("deviceFinderHelper");
            }

            this._deviceFinderHelper = deviceFinderHelper;

            // Initialize the buffer timeout from the configuration file
            int timeout;
            if (int.TryParse(ConfigurationManager.AppSettings[NonLocalized.UsbDefaultBufferTimeOutKey], out timeout))
            {
                _bufferTimeout = timeout;
            }
            else
            {
                _bufferTimeout = DefaultBufferTimeout;
            }

            this._logger.LogInfo("Default buffer timeout is {0} ms", this.BufferTimeout);

            // The static event holds a reference to this instance until Dispose removes the
            // handler.
            UsbDevice.UsbErrorEvent += this.UsbErrorEvent;
        }

        #endregion

        #region Properties

        private int BufferTimeout
        {
            get
            {
                return this._bufferTimeout;
            }
        }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Executes the usb request.
        /// </summary>
        /// <param name="messageToSend">The message to send.</param>
        /// <returns>Message received in response</returns>
        public UmasBaseResponse ExecuteUmasRequest(byte[] messageToSend)
        {
            try
            {
                // The device and its endpoints are opened under the exchange lock, so two first
                // requests do not both open a reader.
                lock (this._syncLock)
                {
                    this.OpenUsbCommunication();
                    this.DiscardInBuffer();
                    return this.ExecuteRequest(messageToSend);
                }
            }
            catch (TimeoutException)
            {
                return null;
            }
            catch (DeviceNotFoundException deviceNotFoundException)
            {
                this._logger.LogError("DeviceNotFoundException: {0}", deviceNotFoundException.Message);
                return null;
            }
            catch (NotSupportedException notSupportedException)
            {
                this._logger.LogError("NotSupportedException: {0}", notSupportedException.Message);
                return null;
            }
            catch (IOException ioException)
            {
                this._logger.LogError("IOException: {0}", ioException.Message);
                return null;
            }
        }

        /// <summary>
        /// Find the usb device from its symbolic name
        /// </summary>
        /// <param name="deviceSymbolicName">Symbolic Name of the Usb device</param>
        /// <returns>True is the device is found, else otherwise</returns>
        public bool FindUsbDevice(string deviceSymbolicName)
        {
            if (this._usbDevice != null)
            {
                // This also disposes the endpoints, so the next request reopens them on the new
                // device.
                this.CloseUsbDevice();
            }

            // The finder keeps this name, so a later reopen without a device searches for it
            // again.
            this._usbDevice = this._deviceFinderHelper.FindUsbDevice(deviceSymbolicName);
            if (this._usbDevice == null)
            {
                this.LogDebug("Device not found: {0}", deviceSymbolicName);
            }

            return this._usbDevice != null;
        }

        /// <summary>
        /// Sets the buffer timeout.
        /// </summary>
        /// <param name="timeout">The buffer timeout.</param>
        public void SetBufferTimeout(ushort timeout)
        {
            // The ushort parameter caps the timeout at 65535 ms.
            this._bufferTimeout = timeout;
            this._logger.LogInfo("New Buffer timeout is {0} ms", this.BufferTimeout);
        }

        #endregion

        #region Methods

        private static void ValidateResponse(byte[] request, IModbusMessage response)
        {
            // Byte 0 of the request is the slave address and byte 1 the function code. A null
            // response skips the check.
            if (request != null && response != null)
            {
                if (request[1] != response.FunctionCode)
                {
                    throw new IOException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Received response with unexpected Function Code. Expected {0}, received {1}.", request[1], response.FunctionCode));
                }

                if (request[0] != response.SlaveAddress)
                {
                    throw new IOException(string.Format(
                        CultureInfo.InvariantCulture,
                        "Response slave address does not match request. Expected {0}, received {1}.", request[0], response.SlaveAddress));
                }
            }
        }

        private UmasBaseResponse ExecuteRequest(byte[] message)
        {
            // Serializes the whole write-then-read exchange. Write clears the incoming queues, so
            // concurrent callers would otherwise steal each other's replies.
            lock (this._syncLock)
            {
                if (!this.Write(message, 0, message.Length))
                {
                    return null;
                }

                UmasBaseResponse umasResponse = this.ReadUmasResponse();

                ValidateResponse(message, umasResponse);

                return umasResponse;
            }
        }

        private UmasBaseResponse ReadUmasResponse()
        {
            // Forced to four bytes; if fewer arrived, the rest stays zero.
            IEnumerable<byte> header = this.Read(ResponseFrameStartLength, true);
            // Takes whatever is already queued, up to 1024 bytes, and does not wait for more once
            // some bytes are there.
            IEnumerable<byte> response = this.Read(DefaultUmasMessageSize, false);
            byte[] frame = header.Concat(response).ToArray();
            // Drops the two trailing bytes. Example: 4 + 10 bytes read gives a 12-byte frame for
            // Initialize.
            IEnumerable<byte> realFrame = frame.Take(frame.Length - 2);

            //// Process crc and length check
            var umasResponse = new UmasBaseResponse();
            umasResponse.Initialize(realFrame.ToArray());
            return umasResponse;
        }

        /// <summary>
        /// Reads up to the given number of bytes from the incoming data.
        /// </summary>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="forceTheLength">If true, the returned buffer always has the requested length.</param>
        /// <returns>The bytes read</returns>
        private IEnumerable<byte> Read(int count, bool forceTheLength)
        {
            var buffer = new byte[count];
            int bytesReceived = 0;
            // Ends once any byte arrives; the inner Read throws TimeoutException when nothing
            // comes within BufferTimeout. count must be positive, since with zero the inner Read
            // returns 0 and this loop never ends.
            while (bytesReceived == 0)
            {
                bytesReceived += this.Read(buffer, bytesReceived, count - bytesReceived);
            }

            if (bytesReceived != count && !forceTheLength)
            {
                var cleanBuffer = new byte[bytesReceived];
                Array.Copy(buffer, 0, cleanBuffer, 0, bytesReceived);
                buffer = cleanBuffer;
            }

            return buffer;
        }

        private void OpenUsbCommunication()
        {
            // A device found earlier is reused; otherwise the finder searches again for the last
            // requested name.
            if (this._usbDevice == null)
            {
                this._usbDevice = this._deviceFinderHelper.FindUsbDevice();
            }

            if (this._usbDevice == null)
            {
                throw new DeviceNotFoundException("USB device not Found.");
            }

            if (!this._usbDevice.IsOpen)
            {
                // If this is a "whole" usb device (libusb-win32, linux libusb),
                // it exposes an IUsbDevice interface. If not (WinUSB) the 
                // 'wholeUsbDevice' variable will be null indicating this is 
                // an interface of a device; it does not require or support 
                // configuration and interface selection.
                bool opened = this._usbDevice.Open();
                if (!opened)
                {
                    throw new IOException("Device could not open.");
                }
            }

            var wholeUsbDevice = this._usbDevice as IUsbDevice;
            // Failures here throw NotSupportedException, which ExecuteUmasRequest logs and turns
            // into null.
            if (!ReferenceEquals(wholeUsbDevice, null) && wholeUsbDevice.Configs != null && wholeUsbDevice.Configs.Count == 0)
            {
                // This is a "whole" USB device. Before it can be used, 
                // the desired configuration and interface must be selected.

                // Select config #1
                if (!wholeUsbDevice.SetConfiguration(1))
                {
                    this._logger.LogError("SetConfiguration Ko");
                    throw new NotSupportedException("SetConfiguration Ko");
                }

                // Claim interface #0.
                if (!wholeUsbDevice.ClaimInterface(0))
                {
                    this._logger.LogError("ClaimInterface Ko");
                    throw new NotSupportedException("ClaimInterface Ko");
                }
            }

            // Endpoints are opened once and reused until CloseUsbDevice sets them back to null.
            if (this._usbEndpointReader == null)
            {
                // Replies arrive on endpoint 2; requests go out on endpoint 1.
                this._usbEndpointReader = this._usbDevice.OpenEndpointReader(ReadEndpointID.Ep02);

                // Read filter length changed from 32 to 64 to save the device from crashing when responses larger than 32 are received
                this._usbEndpointReader.ReadBufferSize = 64;
                // The handler runs on the reader's own thread, alongside Read, hence the _syncRoot
                // locking.
                this._usbEndpointReader.DataReceived += this.UsbDeviceReaderDataReceived;
                this._usbEndpointReader.DataReceivedEnabled = true;
            }

            if (this._usbEndpointWriter == null)
            {
                this._usbEndpointWriter = this._usbDevice.OpenEndpointWriter(WriteEndpointID.Ep01);
            }
        }

        /// <summary>
        /// Only for compatibility purpose
        /// (Old API)
        /// </summary>
        private void DiscardInBuffer()
        {
            // Flushes only the writer. Incoming data is cleared and the reader flushed in Write.
            this._usbEndpointWriter.Flush();
        }

        private void UsbDeviceReaderDataReceived(object sender, EndpointDataEventArgs e)
        {
            this.UsbDeviceReaderDataReceived(e.Buffer, e.Count);
        }

        private void UsbDeviceReaderDataReceived(byte[] receivedBuffer, int receivedCount)
        {
            if (receivedBuffer.Length < 2)
            {
                this._logger.LogWarn("-UsbDeviceReaderDataReceived.receivedBuffer.Length does not contain 2 elements");
                return;
            }

            // Byte 1 holds the payload length; a complete frame is that length plus the 4-byte
            // header.
            int expectedCount = receivedBuffer[1];
            // One read can carry several frames back to back. Example: 30 bytes with length 10 are
            // handled as 14 bytes, then the remaining 16 recursively.
            if (receivedCount > expectedCount + ResponseFrameStartLength)
            {
                this.UsbDeviceReaderDataReceived(receivedBuffer.Take(expectedCount + ResponseFrameStartLength).ToArray(), expectedCount + ResponseFrameStartLength);
                this.UsbDeviceReaderDataReceived(receivedBuffer.Skip(expectedCount + ResponseFrameStartLength).ToArray(), receivedCount - (expectedCount + ResponseFrameStartLength));
                return;
            }

            lock (this._syncRoot)
            {
                // Shorter than a header, so it is dropped; frames already queued are kept.
                if (receivedCount < ResponseFrameStartLength)
                {
                    this._logger.LogError(
                        "Too short usb frame: {0}", SequenceUtility.Join(receivedBuffer, ","));
                    return;
                }

                byte frameType = receivedBuffer[0];

                switch (frameType)
                {
                    case UsbHeaderLastFrame:

                        // Only an exactly sized final frame completes a message; otherwise the
                        // queued fragments stay.
                        if (receivedCount != expectedCount + ResponseFrameStartLength)
                        {
                            this._logger.LogWarn("-UsbDeviceReaderDataReceived.UsbHeaderLastFrame bad frame");
                        }
                        else
                        {
                            // last frame
                            this._incomingFrames.Enqueue(receivedBuffer.Take(receivedCount).ToArray());
                            this._lastUsbFrameReceived = true;
                            // DecodeUsbFrames takes _syncRoot again; C# locks are reentrant, so
                            // this does not deadlock.
                            this.DecodeUsbFrames();
                        }

                        break;
                    case UsbHeaderFragmentedFrame:
                        // The first fragment after a finished message discards any unread payload,
                        // so an old reply is not mixed into the new one.
                        if (this._lastUsbFrameReceived)
                        {
                            this._lastUsbFrameReceived = false;
                            this._incomingData.Clear();
                        }

                        if (receivedCount != expectedCount + ResponseFrameStartLength)
                        {
                            this._logger.LogWarn("-UsbDeviceReaderDataReceived.UsbHeaderFragmentedFrame bad frame");
                            break;
                        }

                        this._incomingFrames.Enqueue(receivedBuffer.Take(receivedCount).ToArray());
                        break;
                    default:
                        this._logger.LogWarn("-UsbDeviceReaderDataReceived.??? [{0}]", receivedBuffer[0]);
                        break;
                }
            }
        }

        /// <summary>
        /// Rebuilds _incomingData from queued frames up to and including the final one. Example:
        /// payloads of 60 and 20 bytes give 80 bytes. It is called only after a final frame is
        /// queued, so Dequeue never runs on an empty queue.
        /// </summary>
        private void DecodeUsbFrames()
        {
            lock (this._syncRoot)
            {
                this._incomingData.Clear();
                byte[] frame;
                do
                {
                    frame = this._incomingFrames.Dequeue();

                    // remove the header 4 bytes
                    for (int i = ResponseFrameStartLength; i < frame.Length; i++)
                    {
                        this._incomingData.Enqueue(frame[i]);
                    }
                }
                while (frame[0] != UsbHeaderLastFrame);
            }
        }

        private void CloseUsbDevice()
        {
            // If this is a "whole" usb device (libusb-win32, linux libusb)-
            // it will have an IUsbDevice interface. If not (WinUSB) the 
            // variable will be null indicating this is an interface of a 
            // device.
            if (this._usbEndpointReader != null)
            {
                // The reader is detached and disposed before the device is closed, so its events
                // no longer reach this instance.
                this._usbEndpointReader.DataReceived -= this.UsbDeviceReaderDataReceived;
                this._usbEndpointReader.Dispose();
                this._usbEndpointReader = null;
            }

            if (this._usbEndpointWriter != null)
            {
                this._usbEndpointWriter.Dispose();
                this._usbEndpointWriter = null;
            }

            if (this._usbDevice != null)
            {
                if (this._usbDevice.IsOpen)
                {
                    // If this is a "whole" usb device (libusb-win32, linux libusb-1.0)-
                    // it exposes an IUsbDevice interface. If not (WinUSB) the 
                    // 'wholeUsbDevice' variable will be null indicating this is 
                    // an interface of a device; it does not require or support 
                    // configuration and interface selection.
                    this._logger.LogInfo("Close USB device");
                    var wholeUsbDevice = this._usbDevice as IUsbDevice;
                    // Releases interface 0, claimed when the device was configured.
                    if (!ReferenceEquals(wholeUsbDevice, null))
                    {
                        // Release interface #0.
                        wholeUsbDevice.ReleaseInterface(0);
                    }

                    this._usbDevice.Close();
                }
                else
                {
                    this._logger.LogInfo("USB device is not open, {0}", this._usbDevice.Info);
                }

                this._usbDevice = null;
            }

            // Free usb resources. This function is necessary for libusb-1.0 and is recommended for libusb-0.1 
            UsbDevice.Exit();
        }

        /// <summary>
        /// Only logs; a pending Read still ends by its own timeout.
        /// </summary>
        private void UsbErrorEvent(object sender, UsbError e)
        {
            // Learn more : http://libusbdotnet.sourceforge.net/V2/html/4ab2af77-9943-d853-897f-9a647d9fadcf.htm
            this._logger.LogError(
                "LibUsbDotnet USB error event raised. GeneralErrorCode={0}, Description={1}, Win32ErrorNumber={2}, Win32ErrorMessage={3}",
                e.ErrorCode,
                e.Description,
                e.Win32ErrorNumber,
                e.Win32ErrorString);
        }

        /// <summary>
        /// This method must be used to handle the message which length is upper to UsbMaxLength.
        /// It allow to send all messages-fragments belonging to the full message to be transmitted.
        /// </summary>
        /// <param name="buffer">The buffer.</param>
        /// <param name="offset">The offset. This data is not sent if it is greater than the number of bytes transmitted.</param>
        /// <param name="count">The number of bytes to write.</param>
        /// <returns>True if the buffer is send to the device</returns>
        private bool Write(IEnumerable<byte> buffer, int offset, int count)
        {
            lock (this._syncRoot)
            {
                // Clears leftovers of an earlier exchange so they cannot be read as this reply.
                // The lock is needed because the reader thread fills these queues.
                this._incomingData.Clear();
                this._incomingFrames.Clear();
            }

            // Recursive calls pass a non-zero offset, so the reader is flushed only before the
            // first frame.
            if (offset == 0)
            {
                // Be sure the In Buffer is empty (only the first message)
                this._usbEndpointReader.Flush();
            }

            // Example: 150 bytes go out as frames of 60 and 60 marked as fragments, then 30 marked
            // final. Exactly 60 bytes is a single final frame.
            bool multiFrameMessage = count > MaxModbusFrameSize;
            int usbMessageLength = multiFrameMessage ? MaxModbusFrameSize : count;
            var frameSent = new List<byte>(ResponseFrameStartLength + usbMessageLength);
            // The length byte never exceeds 60, so Convert.ToByte cannot overflow.
            frameSent.AddRange(new byte[] { multiFrameMessage ? UsbHeaderFragmentedFrame : UsbHeaderLastFrame, Convert.ToByte(usbMessageLength), 0, 0 });
            frameSent.AddRange(buffer.Skip(offset).Take(usbMessageLength));

            int messageSent;
            ErrorCode ec = this._usbEndpointWriter.Write(frameSent.ToArray(), 0, frameSent.Count, this.BufferTimeout, out messageSent);
            if (ec != ErrorCode.None)
            {
                this._logger.LogError("Error while writing request {0} ({1}): ErrorCode={2}", BitConverter.ToString(frameSent.ToArray()), SequenceUtility.Join(frameSent, ","), ec);
                return false;
            }

            // One recursive call per further frame; a failed frame stops the rest from being sent.
            return !multiFrameMessage || this.Write(buffer, offset + usbMessageLength, count - usbMessageLength);
        }

        /// <summary>
        /// Reads a number of bytes from the input buffer of the USB device and writes them into an array at a given offset.
        /// </summary>
        /// <param name="buffer">The array to write the input to.</param>
        /// <param name="offset">The offset in the buffer array to begin writing.</param>
        /// <param name="count">The number of characters to read.</param>
        /// <returns>The number of characters read.</returns>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }

            int readCount = 0;

            // Waits only when nothing is queued, polling every millisecond up to BufferTimeout.
            if (this._incomingData.Count == 0)
            {
                // wait for a data receiving
                var sw = new Stopwatch();
                sw.Start();
                try
                {
                    while (this._incomingData.Count == 0 && sw.ElapsedMilliseconds < this.BufferTimeout)
                    {
                        Thread.Sleep(1);
                    }
                }
                finally
                {
                    sw.Stop();
                }
            }

            if (this._incomingData.Count == 0)
            {
                throw new TimeoutException();
            }

            lock (this._syncRoot)
            {
                // Returns at most count bytes, fewer when less is queued. The caller's buffer must
                // hold offset plus that many bytes.
                readCount = (this._incomingData.Count >= count) ? count : this._incomingData.Count;
                for (int i = 0; i < readCount; i++)
                {
                    buffer[offset + i] = this._incomingData.Dequeue();
                }
            }

            return readCount;
        }

        /// <summary>
        /// Disposes resources if needed
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the element
        /// </summary>
        /// <param name="disposing">Indicates whether or not to dispose all resources</param>
        protected virtual void Dispose(bool disposing)
        {
            // Also runs from the finalizer with disposing false, and then still closes the device.
            this.LogDebug("Dispose {0}", disposing);
            UsbDevice.UsbErrorEvent -= this.UsbErrorEvent;
            this.CloseUsbDevice();
        }

        #endregion
    }
}
