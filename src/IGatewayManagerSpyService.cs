namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    #region Using Directives

    using System.ServiceModel;

    #endregion

    /// <summary>
    ///   Defines the gateway manager spy service.
    /// </summary>
    [ServiceContract]
    public interface IGatewayManagerSpyService
    {
        /// <summary>
        /// This methon is used to start a gateway service session on other sessions than session 0 if it is not already running
        /// </summary>
        /// <param name="sessionId">Session Id</param>
        [OperationContract]
        void StartGatewayManagerIfNotRunning(int sessionId);
    }
}
