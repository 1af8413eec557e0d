using Monarch.Core.Maps;

namespace Monarch.Core.Net;

// What the host picks in the lobby.
public sealed class RoomSettings
{
    public string MapId { get; set; } = MapCatalog.All[0].Id;

    // 1..3 allies Red with that kingdom; 0 means no alliance.
    public int Partner { get; set; }

    // Left unset, the game runs at the default speed.
    public int Speed { get; set; } = Rules.DefaultSpeed;

    // 0 = a fresh seed for every game.
    public long Seed { get; set; }
}
