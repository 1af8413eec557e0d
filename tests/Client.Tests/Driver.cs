using System.Diagnostics;
using System.Text;
using Godot;
using StandIn;

namespace Client.Tests;

/// <summary>
/// The game under another flag set, in a child process of its own (the client reads its flags
/// once per process): <c>dotnet Client.Tests.dll STEPS -- FLAGS</c>, where the steps are
/// <c>--frames N</c>, <c>--press TEXT</c> and <c>--show</c> (prints the labels on screen and the
/// game's state). Exits with the number of engine errors.
/// </summary>
static class Driver
{
    public static int Main(string[] args)
    {
        int split = Array.IndexOf(args, "--");
        GameHost.Start(["--fixed-fps", "60", .. args[split..]]);
        for (int i = 0; i < split; i++)
        {
            switch (args[i])
            {
                case "--frames": Play.Step(int.Parse(args[++i])); break;
                case "--press": Play.Press(args[++i]); break;
                case "--show":
                    var match = Net.Instance.Match;
                    var selection = Play.Nodes().OfType<SelectionController>().FirstOrDefault();
                    Console.WriteLine("SHOWN " + string.Join(" | ", Play.Texts()));
                    Console.WriteLine($"STATE map={match?.Game.Map.Id} me={match?.Me} day={match?.Game.State.Day} " +
                        $"over={match?.Over} music={Audio.MusicVolume} targeting={selection?.Targeting} selected={selection?.Summary()}");
                    break;
            }
        }
        return GodotStub.Runtime.Errors.Count;
    }
}

/// <summary>A child process: dotnet DLL ARGS, with user:// in a folder of its own.</summary>
sealed class Child : IDisposable
{
    readonly Process _process;
    readonly StringBuilder _out = new();

    public Child(string userDir, string dll, params string[] args)
    {
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var a in args) info.ArgumentList.Add(a);
        info.Environment["GODOT_STUB_USER_DIR"] = userDir;
        _process = new Process { StartInfo = info };
        _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>The driver above, under these steps ("_" for a space inside one) and flags.</summary>
    public static Child Drive(string userDir, string steps, params string[] flags) =>
        new(userDir, "Client.Tests.dll", [.. steps.Split(' ').Select(s => s.Replace('_', ' ')), "--", .. flags]);

    public string Out { get { lock (_out) return _out.ToString(); } }

    public void WaitFor(string text, double seconds = 60)
    {
        var clock = Stopwatch.StartNew();
        while (!Out.Contains(text))
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds && !_process.HasExited, $"never printed '{text}':\n{Out}");
            Thread.Sleep(20);
        }
    }

    /// <summary>Waits for the exit; the code, with all it printed.</summary>
    public (int Code, string Out) Exit(double seconds = 60)
    {
        Assert.True(_process.WaitForExit(TimeSpan.FromSeconds(seconds)), "still running:\n" + Out);
        _process.WaitForExit();
        return (_process.ExitCode, Out);
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}
