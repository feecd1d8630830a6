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

    internal static string RunIn(string config, string commands, params string[] args) => Probe(config, commands, new Action[0], args);

    /// <summary>
    /// Runs with the given config file text as BepInEx/config/valheim.waterproofbrush.cfg, when not null; each "probe"
    /// line of the commands runs the next probe inside the running world.
    /// </summary>
    internal static string Probe(string config, string commands, Action[] probes, params string[] args)
    {
        var script = new Script(commands + "\nquit\n", probes);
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
            int code = StandInHost.Host.Run(args.Append(Plugin).ToArray(), script);
            Assert.Equal(0, code);
        }
        finally
        {
            System.Console.SetOut(console);
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(folder, true);
        }
        if (script.Failure != null) throw new Exception("probe failed; host printed:\n" + output, script.Failure);
        return output.ToString();
    }

    /// <summary>The last status screen's line that starts with the prefix.</summary>
    internal static string Line(string output, string prefix)
    {
        string last = output.Split("== status").Last();
        return last.Split('\n').Select(l => l.TrimEnd('\r')).FirstOrDefault(l => l.StartsWith(prefix)) ?? "";
    }

    /// <summary>Commands; a failed probe ends the session with "quit" so the plug-in still unloads.</summary>
    sealed class Script : TextReader
    {
        readonly StringReader _lines;
        readonly System.Collections.Generic.Queue<Action> _probes;
        internal Exception Failure;
        internal Script(string text, Action[] probes) { _lines = new StringReader(text); _probes = new System.Collections.Generic.Queue<Action>(probes); }
        public override string ReadLine()
        {
            string line = _lines.ReadLine();
            if (line?.Trim() != "probe") return line;
            try { _probes.Dequeue()(); return "frames 0"; }
            catch (Exception e) { Failure = e; return "quit"; }
        }
    }

    internal static int Count(string output, string text) => Regex.Matches(output, Regex.Escape(text)).Count;
}
