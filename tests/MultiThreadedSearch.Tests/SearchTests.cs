using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace MultiThreadedSearch.Tests
{
    public class SearchTests
    {
        // Runs the built program as its own process, since its static counters never reset, from a
        // fresh folder holding the input file. Checks that no thread file is left, and returns the
        // printed lines after "Hello World!", sorted, since threads print in any order.
        static string[] Run(string input, string pattern, int threads, int delta)
        {
            string folder = Path.Combine(Path.GetTempPath(), "mts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "input.txt"), input);

            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "MultiThreadedSearch.dll"), "input.txt", pattern, threads.ToString(), delta.ToString() })
                start.ArgumentList.Add(arg);

            using var process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            Assert.Empty(Directory.GetFiles(folder, "threadFile*.txt"));
            Directory.Delete(folder, true);

            string[] lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')).ToArray();
            Assert.Equal("Hello World!", lines[0]);
            return lines.Skip(1).OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FindsSpacedMatchesAcrossThreadFilesAndLines()
        {
            // Line 0 starts at 0 (threadFile0), line 1 at 8 (threadFile2), line 2's 'a' at 19 (threadFile1).
            string input = "a--b--c\na--b--c\nxxxa--b--c\nabc\n";

            Assert.Equal(new[] { "[0,0]", "[1,0]", "[2,3]" }, Run(input, "abc", 2, 2));
        }

        [Fact]
        public void PrintsNotFoundAndDeletesThreadFiles()
        {
            Assert.Equal(new[] { "Not Found" }, Run("hello world\nsay hello\n", "bye", 2, 1));
        }

        [Fact]
        public void ReportsOverlappingMatchesWithoutCountingCarriageReturns()
        {
            // With '\r' dropped, threadFile1 holds "aaaa" (positions 1, 3, 5, 7) and the first match
            // spans the line end; a counted '\r' would shift it out of step.
            Assert.Equal(new[] { "[0,1]", "[1,0]", "[1,2]" }, Run("za\r\na-a-a\r\n", "aa", 1, 1));
        }

        [Fact]
        public void FindsMatchThatStraddlesReadBlock()
        {
            Assert.Equal(new[] { "[0,1022]" }, Run(new string('x', 1022) + "hello\n", "hello", 1, 0));
        }
    }
}
