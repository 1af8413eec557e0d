using System.Text.Json;
using Monarch.Core.Maps;

namespace Monarch.Core.Sim;

/// <summary>
/// A stage being played: the rules over a GameState. Everything it knows is in the state, so a
/// Game made from a loaded copy goes on exactly as the original would.
/// </summary>
public sealed partial class Game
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
        // The land starts held as a whole pass of the sweep would leave it.
        var holders = Holders();
        for (int i = 0; i < State.Owner.Length; i++) State.Owner[i] = Claim(MapData.CellAt(i), holders);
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
                SendKing(king, tile);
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
    /// One tick of the clock, Rules.TicksPerDay to a day. The stage is over when one kingdom
    /// stands, the winner; else it ends on day Rules.MaxDays with no winner.
    /// </summary>
    public void Tick()
    {
        if (State.Over) return;
        State.Tick++;
        State.Day = State.Tick / Rules.TicksPerDay;
        Sweep();
        if (State.Tick % Rules.TicksPerDay == 0)
        {
            Upkeep();
            Heal();
            RunComputers();
        }
        Move();
        WatchKings();
        // Alliances break at the second fall, so the last two standing are never allies and fight
        // on until one stands alone. None stands when the last two fall in one tick.
        var standing = Enumerable.Range(0, 4).Where(k => KingdomOf(k).Alive).ToList();
        if (standing.Count <= 1) ForceEnd(standing.Count == 1 ? standing[0] : -1);
        else if (State.Day >= Rules.MaxDays) ForceEnd(-1);
    }

    // --- the economy ---------------------------------------------------------------

    /// <summary>
    /// The sweep passes the whole map once every SweepMapTiles / SweepTilesPerTick ticks (17,
    /// about 8 days), a slice a tick in row order, so where it is follows from the tick alone.
    /// </summary>
    public const int SweepTicks = (Rules.SweepMapTiles + Rules.SweepTilesPerTick - 1) / Rules.SweepTilesPerTick;

    // Bases and castles hold the land within this many steps of them (the eight tiles around).
    public const int LandReach = 1;

    /// <summary>
    /// The sweep also clears away the corpses on its slice, so one lies where it fell until the
    /// sweep next passes there (at most SweepTicks ticks), and stirs the dens it passes.
    /// </summary>
    private void Sweep()
    {
        int tiles = State.Terrain.Length, slice = (State.Tick - 1) % SweepTicks;
        int from = slice * tiles / SweepTicks, to = (slice + 1) * tiles / SweepTicks;
        State.Pieces.RemoveAll(p => p.Dead && MapData.Index(p.Tile) >= from && MapData.Index(p.Tile) < to);
        var holders = Holders();
        for (int i = from; i < to; i++)
        {
            var cell = MapData.CellAt(i);
            State.Owner[i] = Claim(cell, holders);
            int castle = CastleOwner(cell);
            if (castle >= 0 && KingdomOf(castle).Alive) Collect(castle);
            if (holders.GetValueOrDefault(cell) is { } b && b.Kingdom != castle) Grow(State.Bases.Find(x => x.Cell == cell)!);
            if (CaveAt(cell) is { Sealed: false } cave) Stir(cave);
        }
    }

    // Who holds land: each base, and the castle of each kingdom still standing.
    private Dictionary<Cell, (int Kingdom, bool Castle)?> Holders()
    {
        var holders = new Dictionary<Cell, (int Kingdom, bool Castle)?>();
        foreach (var b in State.Bases) holders[b.Cell] = (b.Kingdom, false);
        for (int k = 0; k < 4; k++)
            if (KingdomOf(k).Alive) holders[Castles[k]] = (k, true);
        return holders;
    }

    /// <summary>
    /// A land tile (not water or mountain) belongs to the base or castle on it, else to the first
    /// within LandReach in row order; -1 when none is.
    /// </summary>
    private int Claim(Cell cell, Dictionary<Cell, (int Kingdom, bool Castle)?> holders)
    {
        if (IsWater(cell) || TerrainAt(cell) == MapData.TileType.Mountain) return -1;
        if (holders.GetValueOrDefault(cell) is { } here) return here.Kingdom;
        for (int dy = -LandReach; dy <= LandReach; dy++)
            for (int dx = -LandReach; dx <= LandReach; dx++)
                if (holders.GetValueOrDefault(cell + new Cell(dx, dy)) is { } near) return near.Kingdom;
        return -1;
    }

    // Tax comes in when the sweep passes the castle, if the king is home and the gate is clear.
    private void Collect(int k)
    {
        var kingdom = KingdomOf(k);
        if (KingOf(k) is not { AtCastle: true } || !GateClear(k)) return;
        if (kingdom.AutoTax) kingdom.TaxRate = Rules.AutoTaxRate(kingdom.Gold, kingdom.Human);
        // Each base pays rate × people ÷ 256, and the people it pays with leave it.
        long paid = 0;
        foreach (var b in State.Bases.Where(b => b.Kingdom == k))
        {
            int tax = kingdom.TaxRate * b.Population / 256;
            b.Population -= tax;
            paid += tax;
        }
        kingdom.Gold = (int)Math.Min(Rules.MaxFunds, kingdom.Gold + paid);
        Raise(EventKind.TaxCollected, k, -1, Castles[k]);
    }

    /// <summary>
    /// The gate is the tile below the castle: clear while nothing blocks it and no enemy stands
    /// on it.
    /// </summary>
    public bool GateClear(int k)
    {
        var gate = Castles[k] + Cell.Down;
        return !IsSolid(gate) && !(PieceAt(gate) is { } p && IsEnemy(k, p.Kingdom));
    }

    /// <summary>
    /// A base grows with its land, a pass at a time: by PopulationPerTerritory when all the tiles
    /// within LandReach are clear land it holds, by that share of it otherwise, up to
    /// BasePopulationCap. From BaseReleaseAt it sends BaseReleaseAt of its people out as a unit, who
    /// join an own unit standing on the base, and wait while anyone else stands there.
    /// </summary>
    private void Grow(Base b)
    {
        int land = 0;
        for (int dy = -LandReach; dy <= LandReach; dy++)
            for (int dx = -LandReach; dx <= LandReach; dx++)
            {
                var c = b.Cell + new Cell(dx, dy);
                if (OwnerAt(c) == b.Kingdom && MapData.IsClearLand(TerrainAt(c))) land++;
            }
        int reach = (2 * LandReach + 1) * (2 * LandReach + 1);
        b.Population = Math.Min(Rules.BasePopulationCap, b.Population + land * Rules.PopulationPerTerritory / reach);
        if (b.Population < Rules.BaseReleaseAt) return;
        var standing = PieceAt(b.Cell);
        if (standing is { IsUnit: true } own && own.Kingdom == b.Kingdom)
            own.Strength = Math.Min(Rules.MaxStrength, own.Strength + Rules.BaseReleaseAt);
        else if (standing == null) SpawnUnit(b.Kingdom, b.Cell, Rules.BaseReleaseAt);
        else return;
        b.Population -= Rules.BaseReleaseAt;
    }

    /// <summary>
    /// Once a day a kingdom pays the strength of all its units ÷ UpkeepDivisor in gold (never below
    /// none), and a unit off its kingdom's land, away from its bases, loses strength ÷
    /// AttritionDivisor, at least one.
    /// </summary>
    private void Upkeep()
    {
        for (int k = 0; k < 4; k++)
        {
            var kingdom = KingdomOf(k);
            kingdom.Gold = Math.Max(0, kingdom.Gold - Units.Where(u => u.Kingdom == k).Sum(u => u.Strength) / Rules.UpkeepDivisor);
        }
        foreach (var unit in Units.ToList())
        {
            if (OwnerAt(unit.Tile) == unit.Kingdom) continue;
            unit.Strength -= Math.Max(1, unit.Strength / Rules.AttritionDivisor);
            if (unit.Strength <= 0) unit.Dead = true;
        }
    }

    // --- kings and dens ------------------------------------------------------------

    /// <summary>
    /// Once a day a king at his castle heals LeaderStartStrength / LeaderHealDivisor, up to
    /// LeaderStartStrength.
    /// </summary>
    private void Heal()
    {
        foreach (var king in State.Pieces.Where(p => p.AtCastle && !p.Dead))
            king.Strength = Math.Min(Rules.LeaderStartStrength, king.Strength + Rules.LeaderStartStrength / Rules.LeaderHealDivisor);
    }

    // A king is in danger, and calls his units for help, while an enemy stands beside him.
    private void WatchKings()
    {
        foreach (var king in State.Pieces.Where(p => p.IsKing && !p.Dead))
            king.CallingForHelp = State.Pieces.Any(p => !p.Dead && Cell.Chebyshev(p.Tile, king.Tile) == 1 && IsEnemy(king.Kingdom, p.Kingdom));
    }

    /// <summary>
    /// "If he falls, so does the kingdom": the king is dead (where he stood, if his castle was
    /// stormed), the kingdom is no longer Alive and its castle holds no land. Its units disband
    /// and its bases are left empty, gone from the map: a fallen kingdom has no people, as the
    /// standings and the end screen show. At the second fall every alliance breaks.
    /// </summary>
    private void Fall(int k, int conqueror)
    {
        var kingdom = KingdomOf(k);
        // Found dead or alive: one who fell in a fight is dead already.
        if (State.Pieces.Find(p => p.IsKing && p.Kingdom == k) is { } king)
        {
            king.Dead = true;
            king.CallingForHelp = false;
        }
        kingdom.Alive = false;
        kingdom.FellOnDay = State.Day;
        State.Pieces.RemoveAll(p => p.IsUnit && p.Kingdom == k && !p.Dead);
        State.Bases.RemoveAll(b => b.Kingdom == k);
        Raise(EventKind.KingdomFell, k, conqueror, Castles[k]);
        if (State.Kingdoms.Count(x => !x.Alive) != 2) return;
        // The news only when an alliance of two standing kingdoms breaks.
        bool allied = State.Kingdoms.Any(x => x.Alive && x.Ally >= 0 && KingdomOf(x.Ally).Alive);
        foreach (var x in State.Kingdoms) x.Ally = -1;
        if (allied) Raise(EventKind.AlliancesBroken, -1, -1, default);
    }

    /// <summary>
    /// An open den counts up CaveCounterStep each time the sweep passes it, not each day: from
    /// CaveCounterStart that is a monster every 15 passes (255 ticks) per den, where a count a day
    /// would release one every 15 days and swamp the map. At CaveSpawnAt it releases a monster of
    /// MonsterStrength onto its tile, once nobody stands there, and counts again from the start.
    /// </summary>
    private void Stir(Cave cave)
    {
        cave.Counter = Math.Min(Rules.CaveSpawnAt, cave.Counter + Rules.CaveCounterStep);
        if (cave.Counter < Rules.CaveSpawnAt || PieceAt(cave.Cell) != null) return;
        State.Pieces.Add(new Piece
        {
            Id = State.NextId++, Kind = PieceKind.Monster, Kingdom = Piece.MonsterKingdom,
            Strength = Rules.MonsterStrength, Tile = cave.Cell,
        });
        cave.Counter = Rules.CaveCounterStart;
        Raise(EventKind.MonsterReleased, -1, -1, cave.Cell);
    }
}
