using System;
using System.Linq;
using BarcodeLibrary;
using ScannerStandIn;
using Xunit;

namespace BarcodeDevice.Tests
{
    /// <summary>
    /// Calls BarcodeFunctions in the test host, which runs with the serial-line stand-in in
    /// LD_PRELOAD.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void InterrogateReturnsSerialNumberAndVersionAfterATimeout()
        {
            using (Scanner scanner = ProgramTests.StartScanner(0))
            {
                BarcodeFunctions device = new BarcodeFunctions(scanner.Path);
                // Answer drops only the next command, so the first Interrogate must time out and
                // the second, on the same device object, is answered.
                scanner.Unanswered = 1;
                Assert.Throws<TimeoutException>(() => device.Interrogate());

                InterrogateResponse response = device.Interrogate();

                Assert.Equal("001a2b3c4d5e6f70", response.SerialNumber);
                Assert.Equal(scanner.SoftwareVersion, response.SoftwareVersion);
            }
        }

        [Fact]
        public void SetParameterKeepsValuesUntilSetDefaults()
        {
            using (Scanner scanner = ProgramTests.StartScanner(0))
            {
                BarcodeFunctions device = new BarcodeFunctions(scanner.Path);
                device.SetParameter(5, 1);
                device.SetParameter(0x1F2, 3);

                Assert.Equal(1, scanner.Parameters[5]);
                Assert.Equal(3, scanner.Parameters[0xF2]);

                device.SetDefaults();
                Assert.Empty(scanner.Parameters);
            }
        }

        [Fact]
        public void SetTimeThenGetTimeReturnsTheTimeSet()
        {
            using (Scanner scanner = ProgramTests.StartScanner(0))
            {
                BarcodeFunctions device = new BarcodeFunctions(scanner.Path);
                DateTime timeSet = new DateTime(2031, 5, 6, 7, 8, 9);
                device.SetTime(timeSet);

                Assert.InRange((device.GetTime().Value - timeSet).TotalSeconds, 0, 4);
            }
        }

        [Fact]
        public void PowerDownLeavesTheDeviceSilent()
        {
            using (Scanner scanner = ProgramTests.StartScanner(0))
            {
                BarcodeFunctions device = new BarcodeFunctions(scanner.Path);
                device.PowerDown();

                Assert.True(scanner.PoweredDown);
                Assert.Throws<TimeoutException>(() => device.Interrogate());
            }
        }

        [Fact]
        public void GetBarcodesRetriesAfterATimeoutAndSkipsCodeTypeZero()
        {
            // The code-type zero entry sits between two real scans; the assertions expect it
            // dropped and 0x0B and 0x03 named EAN-13 and Code 128.
            using (Scanner scanner = ProgramTests.StartScanner(0, (0x0B, "4006381333931"), (0x00, "PADDING"), (0x03, "ABC-123")))
            {
                scanner.Unanswered = 1;
                var barcodes = new BarcodeFunctions(scanner.Path).GetBarcodes();

                Assert.Equal(new[] { "4006381333931", "ABC-123" }, barcodes.Select(barcode => barcode.Code));
                Assert.Equal(new[] { "EAN-13", "Code 128" }, barcodes.Select(barcode => barcode.CodeType));
            }
        }

        [Fact]
        public void GetBarcodesReadsAReplyThatTakesLongerThanTheWaitBeforeReading()
        {
            using (Scanner scanner = ProgramTests.StartScanner(0))
            {
                // Forty 13-character codes give a 774-byte reply (2 header, 8 serial, 40 records
                // of 19, 2 terminator, 2 CRC), written 8 bytes per 10 ms, so it lasts about a
                // second.
                for (int i = 0; i < 40; i++)
                {
                    scanner.AddScan(0x0B, "40063813339" + i.ToString("D2"));
                }

                Assert.Equal(scanner.Scans.Select(scan => scan.Code), new BarcodeFunctions(scanner.Path).GetBarcodes().Select(barcode => barcode.Code));
            }
        }
    }
}
