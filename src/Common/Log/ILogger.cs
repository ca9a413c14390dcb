namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log
{
    /// <summary>
    /// Writes log entries under one logger name. The format and its arguments follow
    /// string.Format.
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// Logs a debug entry.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The format arguments.</param>
        void LogDebug(string format, params object[] args);

        /// <summary>
        /// Logs an information entry.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The format arguments.</param>
        void LogInfo(string format, params object[] args);

        /// <summary>
        /// Logs a warning entry.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The format arguments.</param>
        void LogWarn(string format, params object[] args);

        /// <summary>
        /// Logs an error entry.
        /// </summary>
        /// <param name="format">The message format.</param>
        /// <param name="args">The format arguments.</param>
        void LogError(string format, params object[] args);
    }
}
