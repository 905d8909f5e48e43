// Stand-in for the scanner, a device these machines lack: the scanner at the far end of a
// pseudo-terminal (pty), answering the commands that BarcodeLibrary sends. See README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ScannerStandIn
{
    /// <summary>
    /// One scan held by the stand-in.
    /// </summary>
    public class StoredScan
    {
        public byte CodeType;
        public string Code;
        public DateTime Timestamp;
    }

    /// <summary>
    /// Opens a pty, links the given path to its slave and answers each command read from its
    /// master. It keeps the slave open itself, so the master stays readable while the program has
    /// the port closed between commands.
    /// </summary>
    public class Scanner : IDisposable
    {
        public byte[] SerialNumber = new byte[] { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E, 0x6F, 0x70 };
        public string SoftwareVersion = "SI-1.0.0";
        public List<StoredScan> Scans = new List<StoredScan>();
        public Dictionary<byte, byte> Parameters = new Dictionary<byte, byte>();
        public TimeSpan ClockOffset;
        public bool PoweredDown;
        // Commands still to be left unanswered, as a scanner out of reach leaves them.
        public int Unanswered;
        public string Path;

        private int master;
        private int slave;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int Fd;
            public short Events;
            public short ReturnedEvents;
        }

        [DllImport("libc.so.6")]
        private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);

        [DllImport("libc.so.6")]
        private static extern int tcgetattr(int fd, byte[] termios);

        [DllImport("libc.so.6")]
        private static extern void cfmakeraw(byte[] termios);

        [DllImport("libc.so.6")]
        private static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

        [DllImport("libc.so.6")]
        private static extern IntPtr read(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc.so.6")]
        private static extern IntPtr write(int fd, byte[] buffer, IntPtr count);

        [DllImport("libc.so.6")]
        private static extern int poll(PollFd[] fds, uint count, int timeout);

        [DllImport("libc.so.6")]
        private static extern int close(int fd);

        /// <summary>
        /// Makes the link at path and starts answering; clockOffset is the device clock's offset
        /// from this machine's clock.
        /// </summary>
        public Scanner(string path, TimeSpan clockOffset)
        {
            this.Path = path;
            this.ClockOffset = clockOffset;

            if (openpty(out this.master, out this.slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            {
                throw new IOException("openpty failed");
            }
            // Room to spare beyond the size of struct termios.
            byte[] termios = new byte[256];
            tcgetattr(this.slave, termios);
            cfmakeraw(termios);
            tcsetattr(this.slave, 0, termios);

            File.Delete(path);
            File.CreateSymbolicLink(path, new FileInfo("/proc/self/fd/" + this.slave).LinkTarget);

            new Thread(this.Serve) { IsBackground = true }.Start();
        }

        public DateTime Clock
        {
            get { return DateTime.Now + this.ClockOffset; }
        }

        /// <summary>
        /// Stores a scan stamped with the device clock.
        /// </summary>
        public void AddScan(byte codeType, string code)
        {
            this.Scans.Add(new StoredScan { CodeType = codeType, Code = code, Timestamp = this.Clock });
        }

        /// <summary>
        /// Removes the link and closes the slave, which ends the answering thread.
        /// </summary>
        public void Dispose()
        {
            File.Delete(this.Path);
            close(this.slave);
        }

        /// <summary>
        /// A command is one burst of bytes: it is answered once the line has been quiet for
        /// 100 ms, and the reply is written at about the line's speed.
        /// </summary>
        private void Serve()
        {
            PollFd[] pollFds = new PollFd[] { new PollFd { Fd = this.master, Events = 1 } };
            byte[] chunk = new byte[4096];
            List<byte> command = new List<byte>();
            int count;

            while ((count = (int)read(this.master, chunk, (IntPtr)chunk.Length)) > 0)
            {
                command.AddRange(chunk.Take(count));
                if (poll(pollFds, 1, 100) == 0)
                {
                    byte[] reply = this.Answer(command.ToArray());
                    command.Clear();
                    // 8 bytes each 10 ms: about the 9600 baud of the line, at 11 bits a byte.
                    for (int sent = 0; reply != null && sent < reply.Length; sent += 8)
                    {
                        write(this.master, reply.Skip(sent).Take(8).ToArray(), (IntPtr)Math.Min(8, reply.Length - sent));
                        Thread.Sleep(10);
                    }
                }
            }
            close(this.master);
        }

        /// <summary>
        /// Applies a command and returns its reply, or null once powered down or while commands are
        /// to be left unanswered.
        /// </summary>
        private byte[] Answer(byte[] command)
        {
            if (this.PoweredDown || this.Unanswered-- > 0)
            {
                return null;
            }
            int length = command.Length - 2;
            if (length < 1 || !Crc(command, length).SequenceEqual(command.Skip(length)))
            {
                return new byte[] { 0x15 };
            }

            List<byte> reply = new List<byte> { 0x06, 0x02, 0x00 };
            switch (command[0])
            {
                case 0x01:
                    reply.Add(0x00);
                    reply.AddRange(this.SerialNumber);
                    reply.AddRange(Encoding.ASCII.GetBytes(this.SoftwareVersion));
                    Console.WriteLine("interrogated");
                    break;
                case 0x02:
                    this.Scans.Clear();
                    Console.WriteLine("scans cleared");
                    break;
                case 0x03:
                    this.Parameters[command[3]] = command[4];
                    Console.WriteLine("parameter " + command[3] + " set to " + command[4]);
                    break;
                case 0x04:
                    this.Parameters.Clear();
                    Console.WriteLine("defaults set, parameters forgotten");
                    break;
                case 0x05:
                    this.PoweredDown = true;
                    Console.WriteLine("powered down");
                    break;
                case 0x07:
                    reply = new List<byte> { 0x06, 0x02 };
                    reply.AddRange(this.SerialNumber);
                    foreach (StoredScan scan in this.Scans)
                    {
                        reply.Add((byte)(scan.Code.Length + 5));
                        reply.Add(scan.CodeType);
                        reply.AddRange(Encoding.ASCII.GetBytes(scan.Code));
                        DateTime t = scan.Timestamp;
                        uint packed = (uint)(t.Year - 2000) | (uint)t.Month << 6 | (uint)t.Day << 10 | (uint)t.Hour << 15 | (uint)t.Minute << 20 | (uint)t.Second << 26;
                        reply.AddRange(new byte[] { (byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed });
                    }
                    reply.AddRange(new byte[] { 0x00, 0x00 });
                    Console.WriteLine(this.Scans.Count + " scans uploaded");
                    break;
                case 0x09:
                    DateTime time = new DateTime(command[8] + 2000, command[7], command[6], command[5], command[4], command[3]);
                    this.ClockOffset = time - DateTime.Now;
                    Console.WriteLine("clock set to " + time.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                case 0x0A:
                    DateTime clock = this.Clock;
                    reply.AddRange(new byte[] { (byte)clock.Second, (byte)clock.Minute, (byte)clock.Hour, (byte)clock.Day, (byte)clock.Month, (byte)(clock.Year - 2000) });
                    Console.WriteLine("clock read: " + clock.ToString("yyyy-MM-dd HH:mm:ss"));
                    break;
                default:
                    return new byte[] { 0x15 };
            }
            reply.AddRange(Crc(reply.ToArray(), reply.Count));
            return reply.ToArray();
        }

        /// <summary>
        /// CRC-16, reflected polynomial 0xA001, start 0xFFFF, inverted; high byte first.
        /// </summary>
        private static byte[] Crc(byte[] bytes, int count)
        {
            int crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
                }
            }
            crc = ~crc;
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }

        /// <summary>
        /// PATH [--clock=SECONDS] [TT:CODE ...]: the link to make, the device clock's offset in
        /// seconds, and the stored scans, TT the code-type byte in hex.
        /// </summary>
        public static void Main(string[] args)
        {
            string[] clockArgs = args.Skip(1).Where(arg => arg.StartsWith("--clock=")).ToArray();
            TimeSpan offset = TimeSpan.FromSeconds(clockArgs.Length > 0 ? int.Parse(clockArgs[0].Substring(8)) : 0);
            Scanner scanner = new Scanner(args[0], offset);
            foreach (string arg in args.Skip(1).Where(arg => !arg.StartsWith("--clock=")))
            {
                scanner.AddScan(Convert.ToByte(arg.Substring(0, 2), 16), arg.Substring(3));
            }
            Console.WriteLine("Scanner stand-in on " + args[0] + " with " + scanner.Scans.Count + " scans, clock " + scanner.Clock.ToString("yyyy-MM-dd HH:mm:ss") + "; Ctrl+C ends it");
            Console.CancelKeyPress += (sender, e) => scanner.Dispose();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
