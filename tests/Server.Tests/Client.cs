using System.Net.WebSockets;
using Monarch.Core.Net;
using Monarch.Server;

namespace Server.Tests;

/// <summary>A bare WebSocket client speaking Msg, as the game does.</summary>
public sealed class Client : IDisposable
{
    private readonly ClientWebSocket _ws = new();

    public static async Task<Client> Hello(GameServer server, string name, string? token = null)
    {
        var c = new Client();
        await c._ws.ConnectAsync(new Uri(server.Url), Timeout());
        await c.Send(new Msg("hello") { Name = name, Token = token });
        return c;
    }

    public Task Send(Msg m) => _ws.SendAsync(m.Encode(), WebSocketMessageType.Text, true, Timeout());

    /// <summary>The next message named t (and passing when); others before it are skipped.</summary>
    public async Task<Msg> Next(string t, Func<Msg, bool>? when = null)
    {
        var buffer = new byte[1 << 16];
        var cancel = Timeout();
        while (true)
        {
            using var data = new MemoryStream();
            ValueWebSocketReceiveResult r;
            do { r = await _ws.ReceiveAsync(buffer.AsMemory(), cancel); data.Write(buffer, 0, r.Count); }
            while (!r.EndOfMessage);
            if (Msg.Decode(data.ToArray()) is { } m && m.T == t && (when == null || when(m))) return m;
        }
    }

    /// <summary>Sends m and returns the reply named t.</summary>
    public async Task<Msg> Ask(Msg m, string t) { await Send(m); return await Next(t); }

    public void Dispose() => _ws.Dispose();

    private static CancellationToken Timeout() => new CancellationTokenSource(10_000).Token;
}
