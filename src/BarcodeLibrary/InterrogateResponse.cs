/*
 * Holds the serial number and software version a device reports.
 */
namespace BarcodeLibrary
{
    public class InterrogateResponse
    {
        public string SerialNumber;
        public string SoftwareVersion;
    }
}
