/*
 * Mirrors the simulation state of the current match into Godot nodes each frame, reading the state
 * and never writing it. When the current Game differs from the last one built, Rebuild resets the
 * terrain cache and places the castle sprites; this must happen before the sync steps, which rely
 * on the cache and the castles it sets up. Each frame then redraws only the terrain cells that
 * changed, refreshes the overlay and castle tint, and updates village, structure, cave and piece
 * views. These views are kept in dictionaries keyed by cell or piece id and are created the first
 * time they are seen. Villages, structures and pieces that are no longer in the state are freed.
 */
using System.Collections.Generic;
using Godot;
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Sim;

/// <summary>
/// Turns the simulation's game state into Godot nodes, one frame at a time.
///
/// Terrain is drawn onto the TileMapLayer in World.tscn. Villages, castles,
/// caves, bridges and fences are sprites, and every piece is a PieceView.
///
/// Everything here is a view. The state itself is authoritative in Monarch.Core.
/// </summary>
public partial class World : Node2D
{
    /// <summary>
    /// A terrain value t is drawn with the texture at index t, because BuildTileSet registers each
    /// texture as tile source id t.
    /// </summary>
    static readonly string[] TerrainTextures = { "grass", "forest", "swamp", "water", "mountain", "road" };

    TileMapLayer _terrainLayer;
    /// <summary>
    /// Holds the last terrain value drawn for each cell index. It starts empty and is sized by
    /// Rebuild, which always runs before the first SyncTerrain because _built starts null.
    /// </summary>
    int[] _drawnTerrain = System.Array.Empty<int>();
    TerritoryOverlay _overlay;
    Node2D _castlesNode, _basesNode, _structuresNode, _piecesNode;
    readonly Dictionary<int, PieceView> _pieces = new();
    readonly Dictionary<Cell, Sprite2D> _bases = new();
    readonly Dictionary<Cell, Sprite2D> _structures = new();
    readonly Dictionary<Cell, Sprite2D> _caves = new();
    /// <summary>
    /// Holds one sprite per kingdom, created once and reused across matches.
    /// </summary>
    readonly Sprite2D[] _castles = new Sprite2D[4];
    Game _built;

    public static Game Game => Net.Instance.Match?.Game;
    /// <summary>
    /// Returns null when no view exists for the id.
    /// </summary>
    public Vector2? PositionOf(int pieceId) => _pieces.TryGetValue(pieceId, out var piece) ? piece.Position : null;

    public override void _Ready()
    {
        _terrainLayer = GetNode<TileMapLayer>("TileMapLayer_Terrain");
        _overlay = GetNode<TerritoryOverlay>("TerritoryOverlay");
        _castlesNode = GetNode<Node2D>("EntityLayer/Castles");
        _basesNode = GetNode<Node2D>("EntityLayer/Villages");
        _structuresNode = GetNode<Node2D>("EntityLayer/Structures");
        _piecesNode = GetNode<Node2D>("EntityLayer/Units");
        BuildTileSet();
    }

    public override void _Process(double delta)
    {
        var game = Game;
        if (game is null) return;                   // between matches

        // Rebuild must come first, since SyncTerrain indexes _drawnTerrain and SyncCastles reads
        // _castles, and Rebuild sets up both.
        if (game != _built) Rebuild(game);

        SyncTerrain(game);
        _overlay.Sync(game);
        SyncCastles(game);
        SyncBases(game);
        SyncStructures(game);
        SyncCaves(game);
        SyncPieces(game, (float)delta);
    }

    void BuildTileSet()
    {
        var tileSize = new Vector2I(Board.TileSize, Board.TileSize);
        // Each terrain texture becomes its own atlas source holding a single tile at atlas
        // coordinate (0,0).
        var tileSet = new TileSet { TileSize = tileSize };
        for (var t = 0; t < TerrainTextures.Length; t++)
        {
            var source = new TileSetAtlasSource
            {
                Texture = GD.Load<Texture2D>($"res://assets/terrain/{TerrainTextures[t]}.png"),
                TextureRegionSize = tileSize,
            };
            source.CreateTile(Vector2I.Zero);
            tileSet.AddSource(source, t);
        }
        _terrainLayer.TileSet = tileSet;
    }

    // A new match: redraw all terrain and place one castle per kingdom.
    void Rebuild(Game game)
    {
        _built = game;
        _drawnTerrain = new int[game.State.Terrain.Length];
        // Filling with -1 makes every cell differ from any source id, which is 0 or higher, so the
        // first SyncTerrain draws the whole map.
        System.Array.Fill(_drawnTerrain, -1);

        for (var k = 0; k < 4; k++)
        {
            if (_castles[k] is null)
            {
                _castles[k] = new Sprite2D { Texture = Factions.Theme(k)?.CastleTexture };
                _castlesNode.AddChild(_castles[k]);
            }
            _castles[k].Position = Board.Center(game.Castles[k]);
        }
    }

    void SyncTerrain(Game game)
    {
        var terrain = game.State.Terrain;
        for (var i = 0; i < terrain.Length; i++)
        {
            // Only changed cells reach SetCell; for example, a cell going from 1 to 5 is redrawn
            // with the road texture.
            if (_drawnTerrain[i] == terrain[i]) continue;

            _drawnTerrain[i] = terrain[i];
            _terrainLayer.SetCell(Board.ToVector2I(MapData.CellAt(i)), terrain[i], Vector2I.Zero);
        }
    }

    // A wiped kingdom's castle stays on the map, greyed out.
    void SyncCastles(Game game)
    {
        for (var k = 0; k < 4; k++)
            _castles[k].Modulate = game.State.Kingdoms[k].Alive ? Colors.White : new Color(0.55f, 0.55f, 0.55f);
    }

    void SyncBases(Game game)
    {
        // Cells seen this frame; any dictionary entry not among them is freed by RemoveMissing.
        var seen = new HashSet<Cell>();
        foreach (var b in game.State.Bases)
        {
            seen.Add(b.Cell);
            if (!_bases.TryGetValue(b.Cell, out var sprite))
            {
                sprite = new Sprite2D { Position = Board.Center(b.Cell) };
                _basesNode.AddChild(sprite);
                _bases[b.Cell] = sprite;
            }
            var texture = Factions.Theme(b.Kingdom)?.VillageTexture;
            // The texture follows the owning kingdom, so a change of owner switches it. A kingdom
            // with no theme gives a null texture.
            if (sprite.Texture != texture) sprite.Texture = texture;
        }
        RemoveMissing(_bases, seen);
    }

    void SyncStructures(Game game)
    {
        var seen = new HashSet<Cell>();
        foreach (var s in game.State.Structures)
        {
            seen.Add(s.Cell);
            if (!_structures.TryGetValue(s.Cell, out var sprite))
            {
                // Any kind other than Bridge uses the fence image.
                var name = s.Kind == StructureKind.Bridge ? "bridge" : "fence";
                sprite = new Sprite2D
                {
                    Texture = GD.Load<Texture2D>($"res://assets/objects/{name}.png"),
                    Position = Board.Center(s.Cell),
                    RotationDegrees = s.Rotated ? 90 : 0,
                };
                _structuresNode.AddChild(sprite);
                _structures[s.Cell] = sprite;
            }
            // Broken wins over Standing; a structure that is neither is drawn at 35% opacity.
            sprite.Modulate = s.Broken ? new Color(0.6f, 0.35f, 0.3f, 0.7f)
                            : s.Standing ? Colors.White
                            : new Color(1, 1, 1, 0.35f);
        }
        RemoveMissing(_structures, seen);
    }

    void SyncCaves(Game game)
    {
        foreach (var c in game.State.Caves)
        {
            if (!_caves.TryGetValue(c.Cell, out var sprite))
            {
                sprite = new Sprite2D { Position = Board.Center(c.Cell) };
                _structuresNode.AddChild(sprite);
                _caves[c.Cell] = sprite;
            }
            var path = c.Sealed ? "res://assets/objects/cave_sealed.png" : "res://assets/objects/cave.png";
            // Comparing resource paths avoids calling GD.Load every frame; the texture is loaded
            // only when the sealed state flips.
            if (sprite.Texture?.ResourcePath != path) sprite.Texture = GD.Load<Texture2D>(path);
        }
    }

    void SyncPieces(Game game, float delta)
    {
        // The tick length at the current match speed is passed to each view along with the frame
        // delta.
        var tick = (float)Rules.TickSeconds(Net.Instance.Match.Speed);
        var seen = new HashSet<int>();
        foreach (var piece in game.State.Pieces)
        {
            seen.Add(piece.Id);
            if (!_pieces.TryGetValue(piece.Id, out var view))
            {
                // A new view starts at its tile's center, and Show updates it from then on.
                view = new PieceView { Position = Board.Center(piece.Tile) };
                _piecesNode.AddChild(view);
                _pieces[piece.Id] = view;
            }
            view.Show(piece, tick, delta);
        }

        // Ids are collected first because the dictionary can't be changed while its keys are being
        // enumerated. The list is only allocated when something is actually gone.
        List<int> gone = null;
        foreach (var id in _pieces.Keys) if (!seen.Contains(id)) (gone ??= new()).Add(id);
        if (gone is null) return;
        foreach (var id in gone) { _pieces[id].QueueFree(); _pieces.Remove(id); }
    }

    /// <summary>
    /// Frees and unregisters every sprite whose cell is not in seen, collecting the keys before
    /// removing them.
    /// </summary>
    static void RemoveMissing(Dictionary<Cell, Sprite2D> sprites, HashSet<Cell> seen)
    {
        List<Cell> gone = null;
        foreach (var c in sprites.Keys) if (!seen.Contains(c)) (gone ??= new()).Add(c);
        if (gone is null) return;
        foreach (var c in gone) { sprites[c].QueueFree(); sprites.Remove(c); }
    }
}
