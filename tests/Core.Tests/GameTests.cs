/*
 * Exercises the core Game simulation with no interface attached. It covers how kings, kingdoms and
 * bases are set up from a map, what each map contains, when bridges are solid, snapshot
 * round-trips and determinism, and how commands apply to the kingdom stamped on them. It also
 * covers how a match ends, where bases, bridges and work may go, and the Rules helper formulas.
 * New builds each game with seed 42 and only seat 0 marked human, so tests of the same map start
 * from the same state.
 */
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Sim;

namespace Core.Tests;

public class GameTests
{
    /// <summary>
    /// Human lists only seat 0, so every other kingdom is set up as non-human; Partner names seat
    /// 0's ally.
    /// </summary>
    private static Game New(string map = "twin-fords", int partner = 0) =>
        new(new GameSettings { MapId = map, Seed = 42, Human = [true], Partner = partner });

    [Fact]
    public void ANewGameSetsUpTheStage()
    {
        // Partner 3 makes seats 0 and 3 allies in both directions, while seat 1 has no ally (−1).
        var game = New("greenwood", partner: 3);
        for (int k = 0; k < 4; k++)
        {
            var king = game.KingOf(k)!;
            Assert.Equal((game.Castles[k], game.Castles[k], Rules.LeaderStartStrength), (king.Tile, king.CastleTile, king.Strength));
            var kingdom = game.KingdomOf(k);
            // Every kingdom starts alive with the starting funds and tax rate and with auto-tax
            // on; only seat 0 is human.
            Assert.Equal((true, Rules.StartingFunds, Rules.StartingTaxRate, true, k == 0), (kingdom.Alive, kingdom.Gold, kingdom.TaxRate, kingdom.AutoTax, kingdom.Human));
            Assert.Equal(game.Map.StartingBases(k), game.State.Bases.Where(b => b.Kingdom == k).Select(b => b.Cell));
        }
        Assert.Equal((3, 0, -1), (game.KingdomOf(0).Ally, game.KingdomOf(3).Ally, game.KingdomOf(1).Ally));
        Assert.False(game.IsEnemy(0, 3));
        Assert.True(game.IsEnemy(3, 1));
        // Monsters count as enemies of every kingdom.
        Assert.True(game.IsEnemy(0, Piece.MonsterKingdom));
    }

    [Theory]
    [InlineData("twin-fords")]
    [InlineData("four-isles")]
    [InlineData("highlands")]
    [InlineData("greenwood")]
    [InlineData("open-steppe")]
    public void EveryMapHasItsCastlesCavesAndBases(string id)
    {
        var game = New(id);
        Assert.Equal(id, game.Map.Id);
        // Castles and bases must stand on clear land; a failure names the cell and its terrain.
        Assert.All(game.Castles.Concat(game.State.Bases.Select(b => b.Cell)),
            c => Assert.True(MapData.IsClearLand(game.TerrainAt(c)), $"{c} on {game.TerrainAt(c)}"));
        Assert.Equal(game.Map.Caves, game.State.Caves.Select(c => c.Cell));
        Assert.All(game.State.Caves, c => Assert.False(game.IsSolid(c.Cell) || c.Sealed));
        // Of the five maps, only four-isles starts with structures, 16 of them.
        Assert.Equal(id == "four-isles" ? 16 : 0, game.State.Structures.Count);
    }

    [Fact]
    public void FourIslesCrossingsAreBrokenBridgesOverWater()
    {
        var game = New("four-isles");
        Assert.All(game.State.Structures, s =>
        {
            // Each bridge starts broken and not standing, on water that counts as solid, so
            // nothing can cross it.
            Assert.Equal((StructureKind.Bridge, true, false), (s.Kind, s.Broken, s.Standing));
            Assert.True(game.IsWater(s.Cell) && game.IsSolid(s.Cell));
        });
        var bridge = game.StructureAt(new Cell(12, 30))!;
        bridge.Broken = false;
        // One point short of BridgePointsNeeded the mended bridge is still solid; the last point
        // opens it.
        bridge.Progress = Rules.BridgePointsNeeded - 1;
        Assert.True(game.IsSolid(bridge.Cell));
        bridge.Progress++;
        Assert.False(game.IsSolid(bridge.Cell));
    }

    [Fact]
    public void ASnapshotPlaysOnAsTheOriginal()
    {
        var game = New("open-steppe");
        // A queued path and an advanced Rng put non-default state into the snapshot, so the
        // round-trip covers them.
        game.SpawnUnit(1, new Cell(20, 20), 300).Path.Add(new Cell(21, 20));
        game.State.Rng.Next();
        var json = Snapshot.Save(game.State);
        var copy = new Game(Snapshot.Load(json));
        // Saving the loaded copy gives the same JSON back, so nothing is lost in the round-trip.
        Assert.Equal(json, Snapshot.Save(copy.State));
        Assert.Equal(game.Hash(), copy.Hash());
        // Fifty more ticks keep both hashes and the next random number equal, so a snapshot
        // carries all the state the simulation uses.
        for (int i = 0; i < 50; i++) { game.Tick(); copy.Tick(); }
        Assert.Equal(game.Hash(), copy.Hash());
        Assert.Equal(game.State.Rng.Next(), copy.State.Rng.Next());

        // Any change of the state shows in the hash.
        var before = copy.Hash();
        copy.KingdomOf(2).BattlesWon++;
        Assert.NotEqual(before, copy.Hash());
    }

    [Fact]
    public void CommandsActOnTheStampedKingdom()
    {
        var game = New();
        var mine = game.SpawnUnit(0, new Cell(9, 50), 300);
        var theirs = game.SpawnUnit(1, new Cell(9, 51), 300);
        // Only Red's unit takes the order; Blue's unit in the same list is left with none.
        game.Apply(Command.Orders([mine.Id, theirs.Id], OrderType.Clear, new Cell(10, 50)));
        Assert.Equal((OrderType.Clear, new Cell(10, 50)), (mine.Order, mine.OrderTile));
        Assert.Null(theirs.Order);
        // An Auto order clears the unit's order, whatever tile it names.
        game.Apply(Command.Orders([mine.Id], OrderType.Auto, new Cell(1, 1)));
        Assert.False(mine.IsOrdered);

        // Tax is clamped, 99 to MaxTaxRate and −4 to 0, and setting a rate turns auto-tax off.
        game.Apply(new Command { T = "tax", K = 2, V = 99 });
        Assert.Equal((Rules.MaxTaxRate, false), (game.KingdomOf(2).TaxRate, game.KingdomOf(2).AutoTax));
        game.Apply(new Command { T = "tax", K = 2, V = -4 });
        Assert.Equal(0, game.KingdomOf(2).TaxRate);
        game.Apply(Command.AutoTax(true));
        game.Apply(Command.StandBy(true));
        Assert.True(game.KingdomOf(0).AutoTax && game.KingdomOf(0).NewUnitsStandBy);
        // With NewUnitsStandBy on, a freshly spawned unit is given a Standby order.
        Assert.Equal(OrderType.Standby, game.SpawnUnit(0, new Cell(9, 52), 50).Order);
        game.Apply(Command.Control(0, false));
        Assert.False(game.KingdomOf(0).Human);
    }

    [Fact]
    public void TheStageEndsOnTheLastDayOrWhenForced()
    {
        var game = New();
        // Two ticks short of the last: the first tick leaves the game running, the second ends it
        // on MaxDays with no winner (−1), and a further tick doesn't move the day on.
        game.State.Tick = Rules.MaxDays * Rules.TicksPerDay - 2;
        game.Tick();
        Assert.False(game.State.Over);
        game.Tick();
        Assert.Equal((true, Rules.MaxDays, -1), (game.State.Over, game.State.Day, game.State.Winner));
        Assert.Contains(game.TakeEvents(), e => e.Kind == EventKind.GameOver);
        game.Tick();
        Assert.Equal(Rules.MaxDays, game.State.Day);

        var forced = New();
        // ForceEnd ends at once with the given kingdom as winner.
        forced.ForceEnd(2);
        Assert.Equal((true, 2), (forced.State.Over, forced.State.Winner));
    }

    [Fact]
    public void PlacesForBasesBridgesAndWork()
    {
        var game = New();
        var castle = game.Castles[0];
        Assert.False(game.CanBuildBase(castle + new Cell(1, 0), 0));                 // beside the castle
        Assert.True(game.CanBuildBase(castle + new Cell(0, -6), 0));
        Assert.False(game.CanBuildBase(game.Map.StartingBases(0)[0], 0));
        Assert.True(game.CanBuildBase(game.Map.StartingBases(0)[0], 0, watchtower: true));
        Assert.False(game.CanBuildBase(new Cell(0, 0), 0));                          // the border
        var water = new Cell(10, 16);
        Assert.True(game.CanBuildBridge(water));
        Assert.False(game.CanBuildBridge(new Cell(10, 17)));                         // mid-river
        // A bridge is built from the land tile beside the water, on the side toward the worker at
        // (10, 10), so from (10, 15); land is cleared from the tile itself.
        Assert.Equal(new Cell(10, 15), game.WorkSpot(WorkKind.BuildBridge, water, new Cell(10, 10)));
        Assert.Equal(water, game.WorkSpot(WorkKind.ClearLand, water, new Cell(10, 10)));
        Assert.False(game.CanBuildFence(castle));
    }

    [Fact]
    public void RulesHelpersAgreeWithTheirComments()
    {
        // At 1024 gold the auto rate is 16 for a human and 12 for a computer; at 0 gold it is 20
        // and 28, and it falls to 0 at higher funds.
        Assert.Equal((16, 12), (Rules.AutoTaxRate(1024, true), Rules.AutoTaxRate(1024, false)));
        Assert.Equal((0, 0, 28), (Rules.AutoTaxRate(1792, false), Rules.AutoTaxRate(2048, false), Rules.AutoTaxRate(0, false)));
        Assert.Equal((0, 20), (Rules.AutoTaxRate(5120, true), Rules.AutoTaxRate(0, true)));
        // TickSeconds turns a speed into a tick length: 25 gives 0.08 s, both 30 and 45 give 0.004
        // s, and −5 gives 0.48 s.
        Assert.Equal(0.08, Rules.TickSeconds(25), 9);
        Assert.Equal((0.004, 0.004), (Rules.TickSeconds(30), Rules.TickSeconds(45)));
        Assert.Equal(0.48, Rules.TickSeconds(-5), 9);
        var a = new Rng(9);
        var b = new Rng(9);
        // Two Rngs with the same seed give the same sequence, and Range(3, 5) stays within 3 to 5.
        Assert.Equal(Enumerable.Range(0, 5).Select(_ => a.Next()), Enumerable.Range(0, 5).Select(_ => b.Next()));
        Assert.All(Enumerable.Range(0, 200), _ => Assert.InRange(a.Range(3, 5), 3, 5));
    }
}
