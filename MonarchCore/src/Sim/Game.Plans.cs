using Monarch.Core.Maps;

namespace Monarch.Core.Sim;

// What units on auto and computer kingdoms decide for themselves.
public sealed partial class Game
{
    // Expansion looks for sites up to this many steps from the unit.
    private const int ExpansionReach = 8;

    // Units that made a plan this tick; at most Rules.PlanningPerTick do.
    private int _planned;

    /// <summary>
    /// A tick of a unit on auto: it follows its plan, and makes a new one when it has none, or
    /// stands idle holding a base or in a camp, as long as this tick's planning allows; the turns
    /// to plan go round the units in id order (LastPlanner), so each gets one in time.
    /// </summary>
    private void Act(Piece unit)
    {
        if ((unit.Plan == Intent.None || unit.IsHolding && unit.Plan != Intent.Defend) && _planned < Rules.PlanningPerTick
            && unit.Id > State.LastPlanner)
        {
            _planned++;
            State.LastPlanner = unit.Id;
            MakePlan(unit);
        }
        if (!FollowPlan(unit)) Forget(unit);
    }

    private static void Forget(Piece unit)
    {
        unit.Plan = Intent.None;
        unit.Quarry = -1;
        unit.Working = false;
        unit.Path.Clear();
    }

    /// <summary>
    /// A unit's choice, first that fits: answer its king's call for help (Defend); once it is
    /// HuntStrength strong, hunt the weakest enemy king, chasing him wherever he is when it
    /// outmatches him HuntAttackRatio times over (Chase), else camping HuntCampQuarters quarters of
    /// the way to his castle, where hunters gather and merge until they do (Camp). Otherwise ObjectiveRoll out of 256 sends it to work near where it is (Work);
    /// else ExpansionRoll out of 256 to found a base (Build); else it holds the nearest own base
    /// (Hold).
    /// </summary>
    private void MakePlan(Piece unit)
    {
        Forget(unit);
        var king = KingOf(unit.Kingdom);
        if (king is { CallingForHelp: true })
        {
            Plan(unit, Intent.Defend, king.Tile);
            return;
        }
        if (unit.Strength >= Rules.HuntStrength && Quarry(unit) is { } quarry)
        {
            unit.Quarry = quarry.Id;
            if (quarry.Strength * Rules.HuntAttackRatio <= unit.Strength) Plan(unit, Intent.Chase, quarry.Tile);
            else Plan(unit, Intent.Camp, Camp(unit, quarry));
            return;
        }
        if (State.Rng.Range(0, 255) < Rules.ObjectiveRoll && Job(unit) is { } job)
        {
            Plan(unit, Intent.Work, job.Tile);
            unit.PlanWork = job.Kind;
            return;
        }
        if (State.Rng.Range(0, 255) < Rules.ExpansionRoll && Site(unit) is { } site)
        {
            Plan(unit, Intent.Build, site);
            return;
        }
        if (State.Bases.Where(b => b.Kingdom == unit.Kingdom).MinBy(b => Cell.Chebyshev(b.Cell, unit.Tile)) is { } home)
            Plan(unit, Intent.Hold, home.Cell);
    }

    private static void Plan(Piece unit, Intent plan, Cell tile)
    {
        unit.Plan = plan;
        unit.PlanTile = tile;
    }

    private Piece? Quarry(Piece unit) =>
        State.Pieces.Where(p => p.IsKing && !p.Dead && IsEnemy(unit.Kingdom, p.Kingdom)).MinBy(p => p.Strength);

    // HuntCampQuarters quarters of the way from the unit to the castle, or the nearest open tile.
    private Cell Camp(Piece unit, Piece quarry)
    {
        var from = unit.Tile;
        var to = quarry.CastleTile;
        var camp = new Cell(from.X + (to.X - from.X) * Rules.HuntCampQuarters / 4, from.Y + (to.Y - from.Y) * Rules.HuntCampQuarters / 4);
        return IsSolid(camp) ? WorkSpot(WorkKind.SealCave, camp, from) ?? from : camp;
    }

    /// <summary>
    /// The nearest job within CloseSearchTiles: an open den to seal, or forest or swamp to clear
    /// for a unit of ClearMinStrength or more; a job that is no den counts NonCaveJobPenalty
    /// steps further off.
    /// </summary>
    private (Cell Tile, WorkKind Kind)? Job(Piece unit)
    {
        (Cell Tile, WorkKind Kind)? best = null;
        int bestCost = int.MaxValue;
        for (int dy = -Rules.CloseSearchTiles; dy <= Rules.CloseSearchTiles; dy++)
            for (int dx = -Rules.CloseSearchTiles; dx <= Rules.CloseSearchTiles; dx++)
            {
                var tile = unit.Tile + new Cell(dx, dy);
                int cost = Cell.Chebyshev(tile, unit.Tile);
                WorkKind kind;
                if (CaveAt(tile) is { Sealed: false }) kind = WorkKind.SealCave;
                else if (IsWasteland(tile) && unit.Strength >= Rules.ClearMinStrength) { kind = WorkKind.ClearLand; cost += Rules.NonCaveJobPenalty; }
                else continue;
                if (cost < bestCost) (best, bestCost) = ((tile, kind), cost);
            }
        return best;
    }

    /// <summary>
    /// The best of ExpansionTries random tiles within ExpansionReach where a base can go, on land
    /// no enemy holds: each step away counts DistanceStrength against each tile of clear land the
    /// base would hold.
    /// </summary>
    private Cell? Site(Piece unit)
    {
        Cell? best = null;
        int bestCost = int.MaxValue;
        for (int i = 0; i < Rules.ExpansionTries; i++)
        {
            var tile = unit.Tile + new Cell(State.Rng.Range(-ExpansionReach, ExpansionReach), State.Rng.Range(-ExpansionReach, ExpansionReach));
            if (!CanBuildBase(tile, unit.Kingdom) || OwnerAt(tile) is >= 0 and var owner && owner != unit.Kingdom) continue;
            int land = 0;
            for (int dy = -LandReach; dy <= LandReach; dy++)
                for (int dx = -LandReach; dx <= LandReach; dx++)
                    if (MapData.IsClearLand(TerrainAt(tile + new Cell(dx, dy)))) land++;
            int cost = Cell.Chebyshev(tile, unit.Tile) * Rules.DistanceStrength - land;
            if (cost < bestCost) (best, bestCost) = (tile, cost);
        }
        return best;
    }

    /// <summary>
    /// A tick of the unit's plan, carried out as the matching order would be; false when the plan
    /// is over or can't go on.
    /// </summary>
    private bool FollowPlan(Piece unit)
    {
        switch (unit.Plan)
        {
            case Intent.Build:
                return Pursue(unit, OrderType.Build, unit.PlanTile);
            case Intent.Work:
                return Pursue(unit, unit.PlanWork switch
                {
                    WorkKind.SealCave => OrderType.SealCave,
                    WorkKind.BuildBridge => OrderType.BuildBridge,
                    _ => OrderType.Clear,
                }, unit.PlanTile);
            case Intent.Hold:
                return IsOwnBase(unit.PlanTile, unit.Kingdom) && Pursue(unit, OrderType.Defend, unit.PlanTile);
            case Intent.Defend:
            {
                // Guards go to the king while he calls, and stand by him.
                if (KingOf(unit.Kingdom) is not { CallingForHelp: true } king) return false;
                unit.PlanTile = king.Tile;
                return Cell.Chebyshev(unit.Tile, king.Tile) <= 1 || Walk(unit, king.Tile);
            }
            case Intent.Chase or Intent.Camp:
            {
                if (PieceById(unit.Quarry) is not { } quarry) return false;
                if (unit.Plan == Intent.Chase) unit.PlanTile = quarry.Tile;
                return unit.Tile == unit.PlanTile || Walk(unit, unit.PlanTile);
            }
            default:
                return true;
        }
    }

    /// <summary>
    /// Once a day a computer kingdom keeps auto tax on, calls its king home, and, with
    /// BridgeRepairFunds in hand and BridgeGuardAbsolute strength in its units to guard the way,
    /// sets a unit on auto within BridgeRepairCloser steps of a broken bridge to repair it.
    /// </summary>
    private void RunComputers()
    {
        for (int k = 0; k < 4; k++)
        {
            var kingdom = KingdomOf(k);
            if (kingdom.Human || !kingdom.Alive) continue;
            kingdom.AutoTax = true;
            if (KingOf(k) is { AtCastle: false, HasPath: false, CallingForHelp: false } king) SendKing(king, king.CastleTile);
            var units = Units.Where(u => u.Kingdom == k).ToList();
            if (kingdom.Gold < Rules.BridgeRepairFunds || units.Sum(u => u.Strength) < Rules.BridgeGuardAbsolute) continue;
            foreach (var bridge in State.Structures.Where(s => s.Broken))
                if (units.FirstOrDefault(u => !u.IsOrdered && u.Plan != Intent.Work
                        && Cell.Chebyshev(u.Tile, bridge.Cell) <= Rules.BridgeRepairCloser) is { } mender)
                {
                    Forget(mender);
                    Plan(mender, Intent.Work, bridge.Cell);
                    mender.PlanWork = WorkKind.BuildBridge;
                    break;
                }
        }
    }
}
