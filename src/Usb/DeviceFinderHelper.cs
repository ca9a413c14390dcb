/*
 * Finds USB controllers through LibUsbDotNet by testing every registered libusb device against a
 * fixed list of three identification pairs from UsbDeviceIdentification. The static scan returns
 * all matching devices, while the instance search also requires the device's symbolic name to
 * equal a stored identification and returns the first hit or null. The one-argument FindUsbDevice
 * stores the name and then calls the parameterless overload, so that overload reuses whichever
 * name was given last.
 */
namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Usb
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using LibUsbDotNet;
    using LibUsbDotNet.Main;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.USB;

    #endregion

    /// <summary>
    /// Helper to detect Usb device with the expecting symbolic name
    /// </summary>
    public class DeviceFinderHelper : IDeviceFinderHelper
    {
        #region Fields

        /// <summary>
        /// Written only by FindUsbDevice(string); until then it is null, and the parameterless
        /// search then matches only devices whose symbolic name is also null.
        /// </summary>
        private string _deviceIdentification;

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Finds all usb devices.
        /// </summary>
        /// <returns>Usb device list</returns>
        public static List<UsbDevice> FindAllUsbDevices()
        {
            var usbDevicesIdentification = new List<Tuple<int, int>>
                                            {
                                                UsbDeviceIdentification.M221Controller,
                                                UsbDeviceIdentification.Me100Controller,
                                                UsbDeviceIdentification.Me200Controller
                                            };

            var usbDevices = new List<UsbDevice>();
            foreach (Tuple<int, int> deviceTuple in usbDevicesIdentification)
            {
                // The tuple's second element goes into the finder's first constructor argument and
                // the first element into its second.
                var usbFinder = new UsbDeviceFinder(deviceTuple.Item2, deviceTuple.Item1);
                // AllLibUsbDevices is enumerated once per identification pair, and matches are
                // appended in list order, so a device that fits two pairs is added twice.
                usbDevices.AddRange(UsbDevice.AllLibUsbDevices.Where(usbFinder.Check).Select(usb => usb.Device).ToList());
            }

            return usbDevices;
        }

        /// <summary>
        /// Finds Usb device. The symbolic name of the device must be equal to deviceIdentification.
        /// </summary>
        /// <returns>The Usb device</returns>
        public UsbDevice FindUsbDevice()
        {
            ILogger logger = LoggerManager.Get("Gateway");
            var usbDevicesIdentification = new List<Tuple<int, int>>
                                            {
                                                UsbDeviceIdentification.M221Controller,
                                                UsbDeviceIdentification.Me100Controller,
                                                UsbDeviceIdentification.Me200Controller
                                            };

            UsbRegistry usbRegistry = null;
            foreach (Tuple<int, int> deviceTuple in usbDevicesIdentification)
            {
                var usbFinder = new UsbDeviceFinder(deviceTuple.Item2, deviceTuple.Item1);
                // The comparison is case-sensitive, so a name differing only in letter case is not
                // a match.
                usbRegistry =
                    UsbDevice.AllLibUsbDevices.FirstOrDefault(
                        usb => usbFinder.Check(usb) && string.Equals(usb.SymbolicName, this._deviceIdentification, StringComparison.InvariantCulture));
                if (usbRegistry != null)
                {
                    // The first identification pair that yields a match wins, and the later pairs
                    // are not scanned.
                    break;
                }
            }

            if (usbRegistry != null)
            {
                logger.LogInfo("Usb device found  corresponding to symbolic name {0}", _deviceIdentification);
                return usbRegistry.Device;
            }

            logger.LogInfo("No Usb device found corresponding to symbolic name {0}", _deviceIdentification);
            // No exception is thrown when nothing matches, so the caller must check for null.
            return null;
        }

        /// <summary>
        /// Finds Usb device. The symbolic name of the device must be equal to deviceIdentification.
        /// </summary>
        /// <param name="deviceSymbolicName">Usb device Symbolic Name</param>
        /// <returns>The Usb device</returns>
        public UsbDevice FindUsbDevice(string deviceSymbolicName)
        {
            // This overwrites the stored name, so later parameterless calls search for this device
            // as well.
            _deviceIdentification = deviceSymbolicName;
            return FindUsbDevice();
        }

        #endregion
    }
}
