namespace Monarch.Core;

/// <summary>
/// A tile on the map. A value, so it serves as a dictionary or set key and round-trips through
/// JSON as {"X":..,"Y":..}.
/// </summary>
public readonly record struct Cell(int X, int Y)
{
    public static readonly Cell Up = new(0, -1);
    public static readonly Cell Down = new(0, 1);

    public static Cell operator +(Cell a, Cell b) => new(a.X + b.X, a.Y + b.Y);

    /// <summary>
    /// Steps in any of eight directions: (0,0) to (3,-2) is 3.
    /// </summary>
    public static int Chebyshev(Cell a, Cell b) => Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));
}
