using System.Linq;
using Godot;
using Monarch.Core;
using Monarch.Core.Net;
using Monarch.Core.Sim;

/// <summary>
/// Drives the networked game from the command line, for testing the real thing: real sockets,
/// real server, real protocol. Flags go after <c>--</c>:
/// <c>--online</c> to connect; <c>--server URL</c>; <c>--lag MS</c>; <c>--name N</c>; <c>--create</c> (host a room);
/// <c>--join-code CODE</c> (or <c>@path</c> to read the code from a file); <c>--public</c>;
/// <c>--ready</c>; <c>--code-out PATH</c> to write the code the room got; <c>--map ID</c> and
/// <c>--speed S</c> when creating; the host also <c>--start-when N</c> (start once N players are
/// seated and the rest are ready). While connected this script makes this machine's kingdom act:
/// <c>--orders</c> sends the first few units to random tiles. <c>--play-seconds S</c> logs a result
/// line and quits once the match has run that long. Flags are read where they are already used: <see cref="DevArgs"/>.
/// </summary>
/// <remarks>Runs always, also while the tree is paused.</remarks>
public partial class DevOnline : Node
{
    public static bool Requested => DevArgs.Has("--online");

    /// <summary>Set the moment this node is ready.</summary>
    public static bool Started { get; private set; }

    /// <summary>
    /// Each of these makes its step happen once per run.
    /// </summary>
    bool _asked, _wroteCode, _readied;
    double _nextOrder, _clock;
    /// <summary>
    /// Negative until a match is first seen.
    /// </summary>
    double _playStart = -1;
    readonly Rng _rng = new(Time.GetTicksUsec());

    public override void _Ready()
    {
        Started = true;
        // Always, so flags keep being acted on while the game tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        var name = DevArgs.Value("--name");
        if (name != null) Net.Instance.PlayerName = name;
        Net.Instance.Connect(DevArgs.Value("--server") ?? Net.LocalServer);
        if (DevArgs.Value("--lag") is { } lagFlag && double.TryParse(lagFlag, out var lagMs)
            && Net.Instance.Conn is ServerConnection online) online.LagMs = lagMs;
        Net.Instance.Received += OnMessage;
        Log("connecting");
    }

    private static void Log(string s) => GD.Print($"NET {Net.Instance.PlayerName}: {s}");

    private void OnMessage(Msg m)
    {
        switch (m.T)
        {
            case "error": Log($"error: {m.Error}"); break;
            case "start": Log($"game starting, I am kingdom {m.You}"); break;
            case "over": Log($"game over: {m.V}"); break;
        }
    }

    public override void _Process(double delta)
    {
        _clock += delta;
        var net = Net.Instance;
        // Nothing is sent until the server has welcomed this client.
        if (!net.Welcomed) return;
        if (!_asked && net.Room == null)
        {
            if (DevArgs.Has("--create"))
            {
                _asked = true;
                net.Send(new Msg("create") { Name = net.PlayerName + "'s test", Public = DevArgs.Has("--public") });
                Log("creating a room");
            }
            else if (DevArgs.Value("--join-code") is { } code)
            {
                if (code.StartsWith("@"))
                {
                    var path = code[1..];
                    // Until the file exists and holds a four-character code, this returns with
                    // _asked still false, so every frame tries again. A second process can wait
                    // for the host's --code-out file this way.
                    if (!FileAccess.FileExists(path)) return;
                    code = FileAccess.GetFileAsString(path).Trim();
                    if (code.Length != 4) return;
                }
                _asked = true;
                net.Send(new Msg("join") { Code = code });
                Log("joining " + code);
            }
            return;
        }
        if (net.Room is { } room && net.Match == null)
        {
            // The code file (with --code-out) is written and the host's settings sent together,
            // once, on the first frame in a room.
            if (!_wroteCode)
            {
                _wroteCode = true;
                if (DevArgs.Value("--code-out") is { } codeOut)
                    using (var file = FileAccess.Open(codeOut, FileAccess.ModeFlags.Write)) file.StoreString(room.Code);
                Log("room " + room.Code);
                if (net.IsHost) net.Send(new Msg("settings")
                {
                    Settings = new RoomSettings
                    {
                        MapId = DevArgs.Value("--map") ?? "open-steppe",
                        Speed = int.TryParse(DevArgs.Value("--speed"), out var s) ? s : Rules.DefaultSpeed
                    }
                });
            }
            // Ready is sent only once this player holds a slot.
            if (!_readied && DevArgs.Has("--ready") && room.Slots.Any(s => s.Id == net.MyId))
            { _readied = true; net.Send(new Msg("ready") { V = 1 }); }
            // Start needs at least N filled slots, all ready except this player. _clock resets on
            // each send, so it asks at most about once a second and keeps asking until a match
            // exists.
            if (net.IsHost && int.TryParse(DevArgs.Value("--start-when"), out var want)
                && room.Slots.Where(s => s.Id != null).ToList() is { } seated && seated.Count >= want
                && seated.All(s => s.Id == net.MyId || s.Ready) && _clock > 1)
            { _clock = 0; net.Send(new Msg("start")); }
            return;
        }
        var match = net.Match;
        if (match == null) return;
        // When this copy started playing, so --play-seconds counts from the match's start.
        if (_playStart < 0) _playStart = _clock;

        // Orders go only while this machine has a kingdom (Me >= 0), at most every two seconds.
        if (DevArgs.Has("--orders") && _clock >= _nextOrder && match.Me >= 0)
        {
            _nextOrder = _clock + 2;
            var mine = match.Game.Units.Where(u => u.Kingdom == match.Me).Select(u => u.Id).Take(5).ToArray();
            if (mine.Length > 0)
                net.Command(Command.Orders(mine, OrderType.Standby, new Cell(_rng.Range(4, 59), _rng.Range(4, 59))));
        }
        // With the flag missing or unparseable, the run never quits from here.
        if (double.TryParse(DevArgs.Value("--play-seconds"), out var d) && _clock - _playStart >= d)
        {
            // humans has one letter per kingdom, e.g. "HC" for a human then a computer; hash is
            // eight hex digits.
            Log($"RESULT me={match.Me} tick={match.Game.State.Tick} hash={match.Game.Hash():x8} " +
                $"desyncs={match.Desyncs} " +
                $"humans={new string(match.Game.State.Kingdoms.Select(k => k.Human ? 'H' : 'C').ToArray())} " +
                $"units={match.Game.Units.Count()}");
            GetTree().Quit(0);
        }
    }
}
