/*
 * Serial-port transport for the device. PortData carries a byte buffer and its used length.
 * SymbolCommunication opens and closes the port, sends a command with a CRC from SymbolCrc16
 * appended, and collects a reply. Callers must call Open before Send and Receive, and Close
 * afterwards. Send clears both port buffers first, so only bytes arriving after the command are
 * read back. Fixed pauses after Open and Send give the device time to react.
 */
using System.IO.Ports;
using System.Collections.Generic;
using System.Threading;

namespace BarcodeLibrary
{
    class PortData
    {
        /// <summary>
        /// Every instance allocates 7000 bytes whatever numBytes is; copying more than 7000 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public byte[] Bytes = new byte[7000];
        public int NumBytes = 0;

        public PortData(byte[] bytes, int numBytes)
        {
            // Copies only the first numBytes, so bytes must hold at least that many.
            for (int i = 0; i < numBytes; i++)
            {
                this.Bytes[i] = bytes[i];
            }
            this.NumBytes = numBytes;
        }
    }
    class SymbolCommunication
    {
        private SerialPort port;

        /// <summary>
        /// Maps the type byte of each stored barcode record to a display name. It is filled once in
        /// the constructor and read by GetBarcodes.
        /// </summary>
        public Dictionary<byte, string> CodeTypes = new Dictionary<byte, string>();

        SymbolCrc16 Crc16 = new SymbolCrc16();

        public SymbolCommunication(string portName)
        {
            this.port = new SerialPort(portName, 9600, Parity.Odd, 8, StopBits.One);
            // A Read that receives nothing for 2000 ms throws TimeoutException, which Receive
            // passes on to its caller.
            this.port.ReadTimeout = 2000;
            //Word size: 8 bits
            //Stop bits: 1 bits
            //Parity: Odd

            this.port.DtrEnable = true;


            this.CodeTypes.Add(0x16, "Bookland");
            this.CodeTypes.Add(0x02, "Codabar");
            this.CodeTypes.Add(0x0C, "Code 11");
            this.CodeTypes.Add(0x20, "Code 32");
            this.CodeTypes.Add(0x03, "Code 128");
            this.CodeTypes.Add(0x01, "Code 39");
            this.CodeTypes.Add(0x13, "Code 39 Full ASCII");
            this.CodeTypes.Add(0x07, "Code 93");
            this.CodeTypes.Add(0x1D, "Composite");
            this.CodeTypes.Add(0x17, "Coupon");
            this.CodeTypes.Add(0x04, "D25");
            this.CodeTypes.Add(0x1B, "Data Matrix");
            this.CodeTypes.Add(0x0F, "EAN-128");
            this.CodeTypes.Add(0x0B, "EAN-13");
            this.CodeTypes.Add(0x4B, "EAN-13+2");
            this.CodeTypes.Add(0x8B, "EAN-13+5");
            this.CodeTypes.Add(0x0A, "EAN-8");
            this.CodeTypes.Add(0x4A, "EAN-8+2");
            this.CodeTypes.Add(0x8A, "EAN-8+5");
            this.CodeTypes.Add(0x05, "IATA");
            this.CodeTypes.Add(0x19, "ISBT-128");
            this.CodeTypes.Add(0x21, "ISBT-128 Concatenated");
            this.CodeTypes.Add(0x06, "ITF");
            this.CodeTypes.Add(0x28, "Macro PDF");
            this.CodeTypes.Add(0x0E, "MSI");
            this.CodeTypes.Add(0x11, "PDF-417");
            this.CodeTypes.Add(0x26, "Postbar (Canada)");
            this.CodeTypes.Add(0x1E, "Postnet (US)");
            this.CodeTypes.Add(0x23, "Postal (Australia)");
            this.CodeTypes.Add(0x22, "Postal (Japan)");
            this.CodeTypes.Add(0x27, "Postal (UK)");
            this.CodeTypes.Add(0x1C, "QR Code");
            this.CodeTypes.Add(0x31, "RSS Limited");
            this.CodeTypes.Add(0x30, "RSS-14");
            this.CodeTypes.Add(0x32, "RSS Expanded");
            this.CodeTypes.Add(0x24, "Signature");
            this.CodeTypes.Add(0x15, "Trioptic Code 39");
            this.CodeTypes.Add(0x08, "UPCA");
            this.CodeTypes.Add(0x48, "UPCA+2");
            this.CodeTypes.Add(0x88, "UPCA+5");
            this.CodeTypes.Add(0x09, "UPCE");
            this.CodeTypes.Add(0x49, "UPCE+2");
            this.CodeTypes.Add(0x89, "UPCE+5");
            this.CodeTypes.Add(0x10, "UPCE1");
            this.CodeTypes.Add(0x50, "UPCE1+2");
            this.CodeTypes.Add(0x90, "UPCE1+5");
        }

        public void Open()
        {
            this.port.Open();
            // Half-second pause after opening, before any command is written.
            Thread.Sleep(500);
        }

        public void Close()
        {
            this.port.Close();
        }

        public void Send(PortData portData)
        {
            // Dropping leftover bytes stops an earlier reply from being read as the answer to this
            // command.
            this.port.DiscardInBuffer();
            this.port.DiscardOutBuffer();

            byte[] bytesToWrite = new byte[portData.NumBytes + 2];

            for (int i = 0; i < portData.NumBytes; i++)
            {
                bytesToWrite[i] = portData.Bytes[i];
            }

            // The CRC covers only the command bytes and is sent after them, high byte first.
            CrcValue crcValue = this.Crc16.CalcSymbolCrc16(portData.Bytes, portData.NumBytes);

            bytesToWrite[portData.NumBytes] = crcValue.hiByte;
            bytesToWrite[portData.NumBytes + 1] = crcValue.loByte;

            this.port.Write(bytesToWrite, 0, portData.NumBytes + 2);
            // Gives the reply time to start arriving before Receive is called.
            Thread.Sleep(500);
        }

        public PortData Receive()
        {
            // The buffer starts at full length only so it can be filled; NumBytes is replaced by
            // the real count below.
            PortData receivedPortData = new PortData(new byte[7000], 7000);
            // The first Read waits for the reply to start and returns what has arrived so far;
            // the rest is read until the line has been quiet for 100 ms. NumBytes is the total.
            receivedPortData.NumBytes = this.port.Read(receivedPortData.Bytes, 0, receivedPortData.Bytes.Length);
            // Also stops when the 7000-byte buffer is full, even if more data is waiting.
            while (receivedPortData.NumBytes < receivedPortData.Bytes.Length)
            {
                Thread.Sleep(100);
                if (this.port.BytesToRead == 0)
                {
                    break;
                }
                receivedPortData.NumBytes += this.port.Read(receivedPortData.Bytes, receivedPortData.NumBytes, receivedPortData.Bytes.Length - receivedPortData.NumBytes);
            }
            return receivedPortData;
        }
    }
}
