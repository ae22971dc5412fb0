/*
 * Exercises the staged update both ways: Check downloading from a feed served in memory, and a
 * fresh process start that swaps a staged build in for the program. Staging writes the exe under
 * the state folder's update directory and puts an .ok marker beside it only when the feed's sha256
 * matches the downloaded bytes.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;
using Xunit;

namespace LorviRio.Tests
{
    public class UpdaterTests : Fresh
    {
        // the newer hub exe that the stand-in update feed serves, built by stubs/run
        static readonly byte[] Update = File.ReadAllBytes(Path.Combine(Stubs, "www", "hub-updates.example", "hub", "LorviRio-1.3.0.exe"));

        [Fact]
        public async Task CheckStagesTheUpdateOnlyWhenTheFeedsHashMatches()
        {
            Served feed = new Served();
            feed.Files["https://hub-updates.example/hub/u.exe"] = Update;
            // Lowercase hex SHA-256 of the served bytes, the form the feed carries.
            string hash = string.Concat(SHA256.Create().ComputeHash(Update).Select(b => b.ToString("x2")));
            string staged = Path.Combine(State, "update", "LorviRio-1.3.0.exe");
            // Three feeds in turn: no sha256, a 64-character hash that does not match, and the
            // true hash; only the last leaves the .ok marker.
            foreach (string sha in new[] { null, new string('0', 64), hash })
            {
                feed.Files["https://hub-updates.example/hub/latest.json"] = Encoding.UTF8.GetBytes(
                    "{\"version\":\"1.3.0\",\"url\":\"https://hub-updates.example/hub/u.exe\"" + (sha == null ? "" : ",\"sha256\":\"" + sha + "\"") + ",\"notes\":\"n\"}");
                // Reset so each round's Check starts with no ready version.
                Updater.ReadyVersion = null;
                await Updater.Check(new HttpClient(feed));
                Assert.Equal(sha == hash, File.Exists(staged + ".ok"));
            }
            // After all rounds the folder holds just the staged exe and its marker, and
            // ReadyVersion and ReadyPath name that exe.
            Assert.Equal(new[] { staged, staged + ".ok" }, Directory.GetFiles(Path.Combine(State, "update")).OrderBy(f => f));
            Assert.Equal("1.3.0", Updater.ReadyVersion);
            Assert.Equal(staged, Updater.ReadyPath);
        }

        [Fact]
        public void AStartAppliesTheNewestVerifiedUpdateInPlaceOfTheProgram()
        {
            // A copy of this program in its own folder, with three staged builds: 1.3.0 with its
            // marker, 1.4.0 without one, and 1.2.0, older than the running build.
            string app = Directory.CreateDirectory(Path.Combine(Data, "app")).FullName, exe = Path.Combine(app, "LorviRio.exe");
            string update = Directory.CreateDirectory(Path.Combine(State, "update")).FullName;
            File.Copy(typeof(Program).Assembly.Location, exe);
            File.WriteAllBytes(Path.Combine(update, "LorviRio-1.3.0.exe"), Update);
            File.WriteAllText(Path.Combine(update, "LorviRio-1.3.0.exe.ok"), "");
            File.WriteAllText(Path.Combine(update, "LorviRio-1.4.0.exe"), "not verified");
            File.WriteAllText(Path.Combine(update, "LorviRio-1.2.0.exe"), "older than this build");

            // The start applies 1.3.0, the newest build with a marker, relaunches it and exits
            // with 0.
            using (Process p = Process.Start("mono", exe))
            {
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
            }
            // The previous exe is kept as .old, the exe now holds the update's bytes, and the
            // older staged file is deleted.
            Assert.Equal(File.ReadAllBytes(typeof(Program).Assembly.Location), File.ReadAllBytes(exe + ".old"));
            Assert.Equal(Update, File.ReadAllBytes(exe));
            Assert.False(File.Exists(Path.Combine(update, "LorviRio-1.2.0.exe")));
            string log = Path.Combine(app, "started.log");
            // Waits up to about ten seconds for the relaunched exe to write started.log in the app
            // folder, which is its working folder.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            Assert.StartsWith("LorviRio.exe started", File.ReadAllText(log));
        }
    }
}
