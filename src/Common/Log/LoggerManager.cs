namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log
{
    #region Using Directives

    using System;
    using System.Globalization;

    #endregion

    /// <summary>
    /// Hands out the loggers of one AppDomain. Each entry is one line on standard output: time,
    /// level, logger name and message.
    /// </summary>
    public class LoggerManager : IDisposable
    {
        private static readonly LoggerManager DomainInstance = new LoggerManager();

        /// <summary>
        /// Gets the logger manager of the current AppDomain.
        /// </summary>
        public static LoggerManager Instance
        {
            get { return LoggerManager.DomainInstance; }
        }

        /// <summary>
        /// Gets the logger with the given name.
        /// </summary>
        /// <param name="name">The logger name written in each entry.</param>
        /// <returns>The logger</returns>
        public static ILogger Get(string name)
        {
            return new ConsoleLogger(name);
        }

        /// <summary>
        /// Writes out what is still buffered.
        /// </summary>
        public void Dispose()
        {
            Console.Out.Flush();
        }

        /// <summary>
        /// Writes the entries of one logger name to standard output.
        /// </summary>
        private class ConsoleLogger : ILogger
        {
            private readonly string _name;

            public ConsoleLogger(string name)
            {
                this._name = name;
            }

            public void LogDebug(string format, params object[] args)
            {
                this.Write("DEBUG", format, args);
            }

            public void LogInfo(string format, params object[] args)
            {
                this.Write("INFO", format, args);
            }

            public void LogWarn(string format, params object[] args)
            {
                this.Write("WARN", format, args);
            }

            public void LogError(string format, params object[] args)
            {
                this.Write("ERROR", format, args);
            }

            private void Write(string level, string format, object[] args)
            {
                // Without arguments the format is the message itself, braces included.
                string message = args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}", DateTime.Now, level, this._name, message);
            }
        }
    }
}
