using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
using JaldeMex.Automation.SoMachineBasic.Common.CommonUtility.Network;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Events;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Resources;
using Unme.Common;

namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    /// <summary>
    /// One and at most instance of the modbus tcp server
    /// </summary>
    public class ModbusTcpServer : MarshalByRefObject
    {
        private const int TcpFrameIdentifierSize = 6;

        private const int TcpFrameLengthSize = 2;

        private static readonly object SyncRoot = new object();

        //time to stop : 2 seconds
        private const int TimeToStopInMilliseconds = 2000;

        private readonly List<TcpClient> _connectedClients;
        
        private static volatile ModbusTcpServer _instance;

        private static volatile bool _keepOnListening;

        private static volatile int _numberConnectedClients;

        //AppDomain for usb devices communication
        private AppDomain _usbAppDomain;

        private CustomTcpListener _tcpListener;
        private Thread _listenThread;
        private int _listeningPort;
        private int _maxNumberConnectedClients;
        private int _minPollingInterval;
        private ServerStatus _modbusTcpServerStatus;
        private readonly bool _activateUsbFramesLogs;

        public event EventHandler NumberOfClientsConnectedChanged;

        public event FrameEventHandler FrameSent;

        public event FrameEventHandler FrameReceived;

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static ModbusTcpServer Instance
        {
            get
            {
                // Double-checked locking. It relies on _instance being volatile so other threads
                // never see a half-constructed server.
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new ModbusTcpServer();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Server state
        /// Start, Started, Stop or Stopped
        /// </summary>
        public ServerStatus ModbusTcpServerStatus
        {
            get { return _modbusTcpServerStatus; }
            set
            {
                if (_modbusTcpServerStatus != value)
                {
                    _modbusTcpServerStatus = value;
                }
            }
        }

        /// <summary>
        /// Number of clients actually connected
        /// </summary>
        public int NumberConnectedClients
        {
            get { return _numberConnectedClients; }
            set
            {
                // Raises the change event only on a real change, so setting the same count again
                // does not notify handlers.
                if (value != _numberConnectedClients)
                {
                    _numberConnectedClients = value;
                    OnNumberOfClientsConnectedChanged(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        private ModbusTcpServer()
        {
            _connectedClients = new List<TcpClient>();
            ModbusTcpServerStatus = ServerStatus.Stopped;

            //get setting to activate logs on usb frames
            bool activateUsbFramesLogs;
            // A missing or unparsable setting leaves USB frame logging on.
            if (bool.TryParse(ConfigurationManager.AppSettings[Resources.NonLocalized.ActivateUsbFramesLogsKey], out activateUsbFramesLogs))
            {
                _activateUsbFramesLogs = activateUsbFramesLogs;
            }
            else
            {
                //default is active log
                _activateUsbFramesLogs = true;
            }

            this.LogDebug(_activateUsbFramesLogs ? "Logs are activated for USB umas messages going through gateway."
                                                 : "Logs are deactivated for USB umas messages going through gateway.");
        }

        #region Event driven methods

        /// <summary>
        /// Event raised when the number of clients connected changed
        /// </summary>
        /// <param name="e">args what triggers the event</param>
        protected virtual void OnNumberOfClientsConnectedChanged(EventArgs e)
        {
            var handler = NumberOfClientsConnectedChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// This method will receive events from the model
        /// </summary>
        /// <param name="e">The frame received</param>
        protected virtual void OnFrameReceived(FrameEventArgs e)
        {
            var handler = FrameReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// This method will receive events from the model
        /// </summary>
        /// <param name="e">The frame sent</param>
        protected virtual void OnFrameSent(FrameEventArgs e)
        {
            var handler = FrameSent;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        #endregion

        /// <summary>
        /// Disable a bunch of things to allow ModbusTcp to never time out:
        /// + DomainMasterWrapper object 'live' (waiting for TCP remote requests) forever
        /// + ModbusTcpServer object 'live' (waiting for TCP remote requests) forever
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // make sure the object doesn't die
            return null;
        }

        private class StreamReadData
        {
            public TcpClient Client { get; set; }

            public NetworkStream Stream { get; set; }

            public Byte[] Data { get; set; }

            public Int32 DataLength { get; set; }

            public Object UserState { get; set; }
        }

        /// <summary>
        /// Disposes the wrapper before unloading its domain, and logs failures without rethrowing
        /// them. Both fields end up null, so calling it twice is harmless. Synchronized with
        /// TreatModbusRequest, so the wrapper is not torn down while another client uses it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void CloseWrapper()
        {
            if (_wrapper != null)
            {
                //as there is only one wrapper for the whole gateway, it's better to catch errors there, when disposing rather than everywhere where the wrapper is used
                //it's common to get some RemotingException due to the non-appdomain disposable object
                try
                {
                    _wrapper.Dispose();
                }
                catch (Exception ex)
                {
                    if (ex is System.Runtime.Remoting.RemotingException)
                    {
                        this.LogError("!!!! RemotingException 4 while disposing wrapper: {0}", ex);
                    }
                    else
                    {
                        this.LogWarn("Clean ModbusMaster wrapper message on dispose {0}", ex.Message);
                    }
                }
                _wrapper = null;
            }

            if (_usbAppDomain != null)
            {
                try
                {
                    // The domain's DomainUnload handler may also null _wrapper and _usbAppDomain;
                    // the fields are set to null after this anyway.
                    AppDomain.Unload(_usbAppDomain);
                }
                catch (Exception ex)
                {
                    if (ex is System.Runtime.Remoting.RemotingException)
                    {
                        this.LogError("!!!! RemotingException 5 while unloading USB AppDomain: {0}", ex);
                    }
                    else
                    {
                        this.LogInfo("Clean USB AppDomain message on Unload {0}", ex.Message);
                    }
                }
                _usbAppDomain = null;
            }
        }

        private void CreateWrapper()
        {
            // Idempotent. It creates only the missing parts, so it is called both on first use and
            // after a partial teardown.
            if (_usbAppDomain != null && _wrapper != null)
            {
                return;
            }

            if (_usbAppDomain == null)
            {
                this.LogInfo("Create UsbAppDomain");
                _usbAppDomain = AppDomain.CreateDomain("UsbAppDomain");

                _usbAppDomain.UnhandledException += (s, e) => { this.LogInfo("UsbAppDomain have a unhandled exception {0}", e.ExceptionObject); };
                _usbAppDomain.AssemblyLoad += (s, e) => { this.LogDebug("UsbAppDomain load assembly {0}", e.LoadedAssembly.FullName); };
                // Returning null leaves failed assembly loads in the USB domain unresolved. The
                // handler only logs them.
                _usbAppDomain.AssemblyResolve += (s, e) =>
                    {
                        this.LogDebug("UsbAppDomain have a AssemblyResolve issue {0}", e.Name);
                        return null;
                    };
                // An unload started elsewhere also clears both fields, so CreateWrapper rebuilds
                // everything on the next request.
                _usbAppDomain.DomainUnload += (s, o) =>
                {
                    this.LogInfo("UsbAppDomain unload");
                    if (_wrapper != null)
                    {
                        try
                        {
                            _wrapper.Dispose();
                        }
                        catch (System.Runtime.Remoting.RemotingException aex)
                        {
                            this.LogError("!!!! RemotingException 3 while disposing wrapper: {0}", aex);
                        }
                        _wrapper = null;
                    }
                    _usbAppDomain = null;
                };
            }

            if (_wrapper == null)
            {
                this.LogDebug("Create Wrapper");
                // The wrapper is created inside the USB domain and used through a remoting proxy.
                // Any call on it may throw RemotingException once that domain is gone.
                _wrapper = _usbAppDomain.CreateInstanceAndUnwrap(this.GetType().Assembly.FullName, typeof(DomainMasterWrapper).FullName) as DomainMasterWrapper;
                if (LoggerManager.Instance != null)
                {
                    _wrapper.Initialize(LoggerManager.Instance.GetType());
                }
                else
                {
                    _wrapper.Initialize(null);
                }
            }
        }

        /// <summary>
        /// Start the thread for polling and waiting for tcp clients
        /// </summary>
        public void Start()
        {
            ModbusTcpServerStatus = ServerStatus.Starting;
            this.LogInfo("Starting modbus tcp server");
            
            // get the configuration of the server
            ConfigureServer();

            //run the listen thread
            _listenThread = new Thread(StartsListeningForClients);
            _keepOnListening = true;
            _listenThread.Start();

            this.LogInfo("Started");
            ModbusTcpServerStatus = ServerStatus.Started;
        }

        /// <summary>
        /// Stop the thread and the server
        /// </summary>
        public void Stop()
        {
            if (_listenThread != null)
            {
                this.LogInfo("Stopping");
                _keepOnListening = false;
                ModbusTcpServerStatus = ServerStatus.Stopped;

                // close each opened tcpClient
                this.LogInfo("Closing clients... ({0})", NumberConnectedClients);
                // Iterates over a copy because CloseConnection removes entries from
                // _connectedClients.
                TcpClient[] tcpClients;
                lock (_connectedClients)
                {
                    tcpClients = _connectedClients.ToArray();
                }
                foreach (var tcpClient in tcpClients)
                {
                    CloseConnection(tcpClient);
                }

                this.LogInfo("Waiting for listenThread stop");
                // Waits up to TimeToStopInMilliseconds, which is 2 s. The listen loop re-checks
                // _keepOnListening at least every 100 ms while idle, so the abort only happens if
                // it is stuck elsewhere.
                if (!_listenThread.Join(TimeToStopInMilliseconds))
                {
                    this.LogInfo("ListenThread do not stop in due time, force abort of thread");
                    _listenThread.Abort();
                }

                //stop the listening
                if (_tcpListener != null)
                {
                    this.LogInfo("Trying to stop TcpListener");
                    try
                    {
                        _tcpListener.Stop();
                    }
                    catch (SocketException se)
                    {
                        this.LogError("SocketException while stopping TcpListener, error code is '{0}', exception is :{1}", se.ErrorCode, se);
                        // Rethrows after logging, so a failing listener stop leaves _tcpListener
                        // and _listenThread set and CloseWrapper is not reached.
                        throw;
                    }
                    if (_tcpListener.IsActive)
                    {
                        this.LogError("Fail to stop TcpListener as it is still running (active)");
                    }
                    else
                    {
                        this.LogInfo("TcpListener stopped");
                    }
                    _tcpListener = null;
                }

                _listenThread = null;
            }

            CloseWrapper();
        }

        #region Shared methods

        /// <summary>
        /// Check: not more than 255 arguments
        /// return the length of the modbus request if ok, null otherwise
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        private int? CheckHeaderAndGetLength(Byte[] message)
        {
            //fifth byte of tcp header (high byte of the length) shall be 0
            if (message[4] != 0)
            {
                this.LogInfo(NonLocalized.CheckHeaderAndGetLengthMoreThan256);
                return null;
            }

            //sixth byte is the length of the modbus fame: slave address, function code and then arguments
            //we have to take also the identifier into account to ensure the message is not garbage
            int length = message[5];
            // Fewer than 3 bytes cannot hold a slave id, a function code and at least one
            // argument. TreatModbusRequest reads modbusRequest[0] and [1], so this check keeps
            // those indexes in range.
            if (length < 3)
            {
                this.LogInfo(NonLocalized.CheckHeaderAndGetLengthLessThan3);
                return null;
            }

            return length;
        }

        /// <summary>
        /// Build the complete Modbus Tcp frame from the Rtu response
        /// </summary>
        /// <returns></returns>
        private static Byte[] BuildTcpResponse(byte[] modbusResponse, byte[] tcpFrameId)
        {
            var tcpResponse = new Byte[TcpFrameIdentifierSize + modbusResponse.Length];

            // building id field (4bytes long)
            Buffer.BlockCopy(tcpFrameId, 0, tcpResponse, 0, TcpFrameIdentifierSize - TcpFrameLengthSize);

            // building length field (2bytes long)
            // 2 bytes for the length length 
            var tcpFrameLength = new byte[TcpFrameLengthSize];

            for (int i = 0; i < tcpFrameLength.Length; i++)
            {
                // Writes the length big-endian into two bytes: i=0 puts the low byte at index 1,
                // i=1 puts the high byte at index 0. A 258-byte response gives { 0x01, 0x02 }.
                // Lengths above 65535 lose their upper bits.
                tcpFrameLength[1 - i] = (Byte)(modbusResponse.Length >> (i * 8) & 0xFF);
            }
            // The length field lands in bytes 4 and 5 of the MBAP header.
            Buffer.BlockCopy(tcpFrameLength, 0, tcpResponse, TcpFrameIdentifierSize - TcpFrameLengthSize, TcpFrameLengthSize);

            // copy the modbus response to the tcp response
            Buffer.BlockCopy(modbusResponse, 0, tcpResponse, TcpFrameIdentifierSize, modbusResponse.Length);
            return tcpResponse;
        }

        /// <summary>
        /// Build the complete Modbus Tcp timeout frame
        /// </summary>
        /// <returns></returns>
        private static Byte[] BuildTcpTimeoutResponse(byte slaveId, byte[] tcpFrameId)
        {
            // The timeout frame holds only the slave id, so its length field is 1 and the whole
            // frame is 7 bytes.
            var rtuFrame = new byte[] { slaveId };
            return BuildTcpResponse(rtuFrame, tcpFrameId);
        }

        #endregion

        #region Comm methods
        /// <summary>
        /// Read tcp request from client and send the device response
        /// </summary>
        /// <param name="tcpClient"></param>
        private void CommunicateWithConnectedClient(TcpClient tcpClient)
        {
            // _connectedClients is a plain List. It is touched from the listen thread and from I/O
            // callbacks, so every change is made under its lock.
            lock (_connectedClients)
            {
                _connectedClients.Add(tcpClient);
                NumberConnectedClients = _connectedClients.Count;
            }

            // Linger is on with a timeout of 0 seconds, so closing the socket drops unsent data and
            // resets the connection at once.
            tcpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Linger, new LingerOption(true, 0));

            //start read operaitons to determine which operation to treat next
            ReadHeaderAsync(tcpClient);
        }

        private void CloseConnection(TcpClient tcpClient)
        {
            this.LogInfo("Closing TCP client connection");
            lock (_connectedClients)
            {
                _connectedClients.Remove(tcpClient);
                NumberConnectedClients = _connectedClients.Count;
            }

            if (tcpClient != null && tcpClient.Client != null)
            {
                if (tcpClient.Client.Connected)
                {
                    try
                    {
                        tcpClient.Client.Shutdown(SocketShutdown.Both);
                        tcpClient.Client.Disconnect(false);
                        tcpClient.Client.Close();
                        this.LogInfo("Closed TCP client connection");
                    }
                    catch (SocketException)
                    {
                        this.LogInfo("SocketException because socket has been shutdown before");
                    } // In case socket has been shutdown before
                }

                tcpClient.Client.Close();
                // Clearing Client keeps a second CloseConnection call from another failed callback
                // from touching the socket again.
                tcpClient.Client = null;
                this.LogInfo("Force socket to null");
            }
        }

        private void ReadHeaderAsync(TcpClient client)
        {
            if (!_keepOnListening) return;

            var state = new StreamReadData();
            state.Data = new byte[TcpFrameIdentifierSize];
            state.Client = client;
            state.Stream = client.GetStream();
            state.Stream.BeginRead(state.Data, 0, TcpFrameIdentifierSize, ReadHeaderCallback, state);
        }

        private void ReadHeaderCallback(IAsyncResult iar)
        {

            var state = (StreamReadData)iar.AsyncState;

            //make sure we don't get any error, whatever happens just stop this client connection
            try
            {
                int numberReadBytes = state.Stream.EndRead(iar);
                state.DataLength += numberReadBytes;
                if (numberReadBytes > 0 && state.DataLength < state.Data.Length)
                {
                    state.Stream.BeginRead(state.Data, state.DataLength, state.Data.Length - state.DataLength, ReadHeaderCallback, state);
                    return;
                }

                OnHeaderRead(state);
            }
            catch (IOException)
            {
                this.LogWarn("IO Exception when reading header, closing connection...");
                CloseConnection(state.Client);
            }
        }

        private void OnHeaderRead(StreamReadData data)
        {
            // EndRead returning 0 means the peer closed its side, so the connection is released. A
            // nonzero count below 6 still goes on to header parsing with the unread bytes left at
            // zero.
            if (data.DataLength == 0)
            {
                this.LogInfo(NonLocalized.CommunicateWithClientClientDisconnected);
                CloseConnection(data.Client);
                return;
            }

            int? length = CheckHeaderAndGetLength(data.Data);
            if (!length.HasValue)
            {
                this.LogInfo(NonLocalized.CommunicateWithClientWrongHeader);
                CloseConnection(data.Client);
                return;
            }

            ReadMessageAsync(data.Data, length.Value, data.Client);
        }

        private void ReadMessageAsync(byte[] header, Int32 dataLength, TcpClient client)
        {
            var state = new StreamReadData();
            state.Client = client;
            state.Data = new byte[dataLength];
            state.Stream = client.GetStream();
            state.UserState = header;
            state.Stream.BeginRead(state.Data, 0, dataLength, ReadMessageCallback, state);
        }

        private void ReadMessageCallback(IAsyncResult iar)
        {
            var state = (StreamReadData)iar.AsyncState;

            //make sure we don't get any error, whatever happens just stop this client connection
            try
            {
                int numberReadBytes = state.Stream.EndRead(iar);
                state.DataLength += numberReadBytes;
                if (numberReadBytes > 0 && state.DataLength < state.Data.Length)
                {
                    state.Stream.BeginRead(state.Data, state.DataLength, state.Data.Length - state.DataLength, ReadMessageCallback, state);
                    return;
                }

                OnMessageRead(state);
            }
            catch (IOException)
            {
                this.LogWarn("IO Exception when reading message, closing connection...");
                CloseConnection(state.Client);
            }
            catch (Exception ex)
            {
                this.LogWarn("Exception when treating message, closing connection... {0}", ex);
                CloseConnection(state.Client);
            }
        }

        private void OnMessageRead(StreamReadData data)
        {
            // ReadMessageCallback reads on until the message is whole, so a short count means the
            // peer closed its side before the end of the message, and the client is closed.
            if (data.DataLength != data.Data.Length)
            {
                this.LogInfo(NonLocalized.CommunicateWithClientWrongLength);
                CloseConnection(data.Client);
                return;
            }

            var header = (byte[])data.UserState;

            // treat the request
            var message = new Byte[header.Length + data.DataLength];
            header.CopyTo(message, 0);
            data.Data.CopyTo(message, header.Length);

            OnFrameReceived(new FrameEventArgs(message));
            // This runs on the I/O callback thread and blocks it for the whole USB round trip.
            // Exceptions rethrown from TreatModbusRequest close this client in ReadMessageCallback.
            var response = TreatModbusRequest(message, message.Length);
            if (response == null)
            {
                //wait before retrieving a new request
                Thread.Sleep(_minPollingInterval);
                ReadHeaderAsync(data.Client);
                return;
            }

            // The next header read is issued only after this write completes, so each client has
            // at most one request in progress at a time.
            MessageWriteAsync(data.Client, response);
        }

        public void MessageWriteAsync(TcpClient client, byte[] data)
        {
            var state = new StreamReadData();
            state.Client = client;
            state.Data = data;
            state.Stream = client.GetStream();
            state.UserState = null;
            state.Stream.BeginWrite(data, 0, data.Length, WriteMessageCallback, state);
        }

        private void WriteMessageCallback(IAsyncResult iar)
        {
            var state = (StreamReadData)iar.AsyncState;

            //make sure we don't get any error, whatever happens just stop this client connection
            try
            {
                state.Stream.EndWrite(iar);
                OnFrameSent(new FrameEventArgs(state.Data));
                // Resumes the read loop. ReadHeaderAsync returns without reading once
                // _keepOnListening is false, which leaves the client idle during a stop.
                ReadHeaderAsync(state.Client);
            }
            catch (IOException)
            {
                this.LogWarn("IO Exception when writing message, closing connection...");
                CloseConnection(state.Client);
            }
        }

        /// <summary>
        /// Treat the request
        /// First, remove the TCP header, send the RTU request to the device and then add an TCP header to the response
        /// </summary>
        /// <param name="message"></param>
        /// <param name="numberReadBytes"></param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private byte[] TreatModbusRequest(byte[] message, int numberReadBytes)
        {
            byte[] tcpFrameResponse = null;
            // there are something for us, is it ok?
            if (numberReadBytes >= TcpFrameIdentifierSize)
            {
                //tcpFrameRequest (6 bytes long) : identifier, length, slaveId and fc
                var tcpFrameIdentifier = new Byte[TcpFrameIdentifierSize];
                Buffer.BlockCopy(message, 0, tcpFrameIdentifier, 0, TcpFrameIdentifierSize);

                var modbusRequest = new Byte[numberReadBytes - TcpFrameIdentifierSize];
                Buffer.BlockCopy(message, TcpFrameIdentifierSize, modbusRequest, 0, numberReadBytes - TcpFrameIdentifierSize);

                if (_activateUsbFramesLogs)
                {
                    this.LogInfo("Modbus request sent to slave {0}: {1} ({2})", modbusRequest[0], BitConverter.ToString(modbusRequest), SequenceUtility.Join(modbusRequest, ","));
                }

                var slaveId = modbusRequest[0];
                var fc = modbusRequest[1];

                //If function code is 100, it's not a real modbus request, it's just an information request about the state of the communication device
                //Simulation: a modbus request is sent to the device to see if it's connected, it will receive a no reply if not (no crc at the end)

                byte[] modbusResponse;
                // Function code 100 is a local status query. The reply is built here as { slaveId,
                // 100, 0|1 }, not taken from the device.
                if (fc == 100)
                {
                    bool deviceIsConnected = false;
                    bool redo = false;
                    // At most two attempts are made. The first failure tears down the AppDomain
                    // and wrapper and retries with fresh ones, and a second failure is rethrown to
                    // the caller.
                    do
                    {
                        try
                        {
                            if (redo || _wrapper == null)
                            {
                                //if first time (or last time) => ensure USB domain + wrapper are created
                                CreateWrapper();
                            }

                            // Remembered so that a wrapper recreated later for an ordinary request
                            // can register the device again before use.
                            _lastModbusRequestUsedToSetup = modbusRequest;
                            _wrapper.SetTimeout(tcpFrameIdentifier);
                            deviceIsConnected = _wrapper.TreatRegisterDeviceRequest(modbusRequest);
                            redo = false;
                        }
                        catch (Exception ex)
                        {
                            if (ex is System.Runtime.Remoting.RemotingException)
                            {
                                this.LogError("!!!! RemotingException 1 while trying to treat register device request: {0}", ex);
                            }
                            else
                            {
                                this.LogWarn("LibUsbDotNet use message {0}", ex);
                            }

                            if (redo)
                            {
                                this.LogWarn("Issue on driver => throw exception");
                                throw;
                            }

                            redo = true;
                            CloseWrapper();
                        }
                    }
                    while (redo);

                    modbusResponse = new[] { slaveId, fc/*=100*/, (byte)(deviceIsConnected ? 1 : 0) };

                    //Reset domain if device not found, REAL (IMPORTANT) REASON: all serial numbers are reset on each device by CoDeSys with "Default setup" forced (probably for better performance)

                    if (!deviceIsConnected)
                    {
                        CloseWrapper();
                    }
                }
                else
                {
                    try
                    {
                        // A null wrapper means this is the first use or a teardown just happened.
                        // The stored registration request is replayed so the new wrapper talks to
                        // the same device.
                        if (_wrapper == null)
                        {
                            //if first time (or last time) => ensure USB domain + wrapper are created
                            CreateWrapper();

                            //reset device if needed
                            if (_lastModbusRequestUsedToSetup != null)
                            {
                                var deviceIsConnected = _wrapper.TreatRegisterDeviceRequest(_lastModbusRequestUsedToSetup);
                                if (!deviceIsConnected)
                                {
                                    this.LogWarn("Device not found");
                                }
                            }
                        }
                        _wrapper.SetTimeout(tcpFrameIdentifier);
                        modbusResponse = _wrapper.ExecuteRequest(modbusRequest);
                    }
                    catch (Exception ex)
                    {
                        if (ex is System.Runtime.Remoting.RemotingException)
                        {
                            this.LogError("!!!! RemotingException 2 while trying to treat register device request: {0}", ex);
                        }
                        else
                        {
                            this.LogWarn("LibUsbDotNet use message {0}", ex);
                        }
                        // Unlike function 100, ordinary requests are not retried. The exception is
                        // rethrown after logging.
                        throw;
                    }
                }

                if (modbusResponse != null)
                {
                    if (_activateUsbFramesLogs)
                    {
                        this.LogInfo("Modbus response from slave {0}: {1} ({2})", slaveId, BitConverter.ToString(modbusResponse), SequenceUtility.Join(modbusResponse, ","));
                    }
                    tcpFrameResponse = BuildTcpResponse(modbusResponse, tcpFrameIdentifier);
                }
                else
                {
                    //no response if no device found
                    this.LogWarn("Timeout while executing the request");
                    // A null device response is reported to the client as a one-byte frame holding
                    // only the slave id, not as a Modbus exception response.
                    tcpFrameResponse = BuildTcpTimeoutResponse(slaveId, tcpFrameIdentifier);
                }
            }

            return tcpFrameResponse;
        }
        #endregion

        #region Server methods

        /// <summary>
        /// Configure the modbus tcp server, not the low level driver or the device
        /// </summary>
        private void ConfigureServer()
        {
            GetServerConfiguration();

            // Binds to loopback only. The port comes from configuration read just before.
            _tcpListener = new CustomTcpListener(IPAddress.Loopback, _listeningPort);
        }

        /// <summary>
        /// Modbus tcp server configuration:
        /// MaxNumberOfClients, minPollInterval, listening port
        /// </summary>
        private void GetServerConfiguration()
        {
            // Missing or non-numeric settings throw here and abort Start before any thread is
            // started.
            _maxNumberConnectedClients = int.Parse(ConfigurationManager.AppSettings[NonLocalized.MaxClientsXmlKey], CultureInfo.InvariantCulture);
            _minPollingInterval = int.Parse(ConfigurationManager.AppSettings[NonLocalized.MinPollIntervalXmlKey], CultureInfo.InvariantCulture);
            _listeningPort = int.Parse(ConfigurationManager.AppSettings[NonLocalized.TcpPortKey], CultureInfo.InvariantCulture);
        }

        private DomainMasterWrapper _wrapper = null;
        private byte[] _lastModbusRequestUsedToSetup = null;

        /// <summary>
        /// Starts the tcp listener, accepts a new client and 
        /// call the private method CommunicateWithClient
        /// </summary>
        private void StartsListeningForClients()
        {
            try
            {
                this.LogInfo("Start tcp listener");
                _tcpListener.Start();
            }
            catch (SocketException se)
            {
                this.LogError("SocketException while starting TcpListener, Modbus Gateway will not working until restart monitoring (or restart service) : {0}", se);
                return;
            }

            // Resets the client list and counter on every (re)start of listening, including
            // restarts triggered from inside this loop.
            _connectedClients.Clear();
            NumberConnectedClients = 0;
            while (_keepOnListening)
            {
                if (_tcpListener.IsActive)
                {
                    TcpClient client;
                    try
                    {
                        //AcceptTcpClient is a blocking methode, so check if you have to accept a tcpclient before
                        if (!_tcpListener.Pending())
                        {
                            //sleep 100ms in order to not take so much cpu
                            Thread.Sleep(100);
                            continue;
                        }

                        this.LogInfo("Wait on AcceptTcpClient");
                        client = _tcpListener.AcceptTcpClient();
                    }
                    catch (InvalidOperationException e)
                    {
                        this.LogError("InvalidOperationException, restart the listening : {0}", e.Message);
                        // The restart starts a new listen thread and this one then exits through
                        // break. _listenThread then points at the new thread, which is the one
                        // Stop joins.
                        RestartModbusTcpServerListening();
                        break;
                    }

                    this.LogInfo("New client '{0}'", ((IPEndPoint)client.Client.RemoteEndPoint).Address);

                    this.LogInfo("NumberConnectedClients = {0}", _numberConnectedClients);
                    // Over-limit clients are accepted and closed at once instead of being left
                    // queued in the backlog.
                    if (_numberConnectedClients >= _maxNumberConnectedClients)
                    {
                        this.LogInfo("Max number of simultaneous connections reached ({0}), refuse the connection", _numberConnectedClients);
                        client.Close();
                    }
                    else
                    {
                        CommunicateWithConnectedClient(client);
                    }
                }
                else
                {
                    this.LogWarn("TcpListener is not active, restart the listening");
                    RestartModbusTcpServerListening();
                    break;
                }
            }
        }

        private void RestartModbusTcpServerListening()
        {
            this.LogInfo("Restarting modbus tcp server...");

            if (_tcpListener != null)
            {
                _tcpListener.Stop();
            }
            // Always binds to the loopback address, so only clients on the same machine can
            // connect.
            _tcpListener = new CustomTcpListener(IPAddress.Loopback, _listeningPort);

            //run the listen thread
            _listenThread = new Thread(StartsListeningForClients);
            _keepOnListening = true;
            _listenThread.Start();

            this.LogInfo("Modbus tcp server restarted");
        }
        #endregion
    }
}
