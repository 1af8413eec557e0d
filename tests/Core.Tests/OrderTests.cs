/*
 * Sends king and unit orders to a MatchHost as Commands and ticks it, checking where units walk,
 * what they found, build, clear, wreck or seal, and how Red's gold moves. Every host comes from
 * Host, with Red (kingdom 0) human and tax at zero, so gold changes come from the orders alone.
 * TickUntil advances until a condition holds and returns the count, which lets tests assert exact
 * timings. Put adds structures straight into the game state to set up a scene. An order that can't
 * be carried out shows up as the unit's Order turning null.
 */
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Net;
using Monarch.Core.Sim;

namespace Core.Tests;

public class OrderTests
{
    // Red's castle on every map; its land reaches a tile around it and its three bases.
    private static readonly Cell Castle = new(5, 58);

    // Open grass in the middle of Twin Fords, nobody's land.
    private static readonly Cell Field = new(30, 40);

    /// <summary>
    /// A fixed seed, with twin-fords as the default map.
    /// </summary>
    private static MatchHost Host(string map = "twin-fords")
    {
        var host = new MatchHost(new GameSettings { MapId = map, Seed = 5, Human = [true] });
        // No tax comes in, so only the orders move Red's gold.
        host.Submit(Command.Tax(0));
        return host;
    }

    /// <summary>
    /// Spawns a unit for Red, 300 strong unless told otherwise.
    /// </summary>
    private static Piece Unit(MatchHost host, Cell at, int strength = 300) => host.Game.SpawnUnit(0, at, strength);

    /// <summary>
    /// One Command carries every unit id, so all the units get the same order and tile.
    /// </summary>
    private static void Order(MatchHost host, OrderType type, Cell tile, params Piece[] units) =>
        host.Submit(Command.Orders(units.Select(u => u.Id), type, tile));

    private static int Gold(MatchHost host) => host.Game.KingdomOf(0).Gold;

    // Ticks until done holds; the ticks it took.
    private static int TickUntil(MatchHost host, Func<bool> done, int limit = 300)
    {
        // Counting starts at 1, so a condition that holds after the first tick returns 1.
        for (int ticks = 1; ticks <= limit; ticks++)
        {
            host.Tick();
            if (done()) return ticks;
        }
        // Assert.Fail throws; the return below it only satisfies the method's return type.
        Assert.Fail($"not done after {limit} ticks");
        return limit;
    }

    private static void Ticks(MatchHost host, int n)
    {
        for (int i = 0; i < n; i++) host.Tick();
    }

    /// <summary>
    /// Adds the structure to State.Structures directly, with no order and no gold spent; durability
    /// defaults to 0 and broken to false.
    /// </summary>
    private static Structure Put(Game game, StructureKind kind, Cell cell, int progress, int durability = 0, bool broken = false)
    {
        var s = new Structure { Kind = kind, Cell = cell, Progress = progress, Durability = durability, Broken = broken };
        game.State.Structures.Add(s);
        return s;
    }

    [Fact]
    public void TheKingWalksWhereHeIsSentAndHome()
    {
        var host = Host();
        var king = host.Game.KingOf(0)!;
        // Three east and two north is three steps when diagonals count as one, hence 3 ticks.
        var target = Castle + new Cell(3, -2);
        host.Submit(Command.MoveKing(target));
        Assert.Equal(3, TickUntil(host, () => king.Tile == target));
        // The path is used up on arrival.
        Assert.False(king.HasPath);

        host.Submit(Command.MoveKing(Castle));
        Assert.Equal(3, TickUntil(host, () => king.AtCastle));
        // Over water there is no way: he stays.
        host.Submit(Command.MoveKing(new Cell(10, 17)));
        Ticks(host, 3);
        Assert.True(king.AtCastle);
    }

    [Fact]
    public void WalkingGoesAroundTheRiverByTheShortestWay()
    {
        var host = Host();
        var game = host.Game;
        var unit = Unit(host, new Cell(10, 14));
        var goal = new Cell(10, 20);
        Order(host, OrderType.Standby, goal, unit);
        var walked = new List<Cell>();
        int ticks = TickUntil(host, () => { walked.Add(unit.Tile); return unit.Tile == goal; });
        // Ten steps east to the ford at x 20, two across, ten back west: a step a tick.
        Assert.Equal(22, ticks);
        // No tile visited on the way was solid.
        Assert.DoesNotContain(walked, game.IsSolid);
        // The crossing lies on row 17, between x 20 and 22.
        Assert.Contains(walked, c => c.Y == 17 && c.X is >= 20 and <= 22);
        Assert.Equal((OrderType.Standby, false), (unit.Order, unit.HasPath));
    }

    [Fact]
    public void ABarricadeRaisedOnTheWayOrAUnitStandingInItIsWalkedAround()
    {
        var host = Host();
        var game = host.Game;
        var unit = Unit(host, Field);
        var goal = Field + new Cell(0, -10);
        Order(host, OrderType.Standby, goal, unit);
        Ticks(host, 2);
        // After two ticks north the unit is two tiles up and facing up.
        Assert.Equal((Field + new Cell(0, -2), Cell.Up), (unit.Tile, unit.Facing));

        // The fence stands on the next tile ahead, and the stander, ordered to its own tile, stays
        // put four tiles further on the same column.
        var fence = Put(game, StructureKind.Fence, Field + new Cell(0, -3), 100);
        var stander = Unit(host, Field + new Cell(0, -6));
        Order(host, OrderType.Standby, stander.Tile, stander);
        host.Tick();
        // It turns onto another way without stepping.
        Assert.Equal(Field + new Cell(0, -2), unit.Tile);
        Assert.Equal(-1, unit.Facing.Y);
        Assert.NotEqual(0, unit.Facing.X);

        var walked = new List<Cell>();
        TickUntil(host, () => { walked.Add(unit.Tile); return unit.Tile == goal; });
        Assert.DoesNotContain(fence.Cell, walked);
        Assert.DoesNotContain(stander.Tile, walked);
        // Still two of Red's units, so the walker went around the stander rather than merging into
        // it.
        Assert.Equal(2, game.Units.Count(u => u.Kingdom == 0));
    }

    [Fact]
    public void WithNoWayThereTheOrderIsDropped()
    {
        var host = Host("four-isles");
        // Red's island is cut off by broken bridges; water is no place to stand.
        var unit = Unit(host, new Cell(12, 40));
        // On the first tick the order is dropped and the unit takes no step.
        Order(host, OrderType.Standby, new Cell(12, 20), unit);
        host.Tick();
        Assert.Equal((new Cell(12, 40), (OrderType?)null), (unit.Tile, unit.Order));

        // A second unreachable target is refused the same way.
        Order(host, OrderType.Standby, new Cell(20, 31), unit);
        host.Tick();
        Assert.Null(unit.Order);
    }

    [Fact]
    public void AutoDropsTheOrderAndTheWalk()
    {
        var host = Host();
        var unit = Unit(host, Field);
        Order(host, OrderType.Standby, Field + new Cell(8, 0), unit);
        Ticks(host, 2);
        // Auto carries a tile like any order; the test checks only that the order and the old
        // destination are gone.
        Order(host, OrderType.Auto, Castle, unit);
        Ticks(host, 3);
        // It acts on its own again: no order, and no longer bound for the tile.
        Assert.Null(unit.Order);
        Assert.NotEqual(Field + new Cell(8, 0), unit.Destination);
    }

    [Fact]
    public void UnitsSentToOneTileMergeUpToMaxStrength()
    {
        // On Red's own land by the castle, where nobody wastes away.
        var host = Host();
        var game = host.Game;
        // The first unit already stands on the tile; the second is three tiles east of it.
        var tile = Castle + new Cell(1, -1);
        var first = Unit(host, tile);
        var second = Unit(host, Castle + new Cell(4, -1), 500);
        Order(host, OrderType.Standby, tile, first, second);
        // Three steps, so three ticks; the second unit disappears when it joins the first.
        Assert.Equal(3, TickUntil(host, () => game.PieceById(second.Id) == null));
        // 300 + 500 = 800, and the merged unit keeps the Standby order.
        Assert.Equal((tile, 800, OrderType.Standby), (first.Tile, first.Strength, first.Order));

        // 800 + (MaxStrength - 100) is MaxStrength + 700; the merge caps at MaxStrength and leaves
        // one unit, with the excess gone.
        var big = Unit(host, Castle + new Cell(3, -2), Rules.MaxStrength - 100);
        Order(host, OrderType.Standby, tile, big);
        TickUntil(host, () => game.PieceById(big.Id) == null);
        Assert.Equal(Rules.MaxStrength, first.Strength);
        Assert.Single(game.Units, u => u.Kingdom == 0);
    }

    [Fact]
    public void BuildFoundsABaseAndTheRestCarryOnAlone()
    {
        var host = Host();
        var game = host.Game;
        var founder = Unit(host, Field);
        // Building on the unit's own tile founds the base on the first tick, costs BaseCost, and
        // leaves the founder 100 strong with no order.
        Order(host, OrderType.Build, Field, founder);
        host.Tick();
        var founded = game.BaseAt(Field)!;
        Assert.Equal((0, Rules.BuildBaseMaxTroops), (founded.Kingdom, founded.Population));
        Assert.Equal((100, (OrderType?)null), (founder.Strength, founder.Order));
        Assert.Equal(Rules.StartingFunds - Rules.BaseCost, Gold(host));
        // Kept still, so that founding bases on its own spends nothing here.
        Order(host, OrderType.Standby, Field, founder);

        // A small unit walks there and settles whole.
        var settlers = Unit(host, Field + new Cell(6, 0), 150);
        // Three tiles north of the settlers, so they walk before founding.
        var site = Field + new Cell(6, -3);
        Order(host, OrderType.Build, site, settlers);
        TickUntil(host, () => game.BaseAt(site) != null);
        // A unit under the base's troop cap goes into the base whole and is removed.
        Assert.Null(game.PieceById(settlers.Id));
        // The range allows for a little strength lost on the walk.
        Assert.InRange(game.BaseAt(site)!.Population, 140, 150);
        Assert.Equal(Rules.StartingFunds - 2 * Rules.BaseCost, Gold(host));
    }

    [Fact]
    public void BuildIsRefusedWithoutGoldOnUnclearedLandOrWithoutRoom()
    {
        var host = Host();
        var game = host.Game;
        var unit = Unit(host, Field);
        // (20, 10) is forest; the tile beside Red's first starting base leaves no room for
        // another.
        var forest = new Cell(20, 10);
        var beside = game.Map.StartingBases(0)[0] + new Cell(1, 0);
        foreach (var site in new[] { forest, beside })
        {
            Order(host, OrderType.Build, site, unit);
            host.Tick();
            Assert.Null(unit.Order);
            Assert.Null(game.BaseAt(site));
        }
        // One gold short of BaseCost.
        game.KingdomOf(0).Gold = Rules.BaseCost - 1;
        // Defend is refused too, since holding an empty field means founding a base there.
        foreach (var order in new[] { OrderType.Build, OrderType.Defend })
        {
            Order(host, order, Field, unit);
            host.Tick();
            Assert.Null(unit.Order);
            Assert.Null(game.BaseAt(Field));
        }
        // Refused orders spend nothing.
        Assert.Equal(Rules.BaseCost - 1, Gold(host));
    }

    [Fact]
    public void DefendFoundsABaseOrTakesUpOneOfOursAndHoldsIt()
    {
        var host = Host();
        var game = host.Game;
        var holder = Unit(host, Field);
        // Defend on open ground founds a base and keeps the unit standing on it under the Defend
        // order.
        Order(host, OrderType.Defend, Field, holder);
        Ticks(host, 5);
        Assert.Equal(Rules.BuildBaseMaxTroops, game.BaseAt(Field)!.Population);
        Assert.Equal((Field, OrderType.Defend), (holder.Tile, holder.Order));
        Assert.Equal(Rules.StartingFunds - Rules.BaseCost, Gold(host));

        // One of ours needs no gold; a unit that joins the holder keeps it holding.
        game.KingdomOf(0).Gold = 0;
        // A base Red already owns, so taking it up costs no gold.
        var ours = game.Map.StartingBases(0)[0];
        var keeper = Unit(host, ours + new Cell(1, 0));
        Order(host, OrderType.Defend, ours, keeper);
        TickUntil(host, () => keeper.Tile == ours);
        // The joiner's 100 merges into the keeper's 300, making 400, and the keeper keeps its
        // Defend order.
        var joiner = Unit(host, ours + new Cell(1, 1), 100);
        Order(host, OrderType.Standby, ours, joiner);
        TickUntil(host, () => game.PieceById(joiner.Id) == null);
        Assert.Equal((ours, 400, OrderType.Defend), (keeper.Tile, keeper.Strength, keeper.Order));
        Assert.Equal(0, Gold(host));
    }

    [Fact]
    public void ClearingTurnsForestOrSwampToGrass()
    {
        // Driven as MatchHost drives it, keeping the events a replica would show.
        var game = Host().Game;
        // Applies the order to the Game directly and ticks once, with no MatchHost in between.
        void Run(Piece unit, Cell tile)
        {
            game.Apply(Command.Orders([unit.Id], OrderType.Clear, tile));
            game.Tick();
        }

        // A forest tile on Red's land: TileValue points at strength / ClearDivisor a tick.
        var wood = Castle + new Cell(2, -2);
        // Forces the terrain so the tile on Red's land is forest.
        game.State.Terrain[MapData.Index(wood)] = (int)MapData.TileType.Forest;
        // A 40 strong clearer.
        var clearer = game.SpawnUnit(0, wood, 40);
        Run(clearer, wood);
        // Run's tick and three more leave the tile as wasteland; the fourth after Run turns it to
        // grass.
        for (int i = 0; i < 3; i++) game.Tick();
        Assert.True(game.IsWasteland(wood));
        game.Tick();
        Assert.Equal(MapData.TileType.Grass, game.TerrainAt(wood));
        Assert.Null(clearer.Order);
        // Clearing raises a LandCleared event for Red at the tile.
        Assert.Contains(game.TakeEvents(), e => e == new GameEvent(EventKind.LandCleared, 0, -1, wood));

        // Swamp too, after a walk there.
        var swamp = new Cell(30, 22);
        // Three tiles south of the swamp, so it walks there first and then clears.
        var walker = game.SpawnUnit(0, swamp + new Cell(0, 3), 300);
        Run(walker, swamp);
        for (int i = 0; i < 5; i++) game.Tick();
        Assert.Equal(MapData.TileType.Grass, game.TerrainAt(swamp));

        // Grass is no work, and ordered clearers need OrderedClearMin people.
        Run(walker, Field);
        // Grass needs no clearing, so the order is dropped within Run's one tick.
        Assert.Null(walker.Order);
        // (20, 10) is forest; one short of OrderedClearMin is refused and the tile stays
        // wasteland.
        var weak = game.SpawnUnit(0, new Cell(20, 10), Rules.OrderedClearMin - 1);
        Run(weak, weak.Tile);
        Assert.Null(weak.Order);
        Assert.True(game.IsWasteland(weak.Tile));
    }

    [Fact]
    public void ABridgeGoesOnWaterByTheBankAndMakesItCrossable()
    {
        var host = Host();
        var game = host.Game;
        // The unit at (10, 14) stands on the bank; (10, 16) is water beside it.
        var water = new Cell(10, 16);
        var unit = Unit(host, new Cell(10, 14), 1000);

        // Mid-river is not by the bank.
        Order(host, OrderType.BuildBridge, water + Cell.Down, unit);
        host.Tick();
        Assert.Null(unit.Order);
        Assert.Null(game.StructureAt(water + Cell.Down));

        // 62 points a tick, 30 gold a point, until 101 points stand.
        Order(host, OrderType.BuildBridge, water, unit);
        // The order clears itself once the bridge stands.
        TickUntil(host, () => unit.Order == null);
        var bridge = game.StructureAt(water)!;
        Assert.Equal((StructureKind.Bridge, Rules.BridgePointsNeeded, true), (bridge.Kind, bridge.Progress, bridge.Standing));
        // The cost is BridgePointsNeeded points at BridgeCostPerPoint each.
        Assert.Equal(Rules.StartingFunds - Rules.BridgePointsNeeded * Rules.BridgeCostPerPoint, Gold(host));
        // A standing bridge can be walked on.
        Assert.False(game.IsSolid(water));
        Order(host, OrderType.Standby, water, unit);
        TickUntil(host, () => unit.Tile == water);

        // Now the next tile out is by a place to stand; the work stops when the gold runs out.
        game.KingdomOf(0).Gold = 50 * Rules.BridgeCostPerPoint;
        Order(host, OrderType.BuildBridge, water + Cell.Down, unit);
        TickUntil(host, () => unit.Order == null);
        var half = game.StructureAt(water + Cell.Down)!;
        Assert.Equal((50, false, 0), (half.Progress, half.Standing, Gold(host)));
        // A bridge that is not standing still blocks the way.
        Assert.True(game.IsSolid(half.Cell));
    }

    [Fact]
    public void FourIslesBrokenBridgesAreRepairedFromTheBankOut()
    {
        var host = Host("four-isles");
        var game = host.Game;
        var unit = Unit(host, new Cell(12, 36), 1000);
        // (12, 31) is not yet by anything that can be stood on, so it is refused.
        Order(host, OrderType.BuildBridge, new Cell(12, 31), unit);
        host.Tick();
        Assert.Null(unit.Order);

        // Each tile repaired is something to stand on, which puts the next tile out by a place to
        // stand.
        foreach (var y in new[] { 33, 32, 31, 30 })
        {
            var cell = new Cell(12, y);
            Order(host, OrderType.BuildBridge, cell, unit);
            TickUntil(host, () => game.StructureAt(cell)!.Standing);
        }
        // Four tiles, each BridgePointsNeeded points at the repair rate.
        Assert.Equal(Rules.StartingFunds - 4 * Rules.BridgePointsNeeded * Rules.BridgeRepairPerPoint, Gold(host));
        // (12, 27) is across the mended span.
        var across = new Cell(12, 27);
        Order(host, OrderType.Standby, across, unit);
        TickUntil(host, () => unit.Tile == across);
    }

    [Fact]
    public void ABarricadeGoesUpBlocksAndIsBuiltUpForAGoldPiecePerFourPoints()
    {
        var host = Host();
        var game = host.Game;
        var unit = Unit(host, Field);
        var tile = Field + new Cell(0, -2);
        Order(host, OrderType.BuildFence, tile, unit);
        // The fence blocks as soon as it stands, while work goes on.
        TickUntil(host, () => game.StructureAt(tile) is { Standing: true });
        Assert.True(game.IsSolid(tile));
        // The builder works from the neighbouring tile, not from the fence's own.
        Assert.Equal(Field + new Cell(0, -1), unit.Tile);
        // Work continues until Progress reaches 100 and Durability reaches MaxDurability.
        TickUntil(host, () => unit.Order == null);
        var fence = game.StructureAt(tile)!;
        Assert.Equal((100, Rules.MaxDurability), (fence.Progress, fence.Durability));
        // 355 points: 89 gold pieces.
        Assert.Equal(Rules.StartingFunds - 89, Gold(host));

        // Ten gold pays for 40 points; then the work stops.
        game.KingdomOf(0).Gold = 10;
        var other = Field + new Cell(3, -2);
        Order(host, OrderType.BuildFence, other, unit);
        TickUntil(host, () => unit.Order == null);
        Assert.Equal((40, 0), (game.StructureAt(other)!.Progress, Gold(host)));

        // No gold, forest, a base: no barricade.
        foreach (var refused in new[] { Field + new Cell(6, 0), new Cell(20, 10), game.Map.StartingBases(0)[0] })
        {
            Order(host, OrderType.BuildFence, refused, unit);
            host.Tick();
            Assert.Null(unit.Order);
            Assert.Null(game.StructureAt(refused));
        }
    }

    [Fact]
    public void WreckingTearsDownABarricadeAndBreaksABridge()
    {
        var host = Host();
        var game = host.Game;
        // A full-durability fence, and a 640 strong wrecker beside it.
        var fence = Put(game, StructureKind.Fence, Field + new Cell(0, -2), 100, Rules.MaxDurability);
        var wrecker = Unit(host, Field, 640);
        Order(host, OrderType.Demolish, fence.Cell, wrecker);
        TickUntil(host, () => wrecker.Order == null);
        // A wrecked fence is removed, not just emptied.
        Assert.Null(game.StructureAt(fence.Cell));
        Assert.False(game.IsSolid(fence.Cell));

        // Breaking a bridge stops once it falls short; wrecking further wears it to nothing.
        var water = new Cell(10, 16);
        var bridge = Put(game, StructureKind.Bridge, water, Rules.BridgePointsNeeded, Rules.MaxDurability);
        // Back on the bank tile from the bridge test, next to the water.
        game.Teleport(wrecker, new Cell(10, 14));
        Order(host, OrderType.Demolish, water, wrecker);
        TickUntil(host, () => wrecker.Order == null);
        // Broken means solid again, and the first order stops with some progress left.
        Assert.True(bridge.Broken && game.IsSolid(water));
        Assert.InRange(bridge.Progress, 1, Rules.BridgePointsNeeded - 1);
        Order(host, OrderType.Demolish, water, wrecker);
        TickUntil(host, () => wrecker.Order == null);
        Assert.Equal((0, true), (bridge.Progress, bridge.Broken));
        // Wrecked down to nothing, the bridge object stays in place, broken, so it can be mended.
        Assert.Same(bridge, game.StructureAt(water));

        // A broken bridge is mended at 2 gold a point.
        game.KingdomOf(0).Gold = 1000;
        Order(host, OrderType.BuildBridge, water, wrecker);
        TickUntil(host, () => bridge.Standing);
        // Repairing costs BridgePointsNeeded points at BridgeRepairPerPoint each.
        Assert.Equal(1000 - Rules.BridgePointsNeeded * Rules.BridgeRepairPerPoint, Gold(host));
    }

    [Fact]
    public void SealingWearsADenDownUntilItIsSealed()
    {
        var host = Host();
        var game = host.Game;
        // A den at (32, 60) on this map.
        var cave = game.CaveAt(new Cell(32, 60))!;
        // Two tiles north of the den.
        var unit = Unit(host, cave.Cell + new Cell(0, -2));
        Order(host, OrderType.SealCave, cave.Cell, unit);
        host.Tick();
        // The first tick is spent walking, so the count is untouched.
        Assert.Equal(Rules.CaveCounterStart, cave.Counter);
        // Beside the den, 300 / SealDivisor = 37 a tick off its count of 100.
        host.Tick();
        Assert.Equal(Rules.CaveCounterStart - 37, cave.Counter);
        TickUntil(host, () => unit.Order == null);
        Assert.True(cave.Sealed);

        // A sealed den, or no den, is no work.
        foreach (var tile in new[] { cave.Cell, Field })
        {
            // The den is sealed now and Field has no den; both are refused.
            Order(host, OrderType.SealCave, tile, unit);
            host.Tick();
            Assert.Null(unit.Order);
        }
    }
}
