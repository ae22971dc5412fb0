using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace LorviRio {
  // Staged in-app updater.
  // - One feed read drives both the check and the download. The .exe is downloaded and
  //   SHA-256-verified while the app is open; nothing is replaced while running.
  // - An already-verified update can be applied on launch (ApplyStagedOnStart).
  // - The running .exe can't be overwritten in place (Windows keeps it locked), so
  //   Apply moves the running file aside and copies the new exe into place.
  internal static class Updater {
    const string Feed = "https://hub-updates.example/hub/latest.json";

    public static string ReadyVersion;  // staged-ready but not yet applied
    public static string ReadyPath;
    public static string Notes;

    static string Dir() {
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                          "LorviRio", "update");
    }

    static string ExePath() {
      return System.Windows.Forms.Application.ExecutablePath;
    }

    // true if version a is strictly newer than version b (dot-separated numbers)
    public static bool Newer(string a, string b) {
      string[] x = (a ?? "0").Split('.');
      string[] y = (b ?? "0").Split('.');
      for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
        int p = 0, q = 0;
        if (i < x.Length) int.TryParse(x[i], out p);
        if (i < y.Length) int.TryParse(y[i], out q);
        if (p != q) return p > q;
      }
      return false;
    }

    static string Sha256(string file) {
      using (SHA256 sha = SHA256.Create())
      using (FileStream fs = File.OpenRead(file))
        return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    // --- housekeeping ---
    // Remove a leftover exe from a previous update (old backup or staged files).
    public static void Cleanup() {
      try { string bak = ExePath() + ".old"; if (File.Exists(bak)) File.Delete(bak); } catch { }
      try {
        if (!Directory.Exists(Dir())) return;
        foreach (string f in Directory.GetFiles(Dir(), "LorviRio-*.exe")) {
          string v = Path.GetFileNameWithoutExtension(f).Substring("LorviRio-".Length);
          if (!Newer(v, "1.2.4")) { try { File.Delete(f); } catch { } }
        }
      } catch { }
    }

    // Apply an update staged in an earlier session that was marked verified.
    public static bool ApplyStagedOnStart() {
      try {
        if (!Directory.Exists(Dir())) return false;
        string best = null; string bestV = "1.2.4";
        foreach (string f in Directory.GetFiles(Dir(), "LorviRio-*.exe")) {
          string v = Path.GetFileNameWithoutExtension(f).Substring("LorviRio-".Length);
          if (Newer(v, bestV) && File.Exists(f + ".ok")) { best = f; bestV = v; }
        }
        if (best == null) return false;
        ReadyPath = best; ReadyVersion = bestV;
        return Apply();
      } catch { return false; }   // best effort — never block startup
    }

    // Hot-swap the running exe with the staged one, then relaunch. Returns true
    // if a relaunch was started (caller should exit). False -> leave the staged
    // file in place so a plain relaunch picks it up.
    public static bool Apply() {
      if (ReadyPath == null || !File.Exists(ReadyPath)) return false;
      string exe = ExePath();
      string launch = exe;
      try {
        string bak = exe + ".old";
        if (File.Exists(bak)) File.Delete(bak);
        File.Move(exe, bak);                 // frees the name while we're still running
        try {
          File.Copy(ReadyPath, exe, true);   // putting the new exe in place
        } catch {
          File.Delete(exe);                  // copy failed -> drop any partial copy, restore,
          File.Move(bak, exe);               // fall back to staged copy
          launch = ReadyPath;
        }
      } catch {
        launch = ReadyPath;                  // couldn't take over the name -> staged copy
      }
      try {
        Process.Start(new ProcessStartInfo(launch) { UseShellExecute = false,
                                                     WorkingDirectory = Path.GetDirectoryName(launch) });
        return true;
      } catch { return false; }
    }

    // One feed read drives both the check and the staged download.
    public static async Task Check(HttpClient http) {
      try {
        var feed = await http.GetAsync(Feed);
        feed.EnsureSuccessStatusCode();
        string txt = await feed.Content.ReadAsStringAsync();
        var ser = new System.Web.Script.Serialization.JavaScriptSerializer();
        var o = ser.Deserialize<Dictionary<string, object>>(txt);
        string hv = Convert.ToString(o["version"]);
        if (!Newer(hv, "1.2.4")) return;
        if (hv == ReadyVersion) return;                      // already staged & ready
        string url  = o.ContainsKey("url")    ? Convert.ToString(o["url"])    : null;
        string hash = o.ContainsKey("sha256") ? Convert.ToString(o["sha256"]) : null;
        Notes = o.ContainsKey("notes") ? Convert.ToString(o["notes"]) : null;
        if (string.IsNullOrEmpty(url)) return;

        Directory.CreateDirectory(Dir());
        string dest = Path.Combine(Dir(), "LorviRio-" + hv + ".exe");
        string part = dest + ".part";
        if (File.Exists(part)) File.Delete(part);
        using (var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead)) {
          resp.EnsureSuccessStatusCode();
          using (var s = await resp.Content.ReadAsStreamAsync())
          using (var fs = File.Create(part))
            await s.CopyToAsync(fs);
        }
        // no sha256 in the feed, or one that doesn't match = nothing is staged.
        if (string.IsNullOrEmpty(hash) ||
            !string.Equals(Sha256(part), hash.Trim().ToLowerInvariant(),
                           StringComparison.OrdinalIgnoreCase)) {
          File.Delete(part); return;
        }
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(part, dest);
        // optional sidecar holding the expected sha256 of the staged exe
        string pin = File.Exists(dest + ".sha256")
          ? File.ReadAllText(dest + ".sha256").Trim().ToLowerInvariant() : null;
        if (pin != null && !string.Equals(Sha256(dest), pin, StringComparison.OrdinalIgnoreCase)) {
          File.Delete(dest); return;
        }
        using (var fs = File.Create(dest + ".ok")) { }      // verified-ok sidecar
        ReadyVersion = hv; ReadyPath = dest;
      } catch { }                                            // update is best-effort
    }
  }
}
