namespace Monarch.Core.Net;

/// <summary>
/// One line of the server's public room list.
/// </summary>
public sealed class RoomInfo
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Map { get; set; } = "";
    public int Players { get; set; }
    public string Phase { get; set; } = "lobby";

    // Whether it has a password.
    public bool Locked { get; set; }
    public string Code { get; set; } = "";
}
