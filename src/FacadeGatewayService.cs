/*
 * Runs as a Windows service that hosts its own object as a single WCF service and drives the
 * ModbusTcpServer singleton. OnStart opens the host and then starts the server, and OnStop stops
 * the server and then closes the host. Clients register duplex callback channels with Connect and
 * leave with Disconnect. The constructor subscribes to the server's client-count, frame-received
 * and frame-sent events, and each event is relayed to every registered channel on its own
 * thread-pool work item, so the server's event thread does not wait on clients. The netmanage
 * operations answer from the fakeNetManage configuration section and echo the request when it has
 * no entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Collections.Specialized;
using System.ServiceModel;
using System.Threading;
using System.Configuration;
using System.ServiceProcess;

using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Events;
using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService;
using JaldeMex.Automation.SoMachineBasic.Communication.Modbus;
using JaldeMex.Automation.SoMachineBasic.Services.ProcessExecutionExtension;


namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    /// <summary>
    /// Single instance mode is needed because the host is built around this existing object in
    /// OnStart. All clients share that object, so its members must tolerate concurrent calls.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class FacadeGatewayService : ServiceBase, IFacadeGatewayService, INetManageService, IGatewayManagerSpyService
    {
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        private ServiceHost _serviceHost;


        #region Constructors

        /// <summary>
        /// The server is a process-wide singleton, so these handlers keep this object reachable
        /// from it until Dispose(true) removes them. Notifications reach only the channels
        /// registered through Connect.
        /// </summary>
        public FacadeGatewayService()
        {
            ModbusTcpServer.Instance.NumberOfClientsConnectedChanged += this.NotifyNumberOfClientsConnected;
            ModbusTcpServer.Instance.FrameReceived += this.NotifyFrameReceived;
            ModbusTcpServer.Instance.FrameSent += this.NotifyFrameSent;
        }

        #endregion


        #region ServiceBase members

        /// <summary>
        /// Opens the WCF endpoints configured for this instance, then starts the Modbus TCP server.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Endpoints come from the application configuration. The host is open before the
            // server starts, so clients can already connect when the first server events fire.
            this._serviceHost = new ServiceHost(this);
            this._serviceHost.Open();
            this.StartModbusTcpServer();
        }


        /// <summary>
        /// Stops the Modbus TCP server, then closes the WCF endpoints.
        /// </summary>
        protected override void OnStop()
        {
            this.StopModbusTcpServer();
            this._serviceHost.Close();
        }

        #endregion


        #region IFacadeGatewayService members

        /// <summary>
        /// Static, so it is shared across instances; it holds the duplex callback channel of each
        /// connected client. WCF calls and server events reach it on several threads, so it is
        /// read and changed only under its lock.
        /// </summary>
        private static readonly List<IFacadeGatewayClientNotification> CallbackChannels = new List<IFacadeGatewayClientNotification>();


        public void Connect()
        {
            // OperationContext.Current exists only inside a WCF operation, so Connect works only
            // when a client calls it over the duplex contract. The Contains check turns a repeated
            // Connect from the same channel into a no-op rather than a second entry that would
            // receive every notification twice.
            var currentChannel = OperationContext.Current.GetCallbackChannel<IFacadeGatewayClientNotification>();
            lock (FacadeGatewayService.CallbackChannels)
            {
                if (!FacadeGatewayService.CallbackChannels.Contains(currentChannel))
                {
                    this._logger.LogInfo("Connect to service");
                    FacadeGatewayService.CallbackChannels.Add(currentChannel);
                }
            }
        }


        public void Disconnect()
        {
            // A channel that never connected is ignored, and nothing is logged in that case.
            var currentChannel = OperationContext.Current.GetCallbackChannel<IFacadeGatewayClientNotification>();
            lock (FacadeGatewayService.CallbackChannels)
            {
                if (FacadeGatewayService.CallbackChannels.Contains(currentChannel))
                {
                    this._logger.LogInfo("Disconnect from service");
                    FacadeGatewayService.CallbackChannels.Remove(currentChannel);
                }
            }
        }


        /// <summary>
        /// Does nothing when any process with the configured name is running, in any session.
        /// Otherwise the path is joined from the GatewayManagerPath and GatewayManagerExe settings,
        /// so "dir" and "app.exe" give "dir\app.exe". ApplicationLauncher then receives the session
        /// id, the helper path from GatewaySettings, that path, the directory and the "/hidden"
        /// argument.
        /// </summary>
        public void StartGatewayManagerIfNotRunning(int sessionId)
        {
            string processName = ConfigurationManager.AppSettings["GatewayManagerProcessName"];
            Process[] gatewayManagerProcesses = Process.GetProcessesByName(processName);
            if (gatewayManagerProcesses.Length == 0)
            {
                var gatewayManagerDirectory = ConfigurationManager.AppSettings["GatewayManagerPath"];
                var gatewayManagerExe = ConfigurationManager.AppSettings["GatewayManagerExe"];
                string gatewayManagerFullPath = gatewayManagerDirectory + @"\" + gatewayManagerExe;

                var applicationLauncher = new ApplicationLauncher();
                applicationLauncher.StartApplication(sessionId, GatewaySettings.RunAsHelperFullPath, gatewayManagerFullPath, gatewayManagerDirectory, "/hidden", null);
            }
        }


        /// <summary>
        /// Also exposed as a service operation, so a client can stop and start the server while the
        /// WCF host stays open. OnStart calls it as well.
        /// </summary>
        public void StartModbusTcpServer()
        {
            this._logger.LogInfo("Start modbus TCP server");
            ModbusTcpServer.Instance.Start();
            this._logger.LogInfo("Modbus TCP server started");
        }


        public void StopModbusTcpServer()
        {
            this._logger.LogInfo("Stop modbus TCP server");
            ModbusTcpServer.Instance.Stop();
            this._logger.LogInfo("Modbus TCP server stopped");
        }

        #endregion

        #region INetManageService members

        /// <summary>
        /// The lookup key is the request as spaced hex text, so bytes 0x00 0x5A give "00 5A". A
        /// non-empty configured value is split on single spaces and each token is parsed as hex, so
        /// "00 FE 01" becomes three bytes. A token that is not one hex byte, such as "G1" or "1FF",
        /// throws. A missing section, key or value returns the request array itself, and the list
        /// always holds exactly one array.
        /// </summary>
        public List<byte[]> ExecuteNetmanageService(byte[] requestPdu)
        {
            NameValueCollection fakeNetManageSettings = ConfigurationManager.GetSection("fakeNetManage") as NameValueCollection;
            string keyNetManage = BitConverter.ToString(requestPdu).Replace("-", " ");
            byte[] answer = requestPdu;

            if (fakeNetManageSettings != null
                && fakeNetManageSettings[keyNetManage] != null)
            {
                string valueNetManage = fakeNetManageSettings[keyNetManage];

                if (!string.IsNullOrEmpty(valueNetManage))
                {
                    string[] tabValueNetManage = valueNetManage.Split(' ');
                    answer = new byte[tabValueNetManage.Length];
                    for (int i = 0; i < tabValueNetManage.Length; i++)
                    {
                        answer[i] = Convert.ToByte(tabValueNetManage[i], 16);
                    }
                }
            }

            return new List<byte[]> { answer };
        }

        /// <summary>
        /// Uses the same lookup as ExecuteNetmanageService. A null or empty symbolic name returns
        /// three fixed device-path keys that all map to the same array instance, so a caller that
        /// changes one entry changes all three. Otherwise the single entry is keyed by the given
        /// name.
        /// </summary>
        public Dictionary<string, byte[]> ExecuteNetmanageServiceBySymbolic(string symbolicName, byte[] requestPdu)
        {
            // The key is the symbolic name of the device
            var response = new Dictionary<string, byte[]>();

            NameValueCollection fakeNetManageSettings = ConfigurationManager.GetSection("fakeNetManage") as NameValueCollection;
            string keyNetManage = BitConverter.ToString(requestPdu).Replace("-", " ");
            byte[] answer = requestPdu;

            if (fakeNetManageSettings != null
                && fakeNetManageSettings[keyNetManage] != null)
            {
                string valueNetManage = fakeNetManageSettings[keyNetManage];

                if (!string.IsNullOrEmpty(valueNetManage))
                {
                    string[] tabValueNetManage = valueNetManage.Split(' ');
                    answer = new byte[tabValueNetManage.Length];
                    for (int i = 0; i < tabValueNetManage.Length; i++)
                    {
                        answer[i] = Convert.ToByte(tabValueNetManage[i], 16);
                    }
                }
            }

            if (string.IsNullOrEmpty(symbolicName))
            {
                response.Add("\\??\\USB#VID_16DE&PID_0035#V00.20#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
                             answer);
                response.Add("\\??\\USB#VID_16DE&PID_0035#V00.20#{d57722b1-4bb5-4e5e-929b-896f8e5fcd60}",
                             answer);
                response.Add("\\??\\USB#VID_16DE&PID_0035#V00.20#{706157f8-356d-47b8-97f1-57cf24cd459a}",
                             answer);
                return response;
            }
            else
            {
                response.Add(symbolicName, answer);
                return response;
            }
        }

        #endregion


        #region Notification

        /// <summary>
        /// The client count is read from the server when each work item is queued, not when it
        /// runs. Queueing under the lock stops Connect and Disconnect from changing the list during
        /// enumeration. The callbacks run later without the lock, and independent work items do not
        /// keep notifications in order.
        /// </summary>
        private void NotifyNumberOfClientsConnected(object sender, EventArgs e)
        {
            lock (FacadeGatewayService.CallbackChannels)
            {
                foreach (IFacadeGatewayClientNotification callbackChannel in FacadeGatewayService.CallbackChannels)
                {
                    var threadInfo = new Tuple<IFacadeGatewayClientNotification, int>(callbackChannel, ModbusTcpServer.Instance.NumberConnectedClients);
                    ThreadPool.QueueUserWorkItem(this.DoNotifyNumberConnectedClients, threadInfo);
                }
            }
        }


        /// <summary>
        /// Runs on a thread-pool thread. A TimeoutException from the callback is logged and
        /// ignored, and a CommunicationException that is not a FaultException is logged as a
        /// warning. Any other exception is logged and rethrown, and an unhandled exception on a
        /// pool thread ends the process. A failing channel stays registered, so it is tried again
        /// on every later event until its client calls Disconnect.
        /// </summary>
        private void DoNotifyNumberConnectedClients(object startThreadInfo)
        {
            if (startThreadInfo == null)
            {
                throw new ArgumentNullException("startThreadInfo");
            }

            var threadInfo = startThreadInfo as Tuple<IFacadeGatewayClientNotification, int>;
            if (threadInfo == null)
            {
                this._logger.LogError("Unable to convert 'startThreadInfo' object into type 'Tuple<IFacadeGatewayClientNotification, int>'");
                return;
            }

            try
            {
                IFacadeGatewayClientNotification facadeGatewayClient = threadInfo.Item1;
                int nbConnectedClients = threadInfo.Item2;

                try
                {
                    facadeGatewayClient.NumberConnectedClientsUpdated(nbConnectedClients);
                }
                catch (System.TimeoutException)
                {
                    this._logger.LogWarn("Timeout while notifying number of connected clients (page probably refreshed)");
                }
            }
            catch (Exception ex)
            {
                if (ex is System.TimeoutException
                    || (ex is System.ServiceModel.CommunicationException && !(ex is System.ServiceModel.FaultException)))
                {
                    this._logger.LogWarn("Error while notifying number of connected clients: {0}", ex);
                    return;
                }
                
                this._logger.LogError("Unexpected exception '{0}'.", ex);
                throw;
            }
        }


        /// <summary>
        /// Same fan-out as NotifyNumberOfClientsConnected. FrameEventArgs computes the frame text
        /// once, and that same string goes to every channel.
        /// </summary>
        private void NotifyFrameReceived(object sender, FrameEventArgs e)
        {
            lock (FacadeGatewayService.CallbackChannels)
            {
                foreach (IFacadeGatewayClientNotification callbackChannel in FacadeGatewayService.CallbackChannels)
                {
                    var threadInfo = new Tuple<IFacadeGatewayClientNotification, string>(callbackChannel, e.Frame);
                    ThreadPool.QueueUserWorkItem(this.DoNotifyFrameReceived, threadInfo);
                }
            }
        }


        /// <summary>
        /// Same error handling as DoNotifyNumberConnectedClients, applied to the FrameReceived
        /// callback.
        /// </summary>
        private void DoNotifyFrameReceived(object startThreadInfo)
        {
            if (startThreadInfo == null)
            {
                throw new ArgumentNullException("startThreadInfo");
            }

            var threadInfo = startThreadInfo as Tuple<IFacadeGatewayClientNotification, string>;
            if (threadInfo == null)
            {
                this._logger.LogError("Unable to convert 'startThreadInfo' object into type 'Tuple<IFacadeGatewayClientNotification, string>'");
                return;
            }

            try
            {
                IFacadeGatewayClientNotification facadeGatewayClient = threadInfo.Item1;
                string frame = threadInfo.Item2;

                try
                {
                    facadeGatewayClient.FrameReceived(frame);
                }
                catch (System.TimeoutException)
                {
                    this._logger.LogWarn("Timeout while notifying frame received (page probably refreshed)");
                }
            }
            catch (Exception ex)
            {
                if (ex is System.TimeoutException
                    || (ex is System.ServiceModel.CommunicationException && !(ex is System.ServiceModel.FaultException)))
                {
                    this._logger.LogWarn("Error while notifying frame received: {0}", ex);
                    return;
                }
                
                this._logger.LogError("Unexpected exception '{0}'.", ex);
                throw;
            }
        }


        /// <summary>
        /// Same fan-out, for frames the server sent.
        /// </summary>
        private void NotifyFrameSent(object sender, FrameEventArgs e)
        {
            lock (FacadeGatewayService.CallbackChannels)
            {
                foreach (IFacadeGatewayClientNotification callbackChannel in FacadeGatewayService.CallbackChannels)
                {
                    var threadInfo = new Tuple<IFacadeGatewayClientNotification, string>(callbackChannel, e.Frame);
                    ThreadPool.QueueUserWorkItem(this.DoNotifyFrameSent, threadInfo);
                }
            }
        }


        /// <summary>
        /// Same error handling, applied to the FrameSent callback.
        /// </summary>
        private void DoNotifyFrameSent(object startThreadInfo)
        {
            if (startThreadInfo == null)
            {
                throw new ArgumentNullException("startThreadInfo");
            }

            var threadInfo = startThreadInfo as Tuple<IFacadeGatewayClientNotification, string>;
            if (threadInfo == null)
            {
                this._logger.LogError("Unable to convert 'startThreadInfo' object into type 'Tuple<IFacadeGatewayClientNotification, string>'");
                return;
            }

            try
            {
                IFacadeGatewayClientNotification facadeGatewayClient = threadInfo.Item1;
                string frame = threadInfo.Item2;
                
                try
                {
                    facadeGatewayClient.FrameSent(frame);
                }
                catch (System.TimeoutException)
                {
                    this._logger.LogWarn("Timeout while notifying frame sent (page probably refreshed)");
                }
            }
            catch (Exception ex)
            {
                if (ex is System.TimeoutException
                    || (ex is System.ServiceModel.CommunicationException && !(ex is System.ServiceModel.FaultException)))
                {
                    this._logger.LogWarn("Error while notifying frame sent: {0}", ex);
                    return;
                }
                
                this._logger.LogError("Unexpected exception '{0}'.", ex);
                throw;
            }
        }

        #endregion


        #region Disposal

        /// <summary>
        /// The server singleton outlives this object, so without this removal its events would keep
        /// calling into a disposed service. Only the disposing path touches the singleton.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ModbusTcpServer.Instance.NumberOfClientsConnectedChanged -= this.NotifyNumberOfClientsConnected;
                ModbusTcpServer.Instance.FrameReceived -= this.NotifyFrameReceived;
                ModbusTcpServer.Instance.FrameSent -= this.NotifyFrameSent;
            }

            base.Dispose(disposing);
        }
        #endregion
    }
}
