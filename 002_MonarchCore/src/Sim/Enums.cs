namespace Monarch.Core.Sim;

/// <summary>A monarch's standing order for the kingdom.</summary>
public enum Intent
{
    None, Hold, Build, Work, Camp, Chase, Defend,
}

public enum StepResult { Moved, Turned, Fought, Raided, Absorbed, Blocked }

public enum OrderType { Standby, Build, Defend, Clear, BuildBridge, BuildFence, Demolish, SealCave, Auto }

public enum WorkKind { ClearLand, BuildBridge, BuildFence, Demolish, SealCave }

/// <summary>A piece on the board: a soldier, a monarch, or a monster.</summary>
public enum PieceKind { Unit, King, Monster }

public enum StructureKind { Bridge, Fence }

/// <summary>
/// Values are stored as ints elsewhere, so reordering or inserting members changes their meaning.
/// </summary>
public enum EventKind { TaxCollected, KingAttacked, BaseRazed, MonsterReleased, KingdomFell, AlliancesBroken, LandCleared, GameOver }
