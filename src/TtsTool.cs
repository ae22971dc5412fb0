using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LorviRio
{
    /// <summary>
    /// Installs, updates and launches the TTS chat tool for the hub app.
    /// The tool is stored under %LOCALAPPDATA%\LorviRio\apps\tts and receives the
    /// logged-in user's key in its environment as ZENDAVEL_KEY.
    /// </summary>
    internal static class TtsTool
    {
        /// Launches the tool's exe with the hub key in its environment. Non-blocking.
        public static string Open(string key, string tier)
        {
            // The checks run in order. An empty key or an "expired" tier reports "inactive" first.
            // Any other tier that is not "pro", including null, then reports "tier".
            if (string.IsNullOrEmpty(key) || tier == "expired") return "inactive";
            if (tier != "pro") return "tier";
            if (!File.Exists(Exe)) return "missing";
            try
            {
                var psi = new ProcessStartInfo(Exe);
                // UseShellExecute must be false for EnvironmentVariables to reach the child, which
                // gets this process's environment plus the key.
                psi.UseShellExecute = false;
                psi.WorkingDirectory = Dir;
                psi.EnvironmentVariables["ZENDAVEL_KEY"] = key;
                // Process.Start returns without waiting for the tool, and any exception while
                // starting it maps to "failed".
                Process.Start(psi);
                return "ok";
            }
            catch { return "failed"; }
        }

        // ---------------- installer ----------------

        const string Base = "https://download.vendor.example/";
        const string ExeName = "ZendavelTTSChat.exe";

        /// <summary>
        /// Dir and Exe are rebuilt from the local application data folder on every access.
        /// </summary>
        static string Dir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorviRio", "apps", "tts"); } }
        static string Exe { get { return Path.Combine(Dir, ExeName); } }

        /// parse e.g. "3.0.14629.39096"  -> "3.0.14629" (matches the latest version json key)
        static string InstalledVersion()
        {
            // An absent exe or unreadable version info yields empty, which Status treats as not
            // installed. For example, "3.0.14629.39096" keeps its first three parts as
            // "3.0.14629", while a version with fewer than three parts is returned as is.
            try
            {
                if (!File.Exists(Exe)) return string.Empty;
                var fv = FileVersionInfo.GetVersionInfo(Exe);
                string v = fv.ProductVersion ?? fv.FileVersion ?? string.Empty;
                var parts = v.Split('.');
                return parts.Length >= 3 ? parts[0] + "." + parts[1] + "." + parts[2] : v;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Compares the first three dot-separated parts as numbers. Missing or non-numeric parts
        /// count as 0, so "3.0" equals "3.0.0" and "3.0.10" is greater than "3.0.9".
        /// </summary>
        static int Cmp(string a, string b)
        {
            var pa = (a ?? string.Empty).Split('.');
            var pb = (b ?? string.Empty).Split('.');
            for (int i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                if (i < pa.Length) int.TryParse(pa[i], out x);
                if (i < pb.Length) int.TryParse(pb[i], out y);
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>
        /// These fields are shared between the caller and the background download, and Status reads
        /// them to report progress and the last error.
        /// </summary>
        static volatile bool busy;
        static long done, total;
        static string error = string.Empty;

        public static string Install(HttpClient http)
        {
            // Allows one install at a time. The method returns "ok" before the download ends, so
            // success or failure is visible only through Status.
            if (busy) return "busy";
            busy = true; error = string.Empty; done = 0; total = 0;
            Task.Run(async () =>
            {
                try
                {
                    Directory.CreateDirectory(Dir);
                    // Downloading to a side file keeps the installed exe untouched if the transfer
                    // fails partway.
                    string tmp = Exe + ".download";
                    using (var resp = await http.GetAsync(Base + ExeName, HttpCompletionOption.ResponseHeadersRead))
                    {
                        resp.EnsureSuccessStatusCode();
                        // When the server sends no length, total stays 0.
                        total = resp.Content.Headers.ContentLength ?? 0;
                        using (var src = await resp.Content.ReadAsStreamAsync())
                        using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            var buffer = new byte[81920];
                            int read;
                            while ((read = await src.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await dst.WriteAsync(buffer, 0, read);
                                done += read;
                            }
                        }
                    }
                    // Running copies of the tool are asked to close and killed after 3 seconds so
                    // the exe can be replaced. Errors for a single process are ignored.
                    foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
                    {
                        try { p.CloseMainWindow(); if (!p.WaitForExit(3000)) p.Kill(); } catch { }
                    }
                    // File.Move will not overwrite an existing file, hence the delete first.
                    if (File.Exists(Exe)) File.Delete(Exe);
                    File.Move(tmp, Exe);
                }
                catch (Exception e) { error = e.Message; }
                finally { busy = false; }
            });
            return "ok";
        }

        static string latest = string.Empty;
        static DateTime latestAt = DateTime.MinValue;

        static async Task CheckLatest(HttpClient http, bool force)
        {
            // The result is cached for 30 minutes unless forced. A failed fetch leaves latestAt
            // unchanged, so the next call retries.
            if (!force && (DateTime.UtcNow - latestAt).TotalMinutes < 30) return;
            try
            {
                // The ticks value makes each request URL distinct, so a cached copy is not reused.
                var s = await http.GetStringAsync(Base + "tts-version.json?t=" + DateTime.UtcNow.Ticks);
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s);
                object v;
                // If the "version" key is missing, the previous latest value stays.
                if (d != null && d.TryGetValue("version", out v)) latest = Convert.ToString(v);
                latestAt = DateTime.UtcNow;
            }
            catch { }
        }

        /// Status JSON: {installed, version, latest, update, busy, done, total, error, active, pro}
        public static async Task<string> Status(HttpClient http, string tier, bool active)
        {
            await CheckLatest(http, false);
            string ver = InstalledVersion();
            var m = new Dictionary<string, object>();
            m["installed"] = ver.Length > 0;
            m["version"] = ver;
            m["latest"] = latest;
            // Update is true only when both versions are known and latest is numerically higher,
            // for example "3.0.15000" against "3.0.14629".
            m["update"] = (ver.Length > 0 && latest.Length > 0 && Cmp(latest, ver) > 0);
            m["busy"] = busy; m["done"] = done; m["total"] = total; m["error"] = error;
            m["active"] = active;
            // Pro also requires an active user.
            m["pro"] = (active && tier == "pro");
            return new JavaScriptSerializer().Serialize(m);
        }
    }
}
