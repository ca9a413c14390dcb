namespace JaldeMex.Automation.SoMachineBasic.Services.ProcessExecutionExtension
{
    #region Using Directives

    using System.Collections.Generic;
    using System.Diagnostics;

    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;

    #endregion

    /// <summary>
    /// Starts an application in a user session through the run-as helper.
    /// </summary>
    public class ApplicationLauncher
    {
        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        /// <summary>
        /// Starts the run-as helper in the working directory, with the session id, the
        /// application's path and its arguments.
        /// </summary>
        /// <param name="sessionId">The session to start the application in.</param>
        /// <param name="runAsHelperFullPath">The run-as helper.</param>
        /// <param name="applicationFullPath">The application to start.</param>
        /// <param name="workingDirectory">The working directory.</param>
        /// <param name="arguments">The application's arguments.</param>
        /// <param name="environment">Variables added to the helper's environment; null adds none.</param>
        public void StartApplication(int sessionId, string runAsHelperFullPath, string applicationFullPath, string workingDirectory, string arguments, IDictionary<string, string> environment)
        {
            var startInfo = new ProcessStartInfo(runAsHelperFullPath, string.Format("{0} \"{1}\" {2}", sessionId, applicationFullPath, arguments));
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = workingDirectory;
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> variable in environment)
                {
                    startInfo.EnvironmentVariables[variable.Key] = variable.Value;
                }
            }

            this._logger.LogInfo("Start {0} {1}", startInfo.FileName, startInfo.Arguments);
            Process.Start(startInfo);
        }
    }
}
