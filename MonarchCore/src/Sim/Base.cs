namespace Monarch.Core.Sim;

// A standing Base, NOT a structure — it doesn't stand or fall.
public sealed class Base
{
    /// <summary>
    /// Its own tile and owner; Population is a plain count.
    /// </summary>
    public Cell Cell { get; set; }
    public int Kingdom { get; set; }

    // A count, not a list.
    public int Population { get; set; }
}
