/*
 * Computes the 16-bit checksum that Send appends to every command, returned as separate high and
 * low bytes in a CrcValue. The lookup table is built once per SymbolCrc16 instance, and each
 * SymbolCommunication holds one, so CalcSymbolCrc16 needs only one table lookup and shift per
 * byte.
 */
using System;

namespace BarcodeLibrary
{
    class CrcValue
    {
        public byte hiByte;
        public byte loByte;

        public CrcValue(byte hiOrderByte, byte loOrderByte)
        {
            this.hiByte = hiOrderByte;
            this.loByte = loOrderByte;
        }
    }

    /// <summary>
    /// Table-driven reflected CRC-16 over the polynomial 0xA001, starting at 0xFFFF and
    /// inverted at the end.
    /// </summary>
    class SymbolCrc16
    {

        private UInt16[] CrcTable;

        public SymbolCrc16()
        {
            this.CrcTable = new UInt16[256];
            // 0xA001 is the bit-reversed form of 0x8005, which fits the right-shifting loop
            // below.
            int polynomial = 0xA001;

            for (int i = 0; i < 256; i++)
            {
                int crc = 0;
                int value = i;
                for (int j = 0; j < 8; j++)
                {
                    // Compares the low bits of data and remainder, the bitwise step the table
                    // precomputes for each of the 256 byte values.
                    if (((value ^ crc) & 1) > 0)
                    {
                        crc = (crc >> 1) ^ polynomial;
                    }
                    else
                    {
                        crc = crc >> 1;
                    }
                    value = value >> 1;
                }
                this.CrcTable[i] = (UInt16)crc;
            }
        }

        public CrcValue CalcSymbolCrc16(byte[] bytesToCheck, int numBytesToCheck)
        {

            int crc = 0xffff;
            for (int i = 0; i < numBytesToCheck; i++)
            {
                // The low byte of crc XOR the data byte picks the table entry, which is XORed with
                // crc shifted right 8.
                crc = this.CrcTable[(bytesToCheck[i] ^ crc) & 0xff] ^ (crc >> 8);
            }
            // ~ flips all 32 bits of the int, but only the low 16 are kept when it is split into
            // bytes below.
            crc = ~crc;

            return new CrcValue((byte)((crc & 0xFF00) >> 8), (byte)(crc & 0x00FF));
        }

    }
}
