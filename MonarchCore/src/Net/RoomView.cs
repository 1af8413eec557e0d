namespace Monarch.Core.Net;

/// <summary>
/// A room as its members see it: the four seats, who watches, and the host's settings.
/// </summary>
public sealed class RoomView
{
    public string Name { get; set; } = "";
    public string Code { get; set; } = "";
    public bool IsPublic { get; set; }
    public bool HasPassword { get; set; }
    public string? HostId { get; set; }

    // "lobby" or "game".
    public string Phase { get; set; } = "lobby";
    public RoomSettings Settings { get; set; } = new();
    public SlotView[] Slots { get; set; } = [];
    public string[] Spectators { get; set; } = [];
}

// One seat; a seat with no Id is played by the computer.
public sealed class SlotView
{
    public int Kingdom { get; set; }
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public bool Ready { get; set; }
    public bool Connected { get; set; }
}
