using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in on the stand-in host, feeds it commands and returns what it printed.</summary>
static class HostRun
{
    internal static string Plugin => typeof(WaterproofBrushPlugin).Assembly.Location;

    internal static string Run(string commands, params string[] args) => RunIn(null, commands, args);

    /// <summary>Runs with the given config file text as BepInEx/config/valheim.waterproofbrush.cfg, when not null.</summary>
    internal static string RunIn(string config, string commands, params string[] args)
    {
        string folder = Path.Combine(Path.GetTempPath(), "brushhost-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
        if (config != null) File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "valheim.waterproofbrush.cfg"), config);
        string previous = Directory.GetCurrentDirectory();
        TextWriter console = System.Console.Out;
        var output = new StringWriter();
        try
        {
            Directory.SetCurrentDirectory(folder);
            System.Console.SetOut(output);
            int code = StandInHost.Host.Run(args.Append(Plugin).ToArray(), new StringReader(commands + "\nquit\n"));
            Assert.Equal(0, code);
        }
        finally
        {
            System.Console.SetOut(console);
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }
        return output.ToString();
    }

    /// <summary>The last status screen's line that starts with the prefix.</summary>
    internal static string Line(string output, string prefix)
    {
        string last = output.Split("== status").Last();
        return last.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith(prefix)) ?? "";
    }

    internal static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;
}
