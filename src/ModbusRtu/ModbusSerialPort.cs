/*
 * Wraps a serial port in an open, exchange and close cycle for each Modbus RTU request.
 * ExecuteModbusRequest opens the port. Opening also reads a character-count setting from the
 * application configuration and turns it into a silent period in milliseconds. The port's stream,
 * the request bytes and that period then go to a new ModbusExecution, whose answer is returned.
 * The port is closed afterwards, so the setting is re-read and the period recomputed on every
 * request, and Dispose releases the port for good.
 */
using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.Resources;
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;

namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.ModbusRtu
{
    public class ModbusSerialPort : IDisposable
    {
        private SerialPort _serialPort;
        /// <summary>
        /// Silent period in whole milliseconds, derived in Open from the next field and the port
        /// settings; it stays 0 until an Open gets as far as computing it.
        /// </summary>
        private int _silentPeriod;
        /// <summary>
        /// Number of character times the silence lasts, parsed with the invariant culture so a
        /// decimal point is expected whatever the machine's locale.
        /// </summary>
        private double _numberOfCharacterTimeToWaitFor;

        private readonly ILogger _logger = LoggerManager.Get("Gateway");

        public ModbusSerialPort(string serialPortName)
        {
            // Fixed at 19200 baud, 8 data bits, no parity and one stop bit; the port is only
            // created here, not opened.
            _serialPort = new SerialPort(
                serialPortName,
                19200,
                Parity.None,
                8,
                StopBits.One
                );
        }

        public byte[] ExecuteModbusRequest(byte[] request)
        {
            try
            {
                Open();
                // A fresh exchange object per request, so nothing carries over between requests
                // except the port and this class's fields.
                var modbus = new ModbusExecution();
                return modbus.ExecuteRequest(GetStream(), request, null, _silentPeriod);
            }
            finally
            {
                // The port is closed after every request, even a failed one or one whose open
                // failed, so it is never held open between requests.
                Close();
            }
        }

        public void Dispose()
        {
            // The field is nulled, so a second Dispose does nothing, and Close skips the null
            // port.
            if (_serialPort != null)
            {
                _serialPort.Dispose();
                _serialPort = null;
            }
        }

        private Stream GetStream()
        {
            // Returns null if the port has been disposed or is closed, and this null is passed on
            // to the exchange. A port that did not open never gets here: Open rethrows its error.
            if ((_serialPort == null) || (_serialPort.IsOpen == false))
            {
                return null;
            }

            return _serialPort.BaseStream;
        }

        private void Open()
        {
            try
            {
                // The port is opened before the setting is parsed, so a parse failure leaves it
                // open until the caller's finally block closes it.
                _serialPort.Open();

                // When the key is present its value is used; otherwise the built-in default string
                // is parsed the same way, with the same logging on failure.
                if (ConfigurationManager.AppSettings.AllKeys.Contains(NonLocalized.NumberOfCharactersToWaitForKey))
                {
                    try
                    {
                        _numberOfCharacterTimeToWaitFor = double.Parse(ConfigurationManager.AppSettings[NonLocalized.NumberOfCharactersToWaitForKey], CultureInfo.InvariantCulture);
                    }
                    catch (ArgumentNullException)
                    {
                        _logger.LogError(NonLocalized.UnableToFindKeyInAppConfig, new object[] { ConfigurationManager.AppSettings[NonLocalized.NumberOfCharactersToWaitForKey] });
                        // Each parse error is logged here and rethrown, then caught again by the
                        // outer catch-all below, which logs it a second time before it reaches the
                        // caller.
                        throw;
                    }
                    catch (FormatException ex)
                    {
                        _logger.LogError(NonLocalized.ErrorDoubleFormatException, new object[] { ConfigurationManager.AppSettings[NonLocalized.NumberOfCharactersToWaitForKey], ex.Message });
                        throw;
                    }
                    catch (OverflowException ex)
                    {
                        _logger.LogError(NonLocalized.ErrorDoubleFormatException, new object[] { ConfigurationManager.AppSettings[NonLocalized.NumberOfCharactersToWaitForKey], ex.Message });
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        _numberOfCharacterTimeToWaitFor = double.Parse(NonLocalized.DefaultNumberOfCharactersToWaitFor, CultureInfo.InvariantCulture);
                    }
                    catch (ArgumentNullException)
                    {
                        _logger.LogError(NonLocalized.UnableToFindKeyInAppConfig, new object[] { NonLocalized.DefaultNumberOfCharactersToWaitFor });
                        throw;
                    }
                    catch (FormatException ex)
                    {
                        _logger.LogError(NonLocalized.ErrorDoubleFormatException, new object[] { NonLocalized.DefaultNumberOfCharactersToWaitFor, ex.Message });
                        throw;
                    }
                    catch (OverflowException ex)
                    {
                        _logger.LogError(NonLocalized.ErrorDoubleFormatException, new object[] { NonLocalized.DefaultNumberOfCharactersToWaitFor, ex.Message });
                        throw;
                    }
                }

                // Compute the silent period
                if (_serialPort.BaudRate > 0)
                {
                    // Only the data bits per character are counted. With a setting of 3.5 at 19200
                    // baud and 8 data bits, 3.5 * 8 * 1000 / 19200 = 1.458, which is rounded up to
                    // 2 ms. The ceiling keeps a fraction from shortening the wait, and the
                    // baud-rate guard above avoids dividing by zero, keeping the previous period
                    // instead.
                    _silentPeriod = Convert.ToInt32(Math.Ceiling(_numberOfCharacterTimeToWaitFor * _serialPort.DataBits * 1000 / _serialPort.BaudRate));
                }

                if (_serialPort.IsOpen)
                {
                    // Drops any bytes left in the driver buffers, so the exchange starts with
                    // empty input and output.
                    _serialPort.DiscardInBuffer();
                    _serialPort.DiscardOutBuffer();
                }

                _logger.LogInfo("Open the Serial channel {0} Done.", new object[] { _serialPort.PortName });
            }
            catch (IOException ioe)
            {
                // An I/O or access error is logged and rethrown, so the caller sees its real cause.
                _logger.LogError("Error while opening serial port {0}: {1}", new object[] { _serialPort.PortName, ioe.Message });
                throw;
            }
            catch (UnauthorizedAccessException unAuthorized)
            {
                _logger.LogError("Error while opening serial port {0}: {1}", new object[] { _serialPort.PortName, unAuthorized.Message });
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including the rethrown parse errors above, is logged once
                // with its message and once in full, then rethrown unchanged.
                _logger.LogError("Error while opening serial port {0}: {1}", new object[] { _serialPort.PortName, e.Message });
                _logger.LogError("Open: Unexpected exception  '{0}'.", new object[] { e });
                throw;
            }
        }

        private void Close()
        {
            if (_serialPort != null)
            {
                // The SerialPort object is kept after closing, so the next request can reopen it
                // with the same settings.
                _serialPort.Close();

                _logger.LogInfo("Close the Serial channel {0} Done.", new object[] { _serialPort.PortName });
            }
        }
    }
}
