using Monarch.Core.Sim;

namespace Monarch.Core.Net;

/// <summary>
/// The authoritative game of a room. Commands wait for the next tick and are applied in the
/// order they came.
/// </summary>
public sealed class MatchHost
{
    private readonly List<Command> _queue = [];

    public Game Game { get; }

    public MatchHost(GameSettings settings) => Game = new Game(settings);

    public void Submit(Command c) => _queue.Add(c);

    public TickRecord Tick()
    {
        var commands = _queue.ToArray();
        _queue.Clear();
        foreach (var c in commands) Game.Apply(c);
        Game.Tick();
        // Each replica raises its own events; the host has nobody to tell.
        Game.TakeEvents();
        return new TickRecord { Tick = Game.State.Tick, Commands = commands, Hash = Game.Hash() };
    }
}
