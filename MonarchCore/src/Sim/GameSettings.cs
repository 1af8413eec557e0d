namespace Monarch.Core.Sim;

/// <summary>
/// What a stage is made from: the map, the seed of all its randomness, which seats are human and
/// Red's ally.
/// </summary>
public sealed class GameSettings
{
    public string MapId { get; set; } = "";
    public ulong Seed { get; set; }
    // One entry per kingdom; a missing entry is a computer seat.
    public bool[] Human { get; set; } = [];
    // 1..3 allies Red with that kingdom; 0 means no alliance.
    public int Partner { get; set; }
}
