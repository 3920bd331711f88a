using System;

namespace LANRIVO.Logging.Disk
{
    public class Logger
    {
        /// <summary>
        /// Appends one line, prefixed with local time, to log.txt in the working directory.
        /// </summary>
        public static void Log(string msg)
        {
            // using statement ensures file is closed regardless of whether an exception is thrown
            using (var w = new System.IO.StreamWriter("log.txt", true))
            {
                w.WriteLine(string.Format("{0} {1}", DateTime.Now.ToString(), msg));
            }
        }
    }
}
