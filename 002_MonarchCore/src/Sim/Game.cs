using System.Text.Json;
using Monarch.Core.Maps;

namespace Monarch.Core.Sim;

/// <summary>
/// A stage being played: the rules over a GameState. Everything it knows is in the state, so a
/// Game made from a loaded copy goes on exactly as the original would.
/// </summary>
public sealed class Game
{
    public GameState State { get; }
    public MapDefinition Map { get; }

    // One castle per kingdom, in kingdom order.
    public Cell[] Castles => Map.Castles;

    /// <summary>
    /// Events wait here for TakeEvents; they are news, not state.
    /// </summary>
    private readonly List<GameEvent> _events = [];

    public Game(GameSettings settings)
    {
        Map = MapCatalog.ById(settings.MapId);
        State = new GameState
        {
            Settings = settings,
            Terrain = Map.BuildTerrain(),
            Owner = Enumerable.Repeat(-1, MapData.Width * MapData.Height).ToArray(),
            Rng = new Rng(settings.Seed),
        };
        State.Kingdoms = Enumerable.Range(0, 4).Select(k => new Kingdom
        {
            Human = settings.Human.ElementAtOrDefault(k),
            Gold = Rules.StartingFunds,
            TaxRate = Rules.StartingTaxRate,
            AutoTax = true,
        }).ToArray();
        if (settings.Partner is >= 1 and <= 3)
        {
            State.Kingdoms[0].Ally = settings.Partner;
            State.Kingdoms[settings.Partner].Ally = 0;
        }
        for (int k = 0; k < 4; k++)
        {
            var castle = Castles[k];
            State.Pieces.Add(new Piece
            {
                Id = State.NextId++, Kind = PieceKind.King, Kingdom = k,
                Strength = Rules.LeaderStartStrength, Tile = castle, CastleTile = castle,
            });
            foreach (var cell in Map.StartingBases(k)) State.Bases.Add(new Base { Cell = cell, Kingdom = k });
        }
        foreach (var cell in Map.Caves) State.Caves.Add(new Cave { Cell = cell });
        foreach (var cell in Map.BrokenBridges)
            State.Structures.Add(new Structure { Kind = StructureKind.Bridge, Cell = cell, Broken = true });
    }

    public Game(GameState state)
    {
        State = state;
        Map = MapCatalog.ById(state.Settings.MapId);
    }

    // --- queries ---------------------------------------------------------------

    public Kingdom KingdomOf(int k) => State.Kingdoms[k];

    /// <summary>
    /// Null once the king has fallen.
    /// </summary>
    public Piece? KingOf(int k) => State.Pieces.Find(p => p.IsKing && p.Kingdom == k && !p.Dead);

    public IEnumerable<Piece> Units => State.Pieces.Where(p => p.IsUnit && !p.Dead);

    // Corpses are only drawn: the queries below never find them.
    public Piece? PieceById(int id) => State.Pieces.Find(p => p.Id == id && !p.Dead);
    public Piece? PieceAt(Cell tile) => State.Pieces.Find(p => p.Tile == tile && !p.Dead);
    public Base? BaseAt(Cell tile) => State.Bases.Find(b => b.Cell == tile);
    public Cave? CaveAt(Cell tile) => State.Caves.Find(c => c.Cell == tile);
    public Structure? StructureAt(Cell tile) => State.Structures.Find(s => s.Cell == tile);

    // The kingdom whose castle stands on the tile, -1 = none.
    public int CastleOwner(Cell tile) => Array.IndexOf(Castles, tile);

    public int OwnerAt(Cell tile) => MapData.InBounds(tile) ? State.Owner[MapData.Index(tile)] : -1;

    /// <summary>
    /// Off the map reads as mountain, like the map's border.
    /// </summary>
    public MapData.TileType TerrainAt(Cell tile) =>
        MapData.InBounds(tile) ? (MapData.TileType)State.Terrain[MapData.Index(tile)] : MapData.TileType.Mountain;

    public bool IsWater(Cell tile) => TerrainAt(tile) == MapData.TileType.Water;
    public bool IsWasteland(Cell tile) => TerrainAt(tile) is MapData.TileType.Forest or MapData.TileType.Swamp;

    /// <summary>
    /// What nobody walks through: mountains, water without a sound bridge (a broken one blocks until
    /// repaired), and standing barricades.
    /// </summary>
    public bool IsSolid(Cell tile)
    {
        var s = StructureAt(tile);
        return TerrainAt(tile) == MapData.TileType.Mountain
            || IsWater(tile) && s is not { Kind: StructureKind.Bridge, Standing: true }
            || s is { Kind: StructureKind.Fence, Standing: true };
    }

    /// <summary>
    /// Allies never fight; monsters are everyone's enemy. Nobody (-1) is nobody's enemy.
    /// </summary>
    public bool IsEnemy(int a, int b)
    {
        if (a < 0 || b < 0 || a == b) return false;
        if (a == Piece.MonsterKingdom || b == Piece.MonsterKingdom) return true;
        return KingdomOf(a).Ally != b;
    }

    public bool IsOwnBase(Cell tile, int kingdom) => BaseAt(tile)?.Kingdom == kingdom;

    /// <summary>
    /// Clear land with nothing on it, MinBaseSpacing or more from every base and castle. A
    /// watchtower is a base a unit will hold: one of the kingdom's own bases serves as one.
    /// </summary>
    public bool CanBuildBase(Cell tile, int kingdom, bool watchtower = false)
    {
        if (watchtower && IsOwnBase(tile, kingdom)) return true;
        return MapData.InBounds(tile) && MapData.IsClearLand(TerrainAt(tile))
            && StructureAt(tile) == null && CaveAt(tile) == null
            && State.Bases.All(b => Cell.Chebyshev(b.Cell, tile) >= Rules.MinBaseSpacing)
            && Castles.All(c => Cell.Chebyshev(c, tile) >= Rules.MinBaseSpacing);
    }

    // Water with nothing on it, beside a tile one can stand on.
    public bool CanBuildBridge(Cell tile) =>
        IsWater(tile) && StructureAt(tile) == null && Neighbours(tile).Any(n => !IsSolid(n));

    public bool CanBuildFence(Cell tile) =>
        MapData.InBounds(tile) && MapData.IsClearLand(TerrainAt(tile)) && StructureAt(tile) == null
        && BaseAt(tile) == null && CaveAt(tile) == null && CastleOwner(tile) < 0;

    /// <summary>
    /// The tile a worker stands on to do the work: the land itself when clearing, otherwise the
    /// open tile beside the target nearest to <paramref name="from"/> (for water, the bank). Null
    /// when there is none.
    /// </summary>
    public Cell? WorkSpot(WorkKind kind, Cell target, Cell from)
    {
        if (kind == WorkKind.ClearLand) return target;
        Cell? best = null;
        foreach (var n in Neighbours(target))
            if (!IsSolid(n) && (best == null || Cell.Chebyshev(n, from) < Cell.Chebyshev(best.Value, from)))
                best = n;
        return best;
    }

    /// <summary>
    /// The kingdom's land that joins up with its castle, four ways.
    /// </summary>
    public HashSet<Cell> ConnectedTerritory(int k)
    {
        var land = new HashSet<Cell>();
        var todo = new Queue<Cell>();
        if (OwnerAt(Castles[k]) == k) { land.Add(Castles[k]); todo.Enqueue(Castles[k]); }
        while (todo.TryDequeue(out var c))
            foreach (var n in Neighbours(c))
                if (OwnerAt(n) == k && land.Add(n)) todo.Enqueue(n);
        return land;
    }

    // People in all the kingdom's bases and units.
    public int Population(int k) =>
        State.Bases.Where(b => b.Kingdom == k).Sum(b => b.Population) + Units.Where(u => u.Kingdom == k).Sum(u => u.Strength);

    public int BaseCount(int k) => State.Bases.Count(b => b.Kingdom == k);

    private static readonly Cell[] Steps = [Cell.Up, new(1, 0), Cell.Down, new(-1, 0)];

    // The four tiles beside one, those on the map.
    private static IEnumerable<Cell> Neighbours(Cell c) => Steps.Select(s => c + s).Where(MapData.InBounds);

    /// <summary>
    /// FNV-1a over the state's JSON: equal states hash alike, and a change in any field shows.
    /// </summary>
    public uint Hash()
    {
        uint hash = 2166136261;
        foreach (var b in JsonSerializer.SerializeToUtf8Bytes(State, Snapshot.Options)) hash = (hash ^ b) * 16777619;
        return hash;
    }

    public List<GameEvent> TakeEvents()
    {
        var taken = _events.ToList();
        _events.Clear();
        return taken;
    }

    private void Raise(EventKind kind, int kingdom, int other, Cell cell) => _events.Add(new GameEvent(kind, kingdom, other, cell));

    // --- changes -----------------------------------------------------------------

    /// <summary>
    /// A player's command, for the kingdom K that the room stamped on it.
    /// </summary>
    public void Apply(Command c)
    {
        var kingdom = KingdomOf(c.K);
        switch (c.T)
        {
            case "order" when c.U != null && c.O is { } type && c.C is { } tile:
                foreach (var id in c.U)
                    if (PieceById(id) is { IsUnit: true } unit && unit.Kingdom == c.K) Order(unit, type, tile);
                break;
            case "king" when c.C is { } tile && KingOf(c.K) is { } king:
                king.OrderTile = tile;
                break;
            // Setting a rate by hand turns auto tax off, as the treasury slider says.
            case "tax" when c.V is { } rate:
                kingdom.TaxRate = Math.Clamp(rate, 0, Rules.MaxTaxRate);
                kingdom.AutoTax = false;
                break;
            case "autotax": kingdom.AutoTax = c.V == 1; break;
            case "standby": kingdom.NewUnitsStandBy = c.V == 1; break;
            case "control": kingdom.Human = c.V == 1; break;
        }
    }

    /// <summary>
    /// A new unit; with the kingdom's NewUnitsStandBy on it stands by where it appears.
    /// </summary>
    public Piece SpawnUnit(int k, Cell cell, int strength)
    {
        var unit = new Piece { Id = State.NextId++, Kind = PieceKind.Unit, Kingdom = k, Strength = strength, Tile = cell };
        State.Pieces.Add(unit);
        if (KingdomOf(k).NewUnitsStandBy) Order(unit, OrderType.Standby, cell);
        return unit;
    }

    /// <summary>
    /// One piece's order. Auto drops the order, so the unit acts on its own again.
    /// </summary>
    public void Order(Piece piece, OrderType type, Cell tile)
    {
        piece.Order = type == OrderType.Auto ? null : type;
        piece.OrderTile = tile;
        piece.Plan = Intent.None;
        piece.Working = false;
        piece.Path.Clear();
    }

    public void Teleport(Piece piece, Cell cell)
    {
        piece.Tile = cell;
        piece.Path.Clear();
    }

    // The stage is over now, with that winner (-1 = none).
    public void ForceEnd(int winner)
    {
        State.Over = true;
        State.Winner = winner;
        Raise(EventKind.GameOver, winner, -1, winner >= 0 ? Castles[winner] : default);
    }

    /// <summary>
    /// One tick of the clock, Rules.TicksPerDay to a day; the stage ends on day Rules.MaxDays with
    /// no winner.
    /// </summary>
    public void Tick()
    {
        if (State.Over) return;
        State.Tick++;
        State.Day = State.Tick / Rules.TicksPerDay;
        if (State.Day >= Rules.MaxDays) ForceEnd(-1);
    }
}
