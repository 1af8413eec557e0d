/*
 * Seeded pseudo-random source: the constructor scrambles the seed into State, and Next advances it
 * by shift-XOR steps; Range and Percent reduce Next by modulo.
 */
namespace Monarch.Core;

public sealed class Rng
{
    public ulong State { get; set; }

    public Rng()
        : this(1)
    {
    }

    public Rng(ulong seed)
    {
        var mixed = seed + 0x9E3779B97F4A7C15UL;
        mixed = (mixed ^ (mixed >> 30)) * 0xBF58476D1CE4E5B9UL;
        mixed = (mixed ^ (mixed >> 27)) * 0x94D049BB133111EBUL;
        mixed ^= mixed >> 31;
        // Setting the low bit keeps State nonzero, since a zero state would shift-XOR to zero
        // forever.
        State = mixed | 1UL;
    }

    public uint Next()
    {
        ulong value = State;
        value ^= value >> 12;
        value ^= value << 25;
        value ^= value >> 27;
        State = value;
        return (uint)((value * 0x2545F4914F6CDD1DUL) >> 32);
    }

    // Inclusive of both ends.
    public int Range(int min, int max) => min + (int)(Next() % (uint)(max - min + 1));

    public bool Percent(int chance) => Next() % 100 < (uint)chance;
}
