using Monarch.Core.Maps;
using Monarch.Core.Net;
using Monarch.Server;

namespace Server.Tests;

public sealed class ServerTests : IDisposable
{
    private readonly GameServer _server = GameServer.Start(0);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task A_locked_public_room_is_listed_joined_with_its_password_and_refused_otherwise()
    {
        using var ann = await Client.Hello(_server, "Ann");
        Assert.Equal(32, (await ann.Next("welcome")).Token!.Length);
        await ann.Send(new Msg("create") { Name = "", Public = true, Password = "moat" });
        var code = (await ann.Next("room")).Room!.Code;
        Assert.Matches("^[A-Z]{4}$", code);

        using var bob = await Client.Hello(_server, "Bob");
        await bob.Next("welcome");
        var info = Assert.Single((await bob.Ask(new Msg("list"), "rooms")).Rooms!);
        Assert.Equal(("Ann's room", "Ann", MapCatalog.All[0].Name, 1, "lobby", true, code),
            (info.Name, info.Host, info.Map, info.Players, info.Phase, info.Locked, info.Code));

        // Refusals: an unknown code, a wrong password, then a game under way.
        var unknown = code == "ZZZZ" ? "YYYY" : "ZZZZ";
        Assert.Equal($"There is no room {unknown}.", (await bob.Ask(new Msg("join") { Code = unknown }, "error")).Error);
        Assert.Equal("Wrong password.", (await bob.Ask(new Msg("join") { Code = code, Password = "gate" }, "error")).Error);
        await bob.Send(new Msg("join") { Code = code.ToLowerInvariant(), Password = "moat" });
        await bob.Next("welcome");
        await bob.Send(new Msg("ready") { V = 1 });
        await ann.Next("room", m => m.Room!.Slots[1].Ready);
        await ann.Send(new Msg("start"));
        Assert.Equal(1, (await bob.Next("start")).You);
        using var cy = await Client.Hello(_server, "Cy");
        await cy.Next("welcome");
        Assert.Equal("That game is already under way.",
            (await cy.Ask(new Msg("join") { Code = code, Password = "moat" }, "error")).Error);
        Assert.Equal("game", (await cy.Ask(new Msg("list"), "rooms")).Rooms![0].Phase);

        await bob.Ask(new Msg("leave"), "left");
        Assert.Equal(1, (await cy.Ask(new Msg("list"), "rooms")).Rooms![0].Players);
    }

    [Fact]
    public async Task A_dropped_player_who_says_hello_with_their_token_is_back_in_their_seat()
    {
        using var ann = await Client.Hello(_server, "Ann");
        await ann.Next("welcome");
        var code = (await ann.Ask(new Msg("create") { Name = "Keep" }, "room")).Room!.Code;
        var bob = await Client.Hello(_server, "Bob");
        await bob.Next("welcome");
        var first = await bob.Ask(new Msg("join") { Code = code }, "welcome");
        await bob.Send(new Msg("ready") { V = 1 });
        await ann.Next("room", m => m.Room!.Slots[1].Ready);
        await ann.Send(new Msg("start"));
        await bob.Next("start");

        bob.Dispose();
        await ann.Next("chat", m => m.Text!.Contains("lost connection"));
        using var again = await Client.Hello(_server, "Bob", first.Token);
        Assert.Equal(first.Id, (await again.Next("welcome")).Id);
        Assert.Equal(1, (await again.Next("start")).You);
        Assert.NotNull((await again.Next("snap")).State);
    }
}
