// Stand-in for the two programs the hub downloads: built with -define:TTS it is the TTS chat tool
// ZendavelTTSChat.exe, without it the newer hub exe that the update feed serves. Started, it adds a
// line to started.log in its working folder with its name and whether ZENDAVEL_KEY reached it,
// then ends.
using System;
using System.IO;
using System.Reflection;
#if TTS
[assembly: AssemblyFileVersion("3.0.14629.39096")]
[assembly: AssemblyInformationalVersion("3.0.14629.39096")]
#else
[assembly: AssemblyFileVersion("1.3.0.0")]
[assembly: AssemblyInformationalVersion("1.3.0")]
#endif

static class StandIn
{
    static void Main()
    {
        File.AppendAllText("started.log", Path.GetFileName(Assembly.GetEntryAssembly().Location) + " started, ZENDAVEL_KEY " +
            (Environment.GetEnvironmentVariable("ZENDAVEL_KEY") != null ? "set" : "unset") + Environment.NewLine);
    }
}
