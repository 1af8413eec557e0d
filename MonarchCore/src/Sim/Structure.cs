using System.Text.Json.Serialization;

namespace Monarch.Core.Sim;

public sealed class Structure
{
    public StructureKind Kind { get; set; }
    public Cell Cell { get; set; }
    public int Progress { get; set; }
    public int Durability { get; set; }
    public bool Broken { get; set; }

    // Accrued damage; defaults 0.
    public int Damage { get; set; }
    public bool Rotated { get; set; } // carried opaquely

    // A bridge stands from progress 101 (Rules.BridgePointsNeeded), a barricade from 100.
    [JsonIgnore] public bool Standing => !Broken && Progress >= (Kind == StructureKind.Bridge ? Rules.BridgePointsNeeded : 100);
}
