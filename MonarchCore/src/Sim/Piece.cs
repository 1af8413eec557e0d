using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Monarch.Core.Sim;

public sealed class Piece
{
    // The kingdom a monster belongs to.
    public const int MonsterKingdom = 4;

    public int Id { get; set; }
    public PieceKind Kind { get; set; }
    public int Kingdom { get; set; }
    /// <summary>
    /// Starts facing Down until set otherwise.
    /// </summary>
    public Cell Facing { get; set; } = Cell.Down;
    public int Strength { get; set; }
    public Cell Tile { get; set; }

    // A corpse: still drawn where it fell.
    public bool Dead { get; set; }

    /// <summary>
    /// Null means no order; IsOrdered tests exactly this.
    /// </summary>
    public OrderType? Order { get; set; }
    public Cell OrderTile { get; set; }

    // The unit's own plan. Intent.None (= 0) until the unit makes one; IsHolding
    // additionally requires IsIdle.
    public Intent Plan { get; set; }
    public Cell PlanTile { get; set; }
    public WorkKind PlanWork { get; set; }

    public bool Working { get; set; }

    // Points of work put into the land it is clearing; starts afresh when it sets to work.
    public int WorkDone { get; set; }

    public bool CallingForHelp { get; set; }

    public Cell CastleTile { get; set; }
    public bool Away { get; set; }

    public Cell? LastBridge { get; set; }

    // A unit's remaining walk for the day.
    public int WalkLeft { get; set; }

    public int Resting { get; set; }

    public bool SkipNext { get; set; }

    [JsonIgnore] public bool IsUnit => Kind == PieceKind.Unit;
    [JsonIgnore] public bool IsKing => Kind == PieceKind.King;
    [JsonIgnore] public bool IsMonster => Kind == PieceKind.Monster;

    [JsonIgnore] public bool HasPath => Path.Count > 0;
    /// <summary>
    /// Path[0] is the next tile to step onto and Path[^1] the end, so steps are taken from the
    /// front.
    /// </summary>
    [JsonIgnore] public Cell? NextStep => Path.Count > 0 ? Path[0] : null;
    [JsonIgnore] public Cell? Destination => Path.Count > 0 ? Path[^1] : null;

    [JsonIgnore] public bool IsOrdered => Order != null;
    /// <summary>
    /// Only a king can be at its castle; any other kind is false even on CastleTile.
    /// </summary>
    [JsonIgnore] public bool AtCastle => IsKing && Tile == CastleTile;

    // A monster is idle once its walk is spent; a unit is idle when neither working nor
    // walking a path.
    [JsonIgnore] public bool IsIdle => IsUnit ? (!Working && !HasPath) : IsMonster ? WalkLeft <= 0 : !HasPath;

    // Idle with a plan that puts it somewhere — Camp, Hold or Defend.
    [JsonIgnore]
    public bool IsHolding
    {
        get
        {
            // Holding needs both: a Hold, Camp or Defend plan counts only while the piece is idle.
            return IsIdle && Plan switch
            {
                Intent.Hold or Intent.Camp or Intent.Defend => true,
                _ => false,
            };
        }
    }

    /// <summary>
    /// Saved with the piece, so a loaded checkpoint resumes mid-walk; an empty list means no path.
    /// </summary>
    public List<Cell> Path { get; set; } = new();

    // -1 = no quarry.
    public int Quarry { get; set; } = -1;
}
