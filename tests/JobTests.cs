/*
 * Integration tests that run the built GnRestarter binary as a child process and check its exit
 * code, its standard output and the log it writes under logs/. Each test sets up a scenario by
 * starting stub processes or copying the stub SelraTia.exe into its own folder, then starts the
 * watchdog and waits up to ten seconds. Start records every process it launches so Dispose can
 * kill it, along with any process named SelraTia, before deleting the folder.
 */
using System.Diagnostics;
using Xunit;

namespace SolnoBex.Tests
{
    // Starts the real GnRestarter, each test in a new working directory, with stubs/ on PATH and
    // LD_LIBRARY_PATH; one class, so that no two tests watch at once.
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Walks four directories up from the test output folder to reach stubs/.
        /// </summary>
        static readonly string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
        readonly string folder = Directory.CreateTempSubdirectory().FullName;
        readonly List<Process> started = new List<Process>();

        Process Start(string fileName, string arguments = "")
        {
            var info = new ProcessStartInfo(fileName, arguments) { WorkingDirectory = folder, RedirectStandardOutput = true };
            // Prepending stubs/ means a program there wins over one with the same name elsewhere
            // on PATH; the ':' separator assumes a Unix-style PATH.
            info.Environment["PATH"] = stubs + ":" + info.Environment["PATH"];
            info.Environment["LD_LIBRARY_PATH"] = stubs;
            var process = Process.Start(info);
            started.Add(process);
            return process;
        }

        Process StartGnRestarter()
        {
            return Start(Path.Combine(AppContext.BaseDirectory, "GnRestarter"));
        }

        string Log()
        {
            return File.ReadAllText(Path.Combine(folder, "logs/gnrestarter.log"));
        }

        public void Dispose()
        {
            // Processes named SelraTia are included because GnRestarter may start one itself, and
            // that process is not in started; Kill(true) ends the whole tree.
            foreach (var process in started.Concat(Process.GetProcessesByName("SelraTia")))
            {
                try
                {
                    process.Kill(true);
                }
                catch {}
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void SecondInstanceIsRefusedWhileOneWatches()
        {
            Start(Path.Combine(stubs, "SelraTia.exe"));
            var first = StartGnRestarter();
            // The pause gives the first instance time to start watching before the second one
            // checks for it.
            Thread.Sleep(2500);
            var second = StartGnRestarter();

            Assert.True(second.WaitForExit(10000));
            Assert.Equal(1, second.ExitCode);
            Assert.Contains("GnRestarter is already running.", second.StandardOutput.ReadToEnd());
            Assert.False(first.HasExited);
        }

        [Fact]
        public void CrashWindowIsClosedAndLogged()
        {
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            Start(Path.Combine(stubs, "SelraTia.exe"));
            // The window's title names SelraTia, and window exits only if GnRestarter closes it
            // within ten seconds.
            var window = Start("xmessage", "-title SelraTia crashed");
            var watchdog = StartGnRestarter();

            Assert.True(window.WaitForExit(10000));
            Assert.Contains("Crash Window SelraTia: xmessage", Log());
            Assert.False(watchdog.HasExited);
        }

        [Fact]
        public void StoppedSelraTiaIsRestarted()
        {
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            // The stub is copied but not started, so GnRestarter finds an executable to launch and
            // no running process.
            File.Copy(Path.Combine(stubs, "SelraTia.exe"), Path.Combine(folder, "SelraTia.exe"));
            var watchdog = StartGnRestarter();

            Assert.True(watchdog.WaitForExit(10000));
            Assert.Equal(1, watchdog.ExitCode);
            Assert.Contains("Selratia is not running.", Log());
            Assert.Contains("Restart Selratia.", Log());
            Assert.NotEmpty(Process.GetProcessesByName("SelraTia"));
        }

        [Fact]
        public void MissingSelraTiaExeEndsTheWatch()
        {
            Directory.CreateDirectory(Path.Combine(folder, "logs"));
            var watchdog = StartGnRestarter();

            Assert.True(watchdog.WaitForExit(10000));
            Assert.Equal(1, watchdog.ExitCode);
            Assert.Contains("Selratia.exe cannot be found.", Log());
            Assert.DoesNotContain("Restart Selratia.", Log());
        }

        [Fact]
        public void NothingIsLoggedWithoutLogsFolder()
        {
            // No logs folder is created, so the test checks that GnRestarter neither prints
            // anything nor creates the folder.
            var watchdog = StartGnRestarter();

            Assert.True(watchdog.WaitForExit(10000));
            Assert.Equal("", watchdog.StandardOutput.ReadToEnd());
            Assert.False(Directory.Exists(Path.Combine(folder, "logs")));
        }
    }
}
