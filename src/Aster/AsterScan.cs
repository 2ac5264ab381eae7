/*
 * Runs the pre-start checks against AsterData.Rules, so AsterData.Load must fill Rules first, or
 * no program, window or driver can match. It looks at running processes and their version
 * resources, visible window titles, loaded and running drivers, loose files in the game folder,
 * and hints of a virtual machine. Rules with action "abaikan" are skipped in every match loop. All
 * rule hits go through ToFinding, which only sends a one-time note through the Note callback for
 * "catat" rows and marks "ban" rows as strong with code "tool". ScanBeforeStart joins all the
 * results. Noted and InfoCache are static, so they persist across scans.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Diagnostics;
using System.Text;

namespace Aster
{
    /// <summary>One detection shown to the player.</summary>
    internal sealed class Finding
    {
        public string Code;
        public string What;
        public bool Strong { get; set; }
        /// <summary>
        /// Lists show the finding by its message text.
        /// </summary>
        public override string ToString() { return What; }
    }

    internal static class AsterScan
    {
        /// <summary>
        /// Starts as a no-op, so scans also run when no logger has been attached.
        /// </summary>
        internal static Action<string> Note = s => { };
        /// <summary>
        /// The key is code|rule name|message, so the same "catat" hit is noted only once while the
        /// process runs.
        /// </summary>
        private static readonly HashSet<string> Noted = new HashSet<string>(); // dedupe 'catat' rows
        // Windows that look like forbidden programs by TITLE but belong to these owners.
        private static readonly string[] TitleSafeOwners = { "chrome", "msedge", "firefox", "opera", "opera_gx", "brave",
            "vivaldi", "iexplore", "explorer", "discord", "telegram", "whatsapp", "code", "notepad", "notepad++", "winword",
            "excel", "powerpnt", "acrobat", "acrord32", "obs64", "steam", "steamwebhelper", "searchhost",
            "applicationframehost", "textinputhost", "claude", "wordpad", "msedgewebview2" };

        /// <summary>
        /// The key includes the file's last-write ticks, so a replaced exe gets read again; path
        /// case is ignored.
        /// </summary>
        private static readonly Dictionary<string, string> InfoCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Lower-cased version-resource text of an exe ("" if unreadable), cached per path+mtime.</summary>
        internal static string FileInfoText(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            string key;
            // If the file time cannot be read, "" is returned and nothing is cached.
            try { key = path + "|" + File.GetLastWriteTimeUtc(path).Ticks; } catch (Exception) { return ""; }
            string text;
            if (InfoCache.TryGetValue(key, out text)) return text;
            try
            {
                var v = FileVersionInfo.GetVersionInfo(path);
                // Four version fields are joined with '|', for example
                // "product|description|orig.exe|internal"; null fields become empty.
                text = (v.ProductName + "|" + v.FileDescription + "|" + v.OriginalFilename + "|" + v.InternalName).ToLowerInvariant();
            }
            catch (Exception) { text = ""; }
            // Once the cache holds more than 4000 entries it is emptied completely and starts
            // over.
            if (InfoCache.Count > 4000) InfoCache.Clear();
            InfoCache[key] = text;
            return text;
        }

        /// <summary>A running process matches by file name OR by version-resource identity (renamed copy).</summary>
        internal static Rule MatchProgram(string processName, string imagePath)
        {
            string proc = (processName ?? "").ToLowerInvariant();
            // Removes the extension so that both "x" and "x.exe" compare as "x".
            if (proc.EndsWith(".exe")) proc = proc.Substring(0, proc.Length - 4);
            string info = null;
            foreach (Rule r in AsterData.Rules)
            {
                if (r.Ignore) continue;
                // Exe items are compared with names that have no extension, so an item written as
                // "foo.exe" never matches here; the first rule in list order that matches wins.
                if (r.Exe.Contains(proc)) return r;
                // The version text is read at most once per call, lazily, and reused for all later
                // rules.
                if ((r.Info.Length > 0 || r.Exe.Length > 0) && info == null) info = FileInfoText(imagePath);
                // An unreadable exe gives "", which leaves only exact name matches possible.
                if (info == null || info.Length == 0) continue;
                foreach (string k in r.Info) if (info.Contains(k)) return r;
                // Original file name token (catches a copy renamed product-wise but keeping the vendor file name)
                foreach (string piece in info.Split('|'))
                {
                    string stem = Path.GetFileNameWithoutExtension(piece.Trim());
                    if (stem.Length > 0 && r.Exe.Contains(stem)) return r;
                }
            }
            return null;
        }

        internal static Rule MatchModule(string fileName)
        {
            string name = (fileName ?? "").ToLowerInvariant();
            foreach (Rule r in AsterData.Rules)
            {
                if (r.Ignore) continue;
                // A substring match on the lower-cased module name; the first matching rule wins.
                foreach (string k in r.Dll) if (name.Contains(k)) return r;
            }
            return null;
        }

        /// <summary>Convert a rule into a finding; "catat" rows are noted silently (once).</summary>
        private static Finding ToFinding(Rule r, string code, string what, bool strong)
        {
            if (r.LogOnly)
            {
                // A "catat" row never becomes a finding; it is only noted the first time this key
                // is seen.
                if (Noted.Add(code + "|" + r.Name + "|" + what)) Note("catat (" + r.Category + "): " + what);
                return null;
            }
            // A "ban" row overrides the caller's code with "tool" and always counts as strong.
            return new Finding { Code = r.Ban ? "tool" : code, Strong = strong || r.Ban, What = what };
        }

        /// <summary>Matching program processes + window titles of them.</summary>
        internal static List<Finding> ScanPrograms()
        {
            // Keyed by rule name, so each rule gives at most one finding across processes and
            // windows.
            var found = new Dictionary<string, Finding>(); // one finding per rule
            int self = Process.GetCurrentProcess().Id;
            var names = new Dictionary<int, string>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    // Skips this process and PIDs 0 to 4, which are the idle and system processes
                    // on Windows.
                    if (p.Id == self || p.Id <= 4) continue;
                    // This PID-to-name map is built before windows are enumerated, so window
                    // owners can be looked up later.
                    names[p.Id] = p.ProcessName.ToLowerInvariant();
                    // Exceptions from processes that exit or deny access are swallowed per
                    // process, and each Process is disposed.
                    Rule r = MatchProgram(p.ProcessName, AsterNative.ImagePath(p.Id));
                    if (r != null && !found.ContainsKey(r.Name))
                    {
                        Finding f = ToFinding(r, "proc", "Forbidden program is running: " + r.Name + " (" + p.ProcessName + ".exe)", false);
                        if (f != null) found[r.Name] = f;
                    }
                }
                catch (Exception) { } finally { p.Dispose(); }
            }

            var sb = new StringBuilder(512);
            // The callback always returns true, so enumeration runs through every top-level
            // window.
            AsterNative.EnumWindows((hwnd, l) =>
            {
                if (!AsterNative.IsWindowVisible(hwnd)) return true;
                sb.Clear();
                // Windows with an empty title are skipped.
                if (AsterNative.GetWindowText(hwnd, sb, sb.Capacity) <= 0) return true;
                string title = sb.ToString().TrimStart().ToLowerInvariant();
                Rule r = null;
                foreach (Rule rule in AsterData.Rules)
                {
                    if (rule.Ignore) continue;
                    // Title items are matched as prefixes of the lower-cased title with its
                    // leading spaces removed.
                    foreach (string t in rule.Title) if (title.StartsWith(t)) { r = rule; break; }
                    if (r != null) break;
                }
                // A rule already found through a process is not reported again for its window;
                // "catat" rules never enter found, so they are checked again.
                if (r == null || found.ContainsKey(r.Name)) return true;
                int pid; AsterNative.GetWindowThreadProcessId(hwnd, out pid);
                if (pid == self) return true;
                string owner;
                // Windows owned by listed programs are excused; an owner started after the process
                // snapshot is not in names, so it is not excused.
                if (names.TryGetValue(pid, out owner) && TitleSafeOwners.Contains(owner)) return true;
                // The message shows the title in its original case.
                Finding f = ToFinding(r, "window", "Forbidden program is open: " + r.Name + " (\"" + sb.ToString().Trim() + "\")", false);
                if (f != null) found[r.Name] = f;
                return true;
            }, IntPtr.Zero);
            return found.Values.ToList();
        }

        /// <summary>Testsigning/debugger + driver names of known cheat tools.</summary>
        internal static List<Finding> ScanKernel()
        {
            var found = new List<Finding>();
            // Each check has its own try, so a failure in one does not stop the other or the
            // driver scan.
            try { if (AsterNative.TestSigningOn()) found.Add(new Finding { Code = "testsign", What = "Windows Test Mode is on (unsigned kernel drivers allowed).\nTurn it off: run \"bcdedit /set testsigning off\" as administrator, then restart the PC." }); }
            catch (Exception) { }
            try { if (AsterNative.KernelDebuggerOn()) found.Add(new Finding { Code = "kdebug", What = "A kernel debugger is active.\nTurn it off: run \"bcdedit /debug off\" as administrator, then restart the PC." }); }
            catch (Exception) { }

            // Each rule is reported once even if several drivers match it, and "catat" rules are
            // marked as done too.
            var done = new HashSet<string>();
            foreach (string drv in RunningDriverNames())
            {
                string lower = drv.ToLowerInvariant();
                foreach (Rule r in AsterData.Rules)
                {
                    if (r.Ignore || done.Contains(r.Name)) continue;
                    if (r.Driver.Any(needle => lower.Contains(needle)))
                    {
                        done.Add(r.Name);
                        Finding f = ToFinding(r, "driver", "A cheat tool driver is loaded: " + r.Name + " (" + drv + ").\nRestart the PC without starting that tool.", false);
                        if (f != null) found.Add(f);
                    }
                }
            }
            return found;
        }

        /// <summary>Driver base names of loaded kernel drivers plus running SCM drivers
        /// (service name and image file name).</summary>
        internal static IEnumerable<string> RunningDriverNames()
        {
            var names = new List<string>();
            // The list can hold the same driver twice, from the loaded list and from SCM; the done
            // set in ScanKernel absorbs that.
            try { names.AddRange(AsterNative.LoadedDrivers().Where(n => n.Length > 0)); }
            catch (Exception) { }
            try
            {
                foreach (ServiceController c in ServiceController.GetDevices())
                {
                    try
                    {
                        // Driver services that are not running are skipped.
                        if (c.Status != ServiceControllerStatus.Running) continue;
                        names.Add(c.ServiceName);
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                            "SYSTEM\\CurrentControlSet\\Services\\" + c.ServiceName))
                        {
                            string image = key == null ? null : key.GetValue("ImagePath") as string;
                            // Quotes are trimmed and only the file name is kept, so
                            // "\SystemRoot\System32\drivers\x.sys" gives "x.sys".
                            if (!string.IsNullOrEmpty(image)) names.Add(Path.GetFileName(image.Trim('"')));
                        }
                    }
                    catch (Exception) { } finally { c.Dispose(); }
                }
            }
            catch (Exception) { }
            return names;
        }

        private static readonly string[] VmVendors = { "vmware", "virtualbox", "vbox", "qemu", "kvm", "xen", "parallels",
            "bochs", "innotek", "virtual machine", "hvm domu" };
        private static readonly string[] VmGuestServices = { "vmtools", "vmhgfs", "vmmouse", "vm3dmp", "vboxguest", "vboxsf",
            "vboxmouse", "vboxservice", "qemu-ga", "vioscsi", "viostor", "balloon", "prl_tg", "xenevtchn", "vmicheartbeat",
            "vmicvss", "cexecsvc" };

        /// <summary>Guest hints in the firmware, running VM guest services, sandbox user
        /// (the game cannot run inside a virtual machine).</summary>
        internal static Finding ScanVm()
        {
            var hits = new List<string>();
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS"))
                {
                    if (key != null)
                    {
                        foreach (string value in new[] { "SystemManufacturer", "SystemProductName", "BaseBoardManufacturer", "BaseBoardProduct", "BIOSVendor" })
                        {
                            string text = ((key.GetValue(value) as string) ?? "").ToLowerInvariant();
                            // Vendor strings are matched as substrings, and break keeps it to one
                            // hit per registry value.
                            foreach (string vendor in VmVendors) if (text.Contains(vendor)) { hits.Add(value + "=" + text); break; }
                        }
                    }
                }
            }
            catch (Exception) { }
            try
            {
                // Both Win32 services and driver services are checked, matched by name prefix.
                foreach (ServiceController c in ServiceController.GetServices().Concat(ServiceController.GetDevices()))
                {
                    try
                    {
                        string n = c.ServiceName.ToLowerInvariant();
                        if (c.Status == ServiceControllerStatus.Running && VmGuestServices.Any(g => n.StartsWith(g))) hits.Add("service=" + n);
                    }
                    catch (Exception) { } finally { c.Dispose(); }
                }
            }
            catch (Exception) { }
            // This is the account name Windows Sandbox runs under.
            if (Environment.UserName.Equals("WDAGUtilityAccount", StringComparison.OrdinalIgnoreCase)) hits.Add("windows sandbox");
            if (hits.Count == 0) return null;
            // Only the first six hits go into the note.
            Note("VM: " + string.Join(", ", hits.Take(6)));
            // Gives a single finding no matter how many hints were found.
            return new Finding { Code = "vm", What = "The game cannot run inside a virtual machine (VMware, VirtualBox, Hyper-V, Sandbox...).\nPlay on your normal Windows." };
        }

        internal static List<Finding> ScanBeforeStart(string gameDir)
        {
            var all = new List<Finding>();
            all.AddRange(ScanPrograms());
            all.AddRange(ScanKernel());
            all.AddRange(ScanGameFolder(gameDir));
            // The VM scan returns null or a single finding.
            Finding vm = ScanVm();
            if (vm != null) all.Add(vm);
            return all;
        }

        /// <summary>The game folder must hold no dll/asi/lua/ct files.</summary>
        internal static List<Finding> ScanGameFolder(string gameDir)
        {
            var found = new List<Finding>();
            if (!Directory.Exists(gameDir)) return found;
            // Only the top level of the folder is checked; subfolders are not searched.
            foreach (string file in Directory.GetFiles(gameDir))
            {
                string ext = Path.GetExtension(file).ToLowerInvariant();
                if (ext == ".dll" || ext == ".asi" || ext == ".lua" || ext == ".ct")
                    found.Add(new Finding { Code = "gamedir", What = "Unknown file in the game folder: gamedata\\" + Path.GetFileName(file) + "\nDelete it, then open the launcher again." });
            }
            return found;
        }
    }
}
