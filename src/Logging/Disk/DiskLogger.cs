/*
 * Appends each message, stamped with local date and time, to log.txt in the working directory.
 */
using System;
using System.IO;

namespace LANRIVO.Logging.Disk
{
    public class DiskLogger: ILogger
    {
        public void Log(string msg) {
            using (StreamWriter w = new StreamWriter("log.txt", true)) {
                w.WriteLine($"{DateTime.Now.ToString()} {msg}");
            }
        }
    }
}
