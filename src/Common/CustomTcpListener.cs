namespace JaldeMex.Automation.SoMachineBasic.Common.CommonUtility.Network
{
    #region Using Directives

    using System.Net;
    using System.Net.Sockets;

    #endregion

    /// <summary>
    /// A TCP listener that tells whether it is listening.
    /// </summary>
    public class CustomTcpListener : TcpListener
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTcpListener"/> class.
        /// </summary>
        /// <param name="localaddr">The local address to listen on.</param>
        /// <param name="port">The port to listen on.</param>
        public CustomTcpListener(IPAddress localaddr, int port)
            : base(localaddr, port)
        {
        }

        /// <summary>
        /// Gets a value indicating whether the listener is listening.
        /// </summary>
        public bool IsActive
        {
            get { return this.Active; }
        }
    }
}
