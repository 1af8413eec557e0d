/*
 * Holds the five stage definitions as static data: each entry places castles, caves and optional
 * broken-bridge cells, and supplies a Paint delegate that draws terrain onto a MapPainter with
 * Rect, Disc, Set and Mirrored. Within a Paint delegate later calls overwrite earlier ones, so the
 * order of steps is the layering of the map. MapDefinition.BuildTerrain draws the border first,
 * then runs Paint, then clears grass around each castle, so no Paint step can bury a castle. ById
 * resolves a requested id to one of these entries.
 */
namespace Monarch.Core.Maps;

/// <summary>The stages: five 64x64 maps, one castle near each corner. A "broken bridge"
/// is a frozen crossing in broken-bridges mode: bridgeable, but impassable until repaired.</summary>
public static class MapCatalog
{
    /// <summary>
    /// An unknown or null id matches no entry and falls back to All[0], the first map in the list.
    /// </summary>
    public static MapDefinition ById(string id)
        => Array.Find(All, m => m.Id == id) ?? All[0];

    /// <summary>
    /// Yields 16 cells, four crossings of four cells each: at x = 12 and x = 51 across the
    /// horizontal water band of Four Isles (rows 30-33), and at y = 12 and y = 51 across the
    /// vertical band (columns 30-33). Since 51 is 63 - 12, the crossings mirror like the rest of
    /// that map.
    /// </summary>
    private static Cell[] BridgeCrossings()
    {
        var cells = new List<Cell>();
        int[] lines = [12, 51];
        foreach (var across in lines) for (int along = 30; along <= 33; along++) cells.Add(new Cell(across, along));   // vertical
        foreach (var across in lines) for (int along = 30; along <= 33; along++) cells.Add(new Cell(along, across));   // horizontal
        return [.. cells];
    }

    /// <summary>
    /// The index is the kingdom number, and each position mirrors the others through 63 - n (5 and
    /// 58). Static fields initialise in text order, so this must stay above All, which reads it.
    /// </summary>
    private static readonly Cell[] Corners =
    [
        new(5, 58), new(5, 5), new(58, 5), new(58, 58),   // kingdom 0..3
    ];

    public static readonly MapDefinition[] All =
    [
        new()
        {
            Id = "twin-fords",
            Name = "Twin Fords",
            Description = "The first map: a river cuts off the north, crossable at two fords. Forests and swamps to clear.",
            Castles = Corners,
            Caves = [new(32, 3), new(32, 60)],
            Paint = m =>
            {
                // a river wall across the north, broken by two fords
                for (int x = 1; x < 63; x++)
                {
                    // Skipping columns 20-22 and 41-43 leaves two three-cell fords, symmetric
                    // because 63 - 22 = 41; the forest blocks below end at row 15, right above
                    // them.
                    if (x >= 20 && x <= 22 || x >= 41 && x <= 43) continue;
                    for (int y = 16; y <= 18; y++) m.Set(x, y, MapData.TileType.Water);
                }
                m.Rect(14, 4, 24, 15, MapData.TileType.Forest);
                m.Rect(39, 4, 49, 15, MapData.TileType.Forest);
                m.Rect(2, 22, 10, 35, MapData.TileType.Forest);
                m.Rect(53, 22, 61, 35, MapData.TileType.Forest);
                m.Rect(14, 48, 24, 59, MapData.TileType.Swamp);
                m.Rect(39, 48, 49, 59, MapData.TileType.Swamp);
                m.Rect(26, 20, 37, 27, MapData.TileType.Swamp);
            },
        },
        new()
        {
            Id = "four-isles",
            Name = "Four Isles",
            Description = "Each kingdom on its own island. The crossings are broken bridges: repair one (2 gold a point) to go to war.",
            Castles = Corners,
            Caves = [new(20, 20), new(43, 20), new(20, 43), new(43, 43)],
            BrokenBridges = BridgeCrossings(),
            Paint = m =>
            {
                m.Rect(1, 30, 62, 33, MapData.TileType.Water);
                m.Rect(30, 1, 33, 62, MapData.TileType.Water);
                // Each figure is drawn once per quadrant through fx and fy, e.g. fx(14), fy(18)
                // lands at (14,18), (49,18), (14,45) and (49,45).
                m.Mirrored((fx, fy) =>
                {
                    m.Disc(fx(14), fy(18), 3.5f, MapData.TileType.Forest);
                    m.Disc(fx(22), fy(10), 2.5f, MapData.TileType.Swamp);
                    m.Disc(fx(24), fy(25), 2.0f, MapData.TileType.Forest);
                });
            },
        },
        new()
        {
            Id = "highlands",
            Name = "Highlands",
            Description = "Mountain ridges split the land; each corner reaches its neighbours through one pass and the central plaza.",
            Castles = Corners,
            Caves = [new(31, 31)],
            Paint = m =>
            {
                m.Rect(31, 1, 32, 62, MapData.TileType.Mountain);
                m.Rect(1, 31, 62, 32, MapData.TileType.Mountain);
                m.Mirrored((fx, fy) =>
                {
                    // each corner's passes
                    m.Rect(Math.Min(fx(31), fx(32)), Math.Min(fy(10), fy(12)), Math.Max(fx(31), fx(32)), Math.Max(fy(10), fy(12)), MapData.TileType.Grass);
                    // Min and Max are needed because the mirror swaps ends: in a mirrored quadrant
                    // fx(31) is 32 and fx(32) is 31, and Rect draws nothing when its first corner
                    // lies past the second. Together the passes open rows 10-12 and 51-53 of the
                    // vertical ridge and columns 10-12 and 51-53 of the horizontal one.
                    m.Rect(Math.Min(fx(10), fx(12)), Math.Min(fy(31), fy(32)), Math.Max(fx(10), fx(12)), Math.Max(fy(31), fy(32)), MapData.TileType.Grass);
                    m.Disc(fx(20), fy(20), 3.0f, MapData.TileType.Forest);
                    m.Disc(fx(12), fy(22), 2.0f, MapData.TileType.Mountain);
                    m.Disc(fx(22), fy(12), 2.0f, MapData.TileType.Mountain);
                });
                m.Rect(26, 26, 37, 37, MapData.TileType.Grass);
                m.Disc(31, 31, 3.5f, MapData.TileType.Swamp);
                // Resets the cave cell at (31,31) to grass after the swamp disc has covered it.
                m.Set(31, 31, MapData.TileType.Grass);
            },
        },
        new()
        {
            Id = "greenwood",
            Name = "Greenwood",
            Description = "Deep forest everywhere: land has to be cleared before it can be settled. Slow, with four caves in the woods.",
            Castles = Corners,
            Caves = [new(16, 32), new(47, 31), new(32, 16), new(31, 47)],
            Paint = m =>
            {
                m.Rect(1, 1, 62, 62, MapData.TileType.Forest);
                m.Mirrored((fx, fy) =>
                {
                    m.Disc(fx(9), fy(9), 7.0f, MapData.TileType.Grass);       // each castle clearing
                    m.Disc(fx(24), fy(24), 4.0f, MapData.TileType.Grass);     // and a clearing toward the centre
                    m.Disc(fx(18), fy(10), 2.5f, MapData.TileType.Swamp);
                    m.Disc(fx(10), fy(18), 2.5f, MapData.TileType.Swamp);
                });
                m.Disc(31, 31, 5.0f, MapData.TileType.Grass);
                // The same four cells as Caves, reset to grass after the forest fill; a change to
                // Caves needs the same change here.
                foreach (var cave in new[] { new Cell(16, 32), new Cell(47, 31), new Cell(32, 16), new Cell(31, 47) })
                    m.Set(cave.X, cave.Y, MapData.TileType.Grass);
            },
        },
        new()
        {
            Id = "open-steppe",
            Name = "Open Steppe",
            Description = "Wide open grassland with a few lakes: everyone meets early. Fast and aggressive.",
            Castles = Corners,
            Caves = [new(10, 31), new(53, 32), new(31, 10), new(32, 53)],
            Paint = m =>
            {
                // There is no base fill: apart from the border, the painter starts with every cell
                // 0, which is Grass.
                m.Mirrored((fx, fy) =>
                {
                    m.Disc(fx(20), fy(14), 2.5f, MapData.TileType.Water);
                    m.Disc(fx(14), fy(22), 2.0f, MapData.TileType.Forest);
                });
                m.Disc(31, 31, 3.0f, MapData.TileType.Water);
                foreach (var cave in new[] { new Cell(10, 31), new Cell(53, 32), new Cell(31, 10), new Cell(32, 53) })
                    m.Set(cave.X, cave.Y, MapData.TileType.Grass);
            },
        },
    ];
}
