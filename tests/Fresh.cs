using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRio.Tests
{
    // Each test gets its own local application data folder, so the program's state folder
    // (<folder>/LorviRio) starts empty. The tests run inside stubs/run, which provides the stand-ins.
    public abstract class Fresh
    {
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "lorvirio-test-" + Guid.NewGuid().ToString("N"));
        protected string State { get { return Path.Combine(Data, "LorviRio"); } }
        protected static readonly string Stubs = Environment.GetEnvironmentVariable("LORVIRIO_STUBS");

        protected Fresh()
        {
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        }
    }

    // Answers each request with the bytes stored under its address, or 404.
    sealed class Served : HttpMessageHandler
    {
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            byte[] body;
            return Task.FromResult(Files.TryGetValue(request.RequestUri.GetLeftPart(UriPartial.Path), out body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }
}
