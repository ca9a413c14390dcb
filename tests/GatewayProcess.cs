/*
 * Starts the gateway service as a child mono-service process and gives the tests ways to talk to
 * it. The constructor starts the process with its own lock file and redirected output. It then
 * polls the TCP port until a connection succeeds, and waits for the log line showing that probe
 * connection was closed. A background reader appends output lines to a buffer guarded by a lock,
 * which Output and WaitForOutput read. Static helpers frame Modbus TCP requests, read exact
 * lengths and detect a close by the server, while Dispose stops the service by SIGTERM, kills it
 * if it still runs, and deletes the lock file.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Tests
{
    #region Using Directives

    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    #endregion

    /// <summary>
    /// The gateway service started as the README says: mono-service with the stand-in controllers
    /// named, in the build output folder.
    /// </summary>
    public sealed class GatewayProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        /// <summary>
        /// A new GUID name for each instance, so services started by different tests never share a
        /// lock file; Dispose deletes it.
        /// </summary>
        private readonly string _lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock");

        public GatewayProcess()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // --no-daemon keeps the service in the foreground as this child process, so its
            // standard output can be read and its Id used by Stop.
            var startInfo = new ProcessStartInfo("mono-service", "--no-daemon -l:" + this._lockFile + " ModbusTcpServer.exe");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.WorkingDirectory = folder;
            // MONO_PATH makes Mono look for assemblies in the build output folder, where
            // ModbusTcpServer.exe sits beside the tests.
            startInfo.EnvironmentVariables["MONO_PATH"] = folder;
            // Names the controllers that the USB layer reports as plugged in; the tests expect
            // PLC1 and PLC2 to be found and PLC9 not.
            startInfo.EnvironmentVariables["LIBUSB_STANDIN_DEVICES"] = "PLC1;PLC2";
            this._process = Process.Start(startInfo);
            // Output events arrive on another thread, so every append and every read of the buffer
            // takes the same lock.
            this._process.OutputDataReceived += (sender, e) => { lock (this._output) { this._output.AppendLine(e.Data); } };
            this._process.BeginOutputReadLine();
            // Up to 300 tries 100 ms apart, about 30 seconds; if the port never opens, the loop
            // just ends and nothing is thrown here.
            for (int attempt = 0; attempt < 300 && !IsListening(Port); attempt++)
            {
                Thread.Sleep(100);
            }

            // The probe above is a client too: its count must be over before a test begins.
            this.WaitForOutput("Closing TCP client connection", 10000);
        }

        public static int Port
        {
            // Read from the service's own config file on each call, so the tests and the service
            // use the same port.
            get { return int.Parse(Setting("TcpPort")); }
        }

        public string Output
        {
            get { lock (this._output) { return this._output.ToString(); } }
        }

        public bool HasExited
        {
            get { return this._process.HasExited; }
        }

        public static string Setting(string key)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ModbusTcpServer.exe");
            // Opens ModbusTcpServer.exe.config from the output folder rather than the test
            // runner's config, so settings match what the service reads.
            return ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings[key].Value;
        }

        public static bool IsListening(int port)
        {
            try
            {
                // A finished connect means the port accepts; the client is closed at once, but the
                // service still counts it as a client.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Sends one Modbus TCP request, with protocol id 0, and returns the whole answer frame.
        /// </summary>
        public static byte[] Exchange(TcpClient client, ushort transactionId, params byte[] pdu)
        {
            NetworkStream stream = client.GetStream();
            // MBAP header: transaction id big-endian, protocol id 0, then the PDU length
            // big-endian; the pdu given starts with the unit id, so the length includes it, e.g.
            // id 0x1234 and a 6-byte pdu give 12 34 00 00 00 06.
            byte[] header = { (byte)(transactionId >> 8), (byte)transactionId, 0, 0, (byte)(pdu.Length >> 8), (byte)pdu.Length };
            stream.Write(header.Concat(pdu).ToArray(), 0, header.Length + pdu.Length);
            // Reads the 6-byte answer header first, then as many bytes as its length field says; a
            // length of 3 gives a 9-byte frame in all.
            byte[] answer = ReadExactly(stream, 6);
            return answer.Concat(ReadExactly(stream, (answer[4] << 8) | answer[5])).ToArray();
        }

        /// <summary>
        /// Tells whether the server closed the connection: end of stream or a reset.
        /// </summary>
        public static bool IsClosedByServer(TcpClient client)
        {
            // A 5-second wait tells a live but silent connection apart from a closed one.
            client.ReceiveTimeout = 5000;
            try
            {
                // 0 bytes read means the server ended the stream; a byte received means the
                // connection is still open.
                return client.GetStream().Read(new byte[1], 0, 1) == 0;
            }
            catch (IOException e)
            {
                // An IOException with no socket cause, or with any socket error other than a
                // timeout (a reset, say), counts as closed; only a timeout means the connection
                // stayed open.
                return !(e.InnerException is SocketException) || ((SocketException)e.InnerException).SocketErrorCode != SocketError.TimedOut;
            }
        }

        public bool WaitForOutput(string text, int milliseconds)
        {
            var watch = Stopwatch.StartNew();
            // Polls every 50 ms until the text shows up or the time is used up.
            while (!this.Output.Contains(text) && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(50);
            }

            // Checks once more after the loop, so text that arrived during the last sleep still
            // counts.
            return this.Output.Contains(text);
        }

        /// <summary>
        /// Stops the service as the system does, by SIGTERM.
        /// </summary>
        public void Stop()
        {
            // Waits for the kill command itself, then gives the service up to 30 seconds to shut
            // down.
            Process.Start("kill", "-TERM " + this._process.Id).WaitForExit();
            this._process.WaitForExit(30000);
        }

        public void Dispose()
        {
            // Tries a graceful SIGTERM first, and kills below only if the process outlived the
            // 30-second wait.
            if (!this._process.HasExited)
            {
                this.Stop();
            }

            if (!this._process.HasExited)
            {
                this._process.Kill();
            }

            File.Delete(this._lockFile);
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            // Stream.Read may return fewer bytes than asked, so this loops until count bytes are
            // in; 0 means the peer closed mid-frame, which throws.
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }

                read += n;
            }

            return buffer;
        }
    }
}
