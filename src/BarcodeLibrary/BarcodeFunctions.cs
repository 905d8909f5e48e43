/*
 * Device commands built on SymbolCommunication. Each public method opens the port, sends a short
 * command (Send adds the CRC), reads one reply and closes the port in a finally block, so an
 * exception in the exchange does not leave the port open. Replies count only when their first byte
 * is 0x06 and they are long enough for the fields read; otherwise the query methods return null.
 * GetBarcodes adds retries and parses length-prefixed records, each ending in a packed four-byte
 * timestamp decoded by ExtractPackedTimestamp. Every call opens the same SerialPort, so calls on
 * one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace BarcodeLibrary
{
    public class BarcodeFunctions
    {
        /// <summary>
        /// The one connection all commands use; its CodeTypes table also names barcode types in
        /// GetBarcodes.
        /// </summary>
        private SymbolCommunication symbolBaseComm;

        public BarcodeFunctions(string portName)
        {
            this.symbolBaseComm = new SymbolCommunication(portName);
        }

        public InterrogateResponse Interrogate()
        {
            InterrogateResponse interrogateResponse = null;

            // Open sits outside the try, so if it throws there is nothing to close and the
            // exception goes straight to the caller.
            symbolBaseComm.Open();

            byte[] interrogateCommand = new byte[] { 0x01, 0x02, 0x00 };

            PortData responseBuffer;
            try
            {
                symbolBaseComm.Send(new PortData(interrogateCommand, interrogateCommand.Length));

                // Receive throws TimeoutException when nothing arrives within the read timeout;
                // the finally still closes the port before the exception propagates.
                responseBuffer = symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }

            // Needs at least 22 bytes and a leading 0x06. Anything else returns null, which
            // Program treats as "no device here".
            if (responseBuffer.NumBytes > 21 && responseBuffer.Bytes[0] == 0x06)
            {
                interrogateResponse = new InterrogateResponse();

                for (int i = 4; i < 12; i++)
                {
                    // Eight bytes become 16 lowercase hex digits, two per byte, so 0x0A then 0xFF
                    // gives "0aff". The += starts from null, which C# string concatenation treats
                    // as empty.
                    interrogateResponse.SerialNumber += String.Format("{0:x2}", responseBuffer.Bytes[i]);
                }

                // Bytes 12 to 19 are read as eight ASCII characters.
                interrogateResponse.SoftwareVersion += Encoding.ASCII.GetString(responseBuffer.Bytes, 12, 8);


            }

            return interrogateResponse;
        }

        public void PowerDown()
        {
            symbolBaseComm.Open();

            byte[] powerDownCommand = new byte[] { 0x05, 0x02, 0x00 };

            try
            {
                symbolBaseComm.Send(new PortData(powerDownCommand, powerDownCommand.Length));

                // The reply is read only to wait for the device and is not checked, so a rejected
                // command goes unreported unless Receive throws.
                symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }
        }

        public void ClearBarcodes()
        {
            symbolBaseComm.Open();

            byte[] clearBarcodesCommand = new byte[] { 0x02, 0x02, 0x00 };

            try
            {
                symbolBaseComm.Send(new PortData(clearBarcodesCommand, clearBarcodesCommand.Length));

                // As in PowerDown, only a Receive exception signals failure.
                symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }
        }

        public void SyncClock()
        {
            // Uses the PC's local time.
            SetTime(DateTime.Now);
        }

        public void SetTime(DateTime timeToSet)
        {
            symbolBaseComm.Open();

            byte[] setTimeCommand = new byte[] { 0x09, 0x02, 0x06, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }; //SetTime, SP, size, sec, min, hour, day, month, year, reserved
            setTimeCommand[3] = (byte)timeToSet.Second;
            setTimeCommand[4] = (byte)timeToSet.Minute;
            setTimeCommand[5] = (byte)timeToSet.Hour;
            setTimeCommand[6] = (byte)timeToSet.Day;
            setTimeCommand[7] = (byte)timeToSet.Month;
            // The year is sent as an offset from 2000, so year 2000 + n goes out as n.
            setTimeCommand[8] = (byte)(timeToSet.Year - 2000);

            try
            {
                symbolBaseComm.Send(new PortData(setTimeCommand, setTimeCommand.Length));

                symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }
        }

        public DateTime? GetTime()
        {
            symbolBaseComm.Open();

            byte[] getTimeCommand = new byte[] { 0x0A, 0x02, 0x00 };

            PortData responseBuffer;
            try
            {
                symbolBaseComm.Send(new PortData(getTimeCommand, getTimeCommand.Length));

                responseBuffer = symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }

            // Needs more than 9 bytes and a leading 0x06. If the device reports an impossible
            // field such as month 0, the DateTime constructor throws ArgumentOutOfRangeException,
            // which reaches the caller.
            if (responseBuffer.NumBytes > 9 && responseBuffer.Bytes[0] == 0x06)
            {
                //responseBuffer.Bytes[8] : year
                //responseBuffer.Bytes[7] : month
                //responseBuffer.Bytes[6] : day
                //responseBuffer.Bytes[5] : hours
                //responseBuffer.Bytes[4] : minutes
                //responseBuffer.Bytes[3] : seconds

                return new DateTime(responseBuffer.Bytes[8] + 2000, responseBuffer.Bytes[7], responseBuffer.Bytes[6], responseBuffer.Bytes[5], responseBuffer.Bytes[4], responseBuffer.Bytes[3]);
            }
            else
            {
                return null;
            }
        }

        public List<BarcodeDataResponse> GetBarcodes()
        {
            symbolBaseComm.Open();

            List<BarcodeDataResponse> barcodes = new List<BarcodeDataResponse>();

            byte[] getBarcodeDataCommand = new byte[] { 0x07, 0x02, 0x00 };


            bool validData = false;
            PortData portData = null;

            // Up to 5 send/receive rounds, 200 ms apart, until a reply of at least 10 bytes
            // starting with 0x06 arrives; a round with no reply in time is retried too.
            try
            {
                // Send is outside the inner try, so a write failure leaves the loop and propagates
                // after the finally closes the port.
                for (int retryCount = 0; retryCount < 5 && validData == false; retryCount++)
                {
                    symbolBaseComm.Send(new PortData(getBarcodeDataCommand, getBarcodeDataCommand.Length));
                    try
                    {
                        portData = symbolBaseComm.Receive();
                    }
                    catch (TimeoutException)
                    {
                        // An empty reply fails the validity test below, so the loop retries
                        // instead of ending.
                        portData = new PortData(new byte[0], 0);
                    }

                    if (portData.NumBytes >= 10 && portData.Bytes[0] == 0x06)
                    {
                        validData = true;
                        break;
                    }

                    Thread.Sleep(200);
                }
            }
            finally
            {
                symbolBaseComm.Close();
            }


            // After five failed rounds portData holds the last invalid reply, so this test fails
            // and null is returned.
            if (portData != null && portData.NumBytes > 9 && portData.Bytes[0] == 0x06)
            {
                int packetSize;

                // Each record is a length byte L, a type byte, L - 5 code bytes and four timestamp
                // bytes, covering the L bytes after the length byte.
                for (int i = 10; i < portData.NumBytes - 10;) // Besides columns with data: there are empty columns, which will be ignored.
                {
                    packetSize = portData.Bytes[i];

                    if (packetSize > 0)
                    {
                        int codeType = portData.Bytes[i + 1];

                        if (codeType > 0)
                        {
                            BarcodeDataResponse barcode = new BarcodeDataResponse();

                            // With L = 9, the code is bytes i+2 to i+5, the timestamp is bytes i+6
                            // to i+9, and the next record starts at i+10.
                            barcode.Timestamp = ExtractPackedTimestamp(portData.Bytes[i + packetSize - 3], portData.Bytes[i + packetSize - 2], portData.Bytes[i + packetSize - 1], portData.Bytes[i + packetSize]);

                            barcode.Code = Encoding.ASCII.GetString(portData.Bytes, i + 2, packetSize - 5);
                            // A type byte with no entry in CodeTypes makes the dictionary indexer
                            // throw KeyNotFoundException, which ends GetBarcodes.
                            barcode.CodeType = this.symbolBaseComm.CodeTypes[portData.Bytes[i + 1]];
                            barcodes.Add(barcode);
                        }
                        // Skips the length byte plus L bytes, also for records whose type byte is
                        // 0.
                        i += packetSize + 1;
                    }
                    else
                    {
                        // A zero length byte counts as an empty column and is skipped one byte at
                        // a time.
                        i++;
                    }

                }
                
                return barcodes;
                
            }
            else
            {
                return null;
            }

        }


        private static DateTime ExtractPackedTimestamp(byte b1, byte b2, byte b3, byte b4)
        {
            // Big-endian: b1 is the top byte. A b1 above 0x7F makes a negative int that widens
            // with sign bits, but the masks below keep only bits 0 to 31, so the fields come out
            // the same.
            long packedData = (b1 << 24) | (b2 << 16) | (b3 << 8) | b4;

            // Low six bits n give year 2000 + n; then 4 bits month, 5 day, 5 hour, 6 minute, 6
            // second. A field combination that is not a real date throws.
            return new DateTime((int)((packedData & 0x0000003F) + 2000), 
                                (int)((packedData >> 6) & 0xF), 
                                (int)((packedData >> 10) & 0x1F), 
                                (int)((packedData >> 15) & 0x1F), 
                                (int)((packedData >> 20) & 0x3F), 
                                (int)((packedData >> 26) & 0x3F));
        }

        #region Param
        public void SetParameter(int parameterNumber, int value)
        {
            symbolBaseComm.Open();

            byte[] setParameterCommand = new byte[] { 0x03, 0x02, 0x03, 0x00, 0x00, 0x00, 0x00 };
            // Both values are cut to their low 8 bits, so 300 is sent as 44.
            setParameterCommand[3] = (byte)parameterNumber;
            setParameterCommand[4] = (byte)value;

            try
            {
                symbolBaseComm.Send(new PortData(setParameterCommand, setParameterCommand.Length));

                symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }
        }

        public void SetDefaults()
        {
            symbolBaseComm.Open();

            // Sent exactly as written; no field is filled in.
            byte[] setDefaultsCommand = new byte[] { 0x04, 0x02, 0x01, 0x01, 0x00, 0xD7, 0x7B };

            try
            {
                symbolBaseComm.Send(new PortData(setDefaultsCommand, setDefaultsCommand.Length));

                symbolBaseComm.Receive();
            }
            finally
            {
                symbolBaseComm.Close();
            }
        }
        #endregion


    }
}
