/*
 * Drives the running gateway as its clients would: raw Modbus TCP, the NetManage and
 * gateway-manager WCF endpoints, and the duplex facade that reports traffic. GatewayServiceTests
 * share one GatewayProcess through the xUnit class fixture, so each test has to leave the service
 * usable for the next. ServiceLifetimeTests start their own process for each test, because they
 * stop it or take notifications. RegisterDevice builds the function 0x64 request that ties a unit
 * id to a named controller, and later requests to that unit are answered through it.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Tests
{
    #region Using Directives

    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;

    using Xunit;

    #endregion

    /// <summary>
    /// The jobs of the service, each used as a client would, against one service started with
    /// the controllers PLC1 and PLC2 plugged in.
    /// </summary>
    public class GatewayServiceTests : IClassFixture<GatewayProcess>
    {
        /// <summary>
        /// The one service that all tests in this class share, started once by xUnit before the
        /// first test.
        /// </summary>
        private readonly GatewayProcess _gateway;

        public GatewayServiceTests(GatewayProcess gateway)
        {
            this._gateway = gateway;
        }

        [Fact]
        public void RegisterDeviceAnswersWhetherTheControllerIsPluggedIn()
        {
            using (var client = new TcpClient("127.0.0.1", GatewayProcess.Port))
            {
                // The answer is the header with length 3, then unit 5, function 0x64, and 1
                // because PLC1 is plugged in; PLC9 is not, so that last byte is 0.
                Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 3, 5, 0x64, 1 }, GatewayProcess.Exchange(client, 1, RegisterDevice(5, "PLC1")));
                Assert.Equal(new byte[] { 0, 2, 0, 0, 0, 3, 5, 0x64, 0 }, GatewayProcess.Exchange(client, 2, RegisterDevice(5, "PLC9")));

                using (var shortRequest = new TcpClient("127.0.0.1", GatewayProcess.Port))
                {
                    // A request cut short after its first timeout byte, with no name length or
                    // name; the server is expected to drop this connection.
                    shortRequest.GetStream().Write(new byte[] { 0, 3, 0, 0, 0, 3, 5, 0x64, 3 }, 0, 9);
                    Assert.True(GatewayProcess.IsClosedByServer(shortRequest));
                }

                // The first client still gets answers, so dropping one bad connection leaves the
                // others working.
                Assert.Equal(new byte[] { 0, 4, 0, 0, 0, 3, 5, 0x64, 1 }, GatewayProcess.Exchange(client, 4, RegisterDevice(5, "PLC1")));
            }
        }

        [Fact]
        public void RequestsReachTheControllerAcrossSeveralUsbFrames()
        {
            using (var client = new TcpClient("127.0.0.1", GatewayProcess.Port))
            {
                // Ties unit 1 to PLC2 before any read or write to it.
                GatewayProcess.Exchange(client, 1, RegisterDevice(1, "PLC2"));
                // 80 bytes, which are 40 registers, a payload large enough to travel over several
                // USB frames both ways.
                byte[] values = Enumerable.Range(0, 80).Select(i => (byte)i).ToArray();
                // Write Multiple Registers (0x10) at address 100, quantity 40, byte count 80, then
                // the values.
                byte[] write = new byte[] { 1, 0x10, 0, 100, 0, 40, 80 }.Concat(values).ToArray();
                // The answer echoes address and quantity; length 6 covers unit, function, address
                // and quantity.
                Assert.Equal(new byte[] { 0x12, 0x34, 0, 0, 0, 6, 1, 0x10, 0, 100, 0, 40 }, GatewayProcess.Exchange(client, 0x1234, write));

                byte[] read = GatewayProcess.Exchange(client, 0x1235, 1, 3, 0, 100, 0, 40);
                // Read Holding Registers gives back the same 80 bytes; length 83 is unit,
                // function, byte count and the 80 values.
                Assert.Equal(new byte[] { 0x12, 0x35, 0, 0, 0, 83, 1, 3, 80 }.Concat(values), read);

                GatewayProcess.Exchange(client, 3, RegisterDevice(1, "PLC9"));
                // Once unit 1 is tied to the absent PLC9, a read gets only the unit id back, a
                // frame of length 1.
                Assert.Equal(new byte[] { 0, 4, 0, 0, 0, 1, 1 }, GatewayProcess.Exchange(client, 4, 1, 3, 0, 100, 0, 1));

                // One client registers an absent controller, which tears the USB domain down,
                // while another goes on reading.
                using (var other = new TcpClient("127.0.0.1", GatewayProcess.Port))
                {
                    // Eight registrations in a row on the other connection, each waiting for its
                    // answer before the next.
                    var registering = new Thread(() => Array.ForEach(new byte[8], i => GatewayProcess.Exchange(other, 5, RegisterDevice(1, "PLC9"))));
                    registering.Start();
                    // Reads go on for as long as the registrations run, and each must still get
                    // the same one-byte answer without error.
                    while (registering.IsAlive)
                    {
                        Assert.Equal(new byte[] { 0, 6, 0, 0, 0, 1, 1 }, GatewayProcess.Exchange(client, 6, 1, 3, 0, 100, 0, 1));
                    }
                }
            }
        }

        [Fact]
        public void ConnectionsBeyondTheRulesAreClosed()
        {
            // Fills the service up to its configured client limit, each client making one request
            // so every connection is in use.
            int maxClients = int.Parse(GatewayProcess.Setting("MaxClients"));
            TcpClient[] clients = Enumerable.Range(0, maxClients).Select(i => new TcpClient("127.0.0.1", GatewayProcess.Port)).ToArray();
            try
            {
                foreach (TcpClient client in clients)
                {
                    GatewayProcess.Exchange(client, 1, RegisterDevice(1, "PLC1"));
                }

                using (var extra = new TcpClient("127.0.0.1", GatewayProcess.Port))
                {
                    // One connection more than the limit is closed by the server.
                    Assert.True(GatewayProcess.IsClosedByServer(extra));
                }
            }
            finally
            {
                Array.ForEach(clients, client => client.Close());
            }

            // Gives the service time to handle the closed clients, so the next connections are
            // judged by their headers and not by the limit.
            Thread.Sleep(500);
            // The first header declares a length of 0x0103, 259 bytes, more than a Modbus TCP
            // frame allows; the second sends a 2-byte PDU with only unit and function. Each must
            // get its connection closed.
            foreach (byte[] header in new[] { new byte[] { 0, 1, 0, 0, 1, 3, 1, 3, 0 }, new byte[] { 0, 1, 0, 0, 0, 2, 1, 3 } })
            {
                using (var client = new TcpClient("127.0.0.1", GatewayProcess.Port))
                {
                    client.GetStream().Write(header, 0, header.Length);
                    Assert.True(GatewayProcess.IsClosedByServer(client));
                }
            }
        }

        [Fact]
        public void NetManageAnswersAsConfigured()
        {
            // Plain net.tcp with no security, matching the service endpoint at that address.
            var factory = new ChannelFactory<INetManageService>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8732/NetManageService");
            INetManageService netManage = factory.CreateChannel();
            byte[] configured = { 0x5A, 0x00, 0xFE, 0x02, 0x0A, 0x0B, 0x0C };

            // Request 0x5A 00 02 gets the configured answer, while 0x5A 00 07 comes back
            // unchanged.
            Assert.Equal(configured, netManage.ExecuteNetmanageService(new byte[] { 0x5A, 0x00, 0x02 }).Single());
            Assert.Equal(new byte[] { 0x5A, 0x00, 0x07 }, netManage.ExecuteNetmanageService(new byte[] { 0x5A, 0x00, 0x07 }).Single());

            // By symbolic name, the result is keyed by that name.
            Assert.Equal(configured, netManage.ExecuteNetmanageServiceBySymbolic("PLC1", new byte[] { 0x5A, 0x00, 0x02 })["PLC1"]);
            // An empty name addresses all devices: three entries are expected, each keyed by a USB
            // device path with the prefix checked below.
            var byDevice = netManage.ExecuteNetmanageServiceBySymbolic(string.Empty, new byte[] { 0x5A, 0x00, 0x02 });
            Assert.Equal(3, byDevice.Count);
            Assert.All(byDevice, pair => Assert.StartsWith(@"\??\USB#VID_16DE&PID_0035#", pair.Key));
            Assert.All(byDevice, pair => Assert.Equal(configured, pair.Value));
            factory.Close();
        }

        [Fact]
        public void GatewayManagerIsStartedOnlyWhenNotRunning()
        {
            var factory = new ChannelFactory<IGatewayManagerSpyService>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8733/GatewayManagerSpyService");
            IGatewayManagerSpyService spy = factory.CreateChannel();

            // No process with the manager's name runs yet, so the spy starts one; the log shows
            // the /hidden argument and session 7 passed to the run-as helper.
            spy.StartGatewayManagerIfNotRunning(7);
            Assert.True(this._gateway.WaitForOutput("gateway manager: started with arguments: /hidden", 3000));
            Assert.Contains("run-as helper: starting ./GatewayManager.sh in session 7", this._gateway.Output);

            // Copies /bin/sleep into the temp folder under the configured manager process name and
            // runs it for 30 seconds, so a process with that name is running.
            string manager = Path.Combine(Path.GetTempPath(), GatewayProcess.Setting("GatewayManagerProcessName"));
            File.Copy("/bin/sleep", manager, true);
            using (Process running = Process.Start(manager, "30"))
            {
                spy.StartGatewayManagerIfNotRunning(8);
                // Nothing about session 8 may be logged within 3 seconds, because the manager
                // already runs.
                Assert.False(this._gateway.WaitForOutput("in session 8", 3000));
                // Killed here, so the sleep does not outlive the test.
                running.Kill();
            }

            factory.Close();
        }

        internal static byte[] RegisterDevice(byte unit, string symbolicName)
        {
            byte[] name = Encoding.UTF8.GetBytes(symbolicName);
            // Layout: unit, function 0x64, a big-endian buffer timeout of 0x03E8 (1000), the name
            // length byte, then the UTF-8 name, so PLC1 gives 9 bytes.
            return new byte[] { unit, 0x64, 0x03, 0xE8, (byte)name.Length }.Concat(name).ToArray();
        }
    }

    /// <summary>
    /// The facade contract as a client sees it, with one-way notifications: under Mono the
    /// service side cannot take a reply to a callback, so this client sends none.
    /// </summary>
    [ServiceContract(Name = "IFacadeGatewayService", CallbackContract = typeof(INotificationListener))]
    public interface IFacadeGatewayListener
    {
        [OperationContract]
        void Connect();

        [OperationContract]
        void Disconnect();
    }

    [ServiceContract(Name = "IFacadeGatewayClientNotification")]
    public interface INotificationListener
    {
        /// <summary>
        /// One-way, so the service waits for no reply to any of these callbacks.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void NumberConnectedClientsUpdated(int numberConnectedClients);

        [OperationContract(IsOneWay = true)]
        void FrameSent(string frame);

        [OperationContract(IsOneWay = true)]
        void FrameReceived(string frame);
    }

    /// <summary>
    /// Jobs that need a service of their own: start and stop, and notifications, after which
    /// the service cannot go on under Mono.
    /// </summary>
    public class ServiceLifetimeTests
    {
        [Fact]
        public void ConnectedClientsAreToldOfTraffic()
        {
            var notifications = new Notifications();
            using (new GatewayProcess())
            {
                // The InstanceContext hands callbacks to Notifications; the service is expected at
                // net.tcp port 8731 with no security.
                var factory = new DuplexChannelFactory<IFacadeGatewayListener>(new InstanceContext(notifications), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8731/FacadeGatewayService");
                IFacadeGatewayListener facade = factory.CreateChannel();
                facade.Connect();
                using (var client = new TcpClient("127.0.0.1", GatewayProcess.Port))
                {
                    // Connecting the TCP client first brings the count to 1.
                    Assert.Equal("clients 1", notifications.Next());
                    GatewayProcess.Exchange(client, 1, GatewayServiceTests.RegisterDevice(1, "PLC1"));
                    // The received and sent notices may come in either order, so both are taken
                    // and checked with Contains; frames come as dash-joined hex bytes.
                    string[] frames = { notifications.Next(), notifications.Next() };
                    Assert.Contains("received 00-01-00-00-00-09-01-64-03-E8-04-50-4C-43-31", frames);
                    Assert.Contains("sent 00-01-00-00-00-03-01-64-01", frames);
                }

                // Closing the TCP client brings the count back to 0.
                Assert.Equal("clients 0", notifications.Next());
                // Abort ends the channel without a closing exchange with the service.
                factory.Abort();
            }
        }

        [Fact]
        public void ServiceOpensItsEndpointsAndClosesThemOnSigterm()
        {
            var factory = new ChannelFactory<INetManageService>(new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:8732/NetManageService");
            using (var gateway = new GatewayProcess())
            {
                Assert.True(GatewayProcess.IsListening(GatewayProcess.Port));
                // Any NetManage request other than those configured comes back unchanged, here the
                // single byte 1.
                Assert.Equal(new byte[] { 1 }, factory.CreateChannel().ExecuteNetmanageService(new byte[] { 1 }).Single());

                // After SIGTERM the process has exited, and neither the Modbus port nor any of the
                // three WCF ports accept connections.
                gateway.Stop();
                Assert.True(gateway.HasExited);
                Assert.False(GatewayProcess.IsListening(GatewayProcess.Port));
                Assert.All(new[] { 8731, 8732, 8733 }, port => Assert.False(GatewayProcess.IsListening(port)));
            }
        }

        /// <summary>
        /// Records each notification that the service sends.
        /// </summary>
        [CallbackBehavior(UseSynchronizationContext = false)]
        private class Notifications : INotificationListener
        {
            /// <summary>
            /// Thread-safe queue: callbacks add from service threads, with
            /// UseSynchronizationContext false so they need not wait for the test thread, and Next
            /// takes them in arrival order.
            /// </summary>
            private readonly BlockingCollection<string> _received = new BlockingCollection<string>();

            public void NumberConnectedClientsUpdated(int numberConnectedClients)
            {
                this._received.Add("clients " + numberConnectedClients);
            }

            public void FrameSent(string frame)
            {
                this._received.Add("sent " + frame);
            }

            public void FrameReceived(string frame)
            {
                this._received.Add("received " + frame);
            }

            public string Next(int timeout = 10000)
            {
                string notification;
                // Waits up to timeout ms, 10 seconds by default, and gives null when nothing came,
                // which then fails the Equal or Contains check.
                return this._received.TryTake(out notification, timeout) ? notification : null;
            }
        }
    }
}
