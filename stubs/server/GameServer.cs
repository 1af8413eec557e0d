// A stand-in for the online game server, not the real one. It keeps rooms, each a Core Session,
// and speaks the client's lobby messages (hello/welcome, create, join, list/rooms, leave/left)
// over WebSockets on 127.0.0.1 at /ws. One socket is one peer; every message is one Core Msg.
//   dotnet run --project stubs/server -- --port 24681
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Monarch.Core.Maps;
using Monarch.Core.Net;

namespace Monarch.Server;

public sealed class GameServer : IDisposable
{
    public const int DefaultPort = 24681;
    private const int MaxIncoming = 1 << 20;    // a client's message; a bigger one drops the peer

    private readonly WebApplication _app;
    private readonly CancellationTokenSource _stop = new();
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Task _ticker = Task.CompletedTask;

    // Touched only under _gate: Session is not thread-safe.
    private readonly object _gate = new();
    private readonly Dictionary<int, Peer> _peers = [];
    private readonly Dictionary<string, Session> _rooms = [];
    private int _nextPeer;

    /// <summary>The bound port (the real one when started on port 0).</summary>
    public int Port { get; private set; }
    public string Url => $"ws://127.0.0.1:{Port}/ws";

    private sealed class Peer(int id)
    {
        public readonly int Id = id;
        public readonly Channel<byte[]> Out = Channel.CreateUnbounded<byte[]>(new() { SingleReader = true });
        public Msg? Hello;          // the last hello, with the token the server settled on
        public Session? Room;
    }

    public static int Main(string[] args)
    {
        int port = DefaultPort;
        int at = Array.IndexOf(args, "--port");
        if (at >= 0 && (at + 1 >= args.Length || !int.TryParse(args[at + 1], out port) || port is < 0 or > 65535))
        {
            Console.Error.WriteLine("usage: Server [--port N]");
            return 2;
        }
        GameServer server;
        try { server = Start(port); }
        catch (IOException e) { Console.Error.WriteLine(e.Message); return 1; }
        using var _ = server;
        Console.WriteLine($"Stand-in game server on {server.Url} (Ctrl+C stops it).");
        server._app.WaitForShutdown();
        return 0;
    }

    /// <summary>Listens on 127.0.0.1:port (0 picks a free one) until disposed.</summary>
    public static GameServer Start(int port = DefaultPort)
    {
        var server = new GameServer(port);
        try { server._app.StartAsync().GetAwaiter().GetResult(); }
        catch { ((IDisposable)server._app).Dispose(); throw; }
        server.Port = new Uri(server._app.Urls.First()).Port;
        server._ticker = server.Tick();
        return server;
    }

    private GameServer(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        // Stopping ends every socket and the timer, so the host does not wait on them.
        _app.Lifetime.ApplicationStopping.Register(_stop.Cancel);
        _app.UseWebSockets();
        _app.Run(Accept);
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _ticker.GetAwaiter().GetResult();
        ((IDisposable)_app).Dispose();
    }

    // --- sockets ----------------------------------------------------------------

    private async Task Accept(HttpContext ctx)
    {
        if (ctx.Request.Path != "/ws" || !ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 404; return; }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        Peer peer;
        lock (_gate) _peers[(peer = new Peer(++_nextPeer)).Id] = peer;
        var writer = Write(ws, peer);
        try { await Read(ws, peer); }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException) { }
        finally
        {
            lock (_gate)
            {
                _peers.Remove(peer.Id);
                peer.Room?.OnDisconnect(peer.Id);
            }
            peer.Out.Writer.TryComplete();
            await writer;
            if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived)
            {
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(1000).Token); }
                catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            }
        }
    }

    private async Task Read(WebSocket ws, Peer peer)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer.AsMemory(), _stop.Token);
            // A clean close is a peer leaving its room; a socket that breaks off is a drop (Accept).
            if (r.MessageType == WebSocketMessageType.Close) { lock (_gate) Handle(peer, new Msg("leave")); return; }
            message.Write(buffer, 0, r.Count);
            if (message.Length > MaxIncoming) return;
            if (!r.EndOfMessage) continue;
            var m = Msg.Decode(message.ToArray());
            message.SetLength(0);
            if (m == null) continue;
            lock (_gate)
            {
                try { Handle(peer, m); }
                catch (Exception e) { Console.Error.WriteLine($"server: '{m.T}' from peer {peer.Id} failed: {e}"); }
            }
        }
    }

    private async Task Write(WebSocket ws, Peer peer)
    {
        try
        {
            await foreach (var data in peer.Out.Reader.ReadAllAsync())
                await ws.SendAsync(data, WebSocketMessageType.Text, true, _stop.Token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            ws.Abort();     // ends the reader too
        }
    }

    /// <summary>Runs every room's clock on real milliseconds and drops closed rooms.</summary>
    private async Task Tick()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token))
            {
                lock (_gate)
                {
                    double now = _clock.Elapsed.TotalMilliseconds;
                    foreach (var room in _rooms.Values)
                    {
                        try { room.Update(now); }
                        catch (Exception e) { Console.Error.WriteLine($"server: room {room.Code} failed: {e}"); }
                    }
                    DropClosed();
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    // --- messages (under _gate) ---------------------------------------------------

    private void Handle(Peer p, Msg m)
    {
        switch (m.T)
        {
            case "hello":
            {
                // The room's rule for tokens: a given one of 16..64 characters is kept.
                var token = m.Token is { Length: >= 16 and <= 64 } given ? given : NewToken();
                p.Hello = new Msg("hello") { Name = m.Name, Token = token };
                // A token a room holds is a player coming back: the room rebinds it to this peer.
                var back = _rooms.Values.FirstOrDefault(r => !r.Closed && r.HasToken(token));
                if (back != null) { p.Room = back; back.OnMessage(p.Id, p.Hello); }
                else Send(p, new Msg("welcome") { Id = "p" + p.Id, Token = token, Name = Names.Clean(m.Name, "Monarch") });
                return;
            }
            case "create":
            {
                if (p.Hello == null) { Error(p, "Say hello first."); return; }
                var room = new Session(RoomName(m.Name, p.Hello.Name), Send, hostOwnsRoom: true)
                {
                    Code = NewCode(),
                    Password = string.IsNullOrEmpty(m.Password) ? null : m.Password,
                    IsPublic = m.Public == true,
                };
                _rooms[room.Code] = room;
                Console.WriteLine($"room {room.Code} opened: {room.Name}");
                Enter(p, room);
                return;
            }
            case "join":
            {
                var code = (m.Code ?? "").Trim().ToUpperInvariant();
                if (p.Hello == null) Error(p, "Say hello first.");
                else if (!_rooms.TryGetValue(code, out var room) || room.Closed) Error(p, $"There is no room {code}.");
                else if (room.Password is { Length: > 0 } password && m.Password != password) Error(p, "Wrong password.");
                else Enter(p, room);
                return;
            }
            case "list":
                Send(p, new Msg("rooms") { Rooms = [.. _rooms.Values.Where(r => r.IsPublic && !r.Closed).Select(Info)] });
                return;
            case "leave":
                p.Room?.OnMessage(p.Id, m);
                p.Room = null;
                Send(p, new Msg("left"));
                DropClosed();
                return;
            case "ping" when p.Room == null:
                Send(p, new Msg("pong") { Ts = m.Ts });
                return;
            default:
                p.Room?.OnMessage(p.Id, m);
                return;
        }
    }

    /// <summary>Passes the peer's hello into the room; a peer is in one room at a time.</summary>
    private void Enter(Peer p, Session room)
    {
        if (p.Room != null && p.Room != room) p.Room.OnMessage(p.Id, new Msg("leave"));
        p.Room = room;
        room.OnMessage(p.Id, p.Hello!);
        // A refused hello (a game under way, a full room) has had its error from the room.
        if (!room.HasToken(p.Hello!.Token!)) p.Room = null;
        DropClosed();
    }

    private void DropClosed()
    {
        foreach (var (code, room) in _rooms.Where(r => r.Value.Closed).ToList())
        {
            _rooms.Remove(code);
            foreach (var p in _peers.Values) if (p.Room == room) p.Room = null;
            Console.WriteLine($"room {code} closed");
        }
    }

    private static RoomInfo Info(Session r) => new()
    {
        Name = r.Name,
        Host = r.HostName,
        Map = MapCatalog.ById(r.Settings.MapId).Name,
        Players = r.PlayerCount,
        Phase = r.InGame ? "game" : "lobby",
        Locked = !string.IsNullOrEmpty(r.Password),
        Code = r.Code,
    };

    /// <summary>The asked name without control characters, at most 32 long; none gives "Host's room".</summary>
    private static string RoomName(string? asked, string? host)
    {
        var name = new string((asked ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (name.Length == 0) return Names.Clean(host, "Monarch") + "'s room";
        return name.Length > 32 ? name[..32].TrimEnd() : name;
    }

    /// <summary>Four upper-case letters, as the client's join field takes them.</summary>
    private string NewCode()
    {
        string code;
        do code = string.Concat(Enumerable.Range(0, 4).Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26))));
        while (_rooms.ContainsKey(code));
        return code;
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();

    private void Send(int peer, byte[] data)
    {
        if (_peers.TryGetValue(peer, out var p)) p.Out.Writer.TryWrite(data);
    }

    private static void Send(Peer p, Msg m) => p.Out.Writer.TryWrite(m.Encode());
    private static void Error(Peer p, string text) => Send(p, new Msg("error") { Error = text });
}
