/*
 * Checks the page's small service callbacks, each called through Core as the core calls it: number
 * parsing, unzipping, the millisecond counter with sleep, and log output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Xunit;
using static Teltetec.MainPage;

namespace Teltetec.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void ConvertsStringsToNumbers()
        {
            Assert.Equal(-42, Core.Callback<StrToIntDelegate>()(Core.Str("-42")));
            Assert.Equal(4000000000u, Core.Callback<StrToUIntDelegate>()(Core.Str("4000000000")));
            // The text is made with the current culture's decimal separator, so the callback is
            // expected to parse with that culture too.
            Assert.Equal(2.5, Core.Callback<StrToDblDelegate>()(Core.Str(2.5.ToString())));
        }

        [Fact]
        public void UnzipsIntoAFolderOverFilesAlreadyThere()
        {
            string root = Path.Combine(Path.GetTempPath(), "teltetec-" + Guid.NewGuid());
            string zip = root + ".zip";
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "page.html"), "old");
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(archive.CreateEntry("page.html").Open()))
                {
                    writer.Write("new");
                }
            }

            // Extraction replaces the existing page.html, which shows that the callback overwrites
            // files already there.
            Core.Callback<UnzipDelegate>()(Core.Str(zip), Core.Str(root));
            Assert.Equal("new", File.ReadAllText(Path.Combine(root, "page.html")));

            File.Delete(zip);
            // With the zip deleted, this test passes only if unzipping a missing archive lets no
            // exception escape.
            Core.Callback<UnzipDelegate>()(Core.Str(zip), Core.Str(root));
            Directory.Delete(root, true);
        }

        [Fact]
        public void CountsTheMillisecondsThatASleepTakes()
        {
            int before = Core.Callback<ReadMillisecsCounterDelegate>()();
            Core.Callback<SleepMillisecsDelegate>()(50);
            int elapsed = Core.Callback<ReadMillisecsCounterDelegate>()() - before;
            // The wide range allows for timer granularity and slow machines, while the lower bound
            // of 30 still shows that the sleep waited.
            Assert.InRange(elapsed, 30, 5000);
        }

        /// <summary>
        /// Collects everything written through Trace. Core turns off parallel test runs, so no
        /// other test's output lands here.
        /// </summary>
        private sealed class Lines : TraceListener
        {
            public string Text = "";

            public override void Write(string message)
            {
                Text += message;
            }

            public override void WriteLine(string message)
            {
                Text += message + "\n";
            }
        }

        [Fact]
        public void LogsTheCoresLine()
        {
            var lines = new Lines();
            Trace.Listeners.Add(lines);
            // The core's line is ANSI text and should reach Trace as exactly one line.
            Core.Callback<LogOutputDelegate>()(Marshal.StringToHGlobalAnsi("core started"));
            Trace.Listeners.Remove(lines);
            Assert.Equal("core started\n", lines.Text);
        }
    }
}
