/*
 * Runs one room: it admits connections, tracks seats and the host, relays chat, and during a match
 * validates player commands and drives the clock. Clients are indexed three ways that must change
 * together: by live connection (_byPeer), by reconnect token (_byToken) and in join order
 * (_clients), while _seats holds each kingdom's human or null. The caller passes messages to
 * OnMessage and calls Update with its clock; Update drops clients gone past the grace period and
 * advances ticks. Start only arms the clock, so the first tick comes StartDelayMs after the next
 * Update.
 */
using Monarch.Core.Maps;
using Monarch.Core.Sim;

namespace Monarch.Core.Net;

/// <summary>One room's lobby and authority. The host owns the rules (start, stop,
/// speed, settings); player commands enter the timeline only after validation.</summary>
public sealed class Session
{
    /// <summary>
    /// A disconnected client keeps its token and seat this long; after that Update removes it,
    /// unless it is the host of a host-owned room.
    /// </summary>
    private const double ReconnectGraceMs = 60_000;
    /// <summary>
    /// Caps the ticks that one Update may run, so a stalled caller catches up in bounded bursts.
    /// </summary>
    private const int MaxTicksPerUpdate = 64;
    private readonly Action<int, byte[]> _send;   // peer, payload
    private readonly bool _hostOwnsRoom;
    private string? _hostId;
    private MatchHost? _match;
    private readonly Dictionary<int, Client> _byPeer = [];
    private readonly Dictionary<string, Client> _byToken = [];
    private readonly List<Client> _clients = [];
    /// <summary>
    /// The seat index is the kingdom number; null means the computer plays that kingdom.
    /// </summary>
    private readonly Client?[] _seats = new Client?[4];
    public RoomSettings Settings { get; private set; } = new();
    public int MaxSpeed { get; init; } = Rules.MaxSpeed;
    public string Code { get; init; } = "";
    public double StartDelayMs { get; init; } = 1000;
    public string Name { get; set; }
    public bool IsPublic { get; set; }
    public string? Password { get; init; }
    public bool Closed { get; private set; }

    public bool InGame => _match != null;
    public MatchHost? Match => _match;
    public int HumanCount => _clients.Count;
    public int PlayerCount => _seats.Count(s => s != null);
    public bool HasToken(string token) => _byToken.ContainsKey(token);
    public string HostName => _clients.Find(c => c.Id == _hostId)?.Name ?? "";

    public Session(string name, Action<int, byte[]> send, bool hostOwnsRoom = true)
    {
        Name = name; _send = send; _hostOwnsRoom = hostOwnsRoom;
    }

    // --- lobby events --------------------------------------------------------

    public void OnDisconnect(int peer)
    {
        // The client record stays, so a later hello with its token resumes it. GoneAt takes _now,
        // the time of the last Update, so the grace period counts from there.
        if (!_byPeer.Remove(peer, out var c)) return;
        c.Peer = null;
        c.GoneAt = _now;
        int seat = SeatOf(c);
        if (_match != null && seat >= 0)
        {
            // The computer plays the seat until the same token says hello again, which submits
            // Control(seat, true).
            _match.Submit(Command.Control(seat, false));
            Announce(c.Name + " lost connection. The computer runs " + KingdomName(seat) + " for now.");
        }
        BroadcastRoom();
    }

    public void OnMessage(int peer, byte[] data)
    {
        var m = Msg.Decode(data);
        if (m != null) OnMessage(peer, m);
    }

    public void OnMessage(int peer, Msg m)
    {
        // Apart from a closed room, hello and ping are the only messages accepted from a
        // connection that has no client yet.
        if (Closed) return;
        if (m.T == "hello") { Hello(peer, m); return; }
        if (m.T == "ping") { Send(peer, new Msg("pong") { Ts = m.Ts }); return; }
        if (!_byPeer.TryGetValue(peer, out var c)) return;

        switch (m.T)
        {
            case "leave": Remove(c); return;
            case "name": c.Name = Names.Clean(m.Name, c.Name); BroadcastRoom(); return;
            case "chat":
            {
                var text = (m.Text ?? "").Trim();
                // Chat is trimmed and cut to 200 characters; a message that is empty after
                // trimming is dropped.
                if (text.Length > 200) text = text[..200];
                if (text.Length > 0) Broadcast(new Msg("chat") { From = c.Name, Text = text });
                return;
            }
            case "pause":
            {
                // Any seated player may pause or resume, not only the host; a spectator only when
                // nobody else is in the room, as in a watched practice match.
                if (_match == null || SeatOf(c) < 0 && HumanCount > 1) return;
                _paused = m.V == 1;
                // Without this, the paused time would count as overdue and the next Update would
                // run a burst of up to 64 ticks.
                if (!_paused) _nextTickAt = _now;
                Announce(_paused ? c.Name + " paused the game." : c.Name + " resumed the game.");
                BroadcastClock();
                return;
            }
            case "speed":
                // Host only; the value is clamped to 0..MaxSpeed and applies in the lobby and in a
                // match alike.
                if (!IsHost(c) || m.V is not { } speed) return;
                Settings.Speed = Math.Clamp(speed, 0, MaxSpeed);
                BroadcastClock();
                BroadcastRoom();
                return;
        }

        if (_match != null) { HandleGame(c, m); return; }
        HandleLobby(c, m);
    }

    private void Hello(int peer, Msg m)
    {
        // A known token reclaims its client even mid-match, before the checks that turn new
        // joiners away, and the old connection's mapping is dropped. In a match a seated client's
        // kingdom returns to human control, and the client gets the start message and a full
        // snapshot to rebuild from.
        if (m.Token is { } token && _byToken.TryGetValue(token, out var client))
        {
            if (client.Peer is { } previous) _byPeer.Remove(previous);
            client.Peer = peer;
            _byPeer[peer] = client;
            if (m.Name != null) client.Name = Names.Clean(m.Name, client.Name);
            Send(peer, new Msg("welcome") { Id = client.Id, Token = client.Token, Name = client.Name });
            BroadcastRoom();
            if (_match != null)
            {
                int seat = SeatOf(client);
                if (seat >= 0) _match.Submit(Command.Control(seat, true));
                SendStart(client);
                SendSnapshot(client);
                Announce(client.Name + " is back.");
            }
            return;
        }
        // A connection that already has a client cannot say hello again without a known token.
        if (_byPeer.ContainsKey(peer)) return;
        if (_match != null) { Send(peer, new Msg("error") { Error = "That game is already under way." }); return; }
        if (_clients.Count >= 8) { Send(peer, new Msg("error") { Error = "The room is full." }); return; }
        client = new Client
        {
            Id = RandomHex(6),
            Token = m.Token is { Length: >= 16 and <= 64 } given ? given : RandomHex(16),
            Name = Names.Clean(m.Name, "Monarch"),
            Peer = peer,
        };
        _clients.Add(client); _byPeer[peer] = client; _byToken[client.Token] = client;
        // The first free seat goes to the newcomer; with all four taken, it joins as a spectator.
        int free = Array.IndexOf(_seats, null);
        if (free >= 0) _seats[free] = client;
        _hostId ??= client.Id;
        Send(peer, new Msg("welcome") { Id = client.Id, Token = client.Token, Name = client.Name });
        BroadcastRoom();
        Announce(client.Name + " joined.");
    }

    private static string RandomHex(int bytes)
        => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();

    private int SeatOf(Client c) => Array.IndexOf(_seats, c);
    private bool IsHost(Client c) => c.Id == _hostId;

    private void Remove(Client c)
    {
        // The seat is read before the client leaves the lists, so its kingdom can be handed to the
        // computer.
        int seat = SeatOf(c);
        _clients.Remove(c);
        _byToken.Remove(c.Token);
        if (c.Peer is { } peer) _byPeer.Remove(peer);
        if (seat >= 0)
        {
            _seats[seat] = null;
            if (_match != null) _match.Submit(Command.Control(seat, false));
        }
        // When the host of a host-owned room leaves, the room closes for everyone; otherwise it
        // closes only once it is empty.
        if (c.Id == _hostId && _hostOwnsRoom) { Broadcast(new Msg("closed") { Text = "The host closed the room." }); Closed = true; }
        else if (_clients.Count == 0) { Closed = true; }
        else
        {
            if (c.Id == _hostId)
            {
                // The next host is the first client still connected, or the first in join order if
                // none is.
                var next = _clients.FirstOrDefault(x => x.Peer != null) ?? _clients[0];
                _hostId = next.Id;
                Announce(c.Name + " left. " + next.Name + " is now the host.");
            }
            else Announce(c.Name + " left.");
            BroadcastRoom();
        }
    }

    private static string KingdomName(int k) => k switch { 0 => "Red", 1 => "Blue", 2 => "Green", 3 => "Yellow", _ => "?" };

    public RoomView View() => new()
    {
        Name = Name,
        Code = Code,
        IsPublic = IsPublic,
        HasPassword = !string.IsNullOrEmpty(Password),
        HostId = _hostId,
        Phase = _match != null ? "game" : "lobby",
        Settings = Settings,
        Slots = Enumerable.Range(0, 4).Select(k =>
        {
            var c = _seats[k];
            return c == null ? new SlotView { Kingdom = k, Name = "Computer", Ready = true, Connected = true }
                : new SlotView { Kingdom = k, Id = c.Id, Name = c.Name, Ready = c.Ready, Connected = c.Peer != null };
        }).ToArray(),
        Spectators = _clients.Where(c => SeatOf(c) < 0).Select(c => c.Name).ToArray(),
    };

    private sealed class Client
    {
        public string Id = "", Token = "", Name = "Monarch";
        public int? Peer;
        public double GoneAt;
        public bool Ready;
    }
    private void Send(int peer, Msg m) => _send(peer, m.Encode());
    private void Send(Client c, Msg m) { if (c.Peer is { } p) Send(p, m); }

    private void Broadcast(Msg m)
    {
        var bytes = m.Encode();
        foreach (var c in _clients) if (c.Peer is { } p) _send(p, bytes);
    }

    private void BroadcastRoom() => Broadcast(new Msg("room") { Room = View() });
    private void BroadcastClock() => Broadcast(new Msg("clock")
    { Speed = Settings.Speed, Paused = _paused });
    private void Announce(string text) => Broadcast(new Msg("chat") { Text = text });

    // --- lobby (before the match starts) --------------------------------------

    private void HandleLobby(Client c, Msg m)
    {
        switch (m.T)
        {
            // -1 gives up the seat to spectate; any other index moves the client, but only into a
            // free seat. An out-of-range or taken seat still clears Ready and rebroadcasts the
            // room.
            case "take" when m.I is { } kingdom:
            {
                if (kingdom == -1)
                {
                    int seat = SeatOf(c);
                    if (seat >= 0) _seats[seat] = null;
                }
                else if (kingdom is >= 0 and < 4 && _seats[kingdom] == null)
                {
                    int seat = SeatOf(c);
                    if (seat >= 0) _seats[seat] = null;
                    _seats[kingdom] = c;
                }
                c.Ready = false;
                break;
            }
            case "ready": c.Ready = m.V == 1; break;
            case "settings" when IsHost(c) && m.Settings is { } settings:
            {
                // An unknown MapId becomes the first map's id through ById; Partner is clamped to
                // 0..3 and Speed to 0..MaxSpeed.
                Settings = new RoomSettings
                {
                    MapId = MapCatalog.ById(settings.MapId).Id,
                    Partner = Math.Clamp(settings.Partner, 0, 3),
                    Speed = Math.Clamp(settings.Speed, 0, MaxSpeed),
                    Seed = settings.Seed,
                };
                foreach (var x in _clients) x.Ready = false;  // settings changed, re-confirm
                break;
            }
            case "public" when IsHost(c): IsPublic = m.V == 1; break;
            // Only seated clients can be kicked, and never the host itself; Remove already
            // broadcasts the new room, hence the return.
            case "kick" when IsHost(c) && m.I is { } who and >= 0 and < 4:
            {
                var victim = _seats[who];
                if (victim != null && victim != c) { Send(victim, new Msg("kicked")); Remove(victim); }
                return;
            }
            case "start": Start(c); return;
            default: return;
        }
        BroadcastRoom();
    }

    private void Start(Client c)
    {
        if (!IsHost(c)) return;
        // Only seated humans other than the host must be ready; computer seats and spectators are
        // ignored.
        var unready = _seats.Where(s => s != null && s != c && !s!.Ready).Select(s => s!.Name).ToList();
        if (unready.Count > 0)
        {
            Send(c, new Msg("error") { Error = "Waiting for " + string.Join(", ", unready) + " to get ready." });
            return;
        }
        var settings = new GameSettings
        {
            MapId = Settings.MapId,
            Seed = Settings.Seed != 0 ? (ulong)Settings.Seed : (ulong)Random.Shared.NextInt64(1, long.MaxValue),
            Human = _seats.Select(s => s != null).ToArray(),
            Partner = Settings.Partner,
        };
        _match = new MatchHost(settings);
        _paused = false;
        // Arms the clock: the next Update schedules the first tick StartDelayMs later instead of
        // ticking at once.
        _startPending = true;
        foreach (var x in _clients) x.Ready = false;
        BroadcastRoom();
        foreach (var x in _clients) SendStart(x);
    }

    private void SendStart(Client c)
    {
        var match = _match!;
        Send(c, new Msg("start")
        {
            Game = match.Game.State.Settings,
            You = SeatOf(c),
            Tick = match.Game.State.Tick,
            Speed = Settings.Speed,
            Paused = _paused,
        });
    }

    private void SendSnapshot(Client c) => Send(c, new Msg("snap") { State = _match!.Game.State });

    // --- playing ---------------------------------------------------------------

    private void HandleGame(Client c, Msg m)
    {
        switch (m.T)
        {
            case "cmd":
            {
                int seat = SeatOf(c);
                // Only seated players may send commands, only of the listed types, and not with a
                // U longer than 500.
                if (seat < 0 || m.Cmd == null || !PlayerCommands.Contains(m.Cmd.T)) return;
                if (m.Cmd.U is { Length: > 500 }) return;
                m.Cmd.K = seat;          // never trust the sender's kingdom
                _match!.Submit(m.Cmd);
                break;
            }
            case "resync":
                SendSnapshot(c);
                break;
            case "end":
                // Only the host can abort; Finish(true) reports -2 instead of a winner.
                if (IsHost(c)) Finish(true);
                break;
        }
    }

    /// <summary>The host drives the clock; clients render smoothly between ticks.</summary>
    private double _nextTickAt, _now;
    private bool _startPending, _paused;

    public void Update(double nowMs)
    {
        _now = nowMs;
        // The list is copied with ToList because Remove changes _clients. For example, a client
        // gone at 10 000 ms is removed on the first Update after 70 000 ms.
        foreach (var c in _clients.ToList())
            if (c.Peer == null && nowMs - c.GoneAt > ReconnectGraceMs && (!_hostOwnsRoom || c.Id != _hostId))
                Remove(c);
        if (Closed || _match == null || _paused) return;
        if (_startPending)
        {
            _startPending = false;
            _nextTickAt = nowMs + StartDelayMs;
            return;
        }
        double tickMs = Rules.TickSeconds(Settings.Speed) * 1000;
        List<TickRecord>? records = null;
        // Runs every tick that is due: with 100 ms ticks, _nextTickAt at 1 000 and now at 1 250,
        // ticks run for 1 000, 1 100 and 1 200, leaving _nextTickAt at 1 300. It stops at
        // MaxTicksPerUpdate or once the game is over.
        while (nowMs >= _nextTickAt && (records?.Count ?? 0) < MaxTicksPerUpdate)
        {
            records ??= [];
            records.Add(_match.Tick());
            _nextTickAt += tickMs;
            if (_match.Game.State.Over) break;
        }
        // If more than a second is still owed after the loop, the rest is dropped and ticking
        // resumes from now.
        if (nowMs - _nextTickAt > 1000) _nextTickAt = nowMs;   // don't chase a backlog
        if (records != null)
            Broadcast(new Msg("tk") { Ticks = [.. records], Speed = Settings.Speed, Paused = _paused });
        // This runs after the broadcast, so clients get the final ticks before the over message.
        if (_match.Game.State.Over) Finish(false);
    }

    private void Finish(bool aborted)
    {
        // The winner is read before the match is dropped; after this, messages take the lobby path
        // again.
        int winner = _match!.Game.State.Winner;
        _match = null;
        _paused = false;
        Broadcast(new Msg("over") { V = aborted ? -2 : winner });
        BroadcastRoom();
        if (!aborted) Announce(winner >= 0 ? KingdomName(winner) + " wins!" : "The stage is over.");
    }

    private static readonly HashSet<string> PlayerCommands =
        ["order", "king", "tax", "autotax", "standby"];
}
