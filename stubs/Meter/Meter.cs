// Stand-in length meter, not part of the product: opens a pseudo-terminal, links its slave as
// ./COM<n> in the current folder and answers the meter's commands. R sets the value to 0, P and
// six digits set it, S replies with the value's six digits as raw values 0-9 then 13 10; any other
// letter is taken with no reply. Every command is printed. A line of byte values on standard input
// ("0 0 13") is sent once in place of the next reply to S, as a line that drops or adds bytes would.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Stubs
{
    class Meter
    {
        const int O_RDWR = 2, O_NOCTTY = 256;

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int open(string path, int flags);
        [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] static extern int tcsetattr(int fd, int when, byte[] termios);
        [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
        [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);

        static byte[] nextReply;

        static void Main(string[] args)
        {
            var link = args.Length > 0 ? args[0] : "COM1";
            int master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new IOException("no pseudo-terminal");
            var slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            // The slave stays open here too, so that the program can close and reopen the port.
            int slave = open(slavePath, O_RDWR | O_NOCTTY);
            var termios = new byte[256];
            tcgetattr(slave, termios);
            cfmakeraw(termios);
            tcsetattr(slave, 0, termios);
            File.Delete(link);
            File.CreateSymbolicLink(link, slavePath);
            Console.WriteLine($"meter on {link} ({slavePath})");

            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                    nextReply = Array.ConvertAll(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), byte.Parse);
            }) { IsBackground = true }.Start();

            int value = 0;
            var pending = "";
            var buffer = new byte[256];
            nint count;
            while ((count = read(master, buffer, buffer.Length)) > 0)
            {
                pending += Encoding.ASCII.GetString(buffer, 0, (int)count);
                // P waits for its six digits; every other letter is a command of its own.
                while (pending.Length > 0 && (pending[0] != 'P' || pending.Length >= 7))
                {
                    var command = pending.Substring(0, pending[0] == 'P' ? 7 : 1);
                    pending = pending.Substring(command.Length);
                    Console.WriteLine(command);
                    if (command == "R")
                        value = 0;
                    else if (command[0] == 'P' && int.TryParse(command.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out var preset))
                        value = preset;
                    else if (command == "S")
                    {
                        var reply = new byte[8];
                        var digits = value.ToString("D6");
                        for (var i = 0; i < 6; i++)
                            reply[i] = (byte)(digits[i] - '0');
                        reply[6] = 13;
                        reply[7] = 10;
                        reply = Interlocked.Exchange(ref nextReply, null) ?? reply;
                        write(master, reply, reply.Length);
                    }
                }
            }
        }
    }
}
