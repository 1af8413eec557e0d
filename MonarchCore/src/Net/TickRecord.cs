using Monarch.Core.Sim;

namespace Monarch.Core.Net;

/// <summary>
/// One host tick: the commands applied before it and the host's hash after it, all that a replica
/// needs to follow the tick and check itself.
/// </summary>
public sealed class TickRecord
{
    public int Tick { get; set; }
    public Command[] Commands { get; set; } = [];
    public uint Hash { get; set; }
}
