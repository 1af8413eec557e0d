/*
 * Holds the game's tuning constants in one static class and derives two values from them: an
 * automatic tax rate from a kingdom's gold, with separate curves for human and computer players,
 * and the real-time length of a tick from a speed setting.
 */
namespace Monarch.Core;

// The geometry constants are for a 48x48 map.
public static class Rules
{
    public const int DefaultSpeed = 25;
    public const int MaxSpeed = 30;
    public const int MaxDays = 3000;
    public const int TicksPerDay = 2;
    public const int StartingFunds = 5000;
    public const int MaxFunds = 100000;
    public const int MaxTaxRate = 30;
    public const int StartingTaxRate = 10;
    public const int BaseCost = 100;
    public const int SweepTilesPerTick = 143;
    public const int SweepMapTiles = 48 * 48;
    public const int PopulationPerTerritory = 16;
    public const int BasePopulationCap = 255;
    public const int BaseReleaseAt = 200;
    public const int BuildBaseMaxTroops = 200;
    public const int MinBaseSpacing = 2;
    public const int AttritionDivisor = 256;
    public const int UpkeepDivisor = 2048;
    public const int MaxStrength = 100000;
    public const int MediumUnit = 1000;
    public const int LargeUnit = 10000;
    public const int AttackDivisor = 8;
    public const int ReplyDivisor = 16;
    public const int CastleReplyDivisor = 8;
    public const int CastleAttackDivisor = 4;
    public const int LeaderStartStrength = 1000;
    public const int StartingUnitStrength = 200;
    public const int LeaderHealDivisor = 8;
    public const int TileValue = 100;
    public const int ClearDivisor = 2;
    public const int BuildDivisor = 16;
    public const int WreckDivisor = 32;
    public const int SealDivisor = 8;
    public const int BridgeCostPerPoint = 30;
    public const int BridgeRepairPerPoint = 2;
    public const int BridgePointsNeeded = 101;
    public const int FencePointsPerFund = 4;
    public const int MaxDurability = 0xFF;
    public const int CaveCounterStart = 100;
    public const int CaveCounterStep = 10;
    public const int CaveSpawnAt = 245;
    public const int MonsterStrength = 200;
    public const int MonsterWalkMin = 10;
    public const int MonsterWalkMax = 29;
    public const int MonsterRestPercent = 55;
    public const int MonsterRestMax = 10;
    public const int CloseSearchTiles = 2;
    public const int ClearMinStrength = 100;
    public const int OrderedClearMin = 20;
    public const int PlanningPerTick = 4;
    public const int DistanceStrength = 2;
    public const int NonCaveJobPenalty = 8;
    public const int HuntStrength = 1000;
    public const int HuntAttackRatio = 3;
    public const int HuntCampQuarters = 3;
    public const int ObjectiveRoll = 0x5A;
    public const int ExpansionRoll = 0x51;
    public const int ExpansionTries = 16;
    public const int BridgeRepairFunds = 500;
    public const int BridgeGuardAbsolute = 0x1000;
    public const int BridgeRepairCloser = 20;

    public static int AutoTaxRate(int gold, bool human)
    {
        if (human)
        {
            // Human curve: one point lower per full 256 gold, floored at 0; 1000 gold gives 20 - 3
            // = 17, and 5120 or more gives 0.
            return Math.Max(0, 20 - gold / AttritionDivisor);
        }

        // Computer curve: four points lower per full 256 gold below 2048; 600 gold gives 28 - 8 =
        // 20, 2047 gives 28 - 28 = 0, and 2048 or more returns 0.
        return gold < UpkeepDivisor ? 28 - 4 * (gold / AttritionDivisor) : 0;
    }

    /// <summary>
    /// Speed is clamped to 0..30 and each step below MaxSpeed adds 0.016 s; DefaultSpeed 25 gives 5
    /// * 0.016 = 0.08 s, speed 0 gives 0.48 s, and speed 30 falls to the 0.004 s floor.
    /// </summary>
    public static double TickSeconds(int speed) => Math.Max(0.004, (MaxSpeed - Math.Clamp(speed, 0, MaxSpeed)) * 0.016);
}
