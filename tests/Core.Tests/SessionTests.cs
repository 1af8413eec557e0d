/*
 * Drives Session through PracticeHost's local connection and through Room's numbered peers. Lobby
 * messages (hello, take, settings, ready, start) shape the seats, and once the game starts,
 * commands, pause and speed are accepted or ignored by the sender's seat. A dropped player can
 * reclaim a seat by token until the grace runs out. The practice test also feeds the connection
 * into a ClientMatch and checks that its hash matches the session's match.
 */
using Monarch.Core.Net;
using Monarch.Core.Sim;

namespace Core.Tests;

public class SessionTests
{
    [Fact]
    public void PracticeStartsThroughTheLocalConnection()
    {
        // As Net.StartPractice joins it: the session first, then the hello, settings and start.
        var practice = new PracticeHost();
        practice.Update(0);
        var conn = practice.Local;
        conn.Poll(0);
        conn.Send(new Msg("settings") { Settings = new RoomSettings { MapId = "four-isles", Partner = 2 } });
        conn.Send(new Msg("start"));
        var got = new List<Msg>();
        while (conn.TryReceive(out var m)) got.Add(m);

        Assert.Equal("welcome", got[0].T);
        var start = got.Single(m => m.T == "start");
        Assert.Equal(0, start.You);
        Assert.Equal("four-isles", start.Game!.MapId);
        // Only the joining player's seat is human; the other three are the computer's.
        Assert.Equal([true, false, false, false], start.Game.Human);

        var match = new ClientMatch(start, conn.Send, 0);
        // Partner 2 from the settings becomes kingdom 0's ally.
        Assert.Equal(2, match.Game.KingdomOf(0).Ally);
        // Forty-one updates 50 ms apart, each followed by draining the connection into the match.
        for (double now = 0; now <= 2000; now += 50)
        {
            practice.Update(now);
            while (conn.TryReceive(out var m)) match.Handle(m, now);
        }
        Assert.True(match.Game.State.Tick > 10);
        Assert.Equal(practice.Session.Match!.Game.Hash(), match.Game.Hash());
        Assert.Equal(0, match.Desyncs);
    }

    [Fact]
    public void WatchingLeavesEveryKingdomToTheComputerAndTheWatcherMayPause()
    {
        var practice = new PracticeHost();
        practice.Local.Poll(0);
        // Seat -1 is watching, which leaves nobody seated.
        practice.Local.Send(new Msg("take") { I = -1 });
        practice.Local.Send(new Msg("start"));
        var state = practice.Session.Match!.Game.State;
        Assert.All(state.Settings.Human, Assert.False);
        practice.Local.Send(new Msg("pause") { V = 1 });
        // The pause arrives before any update, so 5000 ms pass with no tick.
        practice.Update(0);
        practice.Update(5000);
        Assert.Equal(0, state.Tick);
    }

    [Fact]
    public void LobbySeatsSpectatorsReadyAndSettings()
    {
        var room = new Room();
        // The first four fill the slots in order and the fifth becomes a spectator; the first to
        // arrive hosts.
        for (int peer = 1; peer <= 5; peer++) room.Hello(peer, "P" + peer);
        var view = room.View(1);
        Assert.Equal(["P1", "P2", "P3", "P4"], view.Slots.Select(s => s.Name));
        Assert.Equal(["P5"], view.Spectators);
        Assert.Equal(view.Slots[0].Id, view.HostId);

        // Only the host's settings count, clamped and with the map id checked.
        room.Say(2, new Msg("settings") { Settings = new RoomSettings { MapId = "highlands" } });
        Assert.Equal("twin-fords", room.Session.Settings.MapId);
        // The unknown map is ignored, Partner 9 is clamped to 3 and Speed 99 to 30.
        room.Say(1, new Msg("settings") { Settings = new RoomSettings { MapId = "nowhere", Partner = 9, Speed = 99 } });
        Assert.Equal(("twin-fords", 3, 30), (room.Session.Settings.MapId, room.Session.Settings.Partner, room.Session.Settings.Speed));

        // A seat taken moves the player; a taken seat is refused.
        room.Say(5, new Msg("take") { I = 0 });
        room.Say(4, new Msg("take") { I = -1 });
        room.Say(5, new Msg("take") { I = 3 });
        Assert.Equal("P5", room.View(1).Slots[3].Name);
        Assert.Equal(["P4"], room.View(1).Spectators);

        // Start waits for every seated player but the host.
        room.Say(1, new Msg("start"));
        // The host need not be ready, and the missing players are named in seat order.
        Assert.Equal("Waiting for P2, P3, P5 to get ready.", room.Last(1, "error").Error);
        foreach (var peer in new[] { 2, 3, 5 }) room.Say(peer, new Msg("ready") { V = 1 });
        room.Say(1, new Msg("start"));
        Assert.True(room.Session.InGame);
        // You is the seat index, -1 for a spectator.
        Assert.Equal(1, room.Last(2, "start").You);
        Assert.Equal(-1, room.Last(4, "start").You);
        // A hello after the start gets this error.
        Assert.Equal("That game is already under way.", Error(room, 9));
    }

    private static string? Error(Room room, int peer)
    {
        room.Hello(peer, "Late");
        return room.Last(peer, "error").Error;
    }

    [Fact]
    public void InGameCommandsPauseAndSpeedFollowTheSeats()
    {
        var room = Started(out var host);
        // The kingdom is the sender's seat, whatever the command says.
        room.Say(2, new Msg("cmd") { Cmd = new Command { T = "tax", K = 0, V = 20 } });
        room.Say(3, new Msg("cmd") { Cmd = Command.Tax(25) });                  // a spectator
        room.Say(2, new Msg("cmd") { Cmd = new Command { T = "control", V = 0 } }); // not a player's command
        room.Session.Update(10);
        Assert.Equal(20, host.Game.KingdomOf(1).TaxRate);
        Assert.Equal(10, host.Game.KingdomOf(0).TaxRate);
        Assert.True(host.Game.KingdomOf(1).Human);

        // A spectator's pause sends no clock.
        room.Say(3, new Msg("pause") { V = 1 });
        Assert.DoesNotContain(room.Got(1), m => m.T == "clock");
        room.Say(2, new Msg("pause") { V = 1 });
        Assert.True(room.Last(1, "clock").Paused);
        int tick = host.Game.State.Tick;
        room.Session.Update(5000);
        Assert.Equal(tick, host.Game.State.Tick);

        room.Say(2, new Msg("speed") { V = 10 });
        room.Say(1, new Msg("speed") { V = 45 });
        // The last clock shows 30, the host's 45 clamped as in the lobby test.
        Assert.Equal(30, room.Last(2, "clock").Speed);
    }

    // Host on peer 1 (Red), a player on 2 (Blue), a spectator on 3; the game started.
    private static Room Started(out MatchHost match)
    {
        var room = new Room();
        room.Hello(1, "Host");
        // The token is what lets peer 2 reclaim its seat after a drop.
        room.Hello(2, "Blue", new string('b', 16));
        room.Hello(3, "Watcher");
        room.Say(3, new Msg("take") { I = -1 });
        room.Say(2, new Msg("ready") { V = 1 });
        room.Say(1, new Msg("start"));
        room.Session.Update(0);
        match = room.Session.Match!;
        return room;
    }

    [Fact]
    public void LeavingAndTheHostLeaving()
    {
        var room = new Room();
        room.Hello(1, "Host");
        room.Hello(2, "Guest");
        room.Say(2, new Msg("leave"));
        // The guest's slot is emptied and the others are told in chat.
        Assert.Null(room.View(1).Slots[1].Id);
        Assert.Equal("Guest left.", room.Last(1, "chat").Text);
        room.Say(1, new Msg("leave"));
        // The host leaving a room it owns closes it.
        Assert.True(room.Session.Closed);

        // A room its host doesn't own passes the host on instead.
        var open = new Room(hostOwnsRoom: false);
        open.Hello(1, "First");
        open.Hello(2, "Second");
        open.Say(1, new Msg("leave"));
        Assert.False(open.Session.Closed);
        // Without host ownership, the next peer becomes host.
        Assert.Equal(open.View(2).Slots[1].Id, open.View(2).HostId);
    }

    [Fact]
    public void ADroppedPlayerComesBackByTokenWithinTheGrace()
    {
        var room = Started(out var host);
        // The update after the drop hands the kingdom to the computer and marks the slot
        // disconnected.
        room.Session.OnDisconnect(2);
        room.Session.Update(100);
        Assert.False(host.Game.KingdomOf(1).Human);
        Assert.False(room.View(1).Slots[1].Connected);

        // A new peer with the same token gets the old slot's id, the start with seat 1 and a
        // snapshot of the state.
        room.Hello(7, "Blue again", new string('b', 16));
        Assert.Equal(room.View(1).Slots[1].Id, room.Last(7, "welcome").Id);
        Assert.Equal(1, room.Last(7, "start").You);
        Assert.NotNull(room.Last(7, "snap").State);
        room.Session.Update(200);
        Assert.True(host.Game.KingdomOf(1).Human);

        // Gone past the grace, the seat goes to the computer for good.
        room.Session.OnDisconnect(7);
        room.Session.Update(300);
        // Just over a minute after the second drop, the grace has run out; the slot is the
        // computer's and the token is forgotten.
        room.Session.Update(300 + 60_001);
        Assert.Equal("Computer", room.View(1).Slots[1].Name);
        Assert.False(room.Session.HasToken(new string('b', 16)));
    }
}
