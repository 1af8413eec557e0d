/*
 * Tints every cell owned by factions 0 to 3 in its faction colour at 30% opacity. Sync copies the
 * game's ownership array only when it differs from the last copy and then queues a redraw. _Draw
 * works only from that copy.
 */
using Godot;
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Sim;

public partial class TerritoryOverlay : Node2D
{
    const float Alpha = 0.30f;
    /// <summary>
    /// Starts empty, so the first Sync with a non-empty array always copies.
    /// </summary>
    int[] _drawn = System.Array.Empty<int>();

    public void Sync(Game game)
    { 
        var o = game.State.Owner;
        // Only copy the array if ownership changed since the last copy
        if (o.Length == _drawn.Length && System.MemoryExtensions.SequenceEqual<int>(_drawn, o)) return;
        // A clone is kept so later in-place edits to the state array show up as differences.
        _drawn = (int[])o.Clone();
        QueueRedraw();
    }

    public override void _Draw()
    { 
        for (int i = 0; i < _drawn.Length; i++)
        {
            int k = _drawn[i];
            // Any owner value outside 0 to 3 is skipped.
            if (k < 0 || k >= 4) continue;
            Cell c = MapData.CellAt(i);
            var col = Factions.Colour(k); col.A = Alpha;
            DrawRect(new Rect2(c.X * Board.TileSize, c.Y * Board.TileSize, Board.TileSize, Board.TileSize), col);
        }
    }
}
