using Monarch.Core;
using Monarch.Core.Net;
using Monarch.Core.Sim;

namespace Core.Tests;

public class EconomyTests
{
    private static MatchHost Host() => new(new GameSettings { MapId = "twin-fords", Seed = 3, Human = [true] });

    // One whole pass of the sweep.
    private static void Sweep(MatchHost host)
    {
        for (int i = 0; i < Game.SweepTicks; i++) host.Tick();
    }

    // Red with one base of the given people, below the castle, so the sweep reaches it after the castle.
    private static MatchHost Taxed(int rate, int people, Action<Game>? setup = null)
    {
        var host = Host();
        var game = host.Game;
        game.State.Bases.RemoveAll(b => b.Kingdom == 0);
        game.State.Bases.Add(new Base { Cell = game.Castles[0] + new Cell(0, 3), Kingdom = 0, Population = people });
        host.Submit(Command.Tax(rate));
        setup?.Invoke(game);
        Sweep(host);
        return host;
    }

    // A unit of the kingdom standing at Red's gate, below the castle.
    private static void AtGate(Game game, int k)
    {
        var gate = game.Castles[0] + Cell.Down;
        game.Order(game.SpawnUnit(k, gate, 50), OrderType.Standby, gate);
    }

    private static int Gold(MatchHost host) => host.Game.KingdomOf(0).Gold;
    private static int People(MatchHost host) => host.Game.State.Bases.Single(b => b.Kingdom == 0).Population;

    [Fact]
    public void TaxComesInWhenTheSweepPassesAHomeKingWithAClearGate()
    {
        var none = Taxed(0, 64);
        var taxed = Taxed(20, 64);
        // 20 × 64 ÷ 256 = 5 gold, paid by 5 of the base's people.
        Assert.Equal(5, Gold(taxed) - Gold(none));
        Assert.Equal(5, People(none) - People(taxed));
        Assert.Equal(Rules.StartingFunds + 5, Gold(taxed));

        Assert.Equal(Rules.StartingFunds, Gold(Taxed(20, 64, g => g.Teleport(g.KingOf(0)!, g.Castles[0] + new Cell(2, 0)))));
        Assert.Equal(Rules.StartingFunds, Gold(Taxed(20, 64, g => AtGate(g, 1))));
        // An own unit at the gate doesn't shut it.
        Assert.Equal(Rules.StartingFunds + 5, Gold(Taxed(20, 64, g => AtGate(g, 0))));
        Assert.Equal(Rules.MaxFunds, Gold(Taxed(30, 255, g => g.KingdomOf(0).Gold = Rules.MaxFunds - 5)));
    }

    [Fact]
    public void AutoTaxSetsTheRateAtEachCollection()
    {
        var host = Taxed(0, 128, g => g.KingdomOf(0).Gold = 1024);
        Assert.Equal(0, host.Game.KingdomOf(0).TaxRate);
        host.Submit(Command.AutoTax(true));
        Sweep(host);
        // A human's auto rate at 1024 gold is 16; a computer's rate with 5000 gold is 0.
        Assert.Equal((16, true), (host.Game.KingdomOf(0).TaxRate, host.Game.KingdomOf(0).AutoTax));
        Assert.Equal(0, host.Game.KingdomOf(1).TaxRate);
    }

    [Fact]
    public void BasesGrowWithTheirLandAndReleaseUnits()
    {
        var host = Host();
        var game = host.Game;
        var base0 = game.State.Bases.First(b => b.Kingdom == 0);
        base0.Population = 10;
        var base1 = game.State.Bases.First(b => b.Kingdom == 1);
        base1.Population = 190;
        var base2 = game.State.Bases.First(b => b.Kingdom == 2);
        base2.Population = 190;
        host.Submit(new Command { T = "standby", K = 1, V = 1 });
        Sweep(host);
        // All nine tiles around it clear land it holds: 16 people a pass.
        Assert.Equal(26, base0.Population);
        Assert.DoesNotContain(game.Units, u => u.Kingdom == 0);
        // At 206, 200 of them go out as a unit, standing by where it appears when so told.
        Assert.Equal(6, base1.Population);
        var unit = game.Units.Single(u => u.Kingdom == 1);
        Assert.Equal((base1.Cell, Rules.BaseReleaseAt, OrderType.Standby), (unit.Tile, unit.Strength, unit.Order));
        // Without, it acts on its own at once.
        Assert.Equal(6, base2.Population);
        Assert.DoesNotContain(game.Units, u => u.Kingdom == 2 && u.IsOrdered);

        base1.Population = 190;
        Sweep(host);
        Assert.Equal(Rules.BaseReleaseAt * 2, unit.Strength);   // the next release joined the unit standing there
    }

    [Fact]
    public void UnitsCostUpkeepAndWasteAwayOffTheirLand()
    {
        var host = Host();
        var game = host.Game;
        var home = game.SpawnUnit(0, game.Castles[0] + new Cell(1, 0), 4096);
        var away = game.SpawnUnit(0, new Cell(32, 40), 1000);
        game.State.Bases.Clear();
        host.Tick();
        host.Tick();
        // Each day 5096 ÷ 2048 = 2 gold; 1000 ÷ 256 = 3 people off the land.
        Assert.Equal(Rules.StartingFunds - 2, game.KingdomOf(0).Gold);
        Assert.Equal((4096, 997), (home.Strength, away.Strength));
    }

    [Fact]
    public void TerritoryIsHeldAroundBasesAndCountedFromTheCastle()
    {
        var host = Host();
        var game = host.Game;
        // The castle and its three bases hold the 6 × 6 block they stand in.
        Assert.Equal(36, game.ConnectedTerritory(0).Count);
        var far = new Cell(20, 40);
        game.State.Bases.Add(new Base { Cell = far, Kingdom = 0 });
        Assert.Equal(-1, game.OwnerAt(far));
        Sweep(host);
        Assert.Equal(0, game.OwnerAt(far + new Cell(1, 1)));
        Assert.Equal(36, game.ConnectedTerritory(0).Count);
        Assert.Equal(-1, game.OwnerAt(new Cell(10, 17)));   // water is nobody's land
    }
}
