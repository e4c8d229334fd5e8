/*
 * Tests the merge program end to end by writing changes files into a temporary folder, running the
 * built DLL through dotnet with their paths, and comparing the exact stdout and stderr it prints.
 * The folder is created when the test class is constructed and deleted with its contents in
 * Dispose, so each test starts with an empty folder. Run also asserts exit code zero, so every
 * case here, including a missing input file, expects the process to succeed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ParseChanges.Tests
{
    /// <summary>
    /// Runs the built MergeChanges.dll as a separate process on changes files written to a
    /// temporary folder, and compares what it prints.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Two separator lengths are used; the expected output shows each merged section keeping
        /// the separator it had in its own file.
        /// </summary>
        const string Sep1 = "--------------------";
        const string Sep2 = "------------------------------";
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() { Directory.Delete(dir, true); }

        private string Write(string name, params string[] lines)
        {
            string path = Path.Combine(dir, name);
            // Each file ends with a newline, so appending a separator line later gives a
            // well-formed closing line.
            File.WriteAllText(path, string.Join("\n", lines) + "\n");
            return path;
        }

        private static (string stdout, string stderr) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MergeChanges.dll"));
            foreach (string arg in args) { psi.ArgumentList.Add(arg); }
            using (Process p = Process.Start(psi))
            {
                // Reading stderr asynchronously while stdout is read to the end keeps either pipe
                // from filling and blocking the child process.
                var stderr = p.StandardError.ReadToEndAsync();
                string stdout = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                // Line endings are normalized to "\n" so the expected strings match on platforms
                // that print CRLF.
                return (stdout.ReplaceLineEndings("\n"), stderr.Result.ReplaceLineEndings("\n"));
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsageAlone()
        {
            var (stdout, stderr) = Run();
            Assert.Equal("Usage: MergeChanges [FullPath\\File1] [FullPath\\File2] ...\n", stdout);
            Assert.Equal("", stderr);
        }

        [Fact]
        public void MergesNewestFirstByAdjustedTimeAndDropsRepeatedTime()
        {
            // Written order would be bob, alice, carol; IST and CET adjustments give carol, bob, alice.
            // A change line with an address is kept as a change line, not read as a date line.
            string first = Write("first.changes",
                Sep1, "Mon Mar  4 16:00:00 IST 2013 - bob@example.com", "", "- IST entry", "",
                Sep1, "Mon Mar  4 10:15:00 CET 2013 - alice@example.com", "", "- CET entry", "- patch from eve@example.com", "",
                Sep1);
            string second = Write("second.changes",
                Sep2, "Mon Mar  4 05:00:00 UTC 2013 - carol@example.com", "", "- UTC entry", "",
                Sep2, "Mon Mar  4 10:15:00 CET 2013 - dave@example.com", "", "- same time as alice", "",
                Sep2);

            // Dave's section has the same written time and zone as alice's, and only alice's
            // section, from the earlier argument, appears in the expected output.
            var (stdout, stderr) = Run(first, second);

            Assert.Equal(
                Sep2 + "\nMon Mar  4 05:00:00 UTC 2013 - carol@example.com\n\n- UTC entry\n\n" +
                Sep1 + "\nMon Mar  4 16:00:00 IST 2013 - bob@example.com\n\n- IST entry\n\n" +
                Sep1 + "\nMon Mar  4 10:15:00 CET 2013 - alice@example.com\n\n- CET entry\n- patch from eve@example.com\n\n" +
                Sep1 + "\n", stdout);
            Assert.Equal("", stderr);
        }

        [Fact]
        public void LastSectionIsKeptWithOrWithoutTrailingSeparator()
        {
            // The input has no blank lines around the change lines, yet the expected output puts
            // one after each date line and one after each change block.
            string[] lines = { Sep1, "Mon Mar  4 05:00:00 UTC 2013 - carol@example.com", "- newer",
                Sep1, "Sun Mar  3 05:00:00 UTC 2013 - bob@example.com", "- last in file" };
            string open = Write("open.changes", lines);
            string closed = Write("closed.changes", lines);
            File.AppendAllText(closed, Sep1 + "\n");

            var (stdout, _) = Run(open);

            Assert.Equal(
                Sep1 + "\nMon Mar  4 05:00:00 UTC 2013 - carol@example.com\n\n- newer\n\n" +
                Sep1 + "\nSun Mar  3 05:00:00 UTC 2013 - bob@example.com\n\n- last in file\n\n" +
                Sep1 + "\n", stdout);
            // Appending a closing separator to the same sections must not change the output.
            Assert.Equal(stdout, Run(closed).stdout);
        }

        [Fact]
        public void MissingFileIsReportedAndOthersAreMerged()
        {
            string changes = Write("one.changes",
                Sep1, "Sat Mar  2 12:00:00 UTC 2013 - erin@example.com", "- entry", Sep1);

            // The missing path comes first, and the existing file after it must still be merged.
            var (stdout, stderr) = Run(Path.Combine(dir, "missing.changes"), changes);

            Assert.Equal("file does not exist\n", stderr);
            // Even a single section is followed by a closing separator in the output.
            Assert.Equal(Sep1 + "\nSat Mar  2 12:00:00 UTC 2013 - erin@example.com\n\n- entry\n\n" + Sep1 + "\n", stdout);
        }
    }
}
