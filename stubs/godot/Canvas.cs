// Stand-in for the Godot engine (GodotSharp 4.4 API): canvas items (CanvasItem, Node2D, Sprite2D,
// Camera2D, TileMapLayer and its TileSet) and CanvasLayer. Nothing is rendered and no sound is
// played anywhere in this stand-in: the Draw* calls do nothing, but _Draw runs whenever a redraw
// was queued, so drawing code executes.
using System;
using System.Collections.Generic;
using GodotStub;

namespace Godot;

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum : long { ParentNode = 0, Nearest = 1, Linear = 2 }

    bool _visible = true;
    bool _topLevel;
    internal bool RedrawQueued;

    public event Action Draw;
    public event Action VisibilityChanged;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Runtime.Invalidate();
            if (value) RedrawAll(this);
            Runtime.Raise(VisibilityChanged);
        }
    }

    /// <summary>Something came into view: every canvas item in it draws again.</summary>
    internal static void RedrawAll(Node from)
    {
        if (from is CanvasItem item) item.QueueRedraw();
        foreach (var child in from.Children) RedrawAll(child);
    }

    public Color Modulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }

    /// <summary>Placed in the canvas directly rather than under its parent.</summary>
    public bool TopLevel
    {
        get => _topLevel;
        set { _topLevel = value; Runtime.Invalidate(); }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Visible itself, through its canvas-item parents, and its canvas layer or window.</summary>
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        Node n = this;
        while (n is CanvasItem ci)
        {
            if (!ci._visible) return false;
            n = ci.Parent;
        }
        for (; n != null; n = n.Parent)
        {
            if (n is CanvasLayer layer) return layer.Visible;
            if (n is Window w) return w.Visible;
        }
        return true;
    }

    public void QueueRedraw()
    {
        if (RedrawQueued) return;
        RedrawQueued = true;
        Runtime.QueueRedraw(this);
    }

    /// <summary>Runs the queued redraw: the draw signal, then _Draw (only while visible).</summary>
    internal void Redraw()
    {
        RedrawQueued = false;
        if (!IsVisibleInTree()) return;
        Runtime.Raise(Draw);
        Runtime.Guard(_Draw);
    }

    public virtual void _Draw() { }

    internal override void OnEnteredTree() => QueueRedraw();

    /// <summary>The canvas layer this item draws in, or null for the viewport's own canvas.</summary>
    internal CanvasLayer CanvasLayer
    {
        get
        {
            for (var n = Parent; n != null && n is not Window; n = n.Parent)
                if (n is CanvasLayer layer) return layer;
            return null;
        }
    }

    public Rect2 GetViewportRect() => GetViewport()?.GetVisibleRect() ?? new Rect2();

    /// <summary>Its layer's transform, or the viewport's canvas transform (the camera's).</summary>
    public Transform2D GetCanvasTransform()
    {
        if (CanvasLayer is { } layer) return layer.Transform;
        return GetViewport()?.GetCanvasTransform() ?? Transform2D.Identity;
    }

    // Drawing: recorded nowhere, since nothing is rendered.
    public void DrawArc(Vector2 center, float radius, float startAngle, float endAngle, int pointCount, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawCircle(Vector2 position, float radius, Color color) { }
    public void DrawColoredPolygon(Vector2[] points, Color color, Vector2[] uvs = null, Texture2D texture = null) { }
    public void DrawDashedLine(Vector2 from, Vector2 to, Color color, float width = -1f, float dash = 2f, bool aligned = true, bool antialiased = false) { }
    public void DrawLine(Vector2 from, Vector2 to, Color color, float width = -1f, bool antialiased = false) { }
    public void DrawRect(Rect2 rect, Color color, bool filled = true, float width = -1f, bool antialiased = false) { }
    public void DrawSetTransform(Vector2 position, float rotation = 0f, Vector2? scale = null) { }
    public void DrawString(Font font, Vector2 pos, string text, HorizontalAlignment alignment = HorizontalAlignment.Left, float width = -1f, int fontSize = 16, Color? modulate = null) { }
    public void DrawStyleBox(StyleBox styleBox, Rect2 rect) { }
    public void DrawTextureRect(Texture2D texture, Rect2 rect, bool tile, Color? modulate = null, bool transpose = false) { }
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    internal float Rotation;
    public Vector2 Scale { get; set; } = Vector2.One;

    public float RotationDegrees
    {
        get => Rotation * 180f / MathF.PI;
        set => Rotation = Mathf.DegToRad(value);
    }
}

public partial class Sprite2D : Node2D
{
    Texture2D _texture;

    public Texture2D Texture
    {
        get => _texture;
        set { _texture = value; QueueRedraw(); }
    }

    public int Hframes { get; set; } = 1;
    public int Vframes { get; set; } = 1;
    public int Frame { get; set; }
}

/// <summary>The view: its position is the centre of the screen, Zoom 2 shows things twice as big.</summary>
public partial class Camera2D : Node2D
{
    public Vector2 Zoom { get; set; } = Vector2.One;
    public Vector2 Offset { get; set; }
    internal bool Enabled = true;
    public int LimitLeft { get; set; } = -10000000;
    public int LimitTop { get; set; } = -10000000;
    public int LimitRight { get; set; } = 10000000;
    public int LimitBottom { get; set; } = 10000000;

    public void MakeCurrent()
    {
        if (GetViewport() is { } v) v.Camera = this;
    }

    internal override void OnEnteredTree()
    {
        base.OnEnteredTree();
        if (Enabled && GetViewport() is { Camera: null } v) v.Camera = this;
    }

    internal override void OnExitingTree()
    {
        if (GetViewport() is { } v && v.Camera == this) v.Camera = null;
    }

    /// <summary>Puts the camera's position (plus offset) at the centre of the viewport.</summary>
    internal Transform2D ViewTransform(Vector2 viewportSize)
    {
        var centre = Position + Offset;
        return new Transform2D(Zoom.X, 0, 0, Zoom.Y, viewportSize.X / 2f - centre.X * Zoom.X, viewportSize.Y / 2f - centre.Y * Zoom.Y);
    }
}

/// <summary>A canvas drawn in screen space over (or under) the viewport's own, by Layer order.</summary>
public partial class CanvasLayer : Node
{
    bool _visible = true;

    public event Action VisibilityChanged;

    public int Layer { get; set; } = 1;
    public Vector2 Offset { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Runtime.Invalidate();
            if (value) CanvasItem.RedrawAll(this);
            Runtime.Raise(VisibilityChanged);
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    internal Transform2D Transform => new(Scale.X, 0, 0, Scale.Y, Offset.X, Offset.Y);
}

public partial class TileMapLayer : Node2D
{
    readonly Dictionary<Vector2I, (int Source, Vector2I Atlas)> _cells = new();

    public TileSet TileSet { get; set; }

    /// <summary>Sets a cell to a tile of a source; source -1 erases it.</summary>
    public void SetCell(Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        if (sourceId < 0) _cells.Remove(coords);
        else _cells[coords] = (sourceId, atlasCoords ?? new Vector2I(-1, -1));
    }
}

public partial class TileSet : Resource
{
    readonly Dictionary<int, TileSetSource> _sources = new();

    public Vector2I TileSize { get; set; } = new(16, 16);

    public int AddSource(TileSetSource source, int atlasSourceIdOverride = -1)
    {
        int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : _sources.Count;
        _sources[id] = source;
        return id;
    }
}

public partial class TileSetSource : Resource { }

public partial class TileSetAtlasSource : TileSetSource
{
    readonly HashSet<Vector2I> _tiles = new();

    public Texture2D Texture { get; set; }
    public Vector2I TextureRegionSize { get; set; } = new(16, 16);

    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => _tiles.Add(atlasCoords);
}
