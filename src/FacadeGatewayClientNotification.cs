namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    #region Using Directives

    using System.Runtime.Serialization;
    using System.ServiceModel;

    using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Events;

    #endregion

    /// <summary>
    ///   Specifies the server status.
    /// </summary>
    public enum ServerStatus
    {
        /// <summary>
        ///   The server is starting.
        /// </summary>
        [EnumMember]
        Starting = 0,

        /// <summary>
        ///   The server is running.
        /// </summary>
        [EnumMember]
        Started = 1,

        /// <summary>
        ///   The server is stopped.
        /// </summary>
        [EnumMember]
        Stopped = 2
    }

    /// <summary>
    ///   Defines a communication contract for the MAC gateway facade.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IFacadeGatewayClientNotification))]
    public interface IFacadeGatewayService
    {
        /// <summary>
        ///   Registers the client to receive frames send by, and received from, the MAC.
        /// </summary>
        [OperationContract]
        void Connect();

        /// <summary>
        ///   Unregisters the client to stop receiving frames send by, and received from, the MAC.
        /// </summary>
        [OperationContract]
        void Disconnect();
    }

    /// <summary>
    ///   Allow to communicate Frame to a client
    /// </summary>
    [ServiceContract]
    public interface IFacadeGatewayClientNotification
    {
        #region Public Methods and Operators

        /// <summary>
        /// This method is used to indicate the client the number of connected clients of the Gateway Service facade
        /// </summary>
        /// <param name="numberConnectedClients">
        /// The number of connected clients
        /// </param>
        [OperationContract]
        void NumberConnectedClientsUpdated(int numberConnectedClients);

        /// <summary>
        /// This method is used to indicate the client a frame has been send by the TCP/IP client
        /// </summary>
        /// <param name="frame">Frame content in a string format</param>
        [OperationContract]
        void FrameSent(string frame);

        /// <summary>
        /// This method is used to indicate the client a frame is ready to be sent to the TCP/IP client
        /// </summary>
        /// <param name="frame">Frame content in a string format</param>
        [OperationContract]
        void FrameReceived(string frame);

        #endregion
    }
}
