/*
 * Checks the TTS tool flow against served files: Open answers "inactive" before any sign-in,
 * Install returns "ok" at once while the download continues in the background, and Status is
 * polled until busy turns false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace LorviRio.Tests
{
    public class TtsToolTests : Fresh
    {
        [Fact]
        public async Task InstallDownloadsTheToolAndStatusReportsItWhileOpenStaysBehindSignIn()
        {
            Assert.Equal("inactive", TtsTool.Open(null, null));
            Assert.Equal("ok", TtsTool.Install(Program.Http));
            Dictionary<string, object> s;
            do
            {
                await Task.Delay(100);
                // Polled every 100 ms; the final status must show no error, every file done, the
                // installed version in three parts and a newer feed version flagged as an update.
                s = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await TtsTool.Status(Program.Http, null, false));
            } while ((bool)s["busy"]);
            Assert.Equal("", s["error"]);
            Assert.True((int)s["total"] > 0);
            Assert.Equal(s["total"], s["done"]);
            Assert.Equal(true, s["installed"]);
            Assert.Equal("3.0.14629", s["version"]);
            Assert.Equal("3.0.14700", s["latest"]);
            Assert.Equal(true, s["update"]);
            Assert.Equal(false, s["active"]);
        }
    }
}
