// Stand-in for the Godot engine (GodotSharp 4.4 API): WebSocketPeer, a real WebSocket client over
// System.Net.WebSockets.ClientWebSocket, polled as Godot's is: Poll moves the messages received
// meanwhile into the packet queue and updates the ready state. Nothing is rendered and no sound is
// played anywhere in this stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Godot;

public partial class PacketPeer : RefCounted
{
    internal readonly Queue<byte[]> Packets = new();

    public int GetAvailablePacketCount() => Packets.Count;

    public byte[] GetPacket() => Packets.Count > 0 ? Packets.Dequeue() : Array.Empty<byte>();
}

public partial class WebSocketPeer : PacketPeer
{
    public enum State : long { Connecting = 0, Open = 1, Closing = 2, Closed = 3 }
    public enum WriteMode : long { Text = 0, Binary = 1 }

    // The connection as the background tasks see it; the peer shows it only after Poll.
    int _phase = (int)State.Closed;
    State _state = State.Closed;
    ClientWebSocket _socket;
    CancellationTokenSource _cancel;
    Channel<(byte[] Data, WriteMode Mode)> _outbox;
    (int Code, string Reason)? _closing;
    volatile bool _closeHeard;
    readonly ConcurrentQueue<byte[]> _inbox = new();

    public int InboundBufferSize { get; set; } = 65535;
    public int OutboundBufferSize { get; set; } = 65535;
    public int MaxQueuedPackets { get; set; } = 4096;

    /// <summary>Starts connecting (ws:// or wss://); the state is Connecting until a later Poll says otherwise.</summary>
    public Error ConnectToUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "ws" && uri.Scheme != "wss"))
            return Error.InvalidParameter;
        _cancel?.Cancel();
        _socket = new ClientWebSocket();
        _cancel = new CancellationTokenSource();
        _outbox = Channel.CreateUnbounded<(byte[], WriteMode)>();
        _closing = null;
        _closeHeard = false;
        Volatile.Write(ref _phase, (int)State.Connecting);
        _state = State.Connecting;
        _ = Run(uri, _socket, _outbox, _cancel.Token);
        return Error.Ok;
    }

    async Task Run(Uri uri, ClientWebSocket socket, Channel<(byte[] Data, WriteMode Mode)> outbox, CancellationToken token)
    {
        try
        {
            await socket.ConnectAsync(uri, token);
            Volatile.Write(ref _phase, (int)State.Open);
            _ = SendLoop(socket, outbox, token);
            var buffer = new byte[64 * 1024];
            var message = new MemoryStream();
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer, token);
                if (result.MessageType == WebSocketMessageType.Close) { _closeHeard = true; break; }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                _inbox.Enqueue(message.ToArray());
                message = new MemoryStream();
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or InvalidOperationException)
        {
            // A refused, dropped or cancelled connection ends as Closed.
        }
        finally
        {
            Volatile.Write(ref _phase, (int)State.Closed);
        }
    }

    /// <summary>Sends in order, one message at a time; after a Close, the close frame follows the last one.</summary>
    async Task SendLoop(ClientWebSocket socket, Channel<(byte[] Data, WriteMode Mode)> outbox, CancellationToken token)
    {
        try
        {
            await foreach (var (data, mode) in outbox.Reader.ReadAllAsync(token))
                await socket.SendAsync(data, mode == WriteMode.Text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, token);
            if (_closing is { } close && socket.State == WebSocketState.Open)
                await socket.CloseOutputAsync((WebSocketCloseStatus)close.Code, close.Reason, token);
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or IOException or InvalidOperationException)
        {
        }
    }

    /// <summary>Takes in what has arrived and updates the state; call it every frame.</summary>
    public void Poll()
    {
        while (_inbox.TryDequeue(out var packet)) Packets.Enqueue(packet);
        var phase = (State)Volatile.Read(ref _phase);
        // A clean close shows as Closing first: while ours waits for its answer, and for one poll
        // after the other side's.
        _state = phase == State.Open && _closing != null ? State.Closing
            : phase == State.Closed && _state == State.Open && _closeHeard ? State.Closing : phase;
    }

    public State GetReadyState() => _state;

    public Error Send(byte[] message, WriteMode writeMode = WriteMode.Binary)
    {
        if (_state != State.Open || _outbox == null) return Error.Unavailable;
        _outbox.Writer.TryWrite(((byte[])message.Clone(), writeMode));
        return Error.Ok;
    }

    /// <summary>Closes after what was sent before; a connection that is not open is dropped at once.</summary>
    public void Close(int code = 1000, string reason = "")
    {
        if (_socket == null || _state == State.Closed) return;
        if (_state == State.Connecting)
        {
            _cancel.Cancel();
            _state = State.Closed;
            return;
        }
        _closing = (code, reason);
        _outbox.Writer.TryComplete();
        _state = State.Closing;
        // A peer that never answers the close is cut off.
        _cancel.CancelAfter(TimeSpan.FromSeconds(3));
    }
}
