namespace JaldeMex.Automation.SoMachineBasic.Common.CommonHelper
{
    #region Using Directives

    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;

    #endregion

    /// <summary>
    /// Lets any object log under the name of its type.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Logs a debug entry under the caller's type name.
        /// </summary>
        public static void LogDebug(this object source, string format, params object[] args)
        {
            LoggerManager.Get(source.GetType().Name).LogDebug(format, args);
        }

        /// <summary>
        /// Logs an information entry under the caller's type name.
        /// </summary>
        public static void LogInfo(this object source, string format, params object[] args)
        {
            LoggerManager.Get(source.GetType().Name).LogInfo(format, args);
        }

        /// <summary>
        /// Logs a warning entry under the caller's type name.
        /// </summary>
        public static void LogWarn(this object source, string format, params object[] args)
        {
            LoggerManager.Get(source.GetType().Name).LogWarn(format, args);
        }

        /// <summary>
        /// Logs an error entry under the caller's type name.
        /// </summary>
        public static void LogError(this object source, string format, params object[] args)
        {
            LoggerManager.Get(source.GetType().Name).LogError(format, args);
        }
    }
}
