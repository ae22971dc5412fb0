/*
 * Drives the elevated half of NetTool through Program.Main with "--net", writing each request as
 * JSON under the test's data folder and passing the state folder as the directory. Effects are
 * checked by reading back firewall.json and windows.json from the LORVIRIO_STUBS folder, the
 * registry, and the status JSON that NetTool.RegionStatus and OptStatus return.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Xunit;

namespace LorviRio.Tests
{
    public class NetToolTests : Fresh
    {
        /// <summary>
        /// The length cap is lifted so that large stub files still deserialize.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        // The elevated half as the program's restart reaches it: LorviRio.exe --net <cmd> <dir> <file>.
        int Elevated(string cmd, object request)
        {
            string file = Path.Combine(Data, "req.json");
            File.WriteAllText(file, Json.Serialize(request));
            // Same argument order as the restart uses: command, state directory, request file.
            return Program.Main(new[] { "--net", cmd, State, file });
        }

        static T Stub<T>(string file) { return Json.Deserialize<T>(File.ReadAllText(Path.Combine(Stubs, file))); }
        /// <summary>
        /// Round-trips windows.json through the serializer, so two snapshots compare equal as
        /// strings only if content and key order match.
        /// </summary>
        static string Windows() { return Json.Serialize(Stub<object>("windows.json")); }

        [Fact]
        public void ElevatedHalfAnswersUnknownCommandsMissingRequestsAndEmptyReverts()
        {
            // Exit codes: 2 for an unknown command, 3 when the named request file does not exist,
            // and 0 for a revert given no request file and with nothing applied.
            Assert.Equal(2, Program.Main(new[] { "--net", "bogus", State }));
            Assert.Equal(3, Program.Main(new[] { "--net", "lock", State, Path.Combine(Data, "none.json") }));
            Assert.Equal(0, Program.Main(new[] { "--net", "revert", State }));
        }

        [Fact]
        public async Task LockNeedsARunningGameAndEnoughRanges()
        {
            HttpClient offline = new HttpClient(new Served());
            // The empty Served answers 404 to every request. With no process named no-such-game
            // the lock stops at notrunning; with a sleep process running it passes that check but
            // fetches no ranges, so it answers nodata.
            Assert.Equal("{\"error\":\"notrunning\"}", await NetTool.Lock(offline, "{\"game\":\"G\",\"exes\":[\"no-such-game\"]}"));
            // The finally block kills the sleep process even when the assertion fails.
            using (Process game = Process.Start("sleep", "30"))
                try { Assert.Equal("{\"error\":\"nodata\"}", await NetTool.Lock(offline, "{\"game\":\"G\",\"exes\":[\"sleep\"]}")); }
                finally { game.Kill(); }
        }

        [Fact]
        public void LockBlocksEachGamePathBothWaysInChunksAndUnlockRemovesTheRules()
        {
            List<string> ranges = Enumerable.Range(1, 401).Select(i => "10." + i / 256 + "." + i % 256 + ".0/24").ToList();
            ranges.Add("not-a-range");
            // The second path holds a double quote and the list holds one invalid range; the
            // checks below show that neither produces a rule or counts as blocked.
            Assert.Equal(0, Elevated("lock", new { game = "G", paths = new[] { "/games/g", "/games/\"bad" }, ranges }));

            List<Dictionary<string, object>> rules = Stub<List<Dictionary<string, object>>>("firewall.json");
            // Rules come per chunk as an outbound then inbound pair: 401 valid ranges split into
            // 400 and 1, giving four rules for the one accepted path.
            Assert.Equal(new[] { "out", "in", "out", "in" }, rules.Select(r => r["dir"]));
            Assert.All(rules, r => Assert.Equal("/games/g", r["program"]));
            Assert.Equal(new[] { 400, 400, 1, 1 }, rules.Select(r => ((string)r["remoteip"]).Split(',').Length));
            Dictionary<string, object> status = Json.Deserialize<Dictionary<string, object>>(NetTool.RegionStatus());
            Assert.Equal(401, status["blocked"]);
            Assert.Equal("G", status["game"]);

            // Unlock takes no request file; afterwards the status reads "null" and no firewall
            // rule remains.
            Assert.Equal(0, Program.Main(new[] { "--net", "unlock", State }));
            Assert.Equal("null", NetTool.RegionStatus());
            Assert.Empty(Stub<List<object>>("firewall.json"));
        }

        [Fact]
        public void OptimisationsApplyOnceAndRevertPutsEveryOriginalBack()
        {
            // Two interface keys: the test expects TCPNoDelay set under the first and absent under
            // the second.
            const string ethernet = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{6a3c1d52-0c1e-4f8b-9d7a-2e51b0c4f001}";
            const string wifi = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\{6a3c1d52-0c1e-4f8b-9d7a-2e51b0c4f002}";
            // Snapshot taken before any apply, compared again after the revert.
            string before = Windows();
            var all = new { items = new[] { "nagle", "qos", "throttle", "power", "dns" }, exes = new[] { "game" }, dns = "1.1.1.1" };
            Assert.Equal(0, Elevated("opt", all));
            // applied again, nothing is recorded twice: the originals stay those before the first apply
            Assert.Equal(0, Elevated("opt", all));
            Assert.Equal("{\"nagle\":true,\"qos\":true,\"throttle\":true,\"power\":true,\"dns\":true}", NetTool.OptStatus());
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ethernet))
                Assert.Equal(1, k.GetValue("TCPNoDelay"));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(wifi))
                Assert.Null(k.GetValue("TCPNoDelay"));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile"))
                Assert.Equal(-1, k.GetValue("NetworkThrottlingIndex"));
            string windows = Windows();
            // The QoS policy names the executable as the request's exe plus .exe; the DNS entry
            // holds the chosen server followed by its pair from NetTool's table.
            Assert.Contains("\"Zendavel game\":{\"AppPathNameMatchCondition\":\"game.exe\",\"DSCPAction\":46}", windows);
            Assert.Contains("\"AllowComputerToTurnOffDevice\":\"Disabled\",\"ServerAddresses\":[\"1.1.1.1\",\"1.0.0.1\"]", windows);

            // Revert with no request file restores every recorded original: no option stays
            // active, values absent before are deleted again, and windows.json matches the first
            // snapshot.
            Assert.Equal(0, Program.Main(new[] { "--net", "revert", State }));
            Assert.Equal("{}", NetTool.OptStatus());
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(ethernet))
                Assert.Null(k.GetValue("TCPNoDelay"));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\QoS"))
                Assert.Null(k.GetValue("Do not use NLA"));
            Assert.Equal(before, Windows());
        }
    }
}
