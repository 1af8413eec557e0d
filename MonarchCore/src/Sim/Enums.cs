namespace Monarch.Core.Sim;

/// <summary>A monarch's standing order for the kingdom.</summary>
public enum Intent
{
    None, Hold, Build, Work, Camp, Chase, Defend,
}

/// <summary>What a piece's step did.</summary>
public enum StepResult
{
    Moved,
    // The way ahead was blocked, so the piece turned onto another way without stepping.
    Turned,
    // It walked into an enemy and attacked it.
    Fought,
    // It walked into an enemy base and razed it.
    Raided,
    // It stepped into an own unit and merged with it.
    Absorbed,
    // It could not step: a piece in the way, or no way at all.
    Blocked,
}

public enum OrderType { Standby, Build, Defend, Clear, BuildBridge, BuildFence, Demolish, SealCave, Auto }

public enum WorkKind { ClearLand, BuildBridge, BuildFence, Demolish, SealCave }

/// <summary>A piece on the board: a soldier, a monarch, or a monster.</summary>
public enum PieceKind { Unit, King, Monster }

public enum StructureKind { Bridge, Fence }

/// <summary>
/// Values are stored as ints elsewhere, so reordering or inserting members changes their meaning.
/// </summary>
public enum EventKind { TaxCollected, KingAttacked, BaseRazed, MonsterReleased, KingdomFell, AlliancesBroken, LandCleared, GameOver }
