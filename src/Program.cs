using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LorviRio
{
    internal static class Program
    {
        /// <summary>
        /// The program's one HttpClient, handed to every call that takes one.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient(new Mirror());

        // <exe> --net <lock|unlock|opt|revert> <dir> [<request-file>] is the elevated half of
        // NetTool and opens no window; any other start is the hub.
        [STAThread]
        internal static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--net") return NetTool.Elevated(args);
            Updater.Cleanup();
            // true means the relaunch of the applied update has begun, so this process ends
            if (Updater.ApplyStagedOnStart()) return 0;
            Task check = Task.Run(() => Updater.Check(Http));
            Application.EnableVisualStyles();
            Application.Run(new Hub(check));
            return 0;
        }

        /// <summary>
        /// When LORVIRIO_MIRROR holds a base address, each request goes to
        /// &lt;base&gt;/&lt;host&gt;/&lt;path and query&gt; instead; unset, nothing changes.
        /// </summary>
        sealed class Mirror : HttpClientHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
            {
                string mirror = Environment.GetEnvironmentVariable("LORVIRIO_MIRROR");
                if (!string.IsNullOrEmpty(mirror))
                    request.RequestUri = new Uri(mirror.TrimEnd('/') + "/" + request.RequestUri.Host + request.RequestUri.PathAndQuery);
                return base.SendAsync(request, token);
            }
        }
    }
}
