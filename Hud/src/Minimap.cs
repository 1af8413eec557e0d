using System.Collections.Generic;
using Godot;
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Sim;

/// <summary>
/// The whole map in one picture, with castles, pieces, caves and the camera's view so you can
/// move it by clicking.
/// </summary>
public partial class Minimap : Control
{
    private const int PixelsPerTile = 3;
    private const float Refresh = 0.25f;
    private const int MapTiles = MapData.Width;
    private const int Kingdoms = 4;
    private const float TilePixels = Board.TileSize;

    private static readonly Dictionary<MapData.TileType, Color> TerrainColours = new()
    {
        [MapData.TileType.Grass] = new Color("5b8a3a"),
        [MapData.TileType.Forest] = new Color("2e5627"),
        [MapData.TileType.Swamp] = new Color("566246"),
        [MapData.TileType.Water] = new Color("2f6596"),
        [MapData.TileType.Mountain] = new Color("77706a"),
        [MapData.TileType.Road] = new Color("a58c62"),
    };

    // The image is 64 by 64 tiles, three pixels each.
    private Image _image;
    private ImageTexture _texture;
    private float _refreshIn;
    private bool _dragging;

    private readonly List<(Cell Tile, float Age, Color Colour)> _pings = new();

    /// <summary>Set by <see cref="GameScene"/>.</summary>
    public CameraController Camera { get; set; }

    /// <summary>Set by <see cref="GameScene"/>.</summary>
    public SelectionController Selection { get; set; }

    /// <summary>The minimap colour for a tile type.</summary>
    public static Color TerrainColour(MapData.TileType t) => TerrainColours[t];

    public override void _Ready()
    {
        CustomMinimumSize = new Vector2(MapTiles, MapTiles) * PixelsPerTile;
        MouseFilter = MouseFilterEnum.Stop;
        _image = Image.CreateEmpty(MapTiles * PixelsPerTile, MapTiles * PixelsPerTile, false, Image.Format.Rgb8);
        _texture = ImageTexture.CreateFromImage(_image);
    }

    /// <summary>Places a ring on the map at a tile, for the minimap panel's beacons.</summary>
    public void Ping(Cell tile, Color colour) => _pings.Add((tile, 0f, colour));

    public override void _Process(double delta)
    {
        // The timer starts at zero, so the first frame with a game repaints at once.
        _refreshIn -= (float)delta;
        if (_refreshIn <= 0f)
        {
            Game game = World.Game;
            if (game != null)
            {
                // The timer is reset only once a game exists, so until then every frame tries
                // again.
                _refreshIn = Refresh;
                Repaint(game);
            }
        }

        // Pings fade over two seconds.
        for (var i = _pings.Count - 1; i >= 0; i--)
        {
            (Cell tile, float age, Color colour) = _pings[i];
            age += (float)delta;
            if (age > 2f)
            {
                _pings.RemoveAt(i);
            }
            else
            {
                _pings[i] = (tile, age, colour);
            }
        }

        // Redraw every frame, because pings and the camera box move between the quarter-second
        // terrain repaints.
        QueueRedraw();
    }

    /// <summary>Redraws the terrain picture from the board.</summary>
    private void Repaint(Game game)
    {
        Color[] kingdomColours = new Color[Kingdoms];
        for (var k = 0; k < Kingdoms; k++)
        {
            kingdomColours[k] = Ui.KingdomColour(k);
        }

        for (var y = 0; y < MapTiles; y++)
        {
            for (var x = 0; x < MapTiles; x++)
            {
                var cell = new Cell(x, y);
                Color colour = TerrainColours[game.TerrainAt(cell)];

                // Standing bridges take the road colour.
                Structure s = game.StructureAt(cell);
                if (s != null && s.Kind == StructureKind.Bridge && s.Standing)
                {
                    colour = TerrainColours[MapData.TileType.Road];
                }

                // Claimed ground is shaded with its owner's colour.
                var owner = game.OwnerAt(cell);
                if (owner is >= 0 and < Kingdoms)
                {
                    // Owned tiles mix 55 percent of the owner's colour into the terrain. Owners
                    // outside 0 to 3 leave the terrain colour as it is.
                    colour = colour.Lerp(kingdomColours[owner], 0.55f);
                }

                _image.FillRect(new Rect2I(x * PixelsPerTile, y * PixelsPerTile, PixelsPerTile, PixelsPerTile), colour);
            }
        }

        // Bases are marked in a lighter shade of their kingdom's colour.
        foreach (Base b in game.State.Bases)
        {
            var kingdom = b.Kingdom;
            // Bases whose kingdom is outside 0 to 3 are skipped, since it would index past the
            // colour table.
            if (kingdom is < 0 or >= Kingdoms)
            {
                continue;
            }

            _image.FillRect(new Rect2I(b.Cell.X * PixelsPerTile, b.Cell.Y * PixelsPerTile, PixelsPerTile, PixelsPerTile),
                kingdomColours[b.Kingdom].Lightened(0.45f));
        }

        // The texture keeps the old picture until the changed image is uploaded here.
        _texture.Update(_image);
    }

    /// <summary>Converts a tile to a point on the minimap (in tile units, so it can be a corner too).</summary>
    private Vector2 TileToLocal(Vector2 tile) => tile * (Size.X / MapTiles);

    private Vector2 Middle(Cell c) => TileToLocal(new Vector2(c.X + 0.5f, c.Y + 0.5f));

    private Cell LocalToTile(Vector2 local)
    {
        // Clamping keeps clicks on the far edge in range. At 192 pixels wide, x = 192 gives tile
        // 64, which is held at 63.
        var x = Mathf.Clamp((int)(local.X / Size.X * MapTiles), 0, MapTiles - 1);
        var y = Mathf.Clamp((int)(local.Y / Size.Y * MapTiles), 0, MapTiles - 1);
        return new Cell(x, y);
    }

    public override void _Draw()
    {
        DrawTextureRect(_texture, new Rect2(Vector2.Zero, Size), false);

        Game game = World.Game;
        if (game == null)
        {
            return;
        }

        var scale = Size.X / MapTiles;
        var shadow = new Color(0f, 0f, 0f, 0.7f);

        // Caves that are not sealed.
        foreach (Cave cave in game.State.Caves)
        {
            if (!cave.Sealed)
            {
                DrawCircle(Middle(cave.Cell), scale * 0.9f, new Color("1b1420"));
            }
        }

        // Castles.
        for (var k = 0; k < Kingdoms; k++)
        {
            Cell c = game.Castles[k];
            var lost = !game.KingdomOf(k).Alive;
            // Starting half a tile up and left and spanning two tiles centres a two-by-two square
            // on the castle cell's middle.
            var rect = new Rect2(TileToLocal(new Vector2(c.X - 0.5f, c.Y - 0.5f)), new Vector2(scale * 2f, scale * 2f));
            // A one-pixel larger dark square drawn first gives the castle an outline.
            DrawRect(rect.Grow(1f), shadow, true);
            DrawRect(rect, lost ? new Color(0.4f, 0.4f, 0.4f) : Ui.KingdomColour(k), true);
        }

        // Pieces other than kings.
        foreach (Piece p in game.State.Pieces)
        {
            // Kings are left out here because they are drawn later as diamonds, above the pieces
            // and rings.
            if (p.IsKing)
            {
                continue;
            }
            Dot(p.Tile, p.IsMonster ? new Color("b48ce0") : Ui.KingdomColour(p.Kingdom), scale * 0.75f);
        }

        // Selection rings.
        if (Selection != null)
        {
            foreach (Piece p in Selection.Selected)
            {
                DrawArc(Middle(p.Tile), scale * 1.3f, 0f, Mathf.Tau, 12, Ui.Gold, 1f);
            }
        }

        // Kings on top: a diamond in their colour with a white edge.
        for (var k = 0; k < Kingdoms; k++)
        {
            Piece king = game.KingOf(k);
            if (king == null)
            {
                continue;
            }

            Vector2 c = Middle(king.Tile);
            var r = scale * 1.4f;
            Vector2[] diamond = { c + new Vector2(0, -r), c + new Vector2(r, 0), c + new Vector2(0, r), c + new Vector2(-r, 0) };
            DrawColoredPolygon(diamond, Colors.White);

            // The inner diamond is 1.2 pixels smaller, so the white one shows as its edge.
            var inner = r - 1.2f;
            Vector2[] innerD = { c + new Vector2(0, -inner), c + new Vector2(inner, 0), c + new Vector2(0, inner), c + new Vector2(-inner, 0) };
            DrawColoredPolygon(innerD, Ui.KingdomColour(k));
        }

        // Beacons.
        foreach ((Cell tile, var age, Color col) in _pings)
        {
            // The age wraps each second, so a ping pulses twice in its two-second life. Each pulse
            // grows from 3 to 17 pixels and fades from opaque to clear.
            var t = age % 1f;
            DrawArc(Middle(tile), 3f + 14f * t, 0f, Mathf.Tau, 24, new Color(col, 1f - t), 2f);
        }

        // The camera's view on the plain, drawn as a rectangle.
        if (Camera != null)
        {
            // The area this viewport shows at the current zoom, in world pixels (32 px/tile).
            Vector2 viewSize = Camera.GetViewportRect().Size / Camera.Zoom;
            var topLeft = (Camera.Position - viewSize / 2f) / TilePixels;
            // Clipping to the control keeps the outline inside the minimap when the view reaches
            // past the map edge.
            var rect = new Rect2(TileToLocal(topLeft), viewSize / TilePixels * scale)
                .Intersection(new Rect2(Vector2.Zero, Size));
            DrawRect(rect, new Color(1f, 1f, 1f, 0.9f), false, 1.5f);
        }

        DrawRect(new Rect2(Vector2.Zero, Size), Ui.Edge, false, 1f);
    }

    /// <summary>A dot with a shadow, so it reads against any terrain.</summary>
    private void Dot(Cell tile, Color colour, float radius)
    {
        Vector2 c = Middle(tile);
        DrawCircle(c, radius + 0.8f, new Color(0f, 0f, 0f, 0.6f));
        DrawCircle(c, radius, colour);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // Dragging the camera around.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } button)
        {
            // Pressing starts a drag and releasing ends it. A press also moves the camera at once.
            _dragging = button.Pressed;
            if (button.Pressed)
            {
                LookAt(button.Position);
            }

            // Accepting the event stops the click from reaching the game world behind the minimap.
            AcceptEvent();
        }
        else if (@event is InputEventMouseMotion motion && _dragging)
        {
            LookAt(motion.Position);
            AcceptEvent();
        }

        // Right-click sends the selected pieces to that cell of the map.
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } right
                 && Selection is { Selected: { Count: > 0 } })
        {
            Cell tile = LocalToTile(right.Position);
            // A pending targeted command takes the cell; otherwise the order is left to
            // OrderSmart.
            if (Selection.Targeting is SelectionController.Command cmd)
            {
                Selection.Give(cmd, tile);
            }
            else
            {
                Selection.OrderSmart(tile);
            }

            Ping(tile, Ui.Gold);
            AcceptEvent();
        }
    }

    private void LookAt(Vector2 local)
    {
        // The point becomes a fraction of the minimap, scaled by Board.MapSize.
        Vector2 point = local / Size * Board.MapSize;
        Camera?.JumpTo(point);
    }
}
