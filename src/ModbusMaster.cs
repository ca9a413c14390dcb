/*
 * Passes raw Modbus requests from the TCP side to a USB device as UMAS exchanges, through an
 * IUsbCommunicationManager that it owns. ExecuteRequest appends a CRC and returns the response
 * frame. TreatRegisterDeviceRequest picks the USB device and its buffer timeout from a register
 * device message, and SetTimeout can change that timeout from an MBAP header. Dispose releases the
 * manager and clears the field, so the object is not usable afterwards.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Data;
using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message.Umas;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb;
using JaldeMex.Automation.SoMachineBasic.Communication.Modbus;
using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message;

using Unme.Common;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.ModbusRtu;
using ILogger = JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log.ILogger;
using ModbusRequestGenerator = JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.ModbusRtu.ModbusRequestGenerator;


namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer
{
    public class ModbusMaster : IDisposable
    {
        #region Private Fields

        private IUsbCommunicationManager _usbCommunicationManager;

        #endregion

        #region Destructor

        ~ModbusMaster()
        {
            this.Dispose(false);
        }

        #endregion

        #region Construction

        public ModbusMaster(IUsbCommunicationManager usbCommunicationManager)
        {
            if (usbCommunicationManager == null)
            {
                throw new ArgumentNullException("usbCommunicationManager");
            }

            this._usbCommunicationManager = usbCommunicationManager;
        }

        #endregion

        #region public Method

        /// <summary>
        /// Adds the CRC to the raw request and sends it as a UMAS request through the USB communication manager.
        /// </summary>
        /// <param name="request">raw request</param>
        /// <returns>the raw answer</returns>
        public byte[] ExecuteRequest(byte[] request)
        {
            ILogger logger = LoggerManager.Get("Gateway");

            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            byte[] response = null;


            // A request of two bytes or fewer is not sent and gives null, and so does a null UMAS
            // response. DomainMasterWrapper.ExecuteRequest passes that null on to its caller.
            if (request.Length > 2)
            {
                try
                {
                    // The CRC is appended here, so callers pass the request without it.
                    request = ModbusRequestGenerator.AddCrc(request);

                    UmasBaseResponse fullResponse = this._usbCommunicationManager.ExecuteUmasRequest(request);
                    if (fullResponse != null)
                    {
                        response = fullResponse.MessageFrame;
                    }
                }
                catch (TimeoutException tex)
                {
                    // The logged request already carries the CRC, and the exception still reaches
                    // the caller.
                    logger.LogError("Timeout while executing modbus request {0}: {1} ({2})", BitConverter.ToString(request), request.Join(","), tex);

                    throw;
                }
            }
            return response;

        }

        /// <summary>
        /// Reads the register device message, applies its buffer timeout,
        /// then looks for the USB device with the given symbolic name.
        /// </summary>
        public bool TreatRegisterDeviceRequest(byte[] modbusMessage)
        {
            ILogger logger = LoggerManager.Get("Gateway");

            logger.LogInfo(modbusMessage.Join(","));

            var registerDeviceMessage = new RegisterDeviceMessage<ModbusCollection>();
            // Initialize parses the whole message, and its Data bytes are then decoded as UTF-8 to
            // give the symbolic name.
            registerDeviceMessage.Initialize(modbusMessage);

            var encoding = new UTF8Encoding();
            string symbolicName = encoding.GetString(registerDeviceMessage.Data.NetworkBytes);

            // The timeout is applied before the device search, so it stays set even when
            // FindUsbDevice returns false.
            this._usbCommunicationManager.SetBufferTimeout(registerDeviceMessage.BufferTimeout);

            logger.LogInfo("Register USB device, symbolic name = {0}", symbolicName);

            return this._usbCommunicationManager.FindUsbDevice(symbolicName);
        }

        public void SetTimeout(byte[] mbapHeader)
        {
            // Bytes 2 and 3 of the header are read in the machine's byte order, so on a
            // little-endian machine the bytes E8 03 give 0x03E8 and 1000 is passed on. The values
            // 0x0000 and 0xFFFF leave the current timeout unchanged. The header must be at least
            // four bytes long.
            ushort protocolIdentifier = BitConverter.ToUInt16(mbapHeader, 2);

            switch (protocolIdentifier)
            {
                case 0x0000:
                case 0xFFFF:
                    break;
                default:
                    this._usbCommunicationManager.SetBufferTimeout(protocolIdentifier);
                    break;
            }
        }

        #endregion

        #region IDisposable Members


        public void Dispose()
        {
            this.Dispose(true);
        }


        /// <summary>
        /// The finalizer path does nothing here, because the manager is released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && (this._usbCommunicationManager != null))
            {
                this._usbCommunicationManager.Dispose();
                this._usbCommunicationManager = null;
            }
        }

        #endregion
    }
}
