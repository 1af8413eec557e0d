namespace Monarch.Core.Sim;

/// <summary>
/// Something the players are told about. Kingdom is whom it concerns and Other the other party
/// (a conqueror, a raider); -1 where there is none.
/// </summary>
public sealed record GameEvent(EventKind Kind, int Kingdom, int Other, Cell Cell);
