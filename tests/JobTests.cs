/*
 * Exercises the Win32MemoryCleaner command-line program on Linux and checks the JSON line it
 * prints against /proc state. The program runs either in-process, with the console captured, or as
 * a separate process. Helpers start renamed copies of /bin/sleep in a per-test temporary
 * directory, so that switches which look up processes by name have something to find, and read
 * each copy's nice value back from /proc. Dispose removes every started process and the directory
 * after each test. Several tests depend on the order of their runs, such as setting a value in one
 * run and reading it in the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using Citadel;
using Xunit;

// Main writes to the console, which the tests capture, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Citadel.Tests
{
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own directory, which holds both the sleep copies and the
        /// fake cache tree.
        /// </summary>
        private readonly string temp = Directory.CreateTempSubdirectory().FullName;
        private readonly List<Process> started = new();

        public void Dispose()
        {
            // The processes are killed and awaited before the directory is deleted, because their
            // executables live inside it.
            foreach (Process p in started) { p.Kill(); p.WaitForExit(); }
            Directory.Delete(temp, true);
        }

        /// <summary>Runs the program as its users do and returns the one line it prints.</summary>
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The original writer is restored in finally, so a test expecting an exception, such
            // as FormatException, does not leave the console redirected for later tests.
            try { Win32MemoryCleaner.Main(args); } finally { Console.SetOut(console); }
            // Trim drops the trailing newline, so callers can compare against the bare JSON text.
            return output.ToString().Trim();
        }

        /// <summary>Runs the built program in a process of its own, which ends after printing.</summary>
        private static string RunProcess(params string[] args)
        {
            // Removing the extension from the assembly path gives the executable beside it. A
            // separate process is used when the test needs to see what survives after the program
            // exits.
            ProcessStartInfo info = new ProcessStartInfo(Path.ChangeExtension(typeof(Win32MemoryCleaner).Assembly.Location, null), args) { RedirectStandardOutput = true };
            using Process p = Process.Start(info);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output.Trim();
        }

        private static JsonElement RunJson(params string[] args) => JsonDocument.Parse(Run(args)).RootElement;

        /// <summary>Starts a copy of /bin/sleep saved under the given name, so that is its process name.</summary>
        private Process StartNamed(string name)
        {
            string path = Path.Combine(temp, name);
            // The process name comes from the executable file name, so copying sleep under a new
            // name makes it show up as that name.
            File.Copy("/bin/sleep", path);
            Process p = Process.Start(path, "60");
            started.Add(p);
            return p;
        }

        private static int Nice(Process p)
        {
            string stat = File.ReadAllText("/proc/" + p.Id + "/stat");
            // Cutting after the last ')' plus the following space skips the command name, even if
            // it contains spaces or parentheses. Index 0 is then the state field, so index 16 is
            // the nice field.
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[16]);
        }

        private static long MemTotalMB() =>
            long.Parse(File.ReadLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) / 1024;

        [Fact]
        public void CheckGameNamesTheFirstListedProcessRunning()
        {
            StartNamed("worker");
            // Only worker is running, so the second entry matches despite its different case and
            // the space after the comma. The expected name is lower case with .exe appended.
            Assert.Equal("{\"runningGame\":\"worker.exe\"}", Run("--check-game", "other.exe, Worker.EXE"));
            Assert.Equal("{\"runningGame\":\"\"}", Run("--check-game", ""));
        }

        [Fact]
        public void CleanShadersDeletesTheCacheFilesAndCountsThem()
        {
            string saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            try {
                // The environment is shared by the whole test process, so the old value is
                // restored in finally.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp);
                Assert.Equal("{\"success\":true,\"filesDeleted\":0,\"freedMB\":0.00}", Run("--clean-shaders"));

                string nvidia = Directory.CreateDirectory(Path.Combine(temp, "NVIDIA", "DXCache")).FullName;
                // The extra sub directory checks that files below the cache root are found too.
                string d3d = Directory.CreateDirectory(Path.Combine(temp, "D3DSCache", "sub")).FullName;
                File.WriteAllBytes(Path.Combine(nvidia, "a.bin"), new byte[4194304]);
                File.WriteAllBytes(Path.Combine(d3d, "b.bin"), new byte[1572864]);
                // 4194304 bytes is 4 MB and 1572864 bytes is 1.5 MB, so freedMB is 5.50, printed
                // with two decimals.
                Assert.Equal("{\"success\":true,\"filesDeleted\":2,\"freedMB\":5.50}", Run("--clean-shaders"));
                // Only files are checked, so the emptied directories may remain.
                Assert.Empty(Directory.GetFiles(temp, "*", SearchOption.AllDirectories));
            } finally {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", saved);
            }
        }

        [Fact]
        public void NoSwitchPurgesTheStandbyCache()
        {
            string file = Path.Combine(temp, "cache.bin");
            using (FileStream fs = new FileStream(file, FileMode.Create)) {
                fs.Write(new byte[64 * 1024 * 1024]);
                // The data is flushed to disk and then read back, so clean pages sit in the cache
                // and the purge has something to free.
                fs.Flush(true);
            }
            File.ReadAllBytes(file);

            JsonElement result = RunJson();
            Assert.True(result.GetProperty("success").GetBoolean());
            Assert.Equal(MemTotalMB(), result.GetProperty("totalMB").GetInt64());
            Assert.Equal(0, result.GetProperty("standbyStatus").GetInt64());
            Assert.True(result.GetProperty("freedMB").GetInt64() > 0);
        }

        [Fact]
        public void MetricsSplitTotalMemoryIntoUsedAndAvailable()
        {
            JsonElement result = RunJson("--metrics");
            long total = result.GetProperty("totalMB").GetInt64();
            Assert.Equal(MemTotalMB(), total);
            // Used and available must add up exactly to the total, with no remainder lost to
            // rounding.
            Assert.Equal(total, result.GetProperty("usedMB").GetInt64() + result.GetProperty("availMB").GetInt64());
        }

        [Fact]
        public void SetPriorityTakesTheClassAsADecimalNumber()
        {
            Process worker = StartNamed("worker");
            // The name is matched against the process called worker despite the different case.
            // Class 64 is expected to show up as nice 19.
            Assert.Equal("{\"name\":\"worker.EXE\",\"updated\":1}", Run("--set-priority", "worker.EXE", "64"));
            Assert.Equal(19, Nice(worker));
            // A class that is not a decimal number fails at parsing, and the exception escapes
            // Main.
            Assert.Throws<FormatException>(() => Run("--set-priority", "worker", "idle"));
        }

        [Fact]
        public void ThrottleBackgroundLowersThenRestoresListedApps()
        {
            Process spotify = StartNamed("spotify");
            // The count is at least 1 rather than exactly 1, because other listed apps may already
            // be running.
            Assert.True(RunJson("--throttle-bg", "1").GetProperty("throttled").GetInt32() >= 1);
            Assert.Equal(10, Nice(spotify));
            Assert.True(RunJson("--throttle-bg", "0").GetProperty("throttled").GetInt32() >= 1);
            Assert.Equal(0, Nice(spotify));
        }

        [Fact]
        public void BoostGameRaisesTheGameAndRestoreGameUndoesTheThrottle()
        {
            Process game = StartNamed("mygame");
            Process discord = StartNamed("discord");

            JsonElement boost = RunJson("--boost-game", "mygame.exe");
            Assert.Equal(1, boost.GetProperty("gameProcessesBoosted").GetInt32());
            Assert.True(boost.GetProperty("timerLocked").GetBoolean());
            Assert.True(boost.GetProperty("memory").GetProperty("success").GetBoolean());
            // The game is raised to nice -10 while a listed background app is lowered to 10 in the
            // same run.
            Assert.Equal(-10, Nice(game));
            Assert.Equal(10, Nice(discord));

            Assert.True(RunJson("--restore-game").GetProperty("backgroundRestored").GetInt32() >= 1);
            Assert.Equal(0, Nice(discord));
        }

        [Fact]
        public void TimerResolutionOutlivesTheRunThatSetsItUntilReleased()
        {
            // The resolution is set in a process that then exits, so the next in-process query
            // shows the setting outlived it until it is released with 0.
            Assert.Equal("{\"success\":true,\"timerActive\":true,\"resolutionMs\":0.5000,\"minMs\":15.6250,\"maxMs\":0.5000}", RunProcess("--timer-res", "1"));
            Assert.Equal("{\"currentMs\":0.5000,\"minMs\":15.6250,\"maxMs\":0.5000}", Run("--query-timer"));
            Assert.Equal("{\"success\":true,\"timerActive\":false,\"resolutionMs\":15.6250}", Run("--timer-res", "0"));
            Assert.Equal("{\"currentMs\":15.6250,\"minMs\":15.6250,\"maxMs\":0.5000}", Run("--query-timer"));
        }

        [Fact]
        public void TrimWorkingSetsCountsTheProcessesItOpened()
        {
            Assert.True(RunJson("--trim-working-sets").GetProperty("trimmed").GetInt32() > 0);
        }

        [Fact]
        public void FlushModifiedListSucceeds()
        {
            Assert.Equal(0u, Win32MemoryCleaner.FlushModifiedList());
        }

        [Fact]
        public void EnablePrivilegeKnowsOnlyThePrivilegesThePurgeNeeds()
        {
            Assert.True(Win32MemoryCleaner.EnablePrivilege("SeProfileSingleProcessPrivilege"));
            Assert.True(Win32MemoryCleaner.EnablePrivilege("SeIncreaseQuotaPrivilege"));
            Assert.False(Win32MemoryCleaner.EnablePrivilege("SeDebugPrivilege"));
        }
    }
}
