/*
 * Paints terrain into a 64x64 row-major int grid (index y * 64 + x) whose cells start at 0, which
 * is Grass. Set skips cells off the map, and Rect and Disc also keep to the interior 1..62, so the
 * mountain ring from Border survives them. Mirrored repeats one drawing in all four quadrants.
 */
namespace Monarch.Core.Maps;

using TileType = MapData.TileType;

/// <summary>Terrain painter for map definitions (ints under the hood; see MapData).</summary>
public sealed class MapPainter
{
    public readonly int[] Data = new int[MapData.Width * MapData.Height];

    public void Border()
    {
        for (int i = 0; i < 64; i++)
        {
            Set(i, 0, TileType.Mountain);
            Set(i, 63, TileType.Mountain);
            Set(0, i, TileType.Mountain);
            Set(63, i, TileType.Mountain);
        }
    }

    public void Set(int x, int y, TileType t)
    {
        if (x < 0 || x >= MapData.Width || y < 0 || y >= MapData.Height) return;
        Data[y * MapData.Width + x] = (int)t;
    }

    public TileType Get(int x, int y) => (TileType)Data[y * MapData.Width + x];

    public void Rect(int x1, int y1, int x2, int y2, TileType t)
    {
        // Both corners are inclusive; if x1 > x2 or y1 > y2 nothing is drawn.
        for (int y = Math.Max(y1, 1); y <= Math.Min(y2, 62); y++)
            for (int x = Math.Max(x1, 1); x <= Math.Min(x2, 62); x++)
                Set(x, y, t);
    }

    public void Disc(int cx, int cy, float r, TileType t)
    {
        for (int y = (int)(cy - r); y <= cy + r; y++)
            for (int x = (int)(cx - r); x <= cx + r; x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r && x > 0 && y > 0 && x < 63 && y < 63)
                    Set(x, y, t);
    }

    /// <summary>Draw the same figure in all four quadrants.</summary>
    public void Mirrored(Action<Func<int, int>, Func<int, int>> draw)
    {
        // 63 - x maps column 5 to 58 and back, mirroring across the map's centre line.
        const int W = 63, H = 63;
        draw(x => x, y => y);
        draw(x => W - x, y => y);
        draw(x => x, y => H - y);
        draw(x => W - x, y => H - y);
    }
}
