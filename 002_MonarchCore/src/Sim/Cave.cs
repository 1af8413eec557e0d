namespace Monarch.Core.Sim;

// A monster den.
public sealed class Cave
{
    public Cell Cell { get; set; }
    public bool Sealed { get; set; }
}
