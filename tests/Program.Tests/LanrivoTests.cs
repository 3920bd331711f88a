/*
 * Tests a Lanrivo with a disk logger and a console logger against a Meter on port 6. The test
 * swaps the working directory and Console.Out so that both logs can be read back, and it restores
 * them in the finally block. It then checks the Changed events, how polling recovers from broken
 * replies, repeated Open and Close, and what both logs hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LANRIVO.Logging.Console;
using LANRIVO.Logging.Disk;
using Xunit;

namespace LANRIVO.Tests
{
    public class LanrivoTests
    {
        [Fact]
        public void OpensPollsWritesAndCloses()
        {
            using var meter = new Meter(6);
            var folder = Directory.GetCurrentDirectory();
            var console = Console.Out;
            var printed = new StringWriter();
            // The final assertions expect meter.Log() to hold the disk logger's lines, so the
            // meter's folder is made current before the loggers are built.
            Directory.SetCurrentDirectory(meter.Folder);
            Console.SetOut(printed);
            try
            {
                var lanrivo = new Lanrivo(new List<ILogger> { new DiskLogger(), new ConsoleLogger() });
                var changes = new List<string>();
                // Each entry pairs the new value with what Val() returns inside the handler, so
                // "42 after 0" shows that Val() still gives the old value while the event is
                // raised.
                lanrivo.Changed += (sender, val) => { lock (changes) changes.Add($"{val} after {lanrivo.Val()}"); };
                // The trailing space matters: changedTo(4) must not match an entry that begins
                // with "42".
                Func<int, Func<bool>> changedTo = val => () => { lock (changes) return changes.Count > 0 && changes[^1].StartsWith($"{val} "); };

                Assert.True(lanrivo.Open(6, 9600));
                Meter.WaitFor(changedTo(0));
                lanrivo.Write("P000042");
                Meter.WaitFor(changedTo(42));
                // Writing 42 again raises no event, so the next entry is 7.
                lanrivo.Write("P000042");
                lanrivo.Write("P000007", false);
                Meter.WaitFor(changedTo(7));
                // -999999 is what Val() returns before the first reading.
                Assert.Equal(new[] { "0 after -999999", "42 after 0", "7 after 42" }, changes);
                Assert.Equal(7, lanrivo.Val());
                Assert.StartsWith("lastVal = 7 on ", lanrivo.FormatedVal());

                // A reply cut short, then one with a byte too many: polling goes on and the
                // framing recovers.
                Func<int> mishmashes = () => meter.Log().Split("data format mishmash").Length - 1;
                // Three bytes where the replies checked in ProgramTests have eight, so the reply
                // is short.
                meter.NextReply("0 0 0");
                Meter.WaitFor(() => mishmashes() > 0);
                lanrivo.Write("P000005");
                Meter.WaitFor(changedTo(5));
                var seen = mishmashes();
                // Nine bytes, one more than the eight-byte frame; the write of 6 afterwards shows
                // the framing has recovered.
                meter.NextReply("5 0 0 0 0 0 0 13 10");
                Meter.WaitFor(() => mishmashes() > seen);
                lanrivo.Write("P000006");
                Meter.WaitFor(changedTo(6));

                // A second Open on a port that is already open fails and logs "port is already
                // opened".
                Assert.False(lanrivo.Open(6, 9600));
                lanrivo.Close();
                // A Close right after Open must stop the polling thread all the same.
                for (var i = 0; i < 20; i++)
                {
                    Assert.True(lanrivo.Open(6, 9600));
                    lanrivo.Close();
                }
                Assert.True(lanrivo.Open(6, 9600));
                lanrivo.Write("P000009");
                Meter.WaitFor(changedTo(9));
                lanrivo.Close();
                // Port 8 has no meter, so Open fails and logs "port 'COM8'".
                Assert.False(lanrivo.Open(8, 9600));
            }
            finally
            {
                Console.SetOut(console);
                Directory.SetCurrentDirectory(folder);
            }
            // The disk log and the captured console must both contain each line, and neither may
            // contain the P000007 written with false.
            foreach (var logged in new[] { meter.Log(), printed.ToString() })
            {
                foreach (var line in new[] { "R", "D", "A", "P000042", "port is already opened", "P000009" })
                    Assert.Contains($" {line}\n", logged);
                Assert.DoesNotContain(" S\n", logged);
                Assert.DoesNotContain("P000007", logged);
                Assert.Contains("port 'COM8'", logged);
            }
        }
    }
}
