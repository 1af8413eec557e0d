using System.Text.Json;
using System.Text.Json.Serialization;

namespace Monarch.Core.Sim;

// Checkpoints. A snapshot is just the whole GameState as JSON: the plain DTOs are the entire
// state, so Save is one System.Text.Json call and Load is one more — no bespoke per-object
// serialisation.
public static class Snapshot
{
    /// <summary>
    /// Null properties are left out of the JSON and come back as their defaults on load, so a field
    /// must default to null to round-trip unchanged.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Save(GameState state) => JsonSerializer.Serialize(state, Options);

    /// <summary>
    /// The null-forgiving operator assumes the text holds an object; a literal "null" yields null
    /// here.
    /// </summary>
    public static GameState Load(string json) =>
        JsonSerializer.Deserialize<GameState>(json, Options)!;
}

// The client sends an OrderType; the sim stores (type, tile).
public static class OrderTypes
{
    // null = the order is not a work order.
    public static WorkKind? Work(this OrderType t) => t switch
    {
        OrderType.Clear => WorkKind.ClearLand,
        OrderType.BuildBridge => WorkKind.BuildBridge,
        OrderType.BuildFence => WorkKind.BuildFence,
        OrderType.Demolish => WorkKind.Demolish,
        OrderType.SealCave => WorkKind.SealCave,
        _ => null,
    };
}
