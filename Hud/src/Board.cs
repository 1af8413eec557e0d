/*
 * Converts between grid cells and world pixel positions on a grid of 32-pixel tiles.
 */
using Godot;
using Monarch.Core;

public static class Board
{
    public const int TileSize = 32;
    public static Vector2 MapSize => new Vector2(2048f, 2048f);
    /// <summary>
    /// Returns the cell's middle in pixels, so cell (2,3) maps to (80,112).
    /// </summary>
    public static Vector2 Center(Cell c) => new Vector2((c.X + 0.5f) * TileSize, (c.Y + 0.5f) * TileSize);
    /// <summary>
    /// Flooring keeps negative positions right, so x = -1 gives cell -1, not 0.
    /// </summary>
    public static Cell CellAt(Vector2 world) => new Cell(Mathf.FloorToInt(world.X / TileSize), Mathf.FloorToInt(world.Y / TileSize));
    public static Vector2I ToVector2I(Cell c) => new Vector2I(c.X, c.Y);
}
