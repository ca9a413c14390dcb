/*
 * Performs one Modbus RTU exchange over a Stream: flush, an optional silent period, write, another
 * optional silent period, then read the answer. The read strategy depends on the request. Function
 * code 0x5A reads a 4-byte header and whatever follows it, and a given response size reads exactly
 * that many bytes. A function code listed in KnownFunctionAndLengthPosition reads a header and
 * then the byte count it announces plus the CRC, and any other request reads until the stream ends
 * or a read times out. The read timeouts are static, so all instances share them, and each path
 * sets the stream's ReadTimeout before reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

#pragma warning disable 1591

namespace JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer.ModbusRtu
{
    public class ModbusExecution
    {

        /// <summary>
        /// Maps a function code to the index of the byte count in its normal response. Every listed
        /// code uses index 2, just after the address and function code bytes, and the key is the
        /// request's function code.
        /// </summary>
        private static readonly Dictionary<int, int> KnownFunctionAndLengthPosition =
            new Dictionary<int, int> {
                         {0x01, 2},
                         {0x02, 2},
                         {0x03, 2},
                         {0x04, 2},
                         {0x14, 2},
                         {0x64, 2}};

        /// <summary>
        /// The value -1 marks a timeout as unset. Each getter replaces it with its default on first
        /// use: 2000 ms here and 3000 ms below.
        /// </summary>
        private const int NoTimeoutDefined=-1;
        private static int _readBufferTimeout = NoTimeoutDefined;
       
        private static int ReadBufferTimeout
        {
            get
            {
                if (_readBufferTimeout == NoTimeoutDefined)
                {
                    _readBufferTimeout = 2000;
                }
                return _readBufferTimeout;
            }
        }

        /// <summary>
        /// This timeout applies only when no response size is given and the function code is not
        /// listed. The listed-code path sets ReadTimeout back to 2000 ms before reading.
        /// </summary>
        private static int _readBufferTimeoutForUnknownSize = NoTimeoutDefined;
        
        private static int ReadBufferTimeOutForUnknownSize
        {
            get
            {
                if (_readBufferTimeoutForUnknownSize == NoTimeoutDefined)
                {
                    _readBufferTimeoutForUnknownSize = 3000;
                }
                return _readBufferTimeoutForUnknownSize; 
            }
        }


        /// <summary>
        /// Returns null without reading when the stream cannot be written. The request must hold at
        /// least two bytes, since request[1] is read as the function code. A silentPeriod of zero
        /// or less skips both waits, and a positive value sleeps that many milliseconds before and
        /// after the write.
        /// </summary>
        public byte[] ExecuteRequest(Stream stream, byte[] request, int? responseSize, int silentPeriod)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            byte[] response = null;

            if (stream.CanWrite)
            {
                stream.Flush();
                if (silentPeriod > 0)
                {
                    Thread.Sleep(silentPeriod);
                }

                stream.Write(request, 0, request.Length);
                if (silentPeriod > 0)
                {
                    Thread.Sleep(silentPeriod);
                }

                byte requestFunctionCode = request[1];

                if (requestFunctionCode == 0x5A)
                {
                    stream.ReadTimeout = ModbusExecution.ReadBufferTimeout;

                    // The header read is forced, so a timeout or an early end of stream before
                    // four bytes propagates. The rest is read leniently, up to 1024 bytes, so a
                    // reply of 4 + 10 bytes comes back as 14 bytes.
                    IEnumerable<byte> rawResponse = Read(stream, 4, true);
                    IEnumerable<byte> remainingResponse = Read(stream, 1024, false);

                    response = rawResponse.Concat(remainingResponse).ToArray();
                }
                else
                {
                    stream.ReadTimeout = responseSize != null
                                             ? ModbusExecution.ReadBufferTimeout
                                             : ModbusExecution.ReadBufferTimeOutForUnknownSize;

                    if (responseSize != null)
                    {
                        int bytesReadCounter = 0;
                        response = new byte[responseSize.Value];
                        try
                        {
                            bool resultIsValid = false;
                            do
                            {
                                // Stream.Read may return fewer bytes than asked, so reads repeat
                                // until responseSize bytes are in. On a timeout the stream is
                                // flushed and the exception rethrown; an ended stream throws.
                                int bytesRead = stream.Read(response, bytesReadCounter, response.Length - bytesReadCounter);
                                if (bytesRead == 0)
                                {
                                    throw new EndOfStreamException();
                                }

                                bytesReadCounter += bytesRead;

                                if (bytesReadCounter == response.Length)
                                {
                                    resultIsValid = true;
                                }
                            }
                            while(!resultIsValid);
                        }
                        
                        catch (TimeoutException)
                        {
                            stream.Flush();
                            throw;
                        }
                    }
                    else
                    {
                        try
                        {
                            // For a request 01 03 ..., function 0x03 maps to index 2.
                            // ReadAnswerEndingWithLengthInHeader returns null when the reply's
                            // address or function code does not match.
                            if (request.Length>2 && KnownFunctionAndLengthPosition.ContainsKey(request[1]))
                            {
                                stream.ReadTimeout = ModbusExecution.ReadBufferTimeout;

                                response = ReadAnswerEndingWithLengthInHeader(stream, request,
                                                                              KnownFunctionAndLengthPosition[
                                                                                  request[1]]);
                            }
                            else
                            {
                                response = ReadAnswerEndingWithTimeOut(stream);
                            } 
                        }
                        catch (TimeoutException)
                        {
                            throw;
                        }
                        finally
                        {
                            // The flush runs whether the read succeeded, returned null or threw.
                            stream.Flush();
                        }
                    }
                }
            }

            return response;
        }


        /// <summary>
        /// Reads up to count bytes. With forceTheLength, a timeout or the end of the stream
        /// propagates. Otherwise the end of the stream or a timeout after any data stops reading,
        /// and a timeout with no data is retried up to three times, 100 ms apart. The result is
        /// trimmed to what arrived, so 10 of 1024 bytes gives a 10-byte array.
        /// </summary>
        private static IEnumerable<byte> Read(Stream stream, int count, bool forceTheLength)
        {
            byte[] response = new byte[count];

            int read = 0;
            var remainingAttempts = 3; 

            while (read != count && remainingAttempts > 0)
            {
                try
                {
                    int bytesRead = stream.Read(response, read, count - read);
                    if (bytesRead == 0)
                    {
                        if (forceTheLength)
                        {
                            throw new EndOfStreamException();
                        }

                        // End of stream stops the lenient read at once and keeps what has arrived.
                        remainingAttempts = 0;
                    }

                    read += bytesRead;
                }

                catch (TimeoutException)
                {
                    if (!forceTheLength)
                    {
                        if (read > 0)
                        {
                            remainingAttempts = 0;
                        }
                        else
                        {
                            // With ReadTimeout at 2000 ms, three empty timeouts cost about 3 ×
                            // (2000 + 100) = 6300 ms before an empty array is returned.
                            remainingAttempts--;
                            Thread.Sleep(100);
                        }
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            if ((read != count) && (!forceTheLength))
            {
                byte[] shortenedResponse = new byte[read];
                Array.Copy(response, 0, shortenedResponse, 0, read);
                response = shortenedResponse;
            }

            return response;
        }


        private static byte[] ReadAnswerEndingWithLengthInHeader(Stream stream, byte[] request, int lengthPosition)
        {
            List<byte> allResponseBytes = new List<byte>();

            // Returns null for bad arguments before touching the stream.
            if ((request == null) || (request.Length < 2) || (stream == null) || (lengthPosition < 2))
            {
                return null;
            }

            int modbusAddress = request[0];
            int functionCode = request[1];

            byte[] tmpResponse = new byte[lengthPosition + 1];

            ReadOnStream(stream, tmpResponse);


            allResponseBytes.AddRange(tmpResponse);

            // On a mismatch null is returned after the header has been consumed, which leaves the
            // rest of the reply on the stream for the caller's flush.
            if (modbusAddress != tmpResponse[0])
            {
                return null;
            }

            if ((functionCode != tmpResponse[1]) && functionCode + 128 != tmpResponse[1])
            {
                return null;
            }


            // With lengthPosition 2 and header 01 03 04, 4 + 2 = 6 more bytes are read, 9 in
            // total. An exception response holds the exception code there, so only the CRC follows.
            int responseLength = functionCode == tmpResponse[1] ? tmpResponse[lengthPosition] : 0;

            // Two extra bytes cover the CRC. The count is a single byte, so at most 255 + 2 bytes
            // follow the header.
            tmpResponse = new byte[responseLength + 2];

            ReadOnStream(stream, tmpResponse);

            allResponseBytes.AddRange(tmpResponse);

            return allResponseBytes.ToArray();
        }


        /// <summary>
        /// A read timeout ends the answer rather than failing it, so each reply on this path waits
        /// one full ReadTimeout (3000 ms) after its last byte unless the stream ends first. An
        /// empty array means nothing arrived.
        /// </summary>
        private static byte[] ReadAnswerEndingWithTimeOut(Stream stream)
        {
            byte[] result;
            List<byte> response = new List<byte>();

            try
            {
                while (true)
                {
                    int readValue = stream.ReadByte();

                    if (readValue == -1)
                    {
                        break;
                    }

                    response.Add((byte)readValue);
                }
            }
            catch (TimeoutException)
            {
                stream.Flush();
            }
            finally
            {
                result = response.ToArray();
            }

            return result;
        }

        /// <summary>
        /// Fills the buffer over as many reads as needed. A timeout always propagates, even after
        /// partial data, and the end of the stream before the buffer is full throws.
        /// </summary>
        private static void ReadOnStream(Stream stream, byte[] tmpResponse)
        {
            int bytesRead = 0;
            bool responseComplete = false;

            do
            {
                try
                {
                    // An early end of stream throws rather than returning a short buffer, because
                    // ReadAnswerEndingWithLengthInHeader indexes the header bytes directly.
                    int count = stream.Read(tmpResponse, bytesRead, tmpResponse.Length - bytesRead);
                    if (count == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    bytesRead += count;
                    if (bytesRead == tmpResponse.Length)
                    {
                        responseComplete = true;
                    }
                }
                catch (TimeoutException)
                {
                    if (bytesRead > 0)
                    {
                        responseComplete = true;
                    }

                    throw;
                }
            }
            while (!responseComplete);
        }
    }
}
