/*
 * Runs the built program under script, so it gets a terminal, in the meter's folder with a Meter
 * on port 5. A background task copies the program's output one char at a time into a shared buffer
 * under a lock. Step types keys and then waits until given text appears, Exit answers the closing
 * prompt, and Dispose kills the process tree before disposing the meter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LANRIVO.Tests
{
    /// <summary>
    /// The built program in a terminal of its own (script), in the meter's folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly Meter meter = new Meter(5);
        private readonly Process program;
        private readonly StringBuilder output = new StringBuilder();

        public ProgramTests()
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "Program.dll");
            program = meter.Start("script", $"-qfec \"dotnet {dll}\" /dev/null");
            Task.Run(() =>
            {
                int c;
                // Reading one char at a time catches prompts that end without a newline.
                while ((c = program.StandardOutput.Read()) >= 0)
                    lock (output)
                        output.Append((char)c);
            });
        }

        private string Output()
        {
            lock (output)
                return output.ToString();
        }

        private void Step(string keys, string shown)
        {
            program.StandardInput.Write(keys);
            program.StandardInput.Flush();
            Meter.WaitFor(() => Output().Contains(shown));
        }

        private void Exit()
        {
            Step("", "press any key to exit app");
            // Every output contains "", so this only sends the key.
            Step("x", "");
            Assert.True(program.WaitForExit(30000));
        }

        public void Dispose()
        {
            program.Kill(true);
            meter.Dispose();
        }

        [Fact]
        public void SendsCommandsAndShowsReplies()
        {
            Step("0", "zadaj cislo COM");
            Step("5\r", "zadaj baud");
            Step("9600\r", "RTS");
            Step("A", "DTR");
            Step("N", "Type Q to exit");
            // The meter's reply is shown as decimal bytes: the value's digits followed by 13 10.
            Step("S", "o: 0 0 0 0 0 0 13 10");
            Step("p", "zadajte hodnotu");
            Step("42\r", "P000042");
            Step("s", "o: 0 0 0 0 4 2 13 10");
            Step("q", "closed");
            Exit();
            var log = meter.Log();
            foreach (var line in new[] { "opened", "S", "o: 0 0 0 0 0 0 13 10", "P000042", "o: 0 0 0 0 4 2 13 10", "closed", "app exit" })
                Assert.Contains($" {line}\n", log);
        }

        /// <summary>
        /// The flag marks the one case that reaches an opening attempt; only then is " app exit"
        /// logged to the meter's log.
        /// </summary>
        [Theory]
        [InlineData("x", "choosed exit", false)]
        [InlineData("00\r9600\r", "baud=9600", false)]
        [InlineData("0x\r\r", "baud=", false)]
        [InlineData("08\r9600\rAN", "port 'COM8'", true)]
        public void OpensNothingOnAMistake(string keys, string shown, bool tried)
        {
            Step(keys, shown);
            Exit();
            Assert.Equal(tried, Output().Contains("opening port"));
            Assert.DoesNotContain("opened", Output());
            Assert.Equal(tried, meter.Log().Contains(" app exit"));
        }
    }
}
