using System;
using System.Collections.Generic;
using Godot;
using Monarch.Core.Net;

/// <summary>
/// The real connection: one WebSocket to the game server. Connects on construction,
/// reconnects for the rest of the game — anyone's connection can die, and a match being
/// played must not die with it. Messages arrive whole, as in practice.
///
/// LagMs holds messages back in both directions, to simulate a slow line.
/// </summary>
public sealed class ServerConnection : Connection
{
    readonly string _url;
    WebSocketPeer _ws;
    bool _closed;
    int _retries;
    double _retryAt;
    double _pingAt;
    WebSocketPeer.State _lastState = WebSocketPeer.State.Closed;

    // Both directions, held until their moment. Incoming gets jitter but is pinned to be
    // non-decreasing: a network can invent a delay, it cannot overtake itself.
    public double LagMs { get; set; }
    double _now, _lastIncomingAt;
    readonly Queue<(double Due, byte[] Data)> _outgoing = [];
    readonly Queue<(double Due, byte[] Data)> _incoming = [];

    public string Url => _url;

    public ServerConnection(string url)
    {
        _url = url;
        Open();
    }

    void Open()
    {
        // The old peer is closed before being replaced, so a redial never leaves two sockets open.
        _ws?.Close();
        _ws = new WebSocketPeer
        {
            // A full snapshot runs to a megabyte or more; the default inbound buffer will
            // refuse it outright rather than wait.
            InboundBufferSize = 4 * 1024 * 1024,
            OutboundBufferSize = 1024 * 1024,
            // Room for a backlog past the default packet cap.
            MaxQueuedPackets = 4096,
        };
        var err = _ws.ConnectToUrl(_url);
        Status = err == Error.Ok ? "Connecting to server…" : $"Bad server address ({err}).";
        _lastState = WebSocketPeer.State.Connecting;
    }

    public override void Send(Msg m)
    {
        if (LagMs > 0)
        {
            // _now is the time of the last Poll, so a send made between polls is due LagMs after
            // that poll.
            _outgoing.Enqueue((_now + LagMs, m.Encode()));
            return;
        }
        Put(m.Encode());
    }

    void Put(byte[] data)
    {
        // Data put while the socket is not open is not kept for later.
        if (_ws?.GetReadyState() == WebSocketPeer.State.Open) _ws.Send(data);
    }

    void Deliver(byte[] data, double nowMs)
    {
        var msg = Msg.Decode(data);
        if (msg == null) return;                          // garbage from the server is ignored, not fatal
        if (msg.T == "pong" && msg.Ts is { } sent)
            RttMs = RttMs * 0.7 + (nowMs - sent) * 0.3;   // smoothed for the HUD
        Inbox.Enqueue(msg);
    }

    public override void Poll(double nowMs)
    {
        _now = nowMs;
        if (_closed || _ws == null) return;
        _ws.Poll();                                       // must be called every frame
        var state = _ws.GetReadyState();

        if (state == WebSocketPeer.State.Open)
        {
            // Only on the transition into Open: the backoff resets and one hello goes out per
            // connection.
            if (_lastState != WebSocketPeer.State.Open)
            {
                _retries = 0;
                Connected = true;
                Status = "Connected to server.";
                Send(Hello());
            }
            while (_ws.GetAvailablePacketCount() > 0)
            {
                var data = _ws.GetPacket();
                if (LagMs <= 0) Deliver(data, nowMs);
                else
                {
                    // The factor spans 0.85 to 1.15, so LagMs 200 gives 170 to 230 ms, then raised
                    // to the last due time so packets keep their order.
                    var due = Math.Max(nowMs + LagMs * (0.85 + Random.Shared.NextDouble() * 0.3), _lastIncomingAt);
                    _lastIncomingAt = due;
                    _incoming.Enqueue((due, data));
                }
            }
            // Both delay queues drain only while Open; anything held waits through a drop.
            while (_incoming.Count > 0 && _incoming.Peek().Due <= nowMs)
                Deliver(_incoming.Dequeue().Data, nowMs);
            while (_outgoing.Count > 0 && _outgoing.Peek().Due <= nowMs)
                Put(_outgoing.Dequeue().Data);
            if (nowMs >= _pingAt)
            {
                // Pings go out every 2 seconds while connected.
                _pingAt = nowMs + 2_000;
                Send(new Msg("ping") { Ts = nowMs });
            }
        }
        else if (state == WebSocketPeer.State.Closed)
        {
            // A clean close from the server passes through Closing, so that counts as open too.
            if (_lastState is WebSocketPeer.State.Open or WebSocketPeer.State.Closing)
                Inbox.Enqueue(new Msg("_dropped"));       // local-only marker: Net decides whether we were mid-match
            Connected = false;
            // Schedule the next dial once, with a capped exponential backoff.
            if (_retryAt == 0)
                _retryAt = nowMs + Math.Min(5_000, 300 * Math.Pow(2, _retries++));
            // _retries above 1 means a second failed dial before the socket ever opened.
            Status = _lastState is WebSocketPeer.State.Open or WebSocketPeer.State.Closing || _retries > 1
                ? "Can't reach the server — retrying…"
                : "Connecting to server…";
            if (nowMs >= _retryAt)
            {
                _retryAt = 0;
                Open();
                // Returning skips the _lastState update, keeping the Connecting state that Open
                // just set.
                return;
            }
        }
        _lastState = state;
    }

    public override void Close()
    {
        // Once closed, Poll does nothing and no redial happens.
        _closed = true;
        _ws?.Close();
    }
}
