/*
 * Describes one player action as a plain record: T names the action, and the static factories fill
 * only the fields that action uses, leaving the rest at defaults or null.
 */
namespace Monarch.Core.Sim;

public sealed class Command
{
    public string T { get; set; } = "";
    public int K { get; set; }
    public int[]? U { get; set; }
    public OrderType? O { get; set; }
    public Cell? C { get; set; }
    public int? V { get; set; }

    public static Command Orders(IEnumerable<int> units, OrderType order, Cell tile) =>
        new() { T = "order", U = units.ToArray(), O = order, C = tile };

    public static Command MoveKing(Cell tile) => new() { T = "king", C = tile };

    public static Command Tax(int rate) => new() { T = "tax", V = rate };

    /// <summary>
    /// Flags are stored in V as 1 for on and 0 for off.
    /// </summary>
    public static Command AutoTax(bool on) => new() { T = "autotax", V = on ? 1 : 0 };

    public static Command StandBy(bool on) => new() { T = "standby", V = on ? 1 : 0 };

    public static Command Control(int kingdom, bool human) => new() { T = "control", K = kingdom, V = human ? 1 : 0 };
}
