namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    #region Using Directives

    using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Events;

    #endregion

    /// <summary>
    /// Delegate describing Frame transfert events
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The Frame event.</param>
    public delegate void FrameEventHandler(object sender, FrameEventArgs e);
}
