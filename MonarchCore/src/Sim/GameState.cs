namespace Monarch.Core.Sim;

/// <summary>
/// The whole state of a stage, and nothing else: a Snapshot saves it and a Game made from the
/// loaded copy plays on exactly as the original would.
/// </summary>
public sealed class GameState
{
    public GameSettings Settings { get; set; } = new();
    public int Tick { get; set; }
    public int Day { get; set; }
    public bool Over { get; set; }

    // The kingdom that won, -1 = none.
    public int Winner { get; set; } = -1;

    /// <summary>
    /// TileType values and owning kingdoms (-1 = nobody), row-major as MapData.Index.
    /// </summary>
    public int[] Terrain { get; set; } = [];
    public int[] Owner { get; set; } = [];
    public Kingdom[] Kingdoms { get; set; } = [];
    public List<Base> Bases { get; set; } = [];
    public List<Structure> Structures { get; set; } = [];
    public List<Cave> Caves { get; set; } = [];
    public List<Piece> Pieces { get; set; } = [];
    public int NextId { get; set; } = 1;

    // The last unit on auto that made a plan: planning goes on past it, in id order, and starts
    // from the first unit again after a tick that left planning unused.
    public int LastPlanner { get; set; }
    public Rng Rng { get; set; } = new();
}
