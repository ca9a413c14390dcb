namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    #region Using Directives

    using System.Configuration;

    #endregion

    /// <summary>
    /// Settings of the gateway read from the application configuration.
    /// </summary>
    public static class GatewaySettings
    {
        /// <summary>
        /// Gets the path of the run-as helper, the program that starts another in a user session.
        /// </summary>
        public static string RunAsHelperFullPath
        {
            get { return ConfigurationManager.AppSettings["RunAsHelperFullPath"]; }
        }
    }
}
