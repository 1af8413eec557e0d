using Monarch.Core.Maps;

namespace Monarch.Core.Sim;

// Walking and the work that orders set going.
public sealed partial class Game
{
    // A barricade stands from 100 points (as Structure.Standing has it), then is built up to
    // MaxDurability more.
    private const int FencePointsNeeded = 100;
    private const int FencePointsFull = FencePointsNeeded + Rules.MaxDurability;

    // Pieces walk eight ways, a step a tick; the straight steps come first when ways tie.
    private static readonly Cell[] Directions =
        [Cell.Up, new(1, 0), Cell.Down, new(-1, 0), new(1, -1), new(1, 1), new(-1, 1), new(-1, -1)];

    /// <summary>
    /// The king walks where he is sent; he stays put when there is no way there.
    /// </summary>
    private void SendKing(Piece king, Cell tile)
    {
        king.OrderTile = tile;
        king.Path = FindWay(king, tile) ?? [];
    }

    // Every piece takes its step or does its work for the tick.
    private void Move()
    {
        _planned = 0;
        foreach (var piece in State.Pieces.ToArray())
        {
            // Corpses don't act, nor the units of a kingdom that fell earlier in the tick (gone).
            if (piece.Dead || !piece.IsMonster && !KingdomOf(piece.Kingdom).Alive) continue;
            if (piece.IsKing && piece.HasPath) Step(piece);
            else if (piece.IsUnit && piece.Order is { } order) CarryOut(piece, order);
            else if (piece.IsUnit) Act(piece);
            else if (piece.IsMonster) Roam(piece);
        }
        if (_planned < Rules.PlanningPerTick) State.LastPlanner = 0;
    }

    // --- orders ------------------------------------------------------------------

    /// <summary>
    /// A tick of a unit's order. An order that can't be carried out (no gold, no room, not clear
    /// land, not by the bank, no way there) is dropped and the unit acts on its own again, as it
    /// does when its work is done.
    /// </summary>
    private void CarryOut(Piece unit, OrderType order)
    {
        if (!Pursue(unit, order, unit.OrderTile)) Drop(unit);
    }

    /// <summary>
    /// A tick of an order's work at the tile, for an ordered unit or one following its plan; false
    /// when it can't be carried out or the work is done.
    /// </summary>
    private bool Pursue(Piece unit, OrderType order, Cell tile)
    {
        switch (order)
        {
            // Go there and stand by.
            case OrderType.Standby:
                return unit.Tile == tile || Walk(unit, tile);
            // Found a base there, or for Defend take up one of ours, and hold it.
            case OrderType.Build or OrderType.Defend:
            {
                bool hold = order == OrderType.Defend;
                bool ours = hold && IsOwnBase(tile, unit.Kingdom);
                if (!CanBuildBase(tile, unit.Kingdom, watchtower: hold) || !ours && KingdomOf(unit.Kingdom).Gold < Rules.BaseCost)
                    return false;
                if (unit.Tile != tile) return Walk(unit, tile);
                if (!ours) Found(unit, hold);
                return true;
            }
            // Order() leaves no Auto order behind; one set by other means is dropped the same.
            case OrderType.Auto:
                return false;
            default:
            {
                var kind = order.Work()!.Value;
                // Ordered clearers need OrderedClearMin people.
                if (!CanWork(unit, kind, tile) || kind == WorkKind.ClearLand && unit.Strength < Rules.OrderedClearMin)
                    return false;
                if (IsWorkSpot(kind, tile, unit.Tile)) return Work(unit, kind, tile);
                // A way already set keeps its end while that is still a place to work from.
                var spot = unit.Destination is { } end && IsWorkSpot(kind, tile, end) ? end : WorkSpot(kind, tile, unit.Tile);
                unit.Working = false;
                return spot != null && Walk(unit, spot.Value);
            }
        }
    }

    // The unit drops its order and acts on its own again.
    private void Drop(Piece unit) => Order(unit, OrderType.Auto, unit.Tile);

    /// <summary>
    /// Founds a base where the unit stands for BaseCost gold. At most BuildBaseMaxTroops of its
    /// people settle there; a unit that holds the base keeps at least one. A founder carries on
    /// alone, one who settled all its people is gone.
    /// </summary>
    private void Found(Piece unit, bool hold)
    {
        KingdomOf(unit.Kingdom).Gold -= Rules.BaseCost;
        int settlers = Math.Min(Rules.BuildBaseMaxTroops, hold ? unit.Strength - 1 : unit.Strength);
        State.Bases.Add(new Base { Cell = unit.Tile, Kingdom = unit.Kingdom, Population = settlers });
        unit.Strength -= settlers;
        if (unit.Strength <= 0) State.Pieces.Remove(unit);
        else if (!hold) Drop(unit);
    }

    // --- work --------------------------------------------------------------------

    /// <summary>
    /// Whether the work can go on: there is forest or swamp to clear, a bridge to build or mend on
    /// water by the bank, a barricade to raise or build up, something to wreck, or an open den to
    /// seal; and the kingdom can pay for a point of building.
    /// </summary>
    private bool CanWork(Piece unit, WorkKind kind, Cell target)
    {
        var s = StructureAt(target);
        return kind switch
        {
            WorkKind.ClearLand => IsWasteland(target),
            WorkKind.BuildBridge => (s is { Kind: StructureKind.Bridge } ? !s.Standing : CanBuildBridge(target))
                && KingdomOf(unit.Kingdom).Gold >= BridgePrice(s),
            WorkKind.BuildFence => (s is { Kind: StructureKind.Fence } ? s.Progress + s.Durability < FencePointsFull : CanBuildFence(target))
                && FencePointsPaid(unit.Kingdom, s, 1) > 0,
            WorkKind.Demolish => s != null,
            WorkKind.SealCave => CaveAt(target) is { Sealed: false },
            _ => false,
        };
    }

    // A worker stands on the land it clears, and beside (four ways) anything else it works on.
    private bool IsWorkSpot(WorkKind kind, Cell target, Cell tile) =>
        kind == WorkKind.ClearLand ? tile == target : Neighbours(target).Contains(tile) && !IsSolid(tile);

    /// <summary>
    /// A tick of work from the work spot; false when the job is over: done, the gold ran out, or
    /// the unit is too weak to do a whole point a tick. A unit does strength / divisor points a
    /// tick: ClearDivisor clearing, BuildDivisor building bridges and barricades, WreckDivisor
    /// wrecking, SealDivisor sealing.
    /// </summary>
    private bool Work(Piece unit, WorkKind kind, Cell target)
    {
        int divisor = kind switch
        {
            WorkKind.ClearLand => Rules.ClearDivisor,
            WorkKind.Demolish => Rules.WreckDivisor,
            WorkKind.SealCave => Rules.SealDivisor,
            _ => Rules.BuildDivisor,
        };
        int points = unit.Strength / divisor;
        if (points <= 0) return false;
        // Work on land starts afresh whenever the unit sets to it.
        if (!unit.Working) unit.WorkDone = 0;
        unit.Working = true;
        return kind switch
        {
            WorkKind.ClearLand => Clear(unit, target, points),
            WorkKind.BuildBridge => BuildBridge(unit, target, points),
            WorkKind.BuildFence => BuildFence(unit, target, points),
            WorkKind.Demolish => Wreck(StructureAt(target)!, points),
            _ => Seal(CaveAt(target)!, points),
        };
    }

    // Forest or swamp becomes grass after TileValue points of work.
    private bool Clear(Piece unit, Cell target, int points)
    {
        unit.WorkDone += points;
        if (unit.WorkDone < Rules.TileValue) return true;
        State.Terrain[MapData.Index(target)] = (int)MapData.TileType.Grass;
        Raise(EventKind.LandCleared, unit.Kingdom, -1, target);
        return false;
    }

    // A new bridge costs BridgeCostPerPoint a point, mending a broken one BridgeRepairPerPoint.
    private static int BridgePrice(Structure? bridge) =>
        bridge is { Broken: true } ? Rules.BridgeRepairPerPoint : Rules.BridgeCostPerPoint;

    /// <summary>
    /// Builds a bridge up to BridgePointsNeeded, paying as the points go in. Once it stands it is
    /// sound: unbroken, at MaxDurability.
    /// </summary>
    private bool BuildBridge(Piece unit, Cell target, int points)
    {
        var bridge = StructureAt(target);
        var kingdom = KingdomOf(unit.Kingdom);
        int price = BridgePrice(bridge);
        points = Math.Min(points, Rules.BridgePointsNeeded - (bridge?.Progress ?? 0));
        points = Math.Min(points, kingdom.Gold / price);
        if (points <= 0) return false;
        if (bridge == null)
        {
            bridge = new Structure { Kind = StructureKind.Bridge, Cell = target };
            State.Structures.Add(bridge);
        }
        kingdom.Gold -= points * price;
        bridge.Progress += points;
        if (bridge.Progress < Rules.BridgePointsNeeded) return true;
        bridge.Broken = false;
        bridge.Durability = Rules.MaxDurability;
        return false;
    }

    /// <summary>
    /// Of the points wanted on a barricade, those the kingdom's gold pays for: a gold piece buys
    /// each FencePointsPerFund points begun.
    /// </summary>
    private int FencePointsPaid(int k, Structure? fence, int points)
    {
        int done = fence == null ? 0 : fence.Progress + fence.Durability;
        int paidUpTo = (FundsFor(done) + KingdomOf(k).Gold) * Rules.FencePointsPerFund;
        return Math.Min(points, paidUpTo - done);
    }

    private static int FundsFor(int points) => (points + Rules.FencePointsPerFund - 1) / Rules.FencePointsPerFund;

    // A barricade's points go into its Progress until it stands, then into its Durability.
    private bool BuildFence(Piece unit, Cell target, int points)
    {
        var fence = StructureAt(target);
        int done = fence == null ? 0 : fence.Progress + fence.Durability;
        points = FencePointsPaid(unit.Kingdom, fence, Math.Min(points, FencePointsFull - done));
        if (points <= 0) return false;
        if (fence == null)
        {
            fence = new Structure { Kind = StructureKind.Fence, Cell = target };
            State.Structures.Add(fence);
        }
        KingdomOf(unit.Kingdom).Gold -= FundsFor(done + points) - FundsFor(done);
        done += points;
        fence.Progress = Math.Min(done, FencePointsNeeded);
        fence.Durability = done - fence.Progress;
        return done < FencePointsFull;
    }

    /// <summary>
    /// Wrecking wears a structure's Durability down first, then its Progress. A barricade, or a
    /// bridge never finished, is gone once nothing is left; a standing bridge is broken as soon as
    /// it falls short of BridgePointsNeeded ("Break bridge"), and a broken one is worn down to
    /// nothing but stays, to be repaired ("Wreck bridge further").
    /// </summary>
    private bool Wreck(Structure s, int points)
    {
        bool stood = s.Standing;
        int off = Math.Min(points, s.Durability);
        s.Durability -= off;
        s.Progress = Math.Max(0, s.Progress - (points - off));
        if (s.Kind == StructureKind.Fence || !stood && !s.Broken)
        {
            if (s.Progress + s.Durability > 0) return true;
            State.Structures.Remove(s);
            return false;
        }
        if (stood)
        {
            if (s.Standing) return true;
            s.Broken = true;
            return false;
        }
        return s.Progress > 0;
    }

    /// <summary>
    /// Sealing wears the den's Counter down; at 0 it is sealed and releases no more monsters.
    /// </summary>
    private static bool Seal(Cave cave, int points)
    {
        cave.Counter = Math.Max(0, cave.Counter - points);
        if (cave.Counter > 0) return true;
        cave.Sealed = true;
        return false;
    }

    // --- walking -----------------------------------------------------------------

    /// <summary>
    /// One step toward <paramref name="goal"/>, planning the way first when the piece has none
    /// there. False when there is no way there at all.
    /// </summary>
    private bool Walk(Piece piece, Cell goal)
    {
        if (piece.Destination != goal)
        {
            if (FindWay(piece, goal) is not { } way) return false;
            piece.Path = way;
        }
        Step(piece);
        return true;
    }

    /// <summary>
    /// Takes the piece's next step along its Path, facing its way. A step into an own unit at
    /// the end of the way merges with it. When the next tile has turned solid, or another piece
    /// stands in the way, the piece takes another way if there is one (Turned); else it waits
    /// (Blocked). A step into an enemy piece attacks it (Fought), one into an enemy base or empty
    /// castle takes it (Raided); either way the piece stays where it is for the tick.
    /// </summary>
    private StepResult Step(Piece piece)
    {
        var next = piece.Path[0];
        piece.Facing = Toward(piece.Tile, next);
        if (!CanStep(piece.Tile, next, IsSolid)) return TakeAnotherWay(piece);
        if (PieceAt(next) is { } other)
        {
            if (IsEnemy(piece.Kingdom, other.Kingdom))
            {
                Fight(piece, other);
                return StepResult.Fought;
            }
            if (next != piece.Destination) return TakeAnotherWay(piece);
            if (!CanMerge(piece, other)) return StepResult.Blocked;
            Merge(piece, other);
            return StepResult.Absorbed;
        }
        if (Raid(piece, next)) return StepResult.Raided;
        piece.Tile = next;
        piece.Path.RemoveAt(0);
        return StepResult.Moved;
    }

    // --- fights --------------------------------------------------------------------

    /// <summary>
    /// The attacker strikes for its strength / AttackDivisor; then the defender, if it still
    /// stands, answers with what it has left / ReplyDivisor. A king at his castle is struck with
    /// CastleAttackDivisor and answers with CastleReplyDivisor. A blow takes at least one, so
    /// every fight comes to an end.
    /// </summary>
    private void Fight(Piece attacker, Piece defender)
    {
        bool castle = defender.AtCastle;
        if (defender.IsKing) Raise(EventKind.KingAttacked, defender.Kingdom, attacker.Kingdom, defender.Tile);
        Strike(defender, attacker.Strength / (castle ? Rules.CastleAttackDivisor : Rules.AttackDivisor), attacker);
        if (!defender.Dead) Strike(attacker, defender.Strength / (castle ? Rules.CastleReplyDivisor : Rules.ReplyDivisor), defender);
    }

    /// <summary>
    /// A piece whose strength reaches 0 dies, and a king's kingdom falls with him. A battle is a
    /// fight to a death: it counts for both kingdoms (monsters keep no count) and is won by the
    /// one left standing.
    /// </summary>
    private void Strike(Piece piece, int blow, Piece by)
    {
        piece.Strength = Math.Max(0, piece.Strength - Math.Max(1, blow));
        if (piece.Strength > 0) return;
        piece.Dead = true;
        if (piece.Kingdom != Piece.MonsterKingdom) KingdomOf(piece.Kingdom).BattlesFought++;
        if (by.Kingdom != Piece.MonsterKingdom)
        {
            KingdomOf(by.Kingdom).BattlesFought++;
            KingdomOf(by.Kingdom).BattlesWon++;
        }
        if (piece.IsKing) Fall(piece.Kingdom, by.Kingdom);
    }

    /// <summary>
    /// Walking into an enemy base razes it. Walking onto an enemy castle whose king is away (one
    /// at home stands in the way and is fought) storms it: the castle is the kingdom's seat, so
    /// the kingdom falls as if its king had. Monsters raze bases but take no castles.
    /// </summary>
    private bool Raid(Piece piece, Cell tile)
    {
        if (BaseAt(tile) is { } b && IsEnemy(piece.Kingdom, b.Kingdom))
        {
            State.Bases.Remove(b);
            Raise(EventKind.BaseRazed, b.Kingdom, piece.Kingdom, tile);
            return true;
        }
        int castle = CastleOwner(tile);
        if (castle < 0 || piece.IsMonster || !KingdomOf(castle).Alive || !IsEnemy(piece.Kingdom, castle)) return false;
        Fall(castle, piece.Kingdom);
        return true;
    }

    /// <summary>
    /// A monster's tick. It walks MonsterWalkMin..MonsterWalkMax steps on one heading (its
    /// Facing), taking a new heading when the way ahead is solid or blocked, and a tried step
    /// counts as one; after a walk it rests, at MonsterRestPercent, for 1..MonsterRestMax days.
    /// It fights what it walks into and raids bases as Step has every piece do.
    /// </summary>
    private void Roam(Piece monster)
    {
        if (monster.Resting > 0)
        {
            if (State.Tick % Rules.TicksPerDay == 0) monster.Resting--;
            return;
        }
        if (monster.WalkLeft <= 0)
        {
            monster.WalkLeft = State.Rng.Range(Rules.MonsterWalkMin, Rules.MonsterWalkMax);
            monster.Facing = Directions[State.Rng.Range(0, Directions.Length - 1)];
        }
        var next = monster.Tile + monster.Facing;
        monster.Path = [next];
        if (!CanStep(monster.Tile, next, IsSolid) || Step(monster) == StepResult.Blocked)
            monster.Facing = Directions[State.Rng.Range(0, Directions.Length - 1)];
        monster.Path.Clear();
        if (--monster.WalkLeft == 0 && State.Rng.Percent(Rules.MonsterRestPercent))
            monster.Resting = State.Rng.Range(1, Rules.MonsterRestMax);
    }

    // The unit direction from one tile toward another.
    private static Cell Toward(Cell from, Cell to) => new(Math.Sign(to.X - from.X), Math.Sign(to.Y - from.Y));

    // A new way to the end of the path; the path is dropped when there is none.
    private StepResult TakeAnotherWay(Piece piece)
    {
        var blocked = piece.Path[0];
        if (FindWay(piece, piece.Destination!.Value) is not { } way)
        {
            piece.Path.Clear();
            return StepResult.Blocked;
        }
        piece.Path = way;
        if (way[0] == blocked) return StepResult.Blocked;
        piece.Facing = Toward(piece.Tile, way[0]);
        return StepResult.Turned;
    }

    // Units of a kingdom merge where one stays and another comes to it.
    private static bool CanMerge(Piece mover, Piece stayer) =>
        mover.IsUnit && stayer.IsUnit && mover.Kingdom == stayer.Kingdom && !stayer.HasPath;

    /// <summary>
    /// The unit on the tile takes in the one that comes: strengths are added, up to MaxStrength,
    /// and the newcomer is gone. The merged unit goes on with the newcomer's order, unless the
    /// newcomer only came to stand by and the other has an order of its own (joining a holder
    /// keeps it holding).
    /// </summary>
    private void Merge(Piece mover, Piece stayer)
    {
        stayer.Strength = Math.Min(Rules.MaxStrength, stayer.Strength + mover.Strength);
        State.Pieces.Remove(mover);
        if (mover.Order is not { } order || order == OrderType.Standby && stayer.Order != null) return;
        if (stayer.Order != order || stayer.OrderTile != mover.OrderTile) Order(stayer, order, mover.OrderTile);
    }

    // A step goes onto open ground, and never slips diagonally between two solid tiles.
    private static bool CanStep(Cell from, Cell to, Func<Cell, bool> solid) =>
        !solid(to) && (from.X == to.X || from.Y == to.Y || !solid(new Cell(to.X, from.Y)) || !solid(new Cell(from.X, to.Y)));

    /// <summary>
    /// The shortest way to <paramref name="goal"/> (first step first), around other pieces where
    /// one can go around them, else through them; null when there is no way at all.
    /// </summary>
    private List<Cell>? FindWay(Piece piece, Cell goal)
    {
        if (!MapData.InBounds(goal) || IsSolid(goal)) return null;
        // IsSolid over the whole map at once: where no structure stands, mountains and water block.
        var solid = new bool[State.Terrain.Length];
        for (int i = 0; i < solid.Length; i++)
            solid[i] = State.Terrain[i] is (int)MapData.TileType.Mountain or (int)MapData.TileType.Water;
        foreach (var s in State.Structures) solid[MapData.Index(s.Cell)] = IsSolid(s.Cell);
        var held = new bool[solid.Length];
        foreach (var p in State.Pieces)
            if (!p.Dead && p != piece && p.Tile != goal) held[MapData.Index(p.Tile)] = true;
        return Search(piece.Tile, goal, solid, held) ?? Search(piece.Tile, goal, solid, null);
    }

    // Breadth first over the eight ways, in Directions order, so the way found is always the same.
    private static List<Cell>? Search(Cell start, Cell goal, bool[] solid, bool[]? held)
    {
        Func<Cell, bool> solidAt = c => solid[MapData.Index(c)];
        var came = new int[solid.Length];
        Array.Fill(came, -1);
        came[MapData.Index(start)] = MapData.Index(start);
        var todo = new Queue<Cell>();
        todo.Enqueue(start);
        while (came[MapData.Index(goal)] < 0 && todo.TryDequeue(out var c))
        {
            foreach (var d in Directions)
            {
                var n = c + d;
                if (!MapData.InBounds(n)) continue;
                int i = MapData.Index(n);
                if (came[i] >= 0 || held?[i] == true || !CanStep(c, n, solidAt)) continue;
                came[i] = MapData.Index(c);
                todo.Enqueue(n);
            }
        }
        if (came[MapData.Index(goal)] < 0) return null;
        var way = new List<Cell>();
        for (var c = goal; c != start; c = MapData.CellAt(came[MapData.Index(c)])) way.Add(c);
        way.Reverse();
        return way;
    }
}
