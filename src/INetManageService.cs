namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    #region Using Directives

    using System.Collections.Generic;
    using System.ServiceModel;

    #endregion

    /// <summary>
    ///   Defines the net manage service.
    /// </summary>
    [ServiceContract]
    public interface INetManageService
    {
        /// <summary>
        /// This method is used to execute the net manage commands
        /// </summary>
        /// <param name="requestPdu">Request PDU</param>
        /// <returns>Response PDU</returns>
        [OperationContract]
        List<byte[]> ExecuteNetmanageService(byte[] requestPdu);

        /// <summary>
        /// This method is used to execute the net manage commands on a device identified by it symbolic name.
        /// </summary>
        /// <param name="symbolicName">The symbolic name of device.</param>
        /// <param name="requestPdu">Request PDU</param>
        /// <returns>Response PDU</returns>
        [OperationContract]
        Dictionary<string, byte[]> ExecuteNetmanageServiceBySymbolic(string symbolicName, byte[] requestPdu);
    }
}
