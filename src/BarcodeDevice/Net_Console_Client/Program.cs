/*
 * Command-line tool that finds a barcode device on a serial port and then does one action on it:
 * set its clock, clear its stored barcodes, or read, print and by default clear them. Switches are
 * read left to right into local settings. /verbose and /pause only affect switches that come after
 * them, because each flag is checked when a later switch is handled. The device comes from /port=
 * or is found by probing every serial port with BarcodeFunctions.Interrogate. Each failure prints
 * an error and returns, waiting for a key first when /pause was given.
 */
using System;
using System.IO.Ports;
using System.Collections.Generic;
using BarcodeLibrary;

namespace BarcodeDevice.Net_Console_Client
{
    class Program
    {
        /// <summary>
        /// Each early return has the same ReadKey guard in front of it, so /pause holds on every
        /// exit path: bad switch, /help, no device, failed read.
        /// </summary>
        static void Main(string[] args)
        {
            bool verboseMode = false;
            string barcodeDevicePort = String.Empty;
            bool keepBarcodes = false;
            // "G" is the current culture's general date/time pattern (short date plus long time),
            // used unless /dateformat= replaces it.
            string dateFormat = "G";
            bool clearBarcodes = false;
            bool syncClock = false;
            // Default text between code and timestamp in each output line, so a line reads like
            // "12345, " followed by the formatted timestamp.
            string separator = ", ";
            bool adjustTime = false;
            string prefix = String.Empty;
            string suffix = String.Empty;
            bool waitForKeyBeforeExit = false;

            // Switch names are compared case-insensitively through ToLower; "/?" has no letters,
            // so it is compared as given.
            foreach (string commandArg in args)
            {
                // The flag is set only now, so switches listed before /verbose print no messages.
                if (commandArg.ToLower().Equals("/verbose"))
                {
                    verboseMode = true;
                    Console.WriteLine("Verbose mode");
                }
                else if (commandArg.ToLower().Equals("/pause"))
                {
                    // Later errors wait for a key only if /pause came before the failing switch.
                    waitForKeyBeforeExit = true;
                    if (verboseMode)
                    {
                        Console.WriteLine("Pause before program exit activated");
                    }
                }
                else if (commandArg.Length > 5 && commandArg.ToLower().Substring(0, 6).Equals("/port="))
                {
                    // The length test before this branch keeps Substring(0, 6) from throwing on
                    // short arguments. The value is the text after the first '=', so "/port=COM3"
                    // gives "COM3".
                    barcodeDevicePort = commandArg.Split('=')[1];
                    if (verboseMode)
                    {
                        Console.WriteLine("Device port " + barcodeDevicePort + " used");
                    }
                }
                else if (commandArg.Length > 11 && commandArg.ToLower().Substring(0, 12).Equals("/dateformat="))
                {
                    // Splitting on both '=' and '"' and taking element 1 gives the text up to the
                    // next '=' or quote, e.g. /dateformat=yyyy-MM-dd gives "yyyy-MM-dd".
                    dateFormat = commandArg.Split("=\"".ToCharArray())[1];
                    try
                    {
                        // Formatting the current time once is only a test. An unusable format
                        // string throws here, before any device work, and the catch ends the
                        // program.
                        DateTime.Now.ToString(dateFormat);

                        if (verboseMode)
                        {
                            Console.WriteLine("Date format set to: " + dateFormat);
                        }
                    }
                    catch
                    {
                        Console.WriteLine("Error: Invalid date format: " + dateFormat);
                        if (waitForKeyBeforeExit)
                        {
                            Console.ReadKey();
                        }
                        return;
                    }
                }
                else if (commandArg.Length > 10 && commandArg.ToLower().Substring(0, 11).Equals("/separator="))
                {
                    // Same split as for the date format, so /separator=; gives ";".
                    separator = commandArg.Split("=\"".ToCharArray())[1];
                    if (verboseMode)
                    {
                        Console.WriteLine("Separator set to: " + separator);
                    }
                }
                else if (commandArg.Length > 7 && commandArg.ToLower().Substring(0, 8).Equals("/prefix="))
                {
                    // Glued directly in front of the barcode text, with no space added.
                    prefix = commandArg.Split("=\"".ToCharArray())[1];
                    if (verboseMode)
                    {
                        Console.WriteLine("Barcode prefix set to: " + prefix);
                    }
                }
                else if (commandArg.Length > 7 && commandArg.ToLower().Substring(0, 8).Equals("/suffix="))
                {
                    // Goes after the barcode but before the separator and timestamp.
                    suffix = commandArg.Split("=\"".ToCharArray())[1];
                    if (verboseMode)
                    {
                        Console.WriteLine("Barcode suffix set to: " + suffix);
                    }
                }
                else if (commandArg.ToLower().Equals("/keepbarcodes"))
                {
                    if (verboseMode)
                    {
                        Console.WriteLine("Barcodes will not be deleted on device after read");
                    }
                    // Checked only in the read branch; clock sync and clear-only runs never read
                    // barcodes.
                    keepBarcodes = true;
                }
                else if (commandArg.ToLower().Equals("/clearbarcodes"))
                {
                    // Has an effect only when /synctime is absent, because the action chosen below
                    // tries clock sync first.
                    clearBarcodes = true;
                }
                else if (commandArg.ToLower().Equals("/synctime"))
                {
                    // Takes priority over /clearbarcodes and over reading; only the clock is set
                    // on this run.
                    syncClock = true;
                }
                else if (commandArg.ToLower().Equals("/adjusttime"))
                {
                    // Makes the read branch fetch the device time and shift every timestamp by PC
                    // time minus device time.
                    adjustTime = true;
                    if (verboseMode)
                    {
                        Console.WriteLine("Timestamp will be adjusted with device and PC time difference");
                    }
                }
                else if (commandArg.ToLower().Equals("/help") || commandArg.Equals("/?"))
                {
                    // Help prints and returns at once, so switches after /help are never parsed
                    // and no port is opened.
                    Console.WriteLine();
                    Console.WriteLine("BarcodeDevice.Net available commands");
                    Console.WriteLine("/port=XXXX              Use port XXXX for device (usually COM1)");
                    Console.WriteLine("/keepbarcodes           Do not clear device barcodes after successful read");
                    Console.WriteLine("/clearbarcodes          Only clear device barcodes");
                    Console.WriteLine("/synctime               Synchronizes device clock with PC clock");
                    Console.WriteLine("/adjusttime             Adjust timestamps with the dime difference between device and PC clock");
                    Console.WriteLine("/dateformat=\"xx xx\"     Use as date format for barcode timestamps");
                    Console.WriteLine("/separator=\"XX\"         Use XX as separator between barcode and timestamp");
                    Console.WriteLine("/prefix=\"XX\"            Add prefix XX to each barcode");
                    Console.WriteLine("/suffix=\"XX\"            Add suffix XX to each barcode");
                    Console.WriteLine("/verbose                Verbose mode");
                    Console.WriteLine("/pause                  Wait for user input before exiting program");
                    Console.WriteLine("/?                      Show this list");
                    Console.WriteLine("/help                   Show this list");
                    Console.WriteLine();
                    Console.WriteLine("For more information, application and source code; visit http://www.scanner-tools.example");
                    Console.WriteLine();

                    if (waitForKeyBeforeExit)
                    {
                        Console.ReadKey();
                    }
                    return;
                }
                else
                {
                    // Any unrecognised argument stops the program before any serial port is
                    // touched.
                    Console.WriteLine("Error: Invalid argument: " + commandArg);
                    Console.WriteLine("Use /? to view available arguments");
                    if (waitForKeyBeforeExit)
                    {
                        Console.ReadKey();
                    }
                    return;
                }
            }

            // Stays null unless a device gave a valid Interrogate reply; the null check after the
            // port search relies on this.
            BarcodeFunctions barcodeDevice = null;

            // With an explicit port, Interrogate must give a valid reply, as it must when probing.
            if (!barcodeDevicePort.Equals(String.Empty))
            {
                try
                {
                    // A port that cannot be opened, or gives no reply within the read timeout,
                    // throws out of Interrogate and is reported by the catch with its port name.
                    barcodeDevice = new BarcodeFunctions(barcodeDevicePort);
                    if (barcodeDevice.Interrogate() == null)
                    {
                        // A reply that is too short or lacks the leading 0x06 gives null. That
                        // case is reported by the generic "No device found!" check below, not by
                        // the catch.
                        barcodeDevice = null;
                    }
                }
                catch
                {
                    Console.WriteLine("Error: No device found on: " + barcodeDevicePort);
                    if (waitForKeyBeforeExit)
                    {
                        Console.ReadKey();
                    }
                    return;
                }
            }
            else
            {
                if (verboseMode)
                {
                    Console.WriteLine("Looking for device...");
                }

                // Ports are tried in the order GetPortNames returns them, and the first one that
                // answers is used.
                string[] allPorts = SerialPort.GetPortNames();

                foreach (string currentPort in allPorts)
                {
                    if (verboseMode)
                    {
                        Console.WriteLine("Looking for device on " + currentPort);
                    }

                    try
                    {
                        // Each probe opens and closes its port, so an open failure or timeout on
                        // one port just moves on to the next.
                        barcodeDevice = new BarcodeFunctions(currentPort);
                        InterrogateResponse response = barcodeDevice.Interrogate();
                        if (response == null)
                        {
                            barcodeDevice = null;
                            continue;
                        }

                        if (verboseMode)
                        {
                            Console.WriteLine("Device found on " + currentPort);
                        }
                        barcodeDevicePort = currentPort;
                    }
                    catch
                    {
                        barcodeDevice = null;
                        continue;
                    }
                    // Reached only after a valid reply, so probing stops at the first device found
                    // and barcodeDevice keeps it.
                    break;
                }
            }

            // Null here means either the given port replied with an unusable answer or no probed
            // port answered.
            if (barcodeDevice == null)
            {
                Console.WriteLine("Error: No device found!");
                if (waitForKeyBeforeExit)
                {
                    Console.ReadKey();
                }
                return;
            }

            // Exactly one of the three actions runs, checked in this order: sync, clear, read.
            if (syncClock)
            {
                if (verboseMode)
                {
                    Console.WriteLine("Synchronizing device clock with PC clock...");
                }
                try
                {
                    barcodeDevice.SyncClock();
                }
                catch (Exception ex)
                {
                    // Sync and clear failures are reported but do not return early, so the program
                    // still reaches the final pause.
                    Console.WriteLine("Error: Could not sync time: " + ex.Message);
                }
            }
            else if (clearBarcodes)
            {
                if (verboseMode)
                {
                    Console.WriteLine("Deletes barcodes on device...");
                }
                try
                {
                    barcodeDevice.ClearBarcodes();
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: Could not delete barcodes on device: " + ex.Message);
                }
            }
            else
            {
                if (verboseMode)
                {
                    Console.WriteLine("Retrieving barcodes from device");
                }

                List<BarcodeDataResponse> barcodes;
                try
                {
                    // Null means no valid reply came within GetBarcodes' retries. An empty list
                    // means the device answered but holds no codes.
                    barcodes = barcodeDevice.GetBarcodes();
                    if (barcodes == null)
                    {
                        Console.WriteLine("Error: Could not retrieve barcodes from device!");
                        if (waitForKeyBeforeExit)
                        {
                            Console.ReadKey();
                        }
                        return;
                    }
                    // Without /verbose an empty list does not exit early: nothing is printed, and
                    // the device is still cleared unless /keepbarcodes was given.
                    if (verboseMode && barcodes.Count == 0)
                    {
                        Console.WriteLine("No barcodes found on device");
                        if (waitForKeyBeforeExit)
                        {
                            Console.ReadKey();
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error: Could not retrieve barcodes from device!" + Environment.NewLine + ex.Message);
                    if (waitForKeyBeforeExit)
                    {
                        Console.ReadKey();
                    }
                    return;
                }

                TimeSpan? timeDif = null;
                if (adjustTime)
                {
                    try
                    {
                        // The PC time is read before GetTime runs. The port's open and send pauses
                        // fall between the two readings, so they are part of the computed
                        // difference.
                        DateTime pcTime = DateTime.Now;
                        DateTime? deviceTime = barcodeDevice.GetTime();

                        if (!deviceTime.HasValue)
                        {
                            Console.WriteLine("Error: Could not retrieve device time");
                            if (waitForKeyBeforeExit)
                            {
                                Console.ReadKey();
                            }
                            return;
                        }

                        if (verboseMode)
                        {
                            Console.WriteLine("Device time: " + ((DateTime)deviceTime).ToString("G"));
                            Console.WriteLine("Computer time: " + pcTime.ToString("G"));
                        }

                        // Positive when the PC clock is ahead. For example, PC 10:05:00 and device
                        // 10:00:00 give +5 minutes, so a scan stamped 09:30:00 prints as 09:35:00.
                        timeDif = pcTime - (DateTime)deviceTime;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: Could not retrieve device time: " + ex.Message);
                        if (waitForKeyBeforeExit)
                        {
                            Console.ReadKey();
                        }
                        return;
                    }
                }                

                foreach (var barcode in barcodes)
                {   
                    string data;
                    // timeDif always has a value when adjustTime is set, because every failure in
                    // the block above returns.
                    if (!adjustTime)
                    {
                        data = barcode.Timestamp.ToString(dateFormat);
                    }
                    else
                    {
                        data = barcode.Timestamp.Add((TimeSpan)timeDif).ToString(dateFormat);
                    }
 
                    // With prefix "A", code "123", suffix "B" and the default separator, this
                    // prints "A123B, " followed by the timestamp.
                    Console.WriteLine(prefix + barcode.Code + suffix + separator + data);
                }

                // Clearing happens only after every line has been printed. A failed clear is
                // reported, but the printed output stays valid.
                if (keepBarcodes == false)
                {
                    if (verboseMode)
                    {
                        Console.WriteLine("Clearing barcodes");
                    }
                    try
                    {
                        barcodeDevice.ClearBarcodes();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Error: Could not clear barcodes on device: " + ex.Message);
                    }
                }
            }
            // Final pause on the normal path, including sync and clear runs whose errors were only
            // reported.
            if (waitForKeyBeforeExit)
            {
                Console.ReadKey();
            }
        }
    }
}
