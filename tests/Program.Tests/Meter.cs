using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANRIVO.Tests
{
    /// <summary>
    /// The stand-in meter of stubs/Meter, run in a new folder of the test's own where it links
    /// its port as COM&lt;com&gt;.
    /// </summary>
    public sealed class Meter : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("meter").FullName;
        private readonly Process process;

        public Meter(int com)
        {
            process = Start("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "Meter.dll")} COM{com}");
            process.BeginOutputReadLine();
            WaitFor(() => File.Exists(Path.Combine(Folder, $"COM{com}")));
        }

        public Process Start(string file, string arguments)
        {
            var info = new ProcessStartInfo(file, arguments)
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            return Process.Start(info);
        }

        /// <summary>
        /// The meter sends these byte values in place of its next reply to S.
        /// </summary>
        public void NextReply(string bytes)
        {
            process.StandardInput.WriteLine(bytes);
            process.StandardInput.Flush();
        }

        public string Log()
        {
            return File.ReadAllText(Path.Combine(Folder, "log.txt"));
        }

        public static void WaitFor(Func<bool> condition)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
