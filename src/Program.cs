namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    #region Using Directives

    using System.ServiceProcess;

    #endregion

    /// <summary>
    /// Entry point of the gateway service.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the gateway as a service.
        /// </summary>
        public static void Main()
        {
            ServiceBase.Run(new FacadeGatewayService());
        }
    }
}
