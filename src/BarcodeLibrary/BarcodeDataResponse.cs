/*
 * One scanned barcode: its timestamp, code text and type name.
 */
using System;

namespace BarcodeLibrary
{
    public class BarcodeDataResponse
    {
        public DateTime Timestamp;
        public string Code;
        public string CodeType;
    }
}
