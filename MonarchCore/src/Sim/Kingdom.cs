/*
 * Holds one kingdom's state within GameState.Kingdoms, saved with it: whether and when it fell,
 * its seat, ally, gold, tax settings and battle counts.
 */
namespace Monarch.Core.Sim;

public sealed class Kingdom
{
    public bool Alive { get; set; } = true;
    public int FellOnDay { get; set; }
    public bool Human { get; set; }

    // The allied kingdom, -1 = none.
    public int Ally { get; set; } = -1;
    public int Gold { get; set; }
    public int TaxRate { get; set; }
    public bool AutoTax { get; set; }
    public bool NewUnitsStandBy { get; set; }
    public int BattlesFought { get; set; }
    public int BattlesWon { get; set; }
}
