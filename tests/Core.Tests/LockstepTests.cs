/*
 * Runs a MatchHost and a ClientMatch replica side by side, feeding each tick record from
 * host.Tick() into the replica as a "tk" message, and compares their state hashes. A record whose
 * hash disagrees makes the replica count a desync and send a "resync" message; a "snap" message
 * carrying the host's state then brings it back in line. The last test checks that messages
 * survive Encode and Decode and that malformed input decodes to null.
 */
using Monarch.Core;
using Monarch.Core.Net;
using Monarch.Core.Sim;

namespace Core.Tests;

public class LockstepTests
{
    private static readonly GameSettings Settings = new() { MapId = "open-steppe", Seed = 7, Human = [true, false, true, false], Partner = 1 };

    /// <summary>
    /// The replica takes the host's settings as seat 0, and anything it would send to the host goes
    /// into sent, so an empty list means it asked for nothing.
    /// </summary>
    private static ClientMatch Replica(MatchHost host, List<Msg> sent) =>
        new(new Msg("start") { Game = host.Game.State.Settings, You = 0, Speed = 20 }, sent.Add, 0);

    [Fact]
    public void TheReplicaKeepsInStepWithTheHost()
    {
        var host = new MatchHost(Settings);
        var sent = new List<Msg>();
        var replica = Replica(host, sent);
        var king = host.Game.KingOf(2)!;
        for (int i = 0; i < 300; i++)
        {
            // Commands come on a 7, 11 and 13 tick pattern, so some ticks carry several commands
            // and most carry none.
            if (i % 7 == 0) host.Submit(new Command { T = "tax", K = i % 4, V = i % 40 });
            if (i % 11 == 0) host.Submit(new Command { T = "king", K = 2, C = king.Tile + new Cell(1, 1) });
            if (i % 13 == 0) host.Submit(new Command { T = "standby", K = 1, V = i % 2 });
            replica.Handle(new Msg("tk") { Ticks = [host.Tick()], Speed = 25 }, i);
        }
        Assert.Equal(300, replica.Game.State.Tick);
        Assert.Equal(host.Game.Hash(), replica.Game.Hash());
        Assert.Equal(0, replica.Desyncs);
        Assert.Empty(sent);
        Assert.Equal(25, replica.Speed);
    }

    [Fact]
    public void ADisagreeingRecordAsksForASnapshotThatHeals()
    {
        var host = new MatchHost(Settings);
        var sent = new List<Msg>();
        var replica = Replica(host, sent);
        replica.Handle(new Msg("tk") { Ticks = [host.Tick()] }, 0);
        var bad = host.Tick();
        // The bumped hash no longer matches what the replica computes for that tick, but the
        // record after it in the same message is still applied, which is why the tick reaches 2.
        bad.Hash++;
        replica.Handle(new Msg("tk") { Ticks = [bad, host.Tick()] }, 0);
        Assert.Equal(1, replica.Desyncs);
        Assert.Equal(["resync"], sent.Select(m => m.T));
        Assert.Equal(2, replica.Game.State.Tick);

        // The snapshot goes through Encode and Decode, as it would over the wire.
        var snap = new Msg("snap") { State = host.Game.State }.Encode();
        replica.Handle(Msg.Decode(snap)!, 0);
        replica.Handle(new Msg("tk") { Ticks = [host.Tick()] }, 0);
        Assert.Equal(host.Game.Hash(), replica.Game.Hash());
        Assert.Equal(1, replica.Desyncs);
    }

    [Fact]
    public void MessagesRoundTripAndGarbageIsNoMessage()
    {
        var m = Msg.Decode(new Msg("cmd") { Cmd = Command.Orders([3, 4], OrderType.Clear, new Cell(5, 6)) }.Encode())!;
        Assert.Equal(new Cell(5, 6), m.Cmd!.C);
        Assert.Equal(OrderType.Clear, m.Cmd.O);
        Assert.Null(Msg.Decode("not json"u8.ToArray()));
        Assert.Null(Msg.Decode("null"u8.ToArray()));
        // An object with no T field decodes to null rather than to a message.
        Assert.Null(Msg.Decode("{\"V\":1}"u8.ToArray()));
        // Settings with no Speed field take Rules.DefaultSpeed.
        Assert.Equal(Rules.DefaultSpeed, Msg.Decode("{\"T\":\"settings\",\"Settings\":{\"MapId\":\"greenwood\"}}"u8.ToArray())!.Settings!.Speed);
    }
}
