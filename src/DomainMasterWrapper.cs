/*
 * Hosts a ModbusMaster behind a MarshalByRefObject so that another AppDomain can call it through a
 * proxy. Initialize may create a logger manager and then builds the master over a USB
 * communication manager, and CreateNewMaster can replace that master later. The forwarding methods
 * return null or false, or do nothing, while no master exists, both before Initialize and after
 * Dispose. Dispose releases the master and the logger manager and clears both fields.
 */
using System;

using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb;

namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    [Serializable]
    public class DomainMasterWrapper : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Created by Initialize only outside the default AppDomain, and at most once while the
        /// field stays non-null. Dispose disposes and clears it.
        /// </summary>
        private LoggerManager _loggerManager;


        #region Destructor

        ~DomainMasterWrapper()
        {
            this.Dispose(false);
        }

        #endregion


        #region Public method

        /// <summary>
        /// Initialize depend on AppDomain.
        /// Allow to set the ModbusTcpLogger in the current domain.
        /// </summary>
        public void Initialize(Type loggerManager)
        {
            if (!AppDomain.CurrentDomain.IsDefaultAppDomain() && this._loggerManager == null)
            {
                // The type needs a parameterless constructor. A type that is not a LoggerManager
                // leaves the field null because of the as cast.
                this._loggerManager = Activator.CreateInstance(loggerManager) as LoggerManager;
            }

            this.CreateNewMaster();
        }

        /// <summary>
        /// Returning null gives the remoting lease no expiry, so a proxy held in another domain
        /// keeps reaching this object.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// A master created before is disposed first, so its USB connection is released.
        /// </summary>
        public void CreateNewMaster()
        {
            if (this.Master != null)
            {
                this.Master.Dispose();
            }

            this.Master = new ModbusMaster(new UsbCommunicationManager(new DeviceFinderHelper()));
        }

        public ModbusMaster Master { get; private set; }

        /// <summary>
        /// Forwards call to inner object
        /// </summary>
        /// <param name="request">the UMAS request to execute</param>
        /// <returns>the UMAS response</returns>
        public byte[] ExecuteRequest(byte[] request)
        {
            return this.Master != null ? this.Master.ExecuteRequest(request) : null;
        }

        public bool TreatRegisterDeviceRequest(byte[] modbusMessage)
        {
            return this.Master != null && this.Master.TreatRegisterDeviceRequest(modbusMessage);
        }

        public void SetTimeout(byte[] tcpFrameId)
        {
            if (this.Master != null)
            {
                this.Master.SetTimeout(tcpFrameId);
            }
        }

        #endregion


        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
            GC.Collect();
        }


        protected virtual void Dispose(bool disposing)
        {
            if (this.Master != null)
            {
                this.Master.Dispose();
                // Nulling the master makes the forwarding methods return null or false afterwards,
                // and a second Dispose skips this step.
                this.Master = null;
            }

            if (this._loggerManager != null)
            {
                this._loggerManager.Dispose();
            }

            this._loggerManager = null;
        }

        #endregion

    }
}
