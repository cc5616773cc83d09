/*
 * Runs the built ParamsToCSV.dll through the dotnet host, as a user would, and checks its exit
 * code, its standard output and the page_params.csv it leaves in the working directory. Each test
 * instance gets its own temp directory, so a CSV written by one test is never seen by another.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PageParams.Tests
{
    // Runs the built program as a user does, in a fresh working directory.
    public class ProgramTests
    {
        /// <summary>
        /// xUnit builds a new instance for every fact, so this runs once per test and gives each
        /// test an empty directory to use as the working directory.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        private (int code, string output) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ParamsToCSV.dll"));
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }

            using var p = Process.Start(psi);
            // Standard error is drained in the background while standard output is read to the
            // end, so a child that fills the error pipe cannot block. Only the output is returned.
            var err = p.StandardError.ReadToEndAsync();
            var output = p.StandardOutput.ReadToEnd();
            err.Wait();
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        [Fact]
        public void WritesEachPageWithItsParametersOnceInFirstSeenOrder()
        {
            var log = Path.Combine(dir, "ex.log");
            // Expected rows: example.com/a.aspx lists id and sort from the first request, then
            // page from the second, with sort kept once. b.aspx's '-' query gives an empty list.
            // /a.aspx on other.org is a separate row because the host is part of the key.
            File.WriteAllText(log,
                "#Software: Microsoft Internet Information Services 10.0\n" +
                "#Fields: date time cs-method cs-uri-stem cs-uri-query cs-host sc-status\n" +
                "2026-12-01 00:00:01 GET /a.aspx id=1&sort=asc example.com 200\n" +
                "2026-12-01 00:00:02 GET /a.aspx sort=desc&page=2 example.com 200\n" +
                "2026-12-01 00:00:03 GET /b.aspx - example.com 200\n" +
                "2026-12-01 00:00:04 GET /a.aspx q=x other.org 200\n");

            var (code, output) = Run(log);

            var csv = Path.Combine(dir, "page_params.csv");
            Assert.Equal(0, code);
            Assert.Contains("Processing...", output);
            Assert.Contains("Complete: " + csv, output);
            Assert.Contains("4 records processed", output);
            Assert.Equal(
                "URL,Parameters\nexample.com/a.aspx,id;sort;page;\nexample.com/b.aspx,\nother.org/a.aspx,q;\n",
                File.ReadAllText(csv));
        }

        [Fact]
        public void NoArgumentPrintsUsageAndExitsWithMinusOne()
        {
            var (code, output) = Run();

            // On Unix-like systems an exit status keeps only its low 8 bits, so an exit code of -1
            // reads as 255.
            Assert.Equal(255, code);
            Assert.Contains("Please provide a log file.", output);
            Assert.Contains("Usage: ParamsToCSV <log file>", output);
        }

        [Fact]
        public void UnreadableLogPrintsTheErrorAndWritesNoCsv()
        {
            var (code, output) = Run(Path.Combine(dir, "missing.log"));

            Assert.NotEqual(0, code);
            Assert.Contains("missing.log", output);
            // Together with the non-zero code and the file name in the output, this checks that a
            // failed read stops the program before any CSV is created.
            Assert.False(File.Exists(Path.Combine(dir, "page_params.csv")));
        }
    }
}
