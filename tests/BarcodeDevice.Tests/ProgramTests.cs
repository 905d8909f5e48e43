using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ScannerStandIn;
using Xunit;

namespace BarcodeDevice.Tests
{
    /// <summary>
    /// Runs the built program as its own process against a scanner stand-in on a path of its own;
    /// the program inherits the serial-line stand-in through LD_PRELOAD.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Makes the program print times with the same pattern the expected lines use, to the
        /// second.
        /// </summary>
        private const string DateFormat = "/dateformat=yyyy-MM-dd HH:mm:ss";

        internal static Scanner StartScanner(int clockSeconds, params (byte CodeType, string Code)[] scans)
        {
            Scanner scanner = new Scanner(Path.Combine(Path.GetTempPath(), "scanner-" + Guid.NewGuid().ToString("N")), TimeSpan.FromSeconds(clockSeconds));
            foreach ((byte codeType, string code) in scans)
            {
                scanner.AddScan(codeType, code);
            }
            return scanner;
        }

        private static Scanner StartScannerWithTwoScans(int clockSeconds = 0)
        {
            return StartScanner(clockSeconds, (0x0B, "4006381333931"), (0x03, "ABC-123"));
        }

        /// <summary>
        /// Runs the built program through dotnet from the test output directory; output is read
        /// before WaitForExit so a full pipe can't stall the child, and RemoveEmptyEntries turns a
        /// silent run into an empty array.
        /// </summary>
        private static string[] RunProgram(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Net_Console_Client.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        private static string[] ExpectedLines(Scanner scanner, string format)
        {
            return scanner.Scans.Select(scan => scan.Code + ", " + scan.Timestamp.ToString(format)).ToArray();
        }

        private static string Port(Scanner scanner)
        {
            return "/port=" + scanner.Path;
        }

        [Fact]
        public void ReadPrintsEachScanWithItsTimestampThenClearsTheDevice()
        {
            using (Scanner scanner = StartScannerWithTwoScans())
            {
                // Built before the run, since the program is expected to clear the stored scans.
                string[] expected = ExpectedLines(scanner, "yyyy-MM-dd HH:mm:ss");

                Assert.Equal(expected, RunProgram(Port(scanner), DateFormat));
                Assert.Empty(scanner.Scans);
            }
        }

        [Fact]
        public void KeepBarcodesPrintsWithoutClearing()
        {
            using (Scanner scanner = StartScannerWithTwoScans())
            {
                // Without /dateformat the test expects times in the general pattern "G".
                Assert.Equal(ExpectedLines(scanner, "G"), RunProgram(Port(scanner), "/keepbarcodes"));
                Assert.Equal(2, scanner.Scans.Count);
            }
        }

        [Fact]
        public void ClearBarcodesOnlyClears()
        {
            using (Scanner scanner = StartScannerWithTwoScans())
            {
                Assert.Empty(RunProgram("/clearbarcodes", Port(scanner)));
                Assert.Empty(scanner.Scans);
            }
        }

        [Fact]
        public void SyncTimeSetsTheDeviceClockToThisMachines()
        {
            using (Scanner scanner = StartScanner(-3600))
            {
                RunProgram("/synctime", Port(scanner));
                Assert.InRange(scanner.ClockOffset.TotalSeconds, -3, 3);
            }
        }

        [Fact]
        public void AdjustTimeMovesTimestampsByTheClockDifference()
        {
            using (Scanner scanner = StartScannerWithTwoScans(-90))
            {
                string[] lines = RunProgram(Port(scanner), DateFormat, "/keepbarcodes", "/adjusttime");

                Assert.Equal(2, lines.Length);
                for (int i = 0; i < lines.Length; i++)
                {
                    DateTime printed = DateTime.ParseExact(lines[i].Split(", ")[1], "yyyy-MM-dd HH:mm:ss", null);
                    // Stored times run 90 s behind this machine, so adjusted printed times should
                    // be about 90 s later; the lower bound allows for whole seconds in clock read
                    // and printed times.
                    Assert.InRange((printed - scanner.Scans[i].Timestamp).TotalSeconds, 86, 91);
                }
            }
        }

        [Fact]
        public void PrefixSuffixAndSeparatorShapeEachLine()
        {
            using (Scanner scanner = StartScannerWithTwoScans())
            {
                string[] expected = scanner.Scans.Select(scan => "<" + scan.Code + "> | " + scan.Timestamp.ToString("HH:mm:ss")).ToArray();

                // Each line should be prefix, code and suffix, then the separator and the time.
                Assert.Equal(expected, RunProgram(Port(scanner), "/dateformat=HH:mm:ss", "/prefix=<", "/suffix=>", "/separator= | "));
            }
        }

        [Fact]
        public void HelpAndInvalidArgumentsNeedNoDevice()
        {
            Assert.Contains("/port=XXXX              Use port XXXX for device (usually COM1)", RunProgram("/help"));
            Assert.Contains("/help                   Show this list", RunProgram("/?"));
            Assert.Equal(new[] { "Error: Invalid argument: /bogus", "Use /? to view available arguments" }, RunProgram("/bogus"));
            Assert.Equal(new[] { "Error: Invalid date format: q" }, RunProgram("/dateformat=q"));
            Assert.Equal(new[] { "Error: No device found on: /nonexistent" }, RunProgram("/port=/nonexistent"));
        }

        [Fact]
        public void VerboseReportsAnEmptyDevice()
        {
            using (Scanner scanner = StartScanner(0))
            {
                // Only the last line is checked, leaving room for other verbose output first.
                Assert.Equal("No barcodes found on device", RunProgram(Port(scanner), "/verbose").Last());
            }
        }

        [Fact]
        public void UnknownCodeTypeIsReportedAndNothingIsCleared()
        {
            using (Scanner scanner = StartScanner(0, (0x7F, "UNKNOWN"), (0x03, "ABC-123")))
            {
                // 0x7F has no expected name; the run should report an error and leave both scans
                // stored.
                Assert.Equal("Error: Could not retrieve barcodes from device!", RunProgram(Port(scanner))[0]);
                Assert.Equal(2, scanner.Scans.Count);
            }
        }
    }
}
