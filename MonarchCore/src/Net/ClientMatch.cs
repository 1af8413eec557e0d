using Monarch.Core.Sim;

namespace Monarch.Core.Net;

/// <summary>
/// A client's replica of the match. It follows the host's tick records on its own Game and checks
/// each against the host's hash; on a mismatch it asks the room for a snapshot ("resync") and
/// follows nothing until the "snap" replaces its state.
/// </summary>
public sealed class ClientMatch
{
    private readonly Action<Msg> _send;
    private bool _awaitingSnap;

    public Game Game { get; private set; }

    // The kingdom played here, -1 when watching.
    public int Me { get; }
    public int Speed { get; private set; } = Rules.DefaultSpeed;
    public bool Paused { get; private set; }
    public bool Over => Game.State.Over;
    public int Desyncs { get; private set; }

    public ClientMatch(Msg start, Action<Msg> send, double nowMs)
    {
        _send = send;
        Game = new Game(start.Game ?? new GameSettings());
        Me = start.You ?? -1;
        // Joining a match under way: the snapshot that follows the start brings the state.
        _awaitingSnap = start.Tick > 0;
        Handle(start, nowMs);
    }

    public void Handle(Msg m, double nowMs)
    {
        if (m.T is "start" or "clock" or "tk")
        {
            Speed = m.Speed ?? Speed;
            Paused = m.Paused ?? Paused;
        }
        if (m.T == "tk")
        {
            foreach (var record in m.Ticks ?? []) Follow(record);
        }
        else if (m.T == "snap" && m.State != null)
        {
            Game = new Game(m.State);
            _awaitingSnap = false;
        }
    }

    private void Follow(TickRecord record)
    {
        // Ticks the state already holds (from a snapshot) are passed over.
        if (_awaitingSnap || record.Tick <= Game.State.Tick) return;
        foreach (var c in record.Commands) Game.Apply(c);
        Game.Tick();
        if (Game.Hash() == record.Hash) return;
        Desyncs++;
        _awaitingSnap = true;
        _send(new Msg("resync"));
    }

    public List<GameEvent> TakeEvents() => Game.TakeEvents();

    public void Send(Command c) => _send(new Msg("cmd") { Cmd = c });
}
