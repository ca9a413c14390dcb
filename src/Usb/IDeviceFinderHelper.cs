namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb
{
    using LibUsbDotNet;

    /// <summary>
    /// IDeviceFinderHelper interface
    /// Provide the call to find usb device
    /// </summary>
    public interface IDeviceFinderHelper
    {
        /// <summary>
        /// Find Usb device.
        /// </summary>
        /// <returns>The Usb device</returns>
        UsbDevice FindUsbDevice();

        /// <summary>
        /// Find Usb device.
        /// </summary>
        /// <param name="deviceSymbolicName">Usb device Symbolic Name</param>
        /// <returns>The Usb device</returns>
        UsbDevice FindUsbDevice(string deviceSymbolicName);
    }
}
