namespace Monarch.Core.Sim;

// A monster den.
public sealed class Cave
{
    public Cell Cell { get; set; }
    public bool Sealed { get; set; }

    /// <summary>
    /// The den's count toward its next monster, from Rules.CaveCounterStart up to
    /// Rules.CaveSpawnAt; sealers wear it down, and at 0 the den is sealed.
    /// </summary>
    public int Counter { get; set; } = Rules.CaveCounterStart;
}
