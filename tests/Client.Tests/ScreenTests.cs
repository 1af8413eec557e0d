/*
 * Drives the running game's menus by simulated clicks, key presses and typing, then checks both
 * what the screens show and the state behind them. Each test starts the game through the
 * statically imported Play helpers, and Dispose calls Play.Stop. The online tests host a
 * GameServer on port 0, or a bare ASP.NET Core WebSocket endpoint, and reach it through the game's
 * own screens. Where a second person is needed, a separate ServerConnection in the test plays
 * them. Field fills text boxes found by placeholder, and Next pumps a connection inside Wait until
 * a wanted message arrives.
 */
using System.Net.WebSockets;
using Godot;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Monarch.Core.Maps;
using Monarch.Core.Net;
using Monarch.Server;
using StandIn;
using static Client.Tests.Play;

namespace Client.Tests;

/// <summary>The title, new-game, pause and online screens, clicked through as a player does.</summary>
public sealed class ScreenTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh instance for each test and disposes it afterwards, so the game is
    /// stopped even when an assertion throws partway through.
    /// </summary>
    public void Dispose() => Play.Stop();

    [Fact]
    public void J1_the_title_screen_opens_practice_and_online_and_quits()
    {
        Start();
        // Needs both the heading and the online button, so it also proves the title screen is gone
        // after each navigation and back after Escape.
        bool Title() => Shows("MONARCH") && Shown<Button>(b => b.Text == "Play online").Any();
        Assert.True(Title());
        Press("Play online");
        Assert.True(Shows("Public rooms") && !Title());
        Press("Back");
        Press("Play against the computer");
        Assert.True(Shows("Alliances") && !Title());
        // Escape on the new-game screen leads back to the title, as the next assertion checks.
        Key(Godot.Key.Escape);
        Assert.True(Title() && !Shows("Alliances"));
        Press("Quit");
        // Quitting is observed through GameHost's flags rather than a real process exit.
        Assert.True(GameHost.Quit);
        Assert.Equal(0, GameHost.ExitCode);
    }

    [Fact]
    public void J2_the_new_game_screen_picks_a_map_and_an_ally_and_begins_with_enter()
    {
        Start();
        Press("Play against the computer");
        // The map is chosen by clicking its label's centre; Single throws unless exactly one label
        // has that text.
        Click(Centre(Shown<Label>(l => l.Text == "Four Isles").Single()));
        Assert.True(Shows(MapCatalog.ById("four-isles").Description));
        Press("Ally with Green");
        Assert.Contains("You and Green against Blue and Yellow. Allies never fight; every alliance ends once two kingdoms have fallen.", Texts());
        Press("Just watch the computer play");
        Assert.Contains(Texts(), t => t.EndsWith("You'll watch; Red plays itself."));
        // The watch option is pressed a second time before leaving the screen.
        Press("Just watch the computer play");
        // Going back to the title and reopening the screen checks that the picked map and ally are
        // kept, since the match begun with Enter must use four-isles with Green as partner.
        Press("Back");
        Assert.True(Shows("MONARCH"));
        Press("Play against the computer");
        Key(Godot.Key.Enter);
        // The null-conditional keeps the condition false until a replica exists, then waits for
        // day 1.
        Until(() => Replica?.State.Day >= 1, "the match begins");
        // Partner 2 is Green and Me 0 is the player's seat; IsEnemy(0, 2) being false shows the
        // alliance reached the simulation.
        Assert.Equal(("four-isles", 2, 0), (Replica.Map.Id, Net.Instance.PracticeSettings.Partner, Net.Instance.Match.Me));
        Assert.False(Replica.IsEnemy(0, 2));
    }

    [Fact]
    public void J12_J14_the_pause_menu_pauses_sets_the_music_and_the_volume_outlives_a_restart()
    {
        Practice();
        Key(Godot.Key.Escape);
        // The menu heading shows the day with thousands separators and the map name, and the match
        // reports itself paused.
        Assert.True(Shows("Menu") && Shows($"Day {Replica.State.Day:N0} · Twin Fords") && Net.Instance.Match.Paused);
        Assert.False(Shows("Kingdoms"));
        Press("Controls");
        Assert.True(Shows("Ctrl+A · K"));
        Press("Back");
        Press("Settings");
        Assert.True(Shows("Settings") && Shows("Music") && Shows("Effects"));
        var music = Shown<Monarch.Hud.Knob>().First();
        Click(Centre(music), MouseButton.WheelDown);
        Click(Centre(music), MouseButton.WheelDown);
        // The knob's setting of 0.5 reaches the Music bus as 0.25 linear, the square of the
        // setting, or about −12 dB.
        Assert.Equal(0.5f, Audio.MusicVolume, 3);
        Assert.Equal(Mathf.LinearToDb(0.25f), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music")), 1);
        Press("Back");
        Press("Resume");
        Assert.False(Shows("Menu"));
        Assert.True(Shows("Kingdoms"));
        // Unpausing takes effect over frames, so it is polled rather than asserted straight away.
        Until(() => !Net.Instance.Match.Paused, "resumed");
        Step(60);
        GameHost.Stop();

        // A new start of the game reads it back from user://settings.cfg.
        Assert.Contains("music=0.5", File.ReadAllText(Path.Combine(UserDir, "settings.cfg")));
        // A child process runs the game against the same user directory for 5 frames on the menu;
        // the trailing space in "music=0.5 " keeps a value such as 0.55 from matching, and the
        // output is printed if the check fails.
        using var again = Child.Drive(UserDir, "--frames 5 --show", "--menu");
        var (code, shown) = again.Exit();
        Assert.True(code == 0 && shown.Contains("SHOWN MONARCH") && shown.Contains("music=0.5 "), shown);
    }

    [Fact]
    public void J15_the_online_screen_connects_creates_a_locked_room_starts_with_a_second_player_who_leaves()
    {
        // Port 0 lets the system choose a free port, and server.Url carries the real one.
        using var server = GameServer.Start(0);
        Start();
        Press("Play online");
        Field("Your name", "Ann");
        Field("Server", server.Url);
        Press("Connect");
        Wait(() => Shows("No public rooms right now. Create one!"), "connected, with the room list");
        // With a password and public listing the room is both locked and visible, which Bob's list
        // request confirms.
        Field("Password (optional)", "moat");
        Press("List publicly");
        Press("Create room");
        Wait(() => Shows("Ann's room"), "the room page");
        string code = Net.Instance.Room.Code;
        Assert.True(Shows(code) && Shows("You're the host: choose the settings and start when everyone's ready."));

        // Bob, on the client's own connection: refused with a wrong password, in with the right one.
        var bob = new ServerConnection(server.Url) { Name = "Bob" };
        var heard = new List<Msg>();
        // Waits for the next message of the type, dropping it and every earlier message from
        // heard.
        Msg Hear(string type) => Next(bob, heard, type);
        Hear("welcome");
        bob.Send(new Msg("list"));
        var listed = Assert.Single(Hear("rooms").Rooms!);
        Assert.True(listed.Locked && listed.Code == code);
        bob.Send(new Msg("join") { Code = code, Password = "gate" });
        Assert.Equal("Wrong password.", Hear("error").Error);
        bob.Send(new Msg("join") { Code = code, Password = "moat" });
        // Next with no type polls Bob once per pass, keeping his connection serviced while the
        // host's screen is awaited.
        Wait(() => { Next(bob, heard, null); return Shows("Bob") && Shows("Not ready"); }, "Bob seated, not ready");
        bob.Send(new Msg("ready") { V = 1 });
        Wait(() => { Next(bob, heard, null); return Shows("Ready"); }, "Bob ready");
        Press("Start game");
        // Bob is given seat 1; the host keeps seat 0.
        Assert.Equal(1, Hear("start").You);
        Wait(() => Replica?.State.Day >= 1, "the online match is under way");
        Assert.Equal(0, Net.Instance.Match.Me);
        // Bob leaves as the game's Leave does, closing his connection: his seat is free again.
        bob.Close();
        // Closing the socket without a leave message is enough to free the seat, which shows as
        // Computer again in slot 1.
        Wait(() => Net.Instance.Room.Slots[1].Name == "Computer", "Bob's seat freed");
        GameHost.Stop();
    }

    [Fact]
    public void J16_a_guest_goes_back_to_the_title_when_the_host_leaves_the_match()
    {
        using var server = GameServer.Start(0);
        Start();
        // Hal hosts through a raw connection, and the game joins as a guest by typing the room
        // code.
        var hal = new ServerConnection(server.Url) { Name = "Hal" };
        var heard = new List<Msg>();
        Next(hal, heard, "welcome");
        hal.Send(new Msg("create") { Name = "Hal's room" });
        string code = Next(hal, heard, "room").Room!.Code;
        Press("Play online");
        Field("Server", server.Url);
        Field("ABCD", code);
        Press("Join");
        Wait(() => Shows("Hal's room"), "the guest in the room");
        Press("Ready");
        // Each call consumes one room message, so the wait keeps reading newer room states until
        // slot 1 is ready.
        Wait(() => Next(hal, heard, "room").Room!.Slots[1].Ready, "the guest ready");
        hal.Send(new Msg("start"));
        Wait(() => Replica?.State.Day >= 1, "the online match is under way");
        // The host leaves as the game's Leave does, closing its connection.
        hal.Close();
        // Losing the host must bring the guest back to a Menu scene that shows the title's button.
        Wait(() => GameHost.Tree.CurrentScene is Menu && Shown<Button>(b => b.Text == "Play online").Any(), "the guest back on the title");
        Stop();
    }

    [Fact]
    public async Task J16_a_connection_the_server_closes_cleanly_is_heard_as_dropped()
    {
        // A server that closes cleanly once the game has said hello.
        var app = WebApplication.CreateSlimBuilder().Build();
        // Loopback on port 0; the handler takes any path, reads one message of up to 64 KiB and
        // then closes normally.
        app.Urls.Add("http://127.0.0.1:0");
        app.UseWebSockets();
        app.Run(async ctx =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            await ws.ReceiveAsync(new byte[64 * 1024], default);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        });
        await app.StartAsync();
        Start();
        var heard = new List<string>();
        // Records every message type the client raises, so a clean close must still surface as the
        // _dropped type.
        Net.Instance.Received += m => heard.Add(m.T);
        Press("Play online");
        // After StartAsync, Urls holds the bound address; swapping in the ws: scheme gives the URL
        // the game dials.
        Field("Server", app.Urls.First().Replace("http:", "ws:") + "/ws");
        Press("Connect");
        Wait(() => heard.Contains("_dropped"), "the drop heard");
        Stop();
        await app.StopAsync();
    }

    /// <summary>Clicks the text field shown with this placeholder, empties it and types.</summary>
    static void Field(string placeholder, string text)
    {
        // Single demands exactly one field with that placeholder.
        var field = Shown<LineEdit>(f => f.PlaceholderText == placeholder).Single();
        Click(Centre(field));
        // The cursor goes to the end, and Backspace repeats until Text is empty, clearing any
        // earlier entry.
        Key(Godot.Key.End);
        while (field.Text.Length > 0) Key(Godot.Key.Backspace);
        Type(text);
        // Confirms the typed keys all landed in the field.
        Assert.Equal(text, field.Text);
    }

    /// <summary>Polls a connection while the game runs, until a message of the type comes (none: one pass).</summary>
    static Msg Next(ServerConnection connection, List<Msg> heard, string? type)
    {
        // Captured by Look so the match found on the last pass survives Wait.
        Msg? found = null;
        bool Look()
        {
            // The current tick count is given to Poll as the connection's clock.
            connection.Poll(Environment.TickCount64);
            while (connection.TryReceive(out var m)) heard.Add(m);
            found = heard.FirstOrDefault(m => m.T == type);
            // The earliest message of the type is taken, and it and everything before it are
            // removed; messages of other types that came first are lost, while later ones wait for
            // the next call.
            if (found != null) heard.RemoveRange(0, heard.IndexOf(found) + 1);
            // With no type, Look succeeds on its first pass, and the result is not used.
            return type == null || found != null;
        }
        Wait(Look, "a message " + type);
        return found!;
    }
}
