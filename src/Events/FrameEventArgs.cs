/*
 * Event data carrying a frame as hyphenated hex text, built once at construction, so bytes 0x01
 * and 0x03 become "01-03".
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Events
{
    public class FrameEventArgs : EventArgs
    {
        private readonly string _frame;


        #region Constructor

        public FrameEventArgs(IEnumerable<byte> message)
        {
            this._frame = BitConverter.ToString(message.ToArray());
        }

        #endregion


        #region Properties

        public string Frame { get { return this._frame; } }

        #endregion

    }
}
