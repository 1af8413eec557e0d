using System;
using Godot;
using Monarch.Core.Net;
using Monarch.Core.Sim;

/// <summary>
/// The network node: holds the connection, the room, and the match. Messages are handled in
/// _Process and passed on through the Received event.
///
/// Everything is a connection with a session on the other end:
///   Practice — a PracticeHost holding a Session with one player slot, reached through a
///              LocalConnection.
///   Online   — a ServerConnection with the session on the other end.
/// </summary>
public partial class Net : Node
{
    public const string GameScene = "res://scenes/main.tscn";
    public const string MenuScene = "res://scenes/menu.tscn";
    public const string ProductionServer = "wss://game-server.example/ws";
    public const string LocalServer = "ws://127.0.0.1:24681/ws";

    public static Net Instance { get; private set; }

    public Connection Conn { get; private set; }
    public PracticeHost Practice { get; private set; }
    public ClientMatch Match { get; private set; }
    public RoomView Room { get; private set; }
    public string MyId { get; private set; }
    public string PlayerName { get; set; } = "Monarch";
    public bool Welcomed { get; private set; }
    public int? Result { get; private set; }

    public RoomSettings PracticeSettings { get; private set; }
    public bool PracticeWatching { get; private set; }

    public event Action<Msg> Received;

    /// <summary>
    /// Advanced in _Process in milliseconds, and keeps running while paused because ProcessMode is
    /// Always.
    /// </summary>
    double _clock;              // local tickcount: only ever used for intervals
    const string TokenFile = "user://identity.cfg";

    double Now => _clock;

    public bool IsPractice => Practice != null;
    public bool IsOnline => Conn is ServerConnection;

    public bool IsHost => Room != null && Room.HostId == MyId;

    public override void _Ready()
    {
        Instance = this;
        // Keep ticking while the tree is paused, so the match keeps being served whichever
        // screen is up.
        ProcessMode = ProcessModeEnum.Always;
    }

    // --------------------------------------------------------------------------

    public void StartPractice(RoomSettings settings, bool watch)
    {
        Leave();
        PracticeSettings = settings;
        PracticeWatching = watch;
        Practice = new PracticeHost();
        // Ticking the session once first puts its opening messages in the queue before the
        // connection is polled.
        Practice.Update(Now);                                    // hand the client its hello before polling
        Conn = Practice.Local;
        Conn.Name = PlayerName;
        Conn.Poll(Now);
        Conn.Send(new Msg("settings") { Settings = settings });
        if (watch) Conn.Send(new Msg("take") { I = -1 });
        Conn.Send(new Msg("start"));                             // nobody to wait for; the game begins here
    }

    public void Connect(string url)
    {
        Leave();
        // Tokens are stored per player name, so each name keeps its own identity.
        Conn = new ServerConnection(url) { Name = PlayerName, Token = LoadToken(PlayerName) };
        Welcomed = false;
    }

    public void Leave()
    {
        Conn?.Close();
        Conn = null;
        Practice = null;
        Match = null;
        Room = null;
        Result = null;
        Welcomed = false;
    }

    public void Send(Msg m) => Conn?.Send(m);
    public void Command(Command c) => Match?.Send(c);

    public void SetSpeed(int speed) => Send(new Msg("speed") { V = speed });
    public void SetPaused(bool paused) => Send(new Msg("pause") { V = paused ? 1 : 0 });

    public override void _Process(double delta)
    {
        _clock += delta * 1000.0;
        if (Conn == null) return;

        var now = Now;
        Practice?.Update(now);                                   // run the game whose only client is this one
        Conn.Poll(now);
        // Conn is checked each pass because a Received handler may call Leave and null it
        // mid-loop.
        while (Conn != null && Conn.TryReceive(out var m))
        {
            Handle(m, now);
        }
    }

    void Handle(Msg m, double now)
    {
        switch (m.T)
        {
            case "welcome":
                Welcomed = true;
                // A welcome without an Id keeps the previous MyId; Leave does not clear it.
                MyId = m.Id ?? MyId;
                if (m.Token != null && Conn != null)
                {
                    Conn.Token = m.Token;
                    // Practice carries no identity worth keeping.
                    if (IsOnline) SaveToken(PlayerName, m.Token);
                }
                break;
            case "room":
                Room = m.Room;
                break;
            case "start":
                // The send callback reads Conn at call time, so after Leave commands go nowhere.
                Match = new ClientMatch(m, x => Conn?.Send(x), now);
                Result = null;
                // Unpause before the game scene takes over.
                GetTree().Paused = false;
                GetTree().ChangeSceneToFile(Net.GameScene);
                break;
            case "over":
                Result = m.V;
                break;
            case "left":
            case "kicked":
            case "closed":         // the host shut the room
                Match = null;
                Room = null;
                // A match dropped this way takes the game scene back to the title.
                if (GetTree().CurrentScene is global::GameScene) GetTree().ChangeSceneToFile(MenuScene);
                break;
            default:
                // Anything not handled above goes to the match if there is one, and is otherwise
                // only raised to listeners.
                Match?.Handle(m, now);
                break;
        }
        // Raised for every message, including ones handled above and the local _dropped marker.
        Received?.Invoke(m);
    }

    // -- identity persistence (token survives process restart) ------------

    static string LoadToken(string name)
    {
        var cfg = new ConfigFile();
        if (cfg.Load(TokenFile) != Error.Ok) return null;
        string t = (string)cfg.GetValue("tokens", name, "");
        // A missing entry and an empty one both read as no token.
        return t is { Length: > 0 } ? t : null;
    }

    static void SaveToken(string name, string token)
    {
        var cfg = new ConfigFile();
        // Loading first keeps the tokens of other names when the file is saved.
        cfg.Load(TokenFile); // ignore failure; may not exist yet
        cfg.SetValue("tokens", name, token);
        cfg.Save(TokenFile);
    }

}
