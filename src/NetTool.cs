/*
 * Runs the region lock and the network optimisations in two halves. The unelevated side gathers
 * input, writes a JSON request file into the per-user state folder and starts this executable
 * again with runas. The elevated side, entered through Elevated, reads that file, changes the
 * firewall, registry or adapter settings and records what it did. The halves share only files:
 * eu-lock.json holds the active lock, netopt.json holds the original of every applied
 * optimisation, and the status methods read them back as JSON strings. A revert only undoes what
 * DoOpt recorded, then deletes that record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using System.Windows.Forms;

namespace LorviRio
{
    // -----------------------------------------------------------------------
    // Region- and optimisation-locks
    //
    //   EU lock  : the running game's traffic to Middle East provider and
    //              country ranges gets blocked by outbound and inbound firewall
    //              rules, so new connections land on other servers. Turn the
    //              lock off and the rules are removed again.
    //
    //   OPTIMISE : network settings that stay off until asked for -
    //              Nagle / ACK delay, NetworkThrottlingIndex, QoS policies with
    //              DSCP 46, the adapter's power saving and the DNS resolver.
    //              The original of each change is kept and restored on revert.
    //
    // Actions that touch the registry or the firewall start this executable
    // again with the runas verb and wait for its exit code.
    // -----------------------------------------------------------------------
    internal static class NetTool
    {
        /// <summary>
        /// Per-user folder under local application data, created on every read so callers can write
        /// into it without checking; the unelevated side passes this path on the command line so
        /// the elevated instance works in the same folder.
        /// </summary>
        static string StateDir
        {
            get
            {
                string d = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorviRio");
                Directory.CreateDirectory(d);
                return d;
            }
        }
        /// <summary>
        /// Built from a directory argument rather than StateDir, because the elevated side works in
        /// the folder it was handed.
        /// </summary>
        static string LockFile(string dir) { return Path.Combine(dir, "eu-lock.json"); }
        static string OptFile(string dir) { return Path.Combine(dir, "netopt.json"); }
        /// <summary>
        /// Every firewall rule the lock adds shares this one name, so a single delete by name
        /// clears all chunks and both directions at once.
        /// </summary>
        const string RuleName = "Zendavel EU Lock";

        internal static string Ser(object o)
        {
            // MaxJsonLength is raised to int.MaxValue so large payloads such as the downloaded
            // range lists are not rejected by the serializer's default length limit.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o);
        }
        static Dictionary<string, object> Obj(string json)
        {
            try
            {
                JavaScriptSerializer s = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                // Objects come back as Dictionary<string, object> and arrays as ArrayList, which
                // is why the readers below cast to those types; malformed JSON or a JSON null
                // yields an empty dictionary instead of an exception.
                return s.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>();
            }
            catch { return new Dictionary<string, object>(); }
        }
        static Dictionary<string, object> ReadObj(string path)
        {
            // Null means no file or an unreadable one, which callers treat as nothing recorded; an
            // existing but malformed file gives an empty dictionary through Obj.
            try { return File.Exists(path) ? Obj(File.ReadAllText(path, Encoding.UTF8)) : null; }
            catch { return null; }
        }
        static void WriteObj(string path, object o)
        {
            // Written as UTF-8 without a byte-order mark; ReadObj reads it back as UTF-8.
            File.WriteAllText(path, Ser(o), new UTF8Encoding(false));
        }
        /// <summary>
        /// Errors reach the caller as a one-key object, e.g. Err("nodata") gives
        /// {"error":"nodata"}.
        /// </summary>
        static string Err(string code) { return Ser(new Dictionary<string, object> { { "error", code } }); }

        // the lock state as stored in the state file - no admin rights required
        public static string RegionStatus()
        {
            Dictionary<string, object> s = ReadObj(LockFile(StateDir));
            // The literal "null" is valid JSON, so the caller always receives JSON: either the
            // stored lock object or null when no lock is active.
            return s == null ? "null" : Ser(s);
        }
        // which optimisations are active - read from the state file, no admin rights required
        public static string OptStatus()
        {
            Dictionary<string, object> s = ReadObj(OptFile(StateDir));
            // Only keys are reported, each as true, and the stored originals stay out of the
            // answer; a state holding nagle and dns gives {"nagle":true,"dns":true}.
            Dictionary<string, object> o = new Dictionary<string, object>();
            if (s != null)
                foreach (string k in OptKeys)
                    if (s.ContainsKey(k)) o[k] = true;
            return Ser(o);
        }

        // starts this executable again as administrator and hands it the command.
        // The caller gets null on success, otherwise "timeout", "denied" or "failed".
        static Task<string> RunElevated(string cmd, string dir, string file)
        {
            // Runs on a pool thread because waiting for the elevated process blocks for up to
            // three minutes.
            return Task.Run(() =>
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath);
                    // The layout matches what Elevated reads: args[0] is --net, then command,
                    // directory and request file; both paths are quoted so spaces survive, and an
                    // empty file becomes "".
                    psi.Arguments = "--net " + cmd + " \"" + dir + "\" \"" + file + "\"";
                    // The runas verb needs UseShellExecute, so no output can be redirected here
                    // and only the exit code carries the result.
                    psi.Verb = "runas"; psi.UseShellExecute = true;
                    psi.WindowStyle = ProcessWindowStyle.Hidden;
                    using (Process p = Process.Start(psi))
                    {
                        // 180000 ms is three minutes; on timeout the elevated process is left
                        // running and "timeout" is returned.
                        if (!p.WaitForExit(180000)) return "timeout";
                        // Any nonzero exit code from Elevated (1, 2, 3 or 4) collapses into
                        // "failed".
                        return p.ExitCode == 0 ? null : "failed";
                    }
                }
                catch (Win32Exception wex)
                {
                    // Native error 1223 is reported as "denied"; every other start failure becomes
                    // "failed".
                    return wex.NativeErrorCode == 1223 ? "denied" : "failed";
                }
                catch { return "failed"; }
            });
        }

        // ------- Windows API without foreign tools -------------------------
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageName(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        // the binary paths all running game processes actually use
        static List<string> GamePaths(List<string> exes)
        {
            // Names are expected without the .exe suffix, as GetProcessesByName requires.
            List<string> paths = new List<string>();
            foreach (string exe in exes)
                foreach (Process p in Process.GetProcessesByName(exe))
                    try
                    {
                        // Limited query access is enough to read the image path; if it is refused
                        // the process is skipped.
                        IntPtr h = OpenProcess(0x1000 /* QUERY_LIMITED_INFORMATION */, false, p.Id);
                        if (h == IntPtr.Zero) continue;
                        try
                        {
                            StringBuilder sb = new StringBuilder(1024);
                            // sz goes in as the buffer capacity and the call overwrites it with
                            // the length of the path it wrote.
                            int sz = sb.Capacity;
                            if (QueryFullProcessImageName(h, 0, sb, ref sz))
                            {
                                string path = sb.ToString();
                                // Duplicates are dropped case-insensitively, so several instances
                                // of one game yield one path and one set of rules.
                                if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase)) paths.Add(path);
                            }
                        }
                        finally { CloseHandle(h); }
                    }
                    catch { }
                    finally { p.Dispose(); }
            // An empty list means none of the named processes runs or none could be queried; Lock
            // answers that with "notrunning".
            return paths;
        }

        // ------- elevated mode ---------------------------------------------
        // <exe> --net <lock|unlock|opt|revert> <dir> [<request-file>]
        public static int Elevated(string[] args)
        {
            try
            {
                // Missing arguments fall back to defaults, so a short command line still ends in
                // an exit code rather than an index exception.
                string cmd = args.Length > 1 ? args[1] : string.Empty;
                string dir = args.Length > 2 ? args[2] : StateDir;
                string file = args.Length > 3 ? args[3] : string.Empty;
                // Makes sure the handed-over directory exists before any state file is written
                // into it.
                Directory.CreateDirectory(dir);
                if (cmd == "lock") return DoLock(dir, file);
                // Deletes every rule with the fixed name and the lock file, and returns 0 even
                // when netsh finds no rule, so repeating an unlock is harmless.
                if (cmd == "unlock") { Netsh("advfirewall firewall delete rule name=\"" + RuleName + "\""); try { File.Delete(LockFile(dir)); } catch { } return 0; }
                if (cmd == "opt") return DoOpt(dir, file);
                if (cmd == "revert") return DoRevert(dir);
                // Exit codes: 0 success, 1 exception, 2 unknown command, 3 unreadable request, 4
                // no rule added.
                return 2;
            }
            catch { return 1; }
        }

        // run a process directly - no shell involved, no window. Pipes are read, and
        // they are read before the wait, or a chatty process would fill its buffer and block.
        static int Run(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // Both streams are discarded; only the exit code counts.
                p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }
        /// <summary>
        /// DoLock counts a rule as added only when this returns 0.
        /// </summary>
        static int Netsh(string args) { return Run("netsh.exe", args); }

        // read/write network settings in PowerShell. The script comes through a
        // .ps1 file, never the command line - no quoting problem on the way in.
        static string PowerShell(string script)
        {
            // A new GUID per call gives every script its own file, so two runs never overwrite
            // each other's script.
            string ps1 = Path.Combine(Path.GetTempPath(),
                "zendavel-" + Guid.NewGuid().ToString("N") + ".ps1");
            // Saved with a byte-order mark so PowerShell reads non-ASCII names in the script as
            // UTF-8.
            File.WriteAllText(ps1, script, new UTF8Encoding(true));
            try
            {
                // -ExecutionPolicy Bypass lets the temp script run whatever the machine's policy
                // is, and -NoProfile keeps profile scripts out of the run.
                ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + ps1 + "\"");
                psi.UseShellExecute = false; psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
                // Stdout is decoded as UTF-8 and returned so callers can parse the OK| lines their
                // scripts print; stderr is drained and dropped.
                psi.StandardOutputEncoding = Encoding.UTF8;
                using (Process p = Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                    p.WaitForExit();
                    return o;
                }
            }
            finally { try { File.Delete(ps1); } catch { } }
        }

        /// <summary>
        /// Wraps a value as a PowerShell single-quoted literal with inner quotes doubled: O'Brien
        /// becomes 'O''Brien', and null becomes ''.
        /// </summary>
        static string Ps(string s) { return "'" + (s ?? string.Empty).Replace("'", "''") + "'"; }

        // one netsh call per executable, rule direction and chunk of up to 400 ranges;
        // paths with spaces work because the program path is quoted.
        static int DoLock(string dir, string file)
        {
            // The request written by Lock holds game, paths and ranges; a missing or unreadable
            // file gives exit code 3.
            Dictionary<string, object> o = ReadObj(file);
            if (o == null) return 3;
            // Paths containing a double quote are dropped because they would break the quoted
            // program= argument.
            List<string> paths = ((ArrayList)o["paths"]).Cast<object>().Select(Convert.ToString)
                .Where(p => p.IndexOf('"') < 0).ToList();
            List<string> ips = ((ArrayList)o["ranges"]).Cast<object>().Select(Convert.ToString)
                .Where(r => Regex.IsMatch(r, @"^[0-9a-fA-F:.]+/\d{1,3}$")).ToList();

            // Old rules go first, so a repeated lock replaces the rule set instead of stacking a
            // second copy.
            Netsh("advfirewall firewall delete rule name=\"" + RuleName + "\"");
            int blocks = 0;
            // Worked count: 2 paths and 950 ranges give chunks starting at 0, 400 and 800, each
            // sent out and in, so 12 add calls.
            foreach (string path in paths)
                for (int i = 0; i < ips.Count; i += 400)
                {
                    string chunk = string.Join(",", ips.Skip(i).Take(400));
                    foreach (string dirn in new[] { "out", "in" })
                        if (Netsh("advfirewall firewall add rule name=\"" + RuleName +
                            "\" dir=" + dirn + " action=block enable=yes profile=any program=\"" +
                            path + "\" remoteip=" + chunk) == 0) blocks++;
                }
            // Exit 4 when no add succeeded, so no lock file claims an active lock; a partial
            // success still counts as locked.
            if (blocks == 0) return 4;
            // blocked is the number of ranges after filtering and t the UTC time in round-trip
            // format; this object is what RegionStatus returns.
            WriteObj(LockFile(dir), new Dictionary<string, object>
            {
                { "on", true }, { "game", o["game"] }, { "blocked", ips.Count },
                { "paths", paths }, { "t", DateTime.UtcNow.ToString("o") },
            });
            return 0;
        }

        // -------------------------------------------------------------------
        // Optimisation lock
        //
        // Five independent switches. Each one is applied only once; its original
        // value is stored in the state file so that a revert can restore it.
        // -------------------------------------------------------------------
        internal static readonly string[] OptKeys = { "nagle", "qos", "throttle", "power", "dns" };

        // the secondary resolver that goes with each known primary
        internal static readonly Dictionary<string, string> DnsPair = new Dictionary<string, string>
        {
            { "1.1.1.1", "1.0.0.1" }, { "1.0.0.1", "1.1.1.1" },
            { "8.8.8.8", "8.8.4.4" }, { "8.8.4.4", "8.8.8.8" },
            { "9.9.9.9", "149.112.112.112" }, { "149.112.112.112", "9.9.9.9" },
            { "208.67.222.222", "208.67.220.220" },
            { "94.140.14.14", "94.140.15.15" },
            { "76.76.2.0", "76.76.10.0" },
        };

        /// <summary>
        /// Per-interface TCP/IP parameters, one subkey per interface GUID; the Nagle switch writes
        /// here and the DNS script reads NameServer from the same path.
        /// </summary>
        const string IfKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
        const string SysProfile = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile";
        const string QosKey = @"SYSTEM\CurrentControlSet\Services\Tcpip\QoS";

        /// <summary>
        /// Unelevated entry for the lock: takes a JSON body with game and exes, checks that the
        /// game runs, gathers ranges, then hands everything to the elevated instance through a
        /// request file.
        /// </summary>
        public static async Task<string> Lock(HttpClient http, string body)
        {
            Dictionary<string, object> o = Obj(body);
            string game = o.ContainsKey("game") ? Convert.ToString(o["game"]) : string.Empty;
            List<string> exes = new List<string>();
            // A missing or non-array exes leaves the list empty, which ends in "notrunning".
            if (o.TryGetValue("exes", out object ex) && ex is ArrayList)
                foreach (object e in (ArrayList)ex) exes.Add(Convert.ToString(e));
            // no network query without a game running
            List<string> paths = GamePaths(exes);
            if (paths.Count == 0) return Err("notrunning");

            HashSet<string> ranges = await MiddleEastRanges(http);
            // Fewer than 50 ranges is treated as a failed download rather than a usable list,
            // since a source that fails contributes nothing and does not raise.
            if (ranges.Count < 50) return Err("nodata");

            string dir = StateDir;
            // Fixed request file name; it is deleted after the elevated run whatever the outcome.
            string reqFile = Path.Combine(dir, "eu-lock-req.json");
            WriteObj(reqFile, new Dictionary<string, object>
            {
                { "game", game }, { "paths", paths }, { "ranges", ranges.ToList() }
            });
            string res = await RunElevated("lock", dir, reqFile);
            try { File.Delete(reqFile); } catch { }
            if (res != null) return Err(res);
            // On success the caller gets the lock state the elevated instance just wrote, read
            // back from its file.
            return RegionStatus();
        }

        public static async Task<string> Unlock()
        {
            string dir = StateDir;
            string res = await RunElevated("unlock", dir, string.Empty);
            // Success returns JSON null, the same answer RegionStatus gives when no lock exists.
            return res == null ? "null" : Err(res);
        }

        // Switches on in one request. The elevated process keeps the original of every
        // single change in OptFile; a switch that is already recorded there is not applied again.
        public static async Task<string> OptApply(string body)
        {
            string dir = StateDir;
            string reqFile = Path.Combine(dir, "netopt-req.json");
            // The body is passed through unparsed; a null body becomes {}, which DoOpt reads as a
            // request for nothing.
            File.WriteAllText(reqFile, body ?? "{}", new UTF8Encoding(false));
            string res = await RunElevated("opt", dir, reqFile);
            try { File.Delete(reqFile); } catch { }
            // Success answers with the current switch set from the state file, failure with an
            // error object.
            return res == null ? OptStatus() : Err(res);
        }
        public static async Task<string> OptRevert()
        {
            // Revert needs no request file; everything it undoes comes from the state file.
            string res = await RunElevated("revert", StateDir, string.Empty);
            return res == null ? OptStatus() : Err(res);
        }

        // ---- the switches: original value in OptFile after each change
        static int DoOpt(string dir, string file)
        {
            // A missing request or state file starts out empty, so with no state every requested
            // switch counts as not yet applied.
            Dictionary<string, object> req = ReadObj(file) ?? new Dictionary<string, object>();
            Dictionary<string, object> state = ReadObj(OptFile(dir)) ?? new Dictionary<string, object>();
            List<string> items = new List<string>(), exes = new List<string>();
            object o;
            if (req.TryGetValue("items", out o) && o is ArrayList)
                foreach (object i in (ArrayList)o) items.Add(Convert.ToString(i));
            if (req.TryGetValue("exes", out o) && o is ArrayList)
                foreach (object e in (ArrayList)o) exes.Add(Convert.ToString(e));
            // dns stays null when absent; it is format-checked before any use.
            string dns = req.TryGetValue("dns", out o) && o != null ? Convert.ToString(o) : null;

            // Nagle: off on every IP interface that really has an address
            if (items.Contains("nagle") && !state.ContainsKey("nagle"))
            {
                List<object> list = new List<object>();
                using (RegistryKey ifs = Registry.LocalMachine.OpenSubKey(IfKey, true))
                    foreach (string guid in ifs.GetSubKeyNames())
                        using (RegistryKey k = ifs.OpenSubKey(guid, true))
                        {
                            string dh = Convert.ToString(k.GetValue("DhcpIPAddress", string.Empty));
                            object ip = k.GetValue("IPAddress", null);
                            bool real = (dh.Length > 0 && dh != "0.0.0.0") ||
                                        (ip is string[] && ((string[])ip).Any(s => s.Length > 0 && s != "0.0.0.0"));
                            if (!real) continue;
                            Dictionary<string, object> prev = new Dictionary<string, object>();
                            prev["key"] = guid;
                            // Originals are captured before writing; RegGet returns null for an
                            // absent value, so a revert deletes it instead of setting it.
                            prev["ack"] = RegGet(k, "TcpAckFrequency");
                            prev["nodelay"] = RegGet(k, "TCPNoDelay");
                            k.SetValue("TcpAckFrequency", 1, RegistryValueKind.DWord);
                            k.SetValue("TCPNoDelay", 1, RegistryValueKind.DWord);
                            // Only touched interfaces are recorded, so a revert restores exactly
                            // those.
                            list.Add(prev);
                        }
                state["nagle"] = list;
                // The state file is rewritten after each switch, so if a later switch throws, the
                // originals of earlier ones are already saved.
                WriteObj(OptFile(dir), state);
            }

            // network throttling off
            if (items.Contains("throttle") && !state.ContainsKey("throttle"))
            {
                // CreateSubKey opens the key, or creates it when it is absent.
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SysProfile))
                {
                    Dictionary<string, object> prev = new Dictionary<string, object>();
                    prev["prev"] = RegGet(k, "NetworkThrottlingIndex");
                    // All bits set in the DWORD; RegGet would read this back as 4294967295, and
                    // RegRestore narrows that to -1 again for the write.
                    k.SetValue("NetworkThrottlingIndex", unchecked((int)0xffffffff), RegistryValueKind.DWord);
                    state["throttle"] = prev;
                }
                WriteObj(OptFile(dir), state);
            }

            // QoS policies with DSCP 46 - one policy per executable. The value
            // 'Do not use NLA' is set beforehand.
            if (items.Contains("qos") && !state.ContainsKey("qos") && exes.Count > 0)
            {
                // Skipped entirely when no executables were sent, so the NLA value is never
                // changed without policies to go with it.
                Dictionary<string, object> prev = new Dictionary<string, object>();
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(QosKey))
                {
                    object cur = k.GetValue("Do not use NLA", null);
                    // A missing value is stored as null so revert deletes it instead of writing an
                    // empty string.
                    prev["nla"] = cur == null ? null : Convert.ToString(cur);
                    k.SetValue("Do not use NLA", "1", RegistryValueKind.String);
                }
                List<string> names = new List<string>();
                StringBuilder psq = new StringBuilder();
                // Distinct keeps one policy per executable; each is removed first so a leftover
                // policy of the same name cannot make New-NetQosPolicy fail.
                foreach (string ex in exes.Distinct())
                {
                    // Names are stored so revert removes exactly these; the match condition
                    // appends .exe, so exe "game" matches game.exe.
                    string name = "Zendavel " + ex;
                    names.Add(name);
                    psq.AppendLine("Remove-NetQosPolicy -Name " + Ps(name) + " -Confirm:$false -ErrorAction SilentlyContinue");
                    psq.AppendLine("New-NetQosPolicy -Name " + Ps(name) + " -AppPathNameMatchCondition " +
                        Ps(ex + ".exe") + " -DSCPAction 46 -NetworkProfile All -ErrorAction SilentlyContinue | Out-Null");
                }
                // Script output is ignored; the switch is recorded as applied even if a policy
                // could not be created.
                PowerShell(psq.ToString());
                prev["names"] = names;
                state["qos"] = prev;
                WriteObj(OptFile(dir), state);
            }

            // adapter power saving off - off for every active physical adapter
            if (items.Contains("power") && !state.ContainsKey("power"))
            {
                // Only adapters that had power saving enabled are changed, and each changed one
                // prints an OK| line with its name.
                string psp = PowerShell(
                    "Get-NetAdapter -Physical | Where-Object Status -eq 'Up' | ForEach-Object { " +
                    "$p = Get-NetAdapterPowerManagement -Name $_.Name -ErrorAction SilentlyContinue;\n  " +
                    "if ($p -and $p.AllowComputerToTurnOffDevice -eq 'Enabled') { " +
                    "Set-NetAdapterPowerManagement -Name $_.Name -AllowComputerToTurnOffDevice Disabled -NoRestart -ErrorAction SilentlyContinue; " +
                    "Write-Output ('OK|' + $_.Name) } }");
                // Keeps the text after OK|, so "OK|Ethernet 2" is stored as "Ethernet 2" and
                // revert re-enables only those adapters.
                List<string> adapters = psp.Split('\n').Select(s => s.Trim()).Where(s => s.StartsWith("OK|")).Select(s => s.Substring(3)).ToList();
                Dictionary<string, object> prev = new Dictionary<string, object>();
                prev["adapters"] = adapters;
                state["power"] = prev;
                WriteObj(OptFile(dir), state);
            }

            // chosen DNS resolver for the active adapters - the previous
            // server list is in the state file per interface
            if (items.Contains("dns") && !state.ContainsKey("dns") && dns != null &&
                Regex.IsMatch(dns, @"^\d{1,3}(\.\d{1,3}){3}$"))
            {
                string pair;
                DnsPair.TryGetValue(dns, out pair);
                string list = Ps(dns) + (pair != null ? "," + Ps(pair) : string.Empty);
                // For each up physical adapter the script reads NameServer before setting the new
                // servers, then prints OK|index|old list.
                string psd = PowerShell(
                    "Get-NetAdapter -Physical | Where-Object Status -eq 'Up' | ForEach-Object {\n" +
                    "  $ns = (Get-ItemProperty ('HKLM:\\SYSTEM\\CurrentControlSet\\Services\\Tcpip\\Parameters\\Interfaces\\' + $_.InterfaceGuid) -ErrorAction SilentlyContinue).NameServer\n" +
                    "  Set-DnsClientServerAddress -InterfaceIndex $_.ifIndex -ServerAddresses @(" + list + ") -ErrorAction SilentlyContinue\n" +
                    "  Write-Output ('OK|' + $_.ifIndex + '|' + $ns) }\n" +
                    "Clear-DnsClientCache");
                List<object> prevDns = new List<object>();
                foreach (string ln in psd.Split('\n').Select(s => s.Trim()).Where(s => s.StartsWith("OK|")))
                {
                    string[] p = ln.Split('|');
                    Dictionary<string, object> d = new Dictionary<string, object>();
                    d["if"] = p[1]; d["prev"] = p.Length > 2 ? p[2] : string.Empty;
                    prevDns.Add(d);
                }
                state["dns"] = prevDns;
                WriteObj(OptFile(dir), state);
            }
            // Always 0 once reached; unknown items are ignored, and an exception escapes to
            // Elevated, which returns 1.
            return 0;
        }

        /// <summary>
        /// Undoes each recorded switch in the order they are applied, then deletes the state file;
        /// with no state file there is nothing to undo and it reports success.
        /// </summary>
        static int DoRevert(string dir)
        {
            Dictionary<string, object> st = ReadObj(OptFile(dir));
            if (st == null) return 0;
            object o;

            // After the JSON round trip the stored list is an ArrayList of dictionaries, hence the
            // casts.
            if (st.TryGetValue("nagle", out o) && o is ArrayList)
                using (RegistryKey ifs = Registry.LocalMachine.OpenSubKey(IfKey, true))
                    foreach (object e in (ArrayList)o)
                    {
                        Dictionary<string, object> d = (Dictionary<string, object>)e;
                        using (RegistryKey k = ifs.OpenSubKey(Convert.ToString(d["key"]), true))
                        {
                            // An interface whose key no longer exists is skipped.
                            if (k == null) continue;
                            RegRestore(k, "TcpAckFrequency", d["ack"]);
                            RegRestore(k, "TCPNoDelay", d["nodelay"]);
                        }
                    }

            // prev may be null when the value did not exist before, and RegRestore then deletes
            // it.
            if (st.TryGetValue("throttle", out o))
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(SysProfile))
                    RegRestore(k, "NetworkThrottlingIndex", ((Dictionary<string, object>)o)["prev"]);

            if (st.TryGetValue("qos", out o))
            {
                Dictionary<string, object> d = (Dictionary<string, object>)o;
                StringBuilder psq = new StringBuilder();
                // Removes exactly the policies named at apply time, then restores or deletes the
                // NLA value.
                foreach (object n in (ArrayList)d["names"])
                    psq.AppendLine("Remove-NetQosPolicy -Name " + Ps(Convert.ToString(n)) + " -Confirm:$false -ErrorAction SilentlyContinue");
                PowerShell(psq.ToString());
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(QosKey))
                {
                    if (d["nla"] == null) k.DeleteValue("Do not use NLA", false);
                    else k.SetValue("Do not use NLA", Convert.ToString(d["nla"]), RegistryValueKind.String);
                }
            }

            if (st.TryGetValue("power", out o))
            {
                StringBuilder psp = new StringBuilder();
                foreach (object a in (ArrayList)((Dictionary<string, object>)o)["adapters"])
                    psp.AppendLine("Set-NetAdapterPowerManagement -Name " + Ps(Convert.ToString(a)) +
                        " -AllowComputerToTurnOffDevice Enabled -NoRestart -ErrorAction SilentlyContinue");
                // No script runs when no adapter was changed.
                if (psp.Length > 0) PowerShell(psp.ToString());
            }

            if (st.TryGetValue("dns", out o) && o is ArrayList)
            {
                StringBuilder psd = new StringBuilder();
                foreach (object e in (ArrayList)o)
                {
                    Dictionary<string, object> d = (Dictionary<string, object>)e;
                    string idx = Convert.ToString(d["if"]);
                    // prev holds the registry NameServer string, which may separate servers by
                    // commas or spaces.
                    string prevDns = Convert.ToString(d["prev"] ?? string.Empty).Trim();
                    // The index must be digits only because it goes unquoted into the script.
                    if (!Regex.IsMatch(idx, @"^\d+$")) continue;
                    string[] servers = prevDns.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(s => Regex.IsMatch(s, @"^[0-9a-fA-F:.]+$")).ToArray();
                    // With no usable server the interface's addresses are reset; otherwise the old
                    // list is restored, each address single-quoted.
                    if (servers.Length == 0)
                        psd.AppendLine("Set-DnsClientServerAddress -InterfaceIndex " + idx +
                            " -ResetServerAddresses -ErrorAction SilentlyContinue");
                    else
                        psd.AppendLine("Set-DnsClientServerAddress -InterfaceIndex " + idx +
                            " -ServerAddresses @(" + string.Join(",", servers.Select(Ps)) + ") -ErrorAction SilentlyContinue");
                }
                // The cache is flushed once after all interfaces, so no answers cached from the
                // chosen resolver linger.
                psd.AppendLine("Clear-DnsClientCache");
                PowerShell(psd.ToString());
            }

            // Deleted only after every step ran, so an exception earlier (caught by Elevated)
            // leaves the file for another revert.
            try { File.Delete(OptFile(dir)); } catch { }
            return 0;
        }
        static object RegGet(RegistryKey k, string n)
        {
            object v = k.GetValue(n, null);
            if (v == null) return null;
            // A DWORD comes back as a signed int and is stored as its unsigned value, e.g. -1 as
            // 4294967295, so the JSON never holds a negative.
            if (v is int) return (long)unchecked((uint)(int)v);
            // Other kinds, such as a numeric string, are converted when possible and otherwise
            // treated as absent.
            try { return Convert.ToInt64(v); } catch { return null; }
        }
        static void RegRestore(RegistryKey k, string n, object prev)
        {
            // Null deletes the value; otherwise the unchecked narrowing writes 4294967295 back as
            // the DWORD bit pattern of -1.
            if (prev == null) k.DeleteValue(n, false);
            else k.SetValue(n, unchecked((int)Convert.ToInt64(prev)), RegistryValueKind.DWord);
        }

        // Middle East ranges: the AWS, Google Cloud and Oracle regions there, plus
        // the aggregated IPv4 country zones of the Gulf states
        static async Task<HashSet<string>> MiddleEastRanges(HttpClient http)
        {
            // Wraps each download so any exception becomes null; all nine requests are started
            // before any is awaited and so run concurrently.
            Func<string, Task<string>> get = async delegate(string u)
            {
                // a source that does not answer contributes nothing
                try { return await http.GetStringAsync(u); } catch { return null; }
            };
            HashSet<string> ranges = new HashSet<string>();
            Task<string> az = get("https://ip-ranges.amazonaws.com/ip-ranges.json");
            Task<string> gcp = get("https://www.gstatic.com/ipranges/cloud.json");
            Task<string> orc = get("https://docs.oracle.com/iaas/tools/public_ip_ranges.json");
            // Country codes; each fetches that country's aggregated IPv4 zone file.
            string[] countries = new[] { "ae", "bh", "sa", "qa", "kw", "om" };
            var zones = countries.Select(c => get("https://www.ipdeny.com/ipblocks/data/aggregated/" + c + "-aggregated.zone")).ToList();
            // Since get never throws, every .Result below is already complete and cannot throw.
            await Task.WhenAll(new[] { az, gcp, orc }.Concat(zones));
            // The AWS region names whose prefixes are kept.
            string[] keep = new[] { "me-south-1", "me-central-1" };
            // aws
            Dictionary<string, object> j = az.Result != null ? Obj(az.Result) : null;
            if (j != null)
                foreach (string key in new[] { "prefixes", "ipv6_prefixes" })
                {
                    if (!j.TryGetValue(key, out object v) || !(v is ArrayList)) continue;
                    foreach (object p in (ArrayList)v)
                    {
                        Dictionary<string, object> d = p as Dictionary<string, object>;
                        if (d == null) continue;
                        if (!d.TryGetValue("region", out object rg) || !keep.Contains(Convert.ToString(rg))) continue;
                        // Entries under prefixes carry ip_prefix and those under ipv6_prefixes
                        // carry ipv6_prefix; the or picks whichever exists.
                        if (d.TryGetValue("ip_prefix", out object px) || d.TryGetValue("ipv6_prefix", out px))
                            ranges.Add(Convert.ToString(px));
                    }
                }
            // gcp
            Dictionary<string, object> gj = gcp.Result != null ? Obj(gcp.Result) : null;
            if (gj != null && gj.TryGetValue("prefixes", out object gv) && gv is ArrayList)
                foreach (object p in (ArrayList)gv)
                {
                    Dictionary<string, object> d = p as Dictionary<string, object>;
                    if (d == null) continue;
                    // GCP entries qualify by scope prefix, so me-central1 and me-central2 both
                    // match.
                    if (!d.TryGetValue("scope", out object sc) || !Convert.ToString(sc).StartsWith("me-central")) continue;
                    if (d.TryGetValue("ipv4Prefix", out object px) || d.TryGetValue("ipv6Prefix", out px))
                        ranges.Add(Convert.ToString(px));
                }
            // oracle
            Dictionary<string, object> oj = orc.Result != null ? Obj(orc.Result) : null;
            if (oj != null && oj.TryGetValue("regions", out object ov) && ov is ArrayList)
                foreach (object p in (ArrayList)ov)
                {
                    Dictionary<string, object> d = p as Dictionary<string, object>;
                    if (d == null) continue;
                    if (!d.TryGetValue("region", out object rg)) continue;
                    string r = Convert.ToString(rg);
                    // Oracle regions qualify by name prefix; each lists its ranges under cidrs as
                    // objects with a cidr field.
                    if (!(r.StartsWith("me-dubai") || r.StartsWith("me-abudhabi") || r.StartsWith("me-jeddah") || r.StartsWith("me-riyadh"))) continue;
                    if (!d.TryGetValue("cidrs", out object cv) || !(cv is ArrayList)) continue;
                    foreach (object c in (ArrayList)cv)
                    {
                        Dictionary<string, object> cd = c as Dictionary<string, object>;
                        if (cd != null && cd.TryGetValue("cidr", out object cx)) ranges.Add(Convert.ToString(cx));
                    }
                }
            // country zones
            Regex cidrRe = new Regex(@"^\d{1,3}(\.\d{1,3}){3}/\d{1,2}$");
            foreach (var t in zones)
                if (t.Result != null)
                    foreach (string ln in t.Result.Split('\n'))
                    {
                        string cl = ln.Trim();
                        // Zone-file lines are kept only when they are IPv4 prefixes, which skips
                        // blank and comment lines.
                        if (cidrRe.IsMatch(cl)) ranges.Add(cl);
                    }
            // The HashSet drops ranges listed by more than one source; Lock needs at least 50 to
            // proceed.
            return ranges;
        }
    }
}
