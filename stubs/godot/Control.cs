// Stand-in for the Godot engine (GodotSharp 4.4 API): Control, with a simple version of Godot's
// layout (anchors, offsets, grow directions, minimum sizes, size flags) and theme lookup, so that
// every control has a rect and a click reaches the control under it. Nothing is rendered and no
// sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using GodotStub;

namespace Godot;

public partial class Control : CanvasItem
{
    public enum MouseFilterEnum : long { Stop = 0, Pass = 1, Ignore = 2 }
    public enum FocusModeEnum : long { None = 0, Click = 1, All = 2 }
    public enum GrowDirection : long { Begin = 0, End = 1, Both = 2 }

    public enum LayoutPreset : long
    {
        TopLeft = 0, TopRight = 1, BottomLeft = 2, BottomRight = 3, CenterLeft = 4, CenterTop = 5,
        CenterRight = 6, CenterBottom = 7, Center = 8, LeftWide = 9, TopWide = 10, RightWide = 11,
        BottomWide = 12, VcenterWide = 13, HcenterWide = 14, FullRect = 15,
    }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public enum CursorShape : long { Arrow = 0, Ibeam = 1, PointingHand = 2, Cross = 3, Drag = 6, Vsize = 9, Hsize = 10, Move = 13, Help = 16 }

    // Sides: 0 left, 1 top, 2 right, 3 bottom, as Godot numbers them.
    readonly float[] _anchor = new float[4];
    readonly float[] _offset = new float[4];
    Vector2 _pos, _size;
    Vector2 _customMin;
    SizeFlags _sizeH = SizeFlags.Fill, _sizeV = SizeFlags.Fill;
    GrowDirection _growH = GrowDirection.End, _growV = GrowDirection.End;
    Theme _theme;
    StringName _variation = "";
    readonly Dictionary<(ThemeKind, string), object> _overrides = new();
    int _minPass;
    Vector2 _minCache;

    public event Action MouseEntered;
    public event Action MouseExited;
    public event Action FocusEntered;
    public event Action FocusExited;

    public MouseFilterEnum MouseFilter { get; set; } = MouseFilterEnum.Stop;
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.None;
    public string TooltipText { get; set; } = "";
    public CursorShape MouseDefaultCursorShape { get; set; }

    public Vector2 CustomMinimumSize { get => _customMin; set { _customMin = value; Runtime.Invalidate(); } }
    public SizeFlags SizeFlagsHorizontal { get => _sizeH; set { _sizeH = value; Runtime.Invalidate(); } }
    public SizeFlags SizeFlagsVertical { get => _sizeV; set { _sizeV = value; Runtime.Invalidate(); } }
    public GrowDirection GrowHorizontal { get => _growH; set { _growH = value; Runtime.Invalidate(); } }
    public GrowDirection GrowVertical { get => _growV; set { _growV = value; Runtime.Invalidate(); } }
    public Theme Theme { get => _theme; set { _theme = value; Runtime.Invalidate(); } }
    public StringName ThemeTypeVariation { get => _variation; set { _variation = value ?? ""; Runtime.Invalidate(); } }

    public float OffsetLeft { get => _offset[0]; set => SetOffset(0, value); }
    public float OffsetTop { get => _offset[1]; set => SetOffset(1, value); }
    public float OffsetRight { get => _offset[2]; set => SetOffset(2, value); }
    public float OffsetBottom { get => _offset[3]; set => SetOffset(3, value); }

    void SetOffset(int side, float value)
    {
        _offset[side] = value;
        Runtime.Invalidate();
    }

    /// <summary>Its position in its parent (or in the canvas, for a top-level control).</summary>
    public Vector2 Position
    {
        get => _pos;
        set => ComputeOffsets(value, _size);
    }

    public Vector2 Size
    {
        get => _size;
        set
        {
            var min = CombinedMinimumFresh();
            ComputeOffsets(_pos, new Vector2(Math.Max(value.X, min.X), Math.Max(value.Y, min.Y)));
        }
    }

    /// <summary>Its rect in canvas coordinates (screen coordinates inside a canvas layer).</summary>
    public Rect2 GetGlobalRect() => new(GlobalPos, _size);

    internal Vector2 GlobalPos => TopLevel || Parent is not Control parent ? _pos : parent.GlobalPos + _pos;

    /// <summary>Shrinks it to its minimum size, keeping its position.</summary>
    public void ResetSize() => ComputeOffsets(_pos, CombinedMinimumFresh());

    public virtual void _GuiInput(InputEvent @event) { }

    /// <summary>The built-in behaviour of the engine's own controls, after the script's _GuiInput.</summary>
    internal virtual void GuiInputNative(InputEvent e) { }

    /// <summary>The control's own minimum size (Godot's get_minimum_size), before the custom one.</summary>
    internal virtual Vector2 MinimumSize() => Vector2.Zero;

    // ------------------------------------------------------------------ anchors

    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        float left = preset switch
        {
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            LayoutPreset.TopRight or LayoutPreset.BottomRight or LayoutPreset.CenterRight or LayoutPreset.RightWide => 1f,
            _ => 0f,
        };
        float top = preset switch
        {
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            LayoutPreset.BottomLeft or LayoutPreset.BottomRight or LayoutPreset.CenterBottom or LayoutPreset.BottomWide => 1f,
            _ => 0f,
        };
        float right = preset switch
        {
            LayoutPreset.TopLeft or LayoutPreset.BottomLeft or LayoutPreset.CenterLeft or LayoutPreset.LeftWide => 0f,
            LayoutPreset.CenterTop or LayoutPreset.CenterBottom or LayoutPreset.Center or LayoutPreset.VcenterWide => 0.5f,
            _ => 1f,
        };
        float bottom = preset switch
        {
            LayoutPreset.TopLeft or LayoutPreset.TopRight or LayoutPreset.CenterTop or LayoutPreset.TopWide => 0f,
            LayoutPreset.CenterLeft or LayoutPreset.CenterRight or LayoutPreset.Center or LayoutPreset.HcenterWide => 0.5f,
            _ => 1f,
        };
        SetAnchor(0, left, keepOffsets);
        SetAnchor(1, top, keepOffsets);
        SetAnchor(2, right, keepOffsets);
        SetAnchor(3, bottom, keepOffsets);
    }

    /// <summary>As Godot: unless offsets are kept, the edge stays where it was in the parent.</summary>
    void SetAnchor(int side, float anchor, bool keepOffset)
    {
        var parent = ParentAnchorSize();
        float range = side % 2 == 0 ? parent.X : parent.Y;
        int opposite = (side + 2) % 4;
        float previous = _offset[side] + _anchor[side] * range;
        float previousOpposite = _offset[opposite] + _anchor[opposite] * range;
        _anchor[side] = anchor;
        bool crossed = side < 2 ? _anchor[side] > _anchor[opposite] : _anchor[side] < _anchor[opposite];
        if (crossed) _anchor[opposite] = _anchor[side];
        if (!keepOffset)
        {
            _offset[side] = previous - _anchor[side] * range;
            _offset[opposite] = previousOpposite - _anchor[opposite] * range;
        }
        Runtime.Invalidate();
    }

    /// <summary>The size its anchors are fractions of: the parent control's, else the viewport's.</summary>
    internal Vector2 ParentAnchorSize()
    {
        if (!IsInsideTree()) return Vector2.Zero;
        if (!TopLevel && Parent is Control parent) return parent._size;
        for (var n = Parent; n != null; n = n.Parent)
            if (n is Window w && !w.IsRoot) return w.Size;
        return GetViewport()?.GetVisibleRect().Size ?? Vector2.Zero;
    }

    void ComputeOffsets(Vector2 pos, Vector2 size)
    {
        var parent = ParentAnchorSize();
        _offset[0] = pos.X - _anchor[0] * parent.X;
        _offset[1] = pos.Y - _anchor[1] * parent.Y;
        _offset[2] = pos.X + size.X - _anchor[2] * parent.X;
        _offset[3] = pos.Y + size.Y - _anchor[3] * parent.Y;
        SetRect(pos, size);
        Runtime.Invalidate();
    }

    // ------------------------------------------------------------------ layout

    /// <summary>The larger of its own and its custom minimum size, worked out once per layout pass.</summary>
    internal Vector2 CombinedMinimum()
    {
        if (_minPass == GuiLayout.Pass) return _minCache;
        var own = MinimumSize();
        _minCache = new Vector2(Math.Max(own.X, _customMin.X), Math.Max(own.Y, _customMin.Y));
        _minPass = GuiLayout.Pass;
        return _minCache;
    }

    Vector2 CombinedMinimumFresh()
    {
        GuiLayout.Pass++;
        return CombinedMinimum();
    }

    internal void SetRect(Vector2 pos, Vector2 size)
    {
        if (_pos == pos && _size == size) return;
        bool resized = _size != size;
        _pos = pos;
        _size = size;
        if (resized) QueueRedraw();
    }

    /// <summary>Its rect from its anchors and offsets in a parent of that size, at least its minimum size.</summary>
    internal void PlaceByAnchors(Vector2 parent)
    {
        var pos = new Vector2(_offset[0] + _anchor[0] * parent.X, _offset[1] + _anchor[1] * parent.Y);
        var size = new Vector2(_offset[2] + _anchor[2] * parent.X, _offset[3] + _anchor[3] * parent.Y) - pos;
        var min = CombinedMinimum();
        if (min.X > size.X)
        {
            if (_growH == GrowDirection.Begin) pos.X += size.X - min.X;
            else if (_growH == GrowDirection.Both) pos.X += 0.5f * (size.X - min.X);
            size.X = min.X;
        }
        if (min.Y > size.Y)
        {
            if (_growV == GrowDirection.Begin) pos.Y += size.Y - min.Y;
            else if (_growV == GrowDirection.Both) pos.Y += 0.5f * (size.Y - min.Y);
            size.Y = min.Y;
        }
        SetRect(pos, size);
    }

    /// <summary>Lays out its children: a container sorts them, anything else places them by anchors.</summary>
    internal void ArrangeChildren()
    {
        if (this is Container container) container.SortChildren();
        foreach (var child in Children)
        {
            if (child is not Control c || c.TopLevel) continue;
            if (this is not Container) c.PlaceByAnchors(_size);
            c.ArrangeChildren();
        }
    }

    internal bool HasPoint(Vector2 local) => new Rect2(Vector2.Zero, _size).HasPoint(local);

    // ------------------------------------------------------------------ focus and events

    public void GrabFocus()
    {
        if (FocusMode == FocusModeEnum.None || !IsInsideTree()) return;
        GetViewport()?.SetFocus(this);
    }

    public bool HasFocus() => GetViewport() is { } v && v.Focused == this;

    /// <summary>Marks the event handled: it goes no further, to parents or to _UnhandledInput.</summary>
    public void AcceptEvent() => Runtime.AcceptInput();

    internal void RaiseMouseEntered() => Runtime.Raise(MouseEntered);
    internal void RaiseMouseExited() => Runtime.Raise(MouseExited);
    internal void RaiseFocusEntered() { Runtime.Raise(FocusEntered); QueueRedraw(); }
    internal void RaiseFocusExited() { Runtime.Raise(FocusExited); QueueRedraw(); }

    internal override void OnExitingTree()
    {
        if (GetViewport() is { } v) v.ForgetControl(this);
    }

    // ------------------------------------------------------------------ theme

    public void AddThemeColorOverride(StringName name, Color color) => Override(ThemeKind.Color, name, color);
    public void AddThemeConstantOverride(StringName name, int constant) => Override(ThemeKind.Constant, name, constant);
    public void AddThemeFontOverride(StringName name, Font font) => Override(ThemeKind.Font, name, font);
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => Override(ThemeKind.FontSize, name, fontSize);
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => Override(ThemeKind.StyleBox, name, stylebox);

    void Override(ThemeKind kind, string name, object value)
    {
        _overrides[(kind, name)] = value;
        Runtime.Invalidate();
        QueueRedraw();
    }

    /// <summary>The override, else the item from the nearest themes up the tree, by type variation then class.</summary>
    internal object ThemeItem(ThemeKind kind, string name, string type = null)
    {
        if (type == null && _overrides.TryGetValue((kind, name), out var value)) return value;
        return ThemeLookup.Find(this, kind, name, type ?? _variation, ClassName);
    }

    internal int ThemeConstant(string name, int fallback) => ThemeItem(ThemeKind.Constant, name) is int i ? i : fallback;
    internal StyleBox ThemeStyleBox(string name) => ThemeItem(ThemeKind.StyleBox, name) as StyleBox;
    internal int ThemeFontSize() => ThemeItem(ThemeKind.FontSize, "font_size") is int i ? i : ThemeLookup.DefaultFontSize(this);

    /// <summary>The size of text in this control's font size (a fixed width per character).</summary>
    internal Vector2 TextSize(string text) => TextMetrics.Size(text, ThemeFontSize());

    /// <summary>The four content margins (left, top, right, bottom) of a stylebox, or zero without one.</summary>
    internal static (float L, float T, float R, float B) Margins(StyleBox box) =>
        box == null ? (0, 0, 0, 0) : (box.Margin(0), box.Margin(1), box.Margin(2), box.Margin(3));
}

internal enum ThemeKind { Color, Constant, Font, FontSize, StyleBox }

/// <summary>Godot's theme lookup: themes of the Control and Window ancestors, nearest first.</summary>
internal static class ThemeLookup
{
    internal static object Find(Node from, ThemeKind kind, string name, string variation, string className)
    {
        var themes = Themes(from);
        var types = new List<string>();
        for (string v = variation; !string.IsNullOrEmpty(v) && !types.Contains(v); v = BaseOf(themes, v)) types.Add(v);
        for (var t = TypeOf(className); t != null && t != typeof(Node); t = t.BaseType) types.Add(t.Name);
        foreach (var theme in themes)
            foreach (var type in types)
                if (theme.TryGet(kind, type, name, out var value)) return value;
        return null;
    }

    internal static int DefaultFontSize(Node from)
    {
        foreach (var theme in Themes(from))
            if (theme.DefaultFontSize > 0) return theme.DefaultFontSize;
        return 16;
    }

    static List<Theme> Themes(Node from)
    {
        var themes = new List<Theme>();
        for (var n = from; n is Control or Window; n = n.Parent)
        {
            var theme = n is Control c ? c.Theme : ((Window)n).Theme;
            if (theme != null) themes.Add(theme);
        }
        return themes;
    }

    static string BaseOf(List<Theme> themes, string variation)
    {
        foreach (var theme in themes)
            if (theme.VariationBase(variation) is { } b) return b;
        return null;
    }

    static Type TypeOf(string className) => typeof(Node).Assembly.GetType("Godot." + className);
}

/// <summary>Text has no real font here: a fixed width per character and a line height per size.</summary>
internal static class TextMetrics
{
    internal static float CharWidth(int fontSize) => fontSize * 0.55f;
    internal static float LineHeight(int fontSize) => MathF.Ceiling(fontSize * 1.4f);

    internal static Vector2 Size(string text, int fontSize)
    {
        var lines = (text ?? "").Split('\n');
        int longest = 0;
        foreach (var line in lines) longest = Math.Max(longest, line.Length);
        return new Vector2(longest * CharWidth(fontSize), lines.Length * LineHeight(fontSize));
    }

    /// <summary>Lines of text wrapped at word breaks to a width.</summary>
    internal static int WrappedLines(string text, int fontSize, float width)
    {
        int perLine = Math.Max(1, (int)(width / CharWidth(fontSize)));
        int lines = 0;
        foreach (var paragraph in (text ?? "").Split('\n'))
        {
            int used = 0;
            lines++;
            foreach (var word in paragraph.Split(' '))
            {
                int need = used == 0 ? word.Length : used + 1 + word.Length;
                if (need > perLine && used > 0) { lines++; used = word.Length; }
                else used = need;
                while (used > perLine) { lines++; used -= perLine; }
            }
        }
        return lines;
    }
}

/// <summary>The layout pass: every control tree hanging from a non-control (or top-level) is placed.</summary>
internal static class GuiLayout
{
    internal static int Pass = 1;

    internal static void Run(Window root)
    {
        Pass++;
        foreach (var c in Roots(root, intoWindows: true))
        {
            // A popup panel's controls fill it, inside its panel's margins.
            if (c.Parent is PopupPanel panel && !c.TopLevel)
            {
                var (l, t, r, b) = panel.Insets;
                var min = c.CombinedMinimum();
                c.SetRect(new Vector2(l, t), new Vector2(Math.Max(min.X, panel.Size.X - l - r), Math.Max(min.Y, panel.Size.Y - t - b)));
            }
            else c.PlaceByAnchors(c.ParentAnchorSize());
            c.ArrangeChildren();
        }
    }

    /// <summary>Controls whose parent is not a control, or that are top-level, in tree order.</summary>
    internal static List<Control> Roots(Node from, bool intoWindows)
    {
        var roots = new List<Control>();
        void Walk(Node n)
        {
            foreach (var child in n.Children)
            {
                if (child is Window && !intoWindows) continue;
                if (child is Control c && (c.TopLevel || n is not Control)) roots.Add(c);
                Walk(child);
            }
        }
        Walk(from);
        return roots;
    }
}
