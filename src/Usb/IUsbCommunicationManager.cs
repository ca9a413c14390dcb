namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb
{
    using JaldeMex.Automation.SoMachineBasic.Communication.Modbus.Message.Umas;

    /// <summary>
    /// Exchanges messages with one USB-connected controller. FindUsbDevice chooses the device used
    /// by later requests. In UsbCommunicationManager, ExecuteUmasRequest returns null on failure
    /// instead of throwing, while Read throws TimeoutException when no data arrives within the
    /// buffer timeout.
    /// </summary>
    public interface IUsbCommunicationManager
    {
        /// <summary>
        /// Executes the usb request.
        /// </summary>
        /// <param name="messageToSend">The message to send.</param>
        /// <returns>Message received in response</returns>
        UmasBaseResponse ExecuteUmasRequest(byte[] messageToSend);

        /// <summary>
        /// Find the usb device from its symbolic name
        /// </summary>
        /// <param name="deviceSymbolicName">Symbolic Name of the Usb device</param>
        /// <returns>True is the device is found, else otherwise</returns>
        bool FindUsbDevice(string deviceSymbolicName);

        /// <summary>
        /// Reads a number of bytes from the input buffer of the USB device and writes them into an array at a given offset.
        /// </summary>
        /// <param name="buffer">The array to write the input to.</param>
        /// <param name="offset">The offset in the buffer array to begin writing.</param>
        /// <param name="count">The number of characters to read.</param>
        /// <returns>The number of characters read.</returns>
        int Read(byte[] buffer, int offset, int count);

        /// <summary>
        /// Sets the buffer timeout.
        /// </summary>
        /// <param name="timeout">The buffer timeout.</param>
        void SetBufferTimeout(ushort timeout);

        /// <summary>
        /// Disposes resources if needed
        /// </summary>
        void Dispose();
    }
}
