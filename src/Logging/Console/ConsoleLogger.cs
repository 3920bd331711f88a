/*
 * Prints each message to the console after the current local date and time.
 */
using System;
using LANRIVO.Logging.Disk;

namespace LANRIVO.Logging.Console
{
    public class ConsoleLogger: ILogger
    {
        public void Log(string msg) {
            System.Console.WriteLine($"{DateTime.Now.ToString()} {msg}");
        }
    }
}
