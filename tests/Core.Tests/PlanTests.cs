using Monarch.Core;
using Monarch.Core.Net;
using Monarch.Core.Sim;

namespace Core.Tests;

public class PlanTests
{
    private static MatchHost Host(string map = "twin-fords", ulong seed = 5) =>
        new(new GameSettings { MapId = map, Seed = seed, Human = [true] });

    // A unit of Red's on auto, planning on the next tick.
    private static Piece Planned(MatchHost host, Cell at, int strength)
    {
        var unit = host.Game.SpawnUnit(0, at, strength);
        host.Tick();
        return unit;
    }

    [Fact]
    public void AWholeComputerStagePlaysOutInStepWithAReplica()
    {
        var host = new MatchHost(new GameSettings { MapId = "four-isles", Seed = 1 });
        var sent = new List<Msg>();
        var replica = new ClientMatch(new Msg("start") { Game = host.Game.State.Settings, You = -1 }, sent.Add, 0);
        int bases = host.Game.State.Bases.Count, cleared = 0, sealedCaves = 0;
        while (!host.Game.State.Over)
        {
            replica.Handle(new Msg("tk") { Ticks = [host.Tick()] }, 0);
            bases = Math.Max(bases, host.Game.State.Bases.Count);
            cleared += replica.TakeEvents().Count(e => e.Kind == EventKind.LandCleared);
            sealedCaves = Math.Max(sealedCaves, host.Game.State.Caves.Count(c => c.Sealed));
        }
        Assert.Equal((0, true), (replica.Desyncs, replica.Over));
        Assert.InRange(host.Game.State.Winner, 0, 3);
        // The isles are joined by mended bridges, or nobody could have won.
        Assert.True(bases > 12 && cleared > 0 && sealedCaves > 0, $"bases {bases}, cleared {cleared}, sealed {sealedCaves}");
        Assert.Contains(host.Game.State.Structures, s => s.Kind == StructureKind.Bridge && s.Standing);
        Assert.True(host.Game.State.Kingdoms.Sum(k => k.BattlesFought) > 0);
    }

    [Fact]
    public void IdleHoldersLeaveTheOthersTheirTurnsToPlan()
    {
        // More idle holders than a tick's planning, each on its own base with nowhere else to go,
        // ahead of a unit with no plan in the piece list.
        var host = Host();
        var home = host.Game.Castles[0];
        Array.Fill(host.Game.State.Owner, 1);
        for (var i = 0; i <= Rules.PlanningPerTick; i++)
        {
            host.Game.State.Bases.Add(new Base { Cell = home + new Cell(i, 3), Kingdom = 0 });
            host.Game.SpawnUnit(0, home + new Cell(i, 3), 10);
        }
        var unit = host.Game.SpawnUnit(0, home + new Cell(0, 5), 10);
        for (var i = 0; i < 3 && unit.Plan == Intent.None; i++) host.Tick();
        Assert.Equal(Intent.Hold, unit.Plan);
    }

    [Fact]
    public void UnitsAnswerTheirKingsCallForHelp()
    {
        var host = Host();
        var king = host.Game.KingOf(0)!;
        host.Game.Order(host.Game.SpawnUnit(1, king.Tile + new Cell(1, -1), 50), OrderType.Standby, king.Tile + new Cell(1, -1));
        host.Tick();
        var guard = Planned(host, king.Tile + new Cell(6, -6), 300);
        Assert.True(king.CallingForHelp);
        Assert.Equal(Intent.Defend, guard.Plan);
        Assert.True(Cell.Chebyshev(guard.Tile, king.Tile) < 8);
    }

    [Fact]
    public void StrongUnitsHuntTheWeakestKingAndCampBeforeAStrongerOne()
    {
        var host = Host();
        var weakest = host.Game.KingOf(2)!;
        weakest.Strength = 500;
        var hunter = Planned(host, new Cell(30, 40), 1500);
        Assert.Equal((Intent.Chase, weakest.Id), (hunter.Plan, hunter.Quarry));

        // Short of HuntAttackRatio times his strength, it camps three quarters of the way to his castle.
        var camper = Planned(host, new Cell(30, 40), 1200);
        Assert.Equal((Intent.Camp, new Cell(51, 14)), (camper.Plan, camper.PlanTile));
        Assert.DoesNotContain(Planned(host, new Cell(30, 44), Rules.HuntStrength - 1).Plan, new[] { Intent.Chase, Intent.Camp });
    }

    [Fact]
    public void OtherwiseUnitsWorkNearByFoundBasesOrHoldOne()
    {
        // By a den in the forest: sealing comes before clearing; the rolls pick between the plans.
        var plans = new List<(Intent Plan, Cell Tile, WorkKind Work)>();
        for (ulong seed = 1; seed <= 24; seed++)
        {
            var host = Host("greenwood", seed);
            var unit = Planned(host, new Cell(17, 33), 300);
            plans.Add((unit.Plan, unit.PlanTile, unit.PlanWork));
        }
        Assert.Contains(plans, p => p.Plan == Intent.Build);
        Assert.Contains(plans, p => p.Plan == Intent.Hold);
        Assert.All(plans.Where(p => p.Plan == Intent.Work), p => Assert.Equal((new Cell(16, 32), WorkKind.SealCave), (p.Tile, p.Work)));
        Assert.Contains(plans, p => p.Plan == Intent.Work);
    }

    [Fact]
    public void ComputerKingdomsCallTheirKingHomeAndMendBridges()
    {
        var host = Host("four-isles");
        var game = host.Game;
        var king = game.KingOf(1)!;
        game.Teleport(king, king.CastleTile + new Cell(3, 3));
        // Blue's castle is at (5, 5): a strong unit on auto by the broken bridge to its south.
        var mender = game.SpawnUnit(1, new Cell(12, 27), 2 * Rules.BridgeGuardAbsolute);
        host.Tick();
        host.Tick();
        Assert.Equal(king.CastleTile, king.Destination);
        Assert.Equal((Intent.Work, WorkKind.BuildBridge), (mender.Plan, mender.PlanWork));
        Assert.True(game.StructureAt(mender.PlanTile)!.Broken);
        Assert.Null(game.KingOf(0)!.Destination);   // Red's is a human's king
    }
}
