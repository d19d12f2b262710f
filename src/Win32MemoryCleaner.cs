/*
 * Reads and changes Windows memory, process priority and timer state through native kernel32,
 * advapi32, ntdll, psapi and winmm calls, and builds each result as a JSON string by hand for Main
 * to print. The memory path reads the standby-list size and the memory status, purges the standby
 * list and trims this process's working set. It then reads both values again to work out how many
 * megabytes were freed. A game session raises the game's processes to high priority, sets a fixed
 * list of background programs to below normal, requests a 0.5 ms timer and runs the memory path;
 * restoring resets those priorities and the timer. The timer request outlives each run through a
 * second copy of the program, whose process id sits in a temp file shared by the runs that start,
 * stop and hold it.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace Citadel
{
    /// <summary>
    /// Command-line helper whose public methods each return one JSON object as a string; Main
    /// prints exactly one such object per run (none for the internal --hold-timer) and falls
    /// back to a full memory optimization when no known switch is given.
    /// </summary>
    public class Win32MemoryCleaner
    {
        // --- Core Structures and Constants ---
        // Pre-cache CultureInfo.InvariantCulture to avoid property-call overhead
        private static System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// Declared as a class rather than a struct, so the [In, Out] parameter passes it by
        /// reference and the native call fills this same object. Its fields follow the native
        /// order, 4 + 4 + 7 × 8 = 64 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class MEMORYSTATUSEX {
            /// <summary>
            /// The native call checks this size before it fills the rest, so each new instance
            /// carries its own marshalled size.
            /// </summary>
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        /// <summary>
        /// Fills the object it is given: dwMemoryLoad becomes loadBefore, loadAfter or
        /// loadPercentage, and callers divide the physical fields into megabytes. Callers do not
        /// check the bool result.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint processAccess, bool bInheritHandle, int processId);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, out IntPtr TokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, out long lpLuid);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, [In] ref TOKEN_PRIVILEGES NewState, int BufferLength, IntPtr PreviousState, IntPtr ReturnLength);

        /// <summary>
        /// Pack = 1 keeps the 8-byte Luid at offset 4, right after the count, which gives the
        /// 16-byte layout of a single privilege entry. Default packing would pad the long out to
        /// offset 8 and move Luid and Attributes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct TOKEN_PRIVILEGES {
            public int PrivilegeCount;
            public long Luid;
            public int Attributes;
        }

        /// <summary>
        /// Paired with PROCESS_QUERY_INFORMATION when SetProcessPriority opens a handle for
        /// SetPriorityClass and SetProcessPriorityBoost.
        /// </summary>
        public const uint PROCESS_SET_INFORMATION = 0x0200;
        private const uint PROCESS_SET_QUOTA = 0x0100;
        private const uint PROCESS_QUERY_INFORMATION = 0x0400;
        /// <summary>
        /// 0x0100 | 0x0400 = 0x0500, the access that EmptyProcessWorkingSets requests for each
        /// handle it passes to EmptyWorkingSet.
        /// </summary>
        private const uint PROCESS_TRIM_ACCESS = PROCESS_SET_QUOTA | PROCESS_QUERY_INFORMATION;

        // CPU Priority Class constants
        public const uint PRIORITY_IDLE = 0x00000040;
        /// <summary>
        /// Priority class values for SetPriorityClass. --set-priority takes them in decimal, so 32
        /// sets normal and 16384 sets below normal.
        /// </summary>
        public const uint PRIORITY_BELOW_NORMAL = 0x00004000;
        public const uint PRIORITY_NORMAL = 0x00000020;
        public const uint PRIORITY_ABOVE_NORMAL = 0x00008000;
        public const uint PRIORITY_HIGH = 0x00000080;

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetPriorityClass(IntPtr handle, uint priorityClass);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint GetPriorityClass(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool SetProcessPriorityBoost(IntPtr handle, bool disablePriorityBoost);

        // --- Ntdll Native API Wrappers ---
        [DllImport("ntdll.dll")]
        public static extern uint NtSetSystemInformation(int InfoClass, IntPtr Info, int Length);

        /// <summary>
        /// GetStandbyCacheBytes calls this with class 80 and a 256-byte buffer and treats any
        /// non-zero return as failure.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern uint NtQuerySystemInformation(int InfoClass, IntPtr Info, int Length, out int ReturnLength);

        // --- Psapi Native API Wrappers ---
        [DllImport("psapi.dll", SetLastError = true)]
        public static extern int EmptyWorkingSet(IntPtr hwProc);

        // --- Winmm & Ntdll Timer Resolution Wrappers ---
        [DllImport("winmm.dll")]
        public static extern uint timeBeginPeriod(uint uPeriod);

        [DllImport("winmm.dll")]
        public static extern uint timeEndPeriod(uint uPeriod);

        /// <summary>
        /// Resolutions going in and coming out are in 100-nanosecond units, which is why callers
        /// divide by 10000.0 to get milliseconds; 5000 units is 0.5 ms.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtSetTimerResolution(uint DesiredResolution, bool SetResolution, out uint CurrentResolution);

        /// <summary>
        /// Fills the current resolution and the two bounds that the timer JSON reports as minMs and
        /// maxMs.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryTimerResolution(out uint MinimumResolution, out uint MaximumResolution, out uint CurrentResolution);

        // --- Privilege Elevation (Security Policy Management) ---
        public static bool EnablePrivilege(string privilege)
        {
            IntPtr tokenHandle;
            // Opens this process's own token. If that fails there is no handle to close, so the
            // method returns at once.
            bool success = OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0008 | 0x0020, out tokenHandle);
            if (!success) return false;

            long luid;
            success = LookupPrivilegeValue(null, privilege, out luid);
            // The token handle is closed on this early exit as well as after the adjustment.
            if (!success) { CloseHandle(tokenHandle); return false; }

            // A single entry, so PrivilegeCount is 1 and the packed 16-byte struct is all that
            // AdjustTokenPrivileges reads. BufferLength 0 with a null PreviousState asks for no
            // copy of the old state.
            TOKEN_PRIVILEGES tp = new TOKEN_PRIVILEGES {
                PrivilegeCount = 1,
                Luid = luid,
                Attributes = 0x00000002 // SE_PRIVILEGE_ENABLED
            };

            // Callers in this class ignore the returned value and carry on either way.
            bool adjusted = AdjustTokenPrivileges(tokenHandle, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            CloseHandle(tokenHandle);
            return adjusted;
        }

        // --- Standby Cache Cleaning (NtSetSystemInformation SystemMemoryListInformation) ---
        public static uint PurgeStandbyList()
        {
            try {
                // The privilege results are ignored. If a privilege is missing, the failure shows
                // up in the native status returned below.
                EnablePrivilege("SeProfileSingleProcessPrivilege");
                EnablePrivilege("SeIncreaseQuotaPrivilege");

                int command = 4; // MemoryPurgeStandbyList
                // The command is boxed and pinned so the native call reads it at a fixed address;
                // Marshal.SizeOf passes 4 as the length.
                GCHandle handle = GCHandle.Alloc(command, GCHandleType.Pinned);
                uint status = NtSetSystemInformation(80, handle.AddrOfPinnedObject(), Marshal.SizeOf(command));
                handle.Free();
                // Returns the native status, 0 on success, and PerformFullOptimization reports it
                // as standbyStatus.
                return status;
            } catch { 
                // 1 marks a managed exception and stays distinct from 0, so the JSON never reports
                // success for it.
                return 1; 
            }
        }

        /// <summary>
        /// Makes the same call as PurgeStandbyList, but with command 3 and only the profile
        /// privilege enabled.
        /// </summary>
        public static uint FlushModifiedList()
        {
            try {
                EnablePrivilege("SeProfileSingleProcessPrivilege");

                int command = 3; // MemoryFlushModifiedList
                GCHandle handle = GCHandle.Alloc(command, GCHandleType.Pinned);
                uint status = NtSetSystemInformation(80, handle.AddrOfPinnedObject(), Marshal.SizeOf(command));
                handle.Free();
                return status;
            } catch {
                return 1;
            }
        }

        // --- Query Standby Cache Properties ---
        public static ulong GetStandbyCacheBytes()
        {
            try {
                // SystemMemoryListInformation = 0x50
                int length = 256;
                // An unmanaged buffer, because the native call writes raw bytes into it. It is
                // freed on the failure return and again after the reads.
                IntPtr buffer = Marshal.AllocHGlobal(length);
                int retLen;
                uint status = NtQuerySystemInformation(80, buffer, length, out retLen);
                if (status != 0) {
                    Marshal.FreeHGlobal(buffer);
                    return 0;
                }

                // Offset for Standby Pages list is usually around offset 40 in some versions
                // to do live tracking, sum the counts of the standby priority lists (0-7)
                ulong standbyTotalPages = 0;
                // Reads eight 8-byte counts at offsets 40, 48 … 96, so the last read ends at byte
                // 104, inside the 256-byte buffer. Counts at or below zero add nothing.
                for (int i = 0; i < 8; i++) {
                    long pageCount = Marshal.ReadInt64(buffer, 40 + (i * 8));
                    if (pageCount > 0) standbyTotalPages += (ulong)pageCount;
                }

                Marshal.FreeHGlobal(buffer);
                // For example, 262144 pages give 1073741824 bytes, which PerformFullOptimization
                // turns into 1024 MB.
                return standbyTotalPages * 4096; // convert pages to bytes
            } catch {
                // Any exception yields 0. PerformFullOptimization reads that as no drop in standby
                // memory and falls back to the change in available memory.
                return 0;
            }
        }

        // --- Safe Process Working Set Trimming ---
        public static int EmptyProcessWorkingSets()
        {
            // Counts each process whose handle opened, not whether EmptyWorkingSet succeeded,
            // since that result is ignored.
            int trimmedCount = 0;
            // Safe-list of core OS / protected application processes to avoid disruption or terminal hangs
            string[] safeList = new string[] { "explorer", "dwm", "csrss", "lsass", "services", "system", "smss", "svchost", "electron", "citadel", "antigravity" };
            // A case-insensitive set matched against ProcessName, which has no .exe suffix, so
            // "Explorer" and "explorer" are both skipped.
            HashSet<string> safelistSet = new HashSet<string>(safeList, StringComparer.OrdinalIgnoreCase);

            Process[] procs = Process.GetProcesses();
            for (int i = 0; i < procs.Length; i++) {
                int targetPid = procs[i].Id;
                // Process ids 0 through 4 are skipped before any name lookup.
                if (targetPid <= 4) continue;

                try {
                    // ProcessName can throw for a process that has exited since the list was
                    // taken. The empty catch drops that process and the loop moves on.
                    if (safelistSet.Contains(procs[i].ProcessName)) continue;

                    // A zero handle, from missing access or a vanished process, means the process
                    // is neither trimmed nor counted.
                    IntPtr handle = OpenProcess(PROCESS_TRIM_ACCESS, false, targetPid);
                    if (handle != IntPtr.Zero) {
                        EmptyWorkingSet(handle);
                        CloseHandle(handle);
                        trimmedCount++;
                    }
                } catch {}
            }
            return trimmedCount;
        }

        // --- All-in-One Optimization (JSON Output) ---
        public static string PerformFullOptimization()
        {
            // Order matters: both readings are taken before the purge and again after the purge
            // and the self-trim, and the freed figure is the difference between them.
            ulong beforeStandby = GetStandbyCacheBytes();

            MEMORYSTATUSEX before = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(before);
            // Integer division by 1048576. For example, 17179869184 total bytes give totalMB
            // 16384; with 6442450944 bytes available, availBeforeMB is 6144 and usedBeforeMB is
            // 10240.
            ulong totalMB = before.ullTotalPhys / (1024 * 1024);
            ulong availBeforeMB = before.ullAvailPhys / (1024 * 1024);
            ulong usedBeforeMB = totalMB - availBeforeMB;

            uint standbyStatus = PurgeStandbyList();
            // Target current process (the optimizer engine itself)
            try { EmptyWorkingSet(Process.GetCurrentProcess().Handle); } catch {}

            ulong afterStandby = GetStandbyCacheBytes();

            MEMORYSTATUSEX after = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(after);
            ulong availAfterMB = after.ullAvailPhys / (1024 * 1024);
            // totalMB from the first reading is reused, so the before and after used values share
            // one total.
            ulong usedAfterMB = totalMB - availAfterMB;

            // A drop in standby bytes takes precedence: 3221225472 before and 1073741824 after
            // gives 2147483648 / 1048576 = 2048 MB. Only when standby did not shrink does a rise
            // in available megabytes count; otherwise freedMB stays 0.
            long diff = 0;
            if (beforeStandby > afterStandby) {
                diff = (long)((beforeStandby - afterStandby) / (1024 * 1024));
            } else if (availAfterMB > availBeforeMB) {
                diff = (long)(availAfterMB - availBeforeMB);
            }
            if (diff < 0) diff = 0;

            // Doubled braces are literal braces in string.Format, and Inv keeps the numbers free
            // of culture-specific separators; success is written as a literal true.
            return string.Format(
                Inv,
                "{{\"success\":true,\"totalMB\":{0},\"usedBeforeMB\":{1},\"usedAfterMB\":{2},\"freedMB\":{3},\"processesCleaned\":0,\"standbyStatus\":{4},\"modifiedStatus\":0,\"loadBefore\":{5},\"loadAfter\":{6}}}",
                totalMB, usedBeforeMB, usedAfterMB, diff, standbyStatus, before.dwMemoryLoad, after.dwMemoryLoad
            );
        }

        /// <summary>
        /// Takes a single memory status reading and derives used as total minus available in whole
        /// megabytes, for example 16384 - 6144 = 10240.
        /// </summary>
        public static string GetLiveMemoryMetrics()
        {
            MEMORYSTATUSEX stats = new MEMORYSTATUSEX();
            GlobalMemoryStatusEx(stats);
            ulong total = stats.ullTotalPhys / (1024 * 1024);
            ulong avail = stats.ullAvailPhys / (1024 * 1024);
            ulong used = total - avail;

            return string.Format(
                Inv,
                "{{\"totalMB\":{0},\"usedMB\":{1},\"availMB\":{2},\"loadPercentage\":{3}}}",
                total, used, avail, stats.dwMemoryLoad
            );
        }

        // --- Process Priority ---
        public static bool SetProcessPriority(int pid, uint priorityClass)
        {
            // Needs both the set and query rights; a zero handle returns false before anything is
            // changed.
            IntPtr handle = OpenProcess(PROCESS_SET_INFORMATION | PROCESS_QUERY_INFORMATION, false, pid);
            if (handle == IntPtr.Zero) return false;

            bool result = SetPriorityClass(handle, priorityClass);
            // At high priority the dynamic priority boost is also turned off. That call's result
            // does not affect the return value.
            if (priorityClass == PRIORITY_HIGH) {
                SetProcessPriorityBoost(handle, true);
            }

            // The handle is closed whichever priority class was set.
            CloseHandle(handle);
            return result;
        }

        /// <summary>
        /// Returns how many matching processes had their priority class set, which is 0 when none
        /// match or every attempt fails.
        /// </summary>
        public static int SetProcessPriorityByName(string processName, uint priorityClass)
        {
            int count = 0;
            // Normalizes the target to match how ProcessName reports names: "Game.EXE" becomes
            // "game", which matches a running process named Game. Only a trailing .exe is removed,
            // so "battle.net" stays whole.
            string targetName = processName.ToLowerInvariant();
            if (targetName.EndsWith(".exe")) targetName = targetName.Substring(0, targetName.Length - 4);

            Process[] procs = Process.GetProcesses();
            for (int i = 0; i < procs.Length; i++) {
                // An exception for one process, such as reading the name of one that has exited,
                // skips only that process.
                try {
                    if (procs[i].ProcessName.ToLowerInvariant() == targetName) {
                        if (SetProcessPriority(procs[i].Id, priorityClass)) {
                            count++;
                        }
                    }
                } catch {}
            }
            return count;
        }

        // --- Game Session Management ---
        public static int ThrottleBackgroundProcesses(bool enable)
        {
            // Names are compared after lower-casing, so entries here must stay lower-case and
            // without .exe.
            string[] processNames = new string[] {
                "chrome", "msedge", "firefox", "opera", "brave", "discord", 
                "spotify", "epicgameslauncher", "steamwebhelper", "battle.net", 
                "origin", "eadesktop", "torrent", "qbittorrent", "utorrent"
            };

            // Disabling sets these programs to normal, not back to whatever priority they had
            // before throttling.
            uint priority = enable ? PRIORITY_BELOW_NORMAL : PRIORITY_NORMAL;
            int totalThrottled = 0;
            for (int i = 0; i < processNames.Length; i++) {
                // The total counts processes, so one name with several running processes adds
                // several.
                totalThrottled += SetProcessPriorityByName(processNames[i], priority);
            }
            return totalThrottled;
        }

        // A timer request lasts only as long as the process that made it, and this helper exits
        // right after printing, so a copy of the program started with --hold-timer keeps the
        // request until the timer is turned off; the copy keeps its process id in this file.
        private static string TimerHolderFile = Path.Combine(Path.GetTempPath(), "Win32MemoryCleaner.timer.pid");
        /// <summary>
        /// The assembly path with its extension changed. On Windows "…\Win32MemoryCleaner.dll"
        /// becomes "…\Win32MemoryCleaner.exe"; elsewhere a null extension strips it to
        /// ".../Win32MemoryCleaner". The file name without extension is what the holder's
        /// ProcessName is compared against.
        /// </summary>
        private static string TimerHolderProgram = Path.ChangeExtension(typeof(Win32MemoryCleaner).Assembly.Location, OperatingSystem.IsWindows() ? ".exe" : null);

        /// <summary>
        /// A missing or malformed id file, or a process that is already gone, throws inside the try
        /// and is ignored, so stopping with no holder running just removes the file.
        /// </summary>
        private static void StopTimerHolder()
        {
            try {
                Process holder = Process.GetProcessById(int.Parse(File.ReadAllText(TimerHolderFile), Inv));
                // The name check spares a process that has since been given the same id.
                if (holder.ProcessName == Path.GetFileNameWithoutExtension(TimerHolderProgram)) {
                    holder.Kill();
                    // Waiting for exit ensures the holder's timer request has ended before the
                    // caller continues. SetKernelTimerResolution relies on this when it reads the
                    // resolution right after stopping.
                    holder.WaitForExit();
                }
            } catch {}
            // Deleting the file here also means StartTimerHolder's wait loop can only see the new
            // holder's write.
            File.Delete(TimerHolderFile);
        }

        private static void StartTimerHolder()
        {
            // Stopping any earlier holder first removes its id, so the file will name only the
            // copy started below.
            StopTimerHolder();
            // The copy must not keep the caller's output open: a shell start on Windows hands it
            // no handles, and elsewhere it gets pipes of its own.
            bool shell = OperatingSystem.IsWindows();
            ProcessStartInfo info = new ProcessStartInfo(TimerHolderProgram, "--hold-timer") {
                UseShellExecute = shell, WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardInput = !shell, RedirectStandardOutput = !shell, RedirectStandardError = !shell
            };
            // The wait loop below ends once the file appears or the copy has exited, so a copy
            // that fails early does not leave the caller waiting. It polls every 10 ms.
            Process holder = Process.Start(info);
            // The copy writes its id to the file once its request is in place.
            while (!File.Exists(TimerHolderFile) && !holder.HasExited) System.Threading.Thread.Sleep(10);
        }

        /// <summary>
        /// The bounds are queried before any change, so minMs and maxMs come from that first
        /// reading, while resolutionMs is the value read back after the request.
        /// </summary>
        public static string SetKernelTimerResolution(bool enableHighPrecision)
        {
            uint min, max, current;
            NtQueryTimerResolution(out min, out max, out current);

            if (enableHighPrecision) {
                timeBeginPeriod(1);
                NtSetTimerResolution(5000, true, out current); // 0.5ms
                // This run's own request ends when it exits, so the holder, which makes the same
                // request, is what keeps the resolution afterwards.
                StartTimerHolder();
                // current comes back in 100 ns units, so 5000 is shown as 0.5000; the value shown
                // is whatever resolution is in force, not necessarily the one requested.
                double ms = current / 10000.0;
                return "{\"success\":true,\"timerActive\":true,\"resolutionMs\":" + ms.ToString("0.0000", Inv) + 
                       ",\"minMs\":" + (min/10000.0).ToString("0.0000", Inv) + 
                       ",\"maxMs\":" + (max/10000.0).ToString("0.0000", Inv) + "}";
            } else {
                // The holder is stopped before this process releases its request, so the
                // resolution read back no longer includes the holder's request.
                timeEndPeriod(1);
                StopTimerHolder();
                // With SetResolution false the call releases this process's request, and current
                // receives the resolution then in force; 156250 would be shown as 15.6250.
                NtSetTimerResolution(156250, false, out current); // 15.625ms
                double ms = current / 10000.0;
                return "{\"success\":true,\"timerActive\":false,\"resolutionMs\":" + ms.ToString("0.0000", Inv) + "}";
            }
        }

        /// <summary>
        /// Read-only: it changes nothing and does not check whether a holder is running.
        /// </summary>
        public static string GetCurrentTimerResolution()
        {
            uint min, max, current;
            NtQueryTimerResolution(out min, out max, out current);
            double ms = current / 10000.0;
            return "{\"currentMs\":" + ms.ToString("0.0000", Inv) +
                   ",\"minMs\":" + (min/10000.0).ToString("0.0000", Inv) +
                   ",\"maxMs\":" + (max/10000.0).ToString("0.0000", Inv) + "}";
        }

        public static string CleanDirectXAndGpuShaderCaches()
        {
            // Every folder lies under the local application data folder, and folders that do not
            // exist are skipped.
            string[] directoriesToClear = new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "DXCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NVIDIA", "GLCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AMD", "DxCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps")
            };

            int filesDeleted = 0;
            long totalBytesDeleted = 0;

            foreach (string dir in directoriesToClear)
            {
                if (!Directory.Exists(dir)) continue;
                try 
                {
                    // Recursive listing. If listing throws, that whole folder is skipped and
                    // counting goes on with the next one. Subfolders themselves are left in place.
                    string[] files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
                    foreach (string file in files)
                    {
                        try 
                        {
                            // The size is read before deleting, and both counters rise only after
                            // the delete succeeds, so locked or unreadable files add nothing.
                            FileInfo fi = new FileInfo(file);
                            long size = fi.Length;
                            File.Delete(file);
                            filesDeleted++;
                            totalBytesDeleted += size;
                        } catch {}
                    }
                } catch {}
            }

            // Bytes become megabytes rounded to two places: 5767168 bytes give 5.50.
            double freedMB = Math.Round(totalBytesDeleted / (1024.0 * 1024.0), 2);
            return "{\"success\":true,\"filesDeleted\":" + filesDeleted + ",\"freedMB\":" + freedMB.ToString("0.00", Inv) + "}";
        }

        /// <summary>
        /// Steps run in this order: game priority, background throttling, timer request with its
        /// holder, then the memory optimization, whose JSON object is embedded unchanged as the
        /// memory field.
        /// </summary>
        public static string BoostGameSession(string gameExeName)
        {
            int gameProcessesBoosted = SetProcessPriorityByName(gameExeName, PRIORITY_HIGH);
            int processesThrottled = ThrottleBackgroundProcesses(true);
            // The timer JSON is discarded, and timerLocked is written as true whatever that call
            // returned.
            SetKernelTimerResolution(true);
            string memoryResult = PerformFullOptimization();

            // Backslashes are escaped before quotes so that the backslash added in front of each
            // quote is not doubled again.
            return string.Format(Inv, 
                "{{\"game\":\"{0}\",\"gameProcessesBoosted\":{1},\"backgroundProcessesThrottled\":{2},\"timerLocked\":true,\"memory\":{3}}}",
                gameExeName.Replace("\\", "\\\\").Replace("\"", "\\\""), gameProcessesBoosted, processesThrottled, memoryResult);
        }

        /// <summary>
        /// Resets the background list to normal priority and ends the timer request. The game's own
        /// high priority and the memory changes are left as they are.
        /// </summary>
        public static string RestoreGameSession()
        {
            int restored = ThrottleBackgroundProcesses(false);
            SetKernelTimerResolution(false);

            return string.Format(Inv,
                "{{\"success\":true,\"backgroundRestored\":{0},\"timerRestored\":true}}",
                restored);
        }

        // Running Game Check
        public static string FindRunningGame(string gameNamesCsv)
        {
            // Null or empty input returns an empty string without listing any processes.
            if (string.IsNullOrEmpty(gameNamesCsv)) return "";
            // For example, " Game.EXE , other,," gives the targets game and other; empty pieces
            // and duplicates are dropped.
            string[] targetNames = gameNamesCsv.ToLowerInvariant().Split(',');
            
            // Build clean name lookup without file extensions
            Dictionary<string, bool> cleanTargets = new Dictionary<string, bool>();
            for (int i = 0; i < targetNames.Length; i++) {
                string name = targetNames[i].Trim();
                if (name.EndsWith(".exe")) name = name.Substring(0, name.Length - 4);
                if (!string.IsNullOrEmpty(name) && !cleanTargets.ContainsKey(name)) {
                    cleanTargets[name] = true;
                }
            }

            // Returns on the first match in process-list order, lower-cased with .exe added, so a
            // running Game gives "game.exe"; no match gives the empty string.
            Process[] procs = Process.GetProcesses();
            for (int i = 0; i < procs.Length; i++) {
                try {
                    string pName = procs[i].ProcessName.ToLowerInvariant();
                    if (cleanTargets.ContainsKey(pName)) {
                        return pName + ".exe"; // Return matching game exe name
                    }
                } catch {}
            }
            return "";
        }

        /// <summary>
        /// Only args[0] selects the action. A known switch missing its required arguments, an
        /// unknown switch, or no arguments at all falls through to the full memory optimization at
        /// the end.
        /// </summary>
        public static void Main(string[] args)
        {
            if (args.Length > 0) {
                if (args[0] == "--metrics") {
                    Console.WriteLine(GetLiveMemoryMetrics());
                    return;
                } else if (args[0] == "--check-game" && args.Length > 1) {
                    string filename = FindRunningGame(args[1]);
                    Console.WriteLine("{\"runningGame\":\"" + filename + "\"}");
                    return;
                } else if (args[0] == "--boost-game" && args.Length > 1) {
                    Console.WriteLine(BoostGameSession(args[1]));
                    return;
                } else if (args[0] == "--restore-game") {
                    Console.WriteLine(RestoreGameSession());
                    return;
                } else if (args[0] == "--timer-res" && args.Length > 1) {
                    // Only "1" or any casing of "true" enables; every other value, including "0"
                    // and "yes", turns the timer off.
                    bool enable = args[1] == "1" || args[1].ToLower() == "true";
                    Console.WriteLine(SetKernelTimerResolution(enable));
                    return;
                } else if (args[0] == "--query-timer") {
                    Console.WriteLine(GetCurrentTimerResolution());
                    return;
                } else if (args[0] == "--clean-shaders") {
                    Console.WriteLine(CleanDirectXAndGpuShaderCaches());
                    return;
                } else if (args[0] == "--throttle-bg" && args.Length > 1) {
                    bool enable = args[1] == "1" || args[1].ToLower() == "true";
                    int count = ThrottleBackgroundProcesses(enable);
                    Console.WriteLine("{\"throttled\":" + count + ",\"enabled\":" + (enable?"true":"false") + "}");
                    return;
                } else if (args[0] == "--set-priority" && args.Length > 2) {
                    // The priority is a decimal class value, such as 128 for high. A non-numeric
                    // value throws from uint.Parse before any process is touched.
                    uint prio = uint.Parse(args[2]);
                    int count = SetProcessPriorityByName(args[1], prio);
                    Console.WriteLine("{\"name\":\"" + args[1].Replace("\\", "\\\\").Replace("\"", "\\\"") + "\",\"updated\":" + count + "}");
                    return;
                } else if (args[0] == "--trim-working-sets") {
                    int count = EmptyProcessWorkingSets();
                    Console.WriteLine("{\"trimmed\":" + count + "}");
                    return;
                } else if (args[0] == "--hold-timer") {
                    // Started by SetKernelTimerResolution: holds the same request, prints nothing
                    // and runs until it is ended.
                    uint current;
                    timeBeginPeriod(1);
                    NtSetTimerResolution(5000, true, out current);
                    // This id is what StopTimerHolder reads later, and its name check compares
                    // this process's name with the program's file name.
                    File.WriteAllText(TimerHolderFile, Environment.ProcessId.ToString(Inv));
                    // Blocks until StopTimerHolder kills the process, so the return below never
                    // runs.
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                    return;
                }
            }
            
            // The default action for any argument list not handled above.
            Console.WriteLine(PerformFullOptimization());
        }
    }
}
