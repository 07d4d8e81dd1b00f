using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CheckRecupSSI.Tests
{
    // Runs the real watchdog with mono under faketime, in a fresh run folder that holds the
    // Recuperation_SSI_2 stand-in, and reads the log that it writes there.
    public class WatchdogTests : IDisposable
    {
        /// <summary>
        /// BaseDirectory ends in a separator, so four steps up from
        /// tests/bin/&lt;configuration&gt;/&lt;framework&gt;/ reach the repository root.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        /// <summary>
        /// This is the configuration folder of the test build, such as Debug, so the other
        /// projects' outputs of the same configuration are used.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
        readonly string home = Directory.CreateTempSubdirectory("CheckRecupSSI").FullName;
        readonly List<Process> started = new List<Process>();

        string Run => Path.Combine(home, "run");

        public WatchdogTests()
        {
            Lay(Run);
        }

        void Lay(string folder)
        {
            Directory.CreateDirectory(folder);
            foreach (var bin in new[] { "src/bin/" + Configuration + "/net48", "stubs/Recuperation_SSI_2/bin/" + Configuration + "/net10.0" })
                foreach (var file in Directory.GetFiles(Path.Combine(Root, bin)))
                    File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        Process Start(ProcessStartInfo info)
        {
            var process = Process.Start(info);
            started.Add(process);
            return process;
        }

        Process StartCopy(string folder) => Start(new ProcessStartInfo(Path.Combine(folder, "Recuperation_SSI_2.exe")));

        // The time is given in UTC; only mono gets the faked clock.
        void StartWatchdog(string utc)
        {
            var info = new ProcessStartInfo("faketime", new[] { utc + " UTC", "mono", "CheckRecupSSI.exe" }) { WorkingDirectory = Run };
            // Zone data comes from the repository, so the Eastern time conversion does not depend
            // on the machine.
            info.Environment["TZDIR"] = Path.Combine(Root, "stubs/zoneinfo");
            info.Environment["FAKETIME_ONLY_CMDS"] = "mono";
            Start(info);
        }

        /// <summary>
        /// Matching the full path leaves out copies running from sibling folders such as run2 or
        /// other.
        /// </summary>
        Process[] Copies() => Process.GetProcessesByName("Recuperation_SSI_2.exe")
            .Where(p => p.MainModule?.FileName == Path.Combine(Run, "Recuperation_SSI_2.exe")).ToArray();

        string[] Log()
        {
            // On Linux a backslash is not a separator, so this Windows path becomes a single odd
            // file name inside the run folder, where the watchdog, running with that working
            // directory, creates it.
            var log = Path.Combine(Run, @"C:\LogCheckRecupSSI_2.txt");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        static void WaitFor(Func<bool> done)
        {
            // Gives up after 100 × 100 ms = 10 s without failing; the assertions that follow
            // report the timeout.
            for (int i = 0; i < 100 && !done(); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            foreach (var process in started)
                process.Kill(true);
            Directory.Delete(home, true);
        }

        [Fact]
        public void StartsItsOwnCopyInTradingHoursAndStartsItAgain()
        {
            // A prefix test on paths would count this copy as the watchdog's own.
            var other = Run + "2"; // a sibling folder whose name begins with the run folder's
            Lay(other);
            StartCopy(other);
            // December is on standard time, UTC−5, so 15:00 UTC is 10:00.
            StartWatchdog("2026-12-14 15:00:00"); // Monday 10:00 Eastern
            WaitFor(() => Log().Length > 0);
            // The extra wait lets any surplus copy appear before exactly one own copy is asserted.
            Thread.Sleep(3000);
            var copy = Assert.Single(Copies());
            Assert.StartsWith("Recuperation_SSI first open after weekend; 14/12/2026 à 10:00:0", Assert.Single(Log()));

            copy.Kill();
            // Three lines: the first open, then OFF when the copy dies, then ON when the watchdog
            // restarts it.
            WaitFor(() => Log().Length == 3);
            var log = Log();
            Assert.StartsWith("Recup OFF 14/12/2026", log[1]);
            Assert.StartsWith("Recup ON 14/12/2026", log[2]);
            Assert.Single(Copies());
        }

        [Fact]
        public void ClosesTheCopyOnceAtTheWeekend()
        {
            var copy = StartCopy(Run);
            StartWatchdog("2026-12-19 17:00:00"); // Saturday 12:00 Eastern
            Assert.True(copy.WaitForExit(10000));
            Thread.Sleep(2000);
            Assert.Empty(Copies());

            // A copy started by hand after the close survives, so the weekend close happens only
            // once.
            var byHand = StartCopy(Run);
            Thread.Sleep(3000);
            Assert.False(byHand.HasExited);
            Assert.StartsWith("Recuperation_SSI close for weekend; 19/12/2026 à 12:00:0", Assert.Single(Log()));
        }

        [Fact]
        public void KeepsWatchingWhenSameNamedProgramsExitDuringTheScan()
        {
            // Beside a copy from another folder, which is slow to inspect, programs of the same
            // name start and exit all the time, so that some exit while the watchdog scans.
            var other = Path.Combine(home, "other");
            Lay(other);
            StartCopy(other);
            File.Copy("/bin/sleep", Path.Combine(home, "Recuperation_SSI_2.exe"));
            Start(new ProcessStartInfo("bash", new[] { "-c", "for i in {1..8}; do while :; do ./Recuperation_SSI_2.exe 0.02; done & done; wait" }) { WorkingDirectory = home });
            // July is on daylight time, UTC−4, so the clock crosses 17:00 three seconds in.
            StartWatchdog("2026-07-05 20:59:57"); // Sunday 16:59:57 Eastern daylight time
            WaitFor(() => Log().Length > 0);
            Assert.StartsWith("Recuperation_SSI first open after weekend; 05/07/2026 à 17:00:0", Assert.Single(Log()));
        }

        [Theory]
        [InlineData("2026-07-03 20:59:57", // Friday 16:59:57 Eastern daylight time
            "first open after weekend; 03/07/2026 à 16:59:5", "close for weekend; 03/07/2026 à 17:00:0")]
        [InlineData("2026-07-05 20:59:57", // Sunday 16:59:57 Eastern daylight time
            "first open after weekend; 05/07/2026 à 17:00:0")]
        public void TradingHoursTurnAt17EasternTime(string utc, params string[] events)
        {
            StartWatchdog(utc);
            WaitFor(() => Log().Length >= events.Length);
            // The second wait and the exact count catch any extra line logged after the expected
            // ones.
            Thread.Sleep(1000);
            var log = Log();
            Assert.Equal(events.Length, log.Length);
            for (int i = 0; i < events.Length; i++)
                Assert.StartsWith("Recuperation_SSI " + events[i], log[i]);
        }
    }
}
