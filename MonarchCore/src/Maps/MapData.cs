namespace Monarch.Core.Maps;

/// <summary>Terrain grid of the 64x64 maps. Terrain is stored as plain ints (TileType values).</summary>
public static class MapData
{
    public const int Width = 64;
    public const int Height = 64;

    public enum TileType
    {
        Grass,
        Forest,   // must be cleared before settling
        Swamp,    // becomes grass by work
        Water,
        Mountain,
        Road,
    }

    public static bool IsClearLand(TileType type) => type is TileType.Grass or TileType.Road;

    public static bool InBounds(Cell c) => c.X is >= 0 and < Width && c.Y is >= 0 and < Height;
    /// <summary>
    /// Row-major: (3, 2) maps to 2*64+3 = 131; CellAt inverts this.
    /// </summary>
    public static int Index(Cell c) => c.Y * Width + c.X;
    public static Cell CellAt(int index) => new(index % Width, index / Width);
}

/// <summary>A map definition: terrain generator plus the four kingdoms' castles.</summary>
public sealed class MapDefinition
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required Cell[] Castles { get; init; }   // one per kingdom
    public Cell[] Caves { get; init; } = [];
    public Cell[] BrokenBridges { get; init; } = [];  // bridgeable but frozen (broken-bridges mode)
    public required Action<MapPainter> Paint { get; init; }

    public int[] BuildTerrain()
    {
        var m = new MapPainter();
        m.Border();
        Paint(m);
        // every castle sits on clear ground with a small clearing around it
        foreach (var c in Castles) m.Rect(c.X - 4, c.Y - 4, c.X + 4, c.Y + 4, MapData.TileType.Grass);
        return m.Data;
    }

    /// <summary>Starting bases: three points next to the castle, toward the map centre.</summary>
    public Cell[] StartingBases(int kingdom)
    {
        var castle = Castles[kingdom];
        // The offsets point toward the centre: a castle at (5, 58) gets bases at (8, 58), (5, 55)
        // and (8, 55).
        int sx = castle.X < 32 ? 3 : -3, sy = castle.Y < 32 ? 3 : -3;
        return [castle + new Cell(sx, 0), castle + new Cell(0, sy), castle + new Cell(sx, sy)];
    }
}
