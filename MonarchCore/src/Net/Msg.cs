using System.Text.Json;
using Monarch.Core.Sim;

namespace Monarch.Core.Net;

/// <summary>
/// One message between a client and a room. T names it and only the fields it uses are set; null
/// fields are left out of the JSON.
/// </summary>
public sealed class Msg
{
    public string T { get; set; } = "";
    public double? Ts { get; set; }
    public string? Id { get; set; }
    public string? Token { get; set; }
    public string? Name { get; set; }
    public string? Text { get; set; }
    public string? From { get; set; }
    public string? Error { get; set; }
    public int? V { get; set; }
    public int? I { get; set; }
    public string? Code { get; set; }
    public string? Password { get; set; }
    public bool? Public { get; set; }
    public RoomView? Room { get; set; }
    public RoomInfo[]? Rooms { get; set; }
    public RoomSettings? Settings { get; set; }
    public GameSettings? Game { get; set; }
    public int? You { get; set; }
    public int? Tick { get; set; }
    public int? Speed { get; set; }
    public bool? Paused { get; set; }
    public GameState? State { get; set; }
    public TickRecord[]? Ticks { get; set; }
    public Command? Cmd { get; set; }

    public Msg()
    {
    }

    public Msg(string t) => T = t;

    public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, Snapshot.Options);

    /// <summary>
    /// Null for anything that is not a message: bad JSON, a literal null, or no T.
    /// </summary>
    public static Msg? Decode(byte[] data)
    {
        try
        {
            var m = JsonSerializer.Deserialize<Msg>(data, Snapshot.Options);
            return m is { T.Length: > 0 } ? m : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
