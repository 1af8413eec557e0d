/*
 * Draws one simulation piece as a sprite that glides toward its tile each frame. Show picks a
 * sheet from the piece's kind, faction theme and strength, moves 48 pixels per simulation tick,
 * snaps when more than two such steps behind, and passes the frame's movement to the walk
 * animator.
 */
using Godot;
using Monarch.Core;
using Monarch.Core.Sim;

public partial class PieceView : Node2D
{
    private readonly Sprite2D _sprite = new() { Hframes = 4, Vframes = 4 };
    private readonly WalkAnimator _walk = new();
    /// <summary>
    /// Shared by all views and loaded on the first monster that needs it.
    /// </summary>
    private static Texture2D _monsterSheet;

    public override void _Ready() => AddChild(_sprite);

    public void Show(Piece p, float tickSeconds, float delta)
    { 
        var sheet = SheetFor(p);
        if (_sprite.Texture != sheet) _sprite.Texture = sheet;
        // The 0.004 s floor caps speed at 12000 px/s, and a 0.25 s tick gives 192 px/s.
        var old = Position; float speed = 48f / Mathf.Max(tickSeconds, 0.004f);
        Position = Position.MoveToward(Board.Center(p.Tile), speed * delta);
        if (Position.DistanceTo(Board.Center(p.Tile)) > 48f * 2) Position = Board.Center(p.Tile); // catch up if far behind
        _walk.Update(_sprite, Position - old, delta);
    }

    private static Texture2D SheetFor(Piece p)
    {
        if (p.IsMonster) return _monsterSheet ??= GD.Load<Texture2D>("res://assets/objects/monster.png");
        var t = Factions.Theme(p.Kingdom);
        // With no theme the sprite is left without a texture.
        if (t == null) return null;
        if (p.IsKing) return t.KingSheet;
        return p.Strength switch { < Rules.MediumUnit => t.PeasantSheet, < Rules.LargeUnit => t.SoldierSheet, _ => t.KnightSheet };
    }
}
