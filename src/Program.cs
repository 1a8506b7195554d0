/*
 * A single-instance watchdog. After a short delay it exits if another process with its own name is
 * running, then polls every ten seconds. Each poll closes a window titled "SelraTia". If no
 * process of that name exists, it starts SelraTia.exe through cmd and exits. Log lines go to the
 * console and to logs/gnrestarter.log only when a logs directory exists.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading.Tasks;

namespace SolnoBex
{
    class Program
    {
        public static string fileName = Process.GetCurrentProcess().MainModule.FileName;
        /// <summary>
        /// Stays 0 until MainAsync sets it, so any earlier log line would show 0.
        /// </summary>
        public static int pid = 0;
        private const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        static void Main(string[] args)
        {
            // Blocks the main thread on the async chain; the normal ways out are the
            // Environment.Exit calls.
            MainAsync().Wait();
        }

        static async Task MainAsync()
        {
            await Task.Delay(1500);
            pid = Process.GetCurrentProcess().Id;
            string processName = Process.GetCurrentProcess().ProcessName;
            CreateLog("# Start: " + processName);

            int i = 0;

            // The list includes this process, so the first match is skipped and a second means
            // another instance. Example: one instance gives one entry, i goes 0 to 1, the loop
            // ends and the heartbeat starts.
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                CreateLog("Process: " + process.ProcessName + ": " + processName);

                if (process.ProcessName == processName)
                {
                    if (i == 0)
                    {
                        i++;
                        continue;
                    }

                    Console.WriteLine("GnRestarter is already running.");
                    Environment.Exit(1);
                    return;
                }
            }

            await CheckBot();
        }

        static async Task CheckBot()
        {
            CreateLog("Starting Heartbeat.");
            await Task.Delay(2000);
            while (true)
            {
                // Closes any top-level window titled exactly "SelraTia", whichever process owns
                // it; the owner's name is only looked up for the log.
                FindWindowClose("SelraTia");
                // The check runs right after the close request, so a process already gone by then
                // is restarted in the same pass; otherwise the next pass is ten seconds later.
                if (Process.GetProcessesByName("SelraTia").Length == 0)
                {
                    CreateLog("Selratia is not running.");
                    await ReStart();
                    await Task.Delay(1000);
                    // The watchdog ends after one launch, so each run restarts at most once.
                    Environment.Exit(1);
                    break;
                }

                await Task.Delay(10000);
            }
        }

        public static void FindWindowClose(string windowName)
        {
            // With a null class, the match is by exact title only; IntPtr.Zero means no window.
            IntPtr windowPtr = FindWindow(null, windowName);

            if (windowPtr != IntPtr.Zero)
            {
                Console.WriteLine("Found Window");

                string procname = "";
                try
                {
                    uint id;
                    GetWindowThreadProcessId(windowPtr, out id);
                    // If the owner has already exited this throws, the catch swallows it, and the
                    // log shows an empty name.
                    using (var owner = Process.GetProcessById((int)id))
                    {
                        procname = owner.ProcessName;
                    }
                }
                catch {}

                CreateLog("Crash Window SelraTia: " + procname);
                SendMessage(windowPtr, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }

        static async Task ReStart()
        {
            // The relative path resolves against the working directory, not this executable's
            // folder.
            if (!File.Exists("SelraTia.exe"))
            {
                CreateLog("Selratia.exe cannot be found.");
                Environment.Exit(1);
                return;
            }

            CreateLog("Restart Selratia.");

            new Process()
            {
                // Standard output is redirected but never read.
                StartInfo = { FileName = "cmd.exe", Arguments = "/c SelraTia.exe -start", RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true }
            }.Start();

            await Task.CompletedTask;
        }

        static void CreateLog(string line)
        {
            // Without a logs directory nothing is written, not even to the console.
            if (!Directory.Exists("logs"))
                return;

            DateTime now = DateTime.Now;
            string datenow = now.ToLongDateString();
            string timenow = now.ToLongTimeString();

            using (StreamWriter writer = new StreamWriter("logs/gnrestarter.log", true))
            {
                // The file line carries the pid and is appended; the console line omits the pid.
                writer.WriteLine(string.Format("{0} {1}: ({2}) {3} ", datenow, timenow, pid, line));
                Console.WriteLine(datenow + " " + timenow + ": " + line);
            }
        }
    }
}
