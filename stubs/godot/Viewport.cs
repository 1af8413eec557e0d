// Stand-in for the Godot engine (GodotSharp 4.4 API): Viewport and Window (the root window and
// the embedded popups: PopupPanel, PopupMenu), and the input dispatch in Godot's order: _Input on
// nodes, then the GUI (the control under the pointer, or the focused one for keys, bubbling up
// through parents whose MouseFilter is Pass), then _UnhandledInput; each stage stops once the
// event is handled. Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using GodotStub;

namespace Godot;

public partial class Viewport : Node
{
    internal Camera2D Camera;
    internal Control Focused;
    internal Vector2 MousePos;
    Control _mouseFocus;
    Control _hovered;
    int _buttonsDown;

    public Vector2 GetMousePosition() => MousePos;

    public Rect2 GetVisibleRect() => new(Vector2.Zero, ViewSize);

    internal virtual Vector2 ViewSize => Runtime.ViewportSize;

    public void SetInputAsHandled() => Runtime.InputHandled = true;

    /// <summary>The control under the pointer that takes the mouse, or null over the bare canvas.</summary>
    public Control GuiGetHoveredControl() => Valid(_hovered) ? _hovered : null;

    /// <summary>Canvas to screen: the current camera's view, or nothing without a camera.</summary>
    public Transform2D GetCanvasTransform() =>
        Camera != null && Camera.IsInsideTree() ? Camera.ViewTransform(ViewSize) : Transform2D.Identity;

    public Camera2D GetCamera2D() => Camera;

    static bool Valid(Control c) => c != null && !c.Freed && c.IsVisibleInTree();

    internal void SetFocus(Control c)
    {
        if (Focused == c) return;
        var old = Focused;
        Focused = c;
        if (Valid(old)) old.RaiseFocusExited();
        c?.RaiseFocusEntered();
    }

    /// <summary>A popup took the pointer: presses held on a control here are forgotten.</summary>
    internal void DropMouseFocus()
    {
        _mouseFocus = null;
        _buttonsDown = 0;
    }

    internal void ForgetControl(Control c)
    {
        if (Focused == c) Focused = null;
        if (_mouseFocus == c) _mouseFocus = null;
        if (_hovered == c) _hovered = null;
    }

    // ------------------------------------------------------------------ dispatch

    /// <summary>_Input, the GUI, then _UnhandledInput, for the nodes of this viewport.</summary>
    internal void Dispatch(InputEvent e)
    {
        CallNodes(e, unhandled: false);
        if (Runtime.InputHandled) return;
        GuiInput(e);
        if (Runtime.InputHandled) return;
        CallNodes(e, unhandled: true);
    }

    /// <summary>Deepest node first (the reverse of tree order), skipping those that can't process.</summary>
    void CallNodes(InputEvent e, bool unhandled)
    {
        var nodes = new List<Node>();
        void Walk(Node n)
        {
            nodes.Add(n);
            foreach (var c in n.Children)
                if (c is not Window) Walk(c);
        }
        Walk(this);
        for (int i = nodes.Count - 1; i >= 0 && !Runtime.InputHandled; i--)
        {
            var n = nodes[i];
            if (!n.CanProcess()) continue;
            if (unhandled) Runtime.Guard(() => n._UnhandledInput(e));
            else Runtime.Guard(() => n._Input(e));
        }
    }

    void GuiInput(InputEvent e)
    {
        switch (e)
        {
            case InputEventMouseButton mb when mb.Pressed:
                if (!Valid(_mouseFocus)) _mouseFocus = null;
                if (_mouseFocus == null)
                {
                    _mouseFocus = ControlAt(mb.Position);
                    if (_mouseFocus == null) return;
                }
                _buttonsDown |= 1 << (int)mb.ButtonIndex;
                if (mb.ButtonIndex == MouseButton.Left && _mouseFocus.FocusMode != Control.FocusModeEnum.None && Focused != _mouseFocus)
                    _mouseFocus.GrabFocus();
                if (CallGui(_mouseFocus, mb)) SetInputAsHandled();
                break;
            case InputEventMouseButton mb:
            {
                _buttonsDown &= ~(1 << (int)mb.ButtonIndex);
                var target = _mouseFocus;
                if (_buttonsDown == 0) _mouseFocus = null;
                if (target == null || target.Freed || !target.IsInsideTree()) return;
                if (CallGui(target, mb)) SetInputAsHandled();
                break;
            }
            case InputEventMouseMotion mm:
            {
                Hover(ControlAt(mm.Position));
                var target = Valid(_mouseFocus) ? _mouseFocus : _hovered;
                if (target != null && CallGui(target, mm)) SetInputAsHandled();
                break;
            }
            case InputEventGesture gesture:
            {
                var target = ControlAt(gesture.Position);
                if (target != null && CallGui(target, gesture)) SetInputAsHandled();
                break;
            }
            default:
                if (Valid(Focused)) CallGui(Focused, e);
                break;
        }
    }

    /// <summary>
    /// Godot's _gui_call_input: the control's _GuiInput (and its built-in reaction), then up through
    /// its parents until the event is accepted or a control that stops the mouse is reached.
    /// True when the event was stopped.
    /// </summary>
    bool CallGui(Control control, InputEvent e)
    {
        bool pointer = e is InputEventMouseButton or InputEventMouseMotion;
        bool scroll = e is InputEventMouseButton { ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown };
        Vector2 screen = e is InputEventMouse m ? m.Position : e is InputEventGesture g ? g.Position : default;
        CanvasItem item = control;
        while (item != null)
        {
            if (item is Control c)
            {
                var local = e.Copy();
                if (pointer || e is InputEventGesture) local.MoveTo(CanvasPoint(c, screen) - c.GlobalPos);
                if (c.MouseFilter != Control.MouseFilterEnum.Ignore)
                {
                    Runtime.Guard(() => c._GuiInput(local));
                    if (!Runtime.InputHandled && c.IsInsideTree()) c.GuiInputNative(local);
                }
                if (!c.IsInsideTree() || c.TopLevel) break;
                if (Runtime.InputAccepted) return true;
                // Wheel events pass on even through controls that stop the mouse, as Godot's do.
                if (c.MouseFilter == Control.MouseFilterEnum.Stop && pointer && !scroll) return true;
            }
            if (Runtime.InputHandled) break;
            item = item.Parent as CanvasItem;
        }
        return false;
    }

    void Hover(Control c)
    {
        if (!Valid(_hovered)) _hovered = null;
        if (c == _hovered) return;
        var old = _hovered;
        _hovered = c;
        old?.RaiseMouseExited();
        c?.RaiseMouseEntered();
    }

    /// <summary>Looks again at what is under a still pointer, as the GUI changes under it.</summary>
    internal void RefreshHover() => Hover(ControlAt(MousePos));

    /// <summary>A screen point in the canvas of the control: through its layer, or the camera.</summary>
    internal Vector2 CanvasPoint(Control c, Vector2 screen)
    {
        if (this is Window { IsRoot: false }) return screen;
        if (c.CanvasLayer is { } layer) return layer.Transform.AffineInverse() * screen;
        return GetCanvasTransform().AffineInverse() * screen;
    }

    /// <summary>The topmost visible control under a point that takes the mouse (by layer, then tree order).</summary>
    internal Control ControlAt(Vector2 screen)
    {
        var roots = GuiLayout.Roots(this, intoWindows: false);
        var order = roots.Select((c, i) => (c, i)).OrderBy(x => x.c.CanvasLayer?.Layer ?? 0).ThenBy(x => x.i).Select(x => x.c).ToList();
        for (int i = order.Count - 1; i >= 0; i--)
        {
            var root = order[i];
            if (!root.IsVisibleInTree()) continue;
            var hit = ControlAt(root, CanvasPoint(root, screen));
            if (hit != null) return hit;
        }
        return null;
    }

    static Control ControlAt(Control c, Vector2 point)
    {
        if (!c.Visible) return null;
        bool inside = c.HasPoint(point - c.GlobalPos);
        if (inside || c is not ScrollContainer)
        {
            for (int i = c.Children.Count - 1; i >= 0; i--)
            {
                if (c.Children[i] is not Control child || child.TopLevel) continue;
                var hit = ControlAt(child, point);
                if (hit != null) return hit;
            }
        }
        return inside && c.MouseFilter != Control.MouseFilterEnum.Ignore ? c : null;
    }
}

public partial class Window : Viewport
{
    bool _visible = true;
    Vector2I _size = new(100, 100);

    internal bool IsRoot;

    public event Action VisibilityChanged;

    public Vector2I Position { get; set; }
    public Vector2I Size { get => _size; set { _size = value; Runtime.Invalidate(); } }
    public Theme Theme { get; set; }
    public StringName ThemeTypeVariation { get; set; } = "";

    internal override Vector2 ViewSize => IsRoot ? Runtime.ViewportSize : (Vector2)_size;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Runtime.Invalidate();
            UpdateOpenPopups();
            Runtime.Raise(VisibilityChanged);
        }
    }

    public void Show() => Visible = true;
    public void Hide() => Visible = false;

    /// <summary>Shows it as a popup over everything, at the rect's position and at least its size.</summary>
    public void Popup(Rect2I? rect = null)
    {
        if (rect is { } r && r != new Rect2I())
        {
            Position = r.Position;
            Size = r.Size;
        }
        var min = ContentMinimum();
        Size = new Vector2I(Math.Max(_size.X, (int)MathF.Ceiling(min.X)), Math.Max(_size.Y, (int)MathF.Ceiling(min.Y)));
        // Kept inside the screen, as Godot keeps popups inside their parent viewport.
        var screen = Runtime.ViewportSize;
        Position = new Vector2I(
            Math.Clamp(Position.X, 0, Math.Max(0, (int)screen.X - _size.X)),
            Math.Clamp(Position.Y, 0, Math.Max(0, (int)screen.Y - _size.Y)));
        if (Visible) UpdateOpenPopups();
        else Visible = true;
    }

    /// <summary>A shown popup goes on top of the open ones, and takes the pointer from the window under it.</summary>
    void UpdateOpenPopups()
    {
        var root = Runtime.Tree?.Root;
        if (this is not Godot.Popup || root == null) return;
        root.OpenPopups.Remove(this);
        if (!_visible || !IsInsideTree()) return;
        root.OpenPopups.Add(this);
        root.DropMouseFocus();
    }

    public void ResetSize()
    {
        var min = ContentMinimum();
        Size = new Vector2I((int)MathF.Ceiling(min.X), (int)MathF.Ceiling(min.Y));
    }

    /// <summary>The size its contents need.</summary>
    internal virtual Vector2 ContentMinimum()
    {
        var m = Vector2.Zero;
        GuiLayout.Pass++;
        foreach (var c in Children.OfType<Control>())
        {
            var cm = c.CombinedMinimum();
            m = new Vector2(Math.Max(m.X, cm.X), Math.Max(m.Y, cm.Y));
        }
        return m;
    }

    internal Rect2 ScreenRect => new(Position, _size);

    internal StyleBox ThemeStyleBox(string name) =>
        ThemeLookup.Find(this, ThemeKind.StyleBox, name, ThemeTypeVariation, ClassName) as StyleBox;

    internal override void OnEnteredTree() => UpdateOpenPopups();
    internal override void OnExitingTree() => Runtime.Tree?.Root.OpenPopups.Remove(this);

    // ------------------------------------------------------------------ the root window

    /// <summary>Open popups, most recent last; the most recent one takes the input.</summary>
    internal readonly List<Window> OpenPopups = new();

    /// <summary>One input event in the root viewport, as the engine delivers it.</summary>
    internal void PushInput(InputEvent e)
    {
        if (e is InputEventMouse mouse) MousePos = mouse.Position;
        OpenPopups.RemoveAll(p => !p.Visible || !p.IsInsideTree());
        if (OpenPopups.Count > 0)
        {
            var popup = OpenPopups[^1];
            // A click outside a popup closes it, and goes no further.
            if (e is InputEventMouseButton { Pressed: true } press && !popup.ScreenRect.HasPoint(press.Position))
            {
                popup.Hide();
                SetInputAsHandled();
                return;
            }
            popup.PopupInput(e);
            SetInputAsHandled();
            return;
        }
        Dispatch(e);
    }

    /// <summary>A popup has the focus: keys and the pointer go to it. Escape closes it.</summary>
    internal virtual void PopupInput(InputEvent e)
    {
        var local = e.Copy();
        if (local is InputEventMouse m) { MousePos = m.Position - (Vector2)Position; local.MoveTo(MousePos); }
        Dispatch(local);
        if (!Runtime.InputHandled && e is InputEventKey { Pressed: true, Keycode: Key.Escape }) Hide();
    }
}

public partial class Popup : Window
{
    public Popup() => Visible = false;
}

/// <summary>A popup holding controls, inside the margins of its "panel" stylebox.</summary>
public partial class PopupPanel : Popup
{
    internal (float L, float T, float R, float B) Insets => Control.Margins(ThemeStyleBox("panel"));

    internal override Vector2 ContentMinimum()
    {
        var (l, t, r, b) = Insets;
        return base.ContentMinimum() + new Vector2(l + r, t + b);
    }
}

/// <summary>A popup list of items; a click on an enabled item emits IdPressed and closes it.</summary>
public partial class PopupMenu : Popup
{
    public delegate void IdPressedEventHandler(long id);

    readonly List<(string Text, int Id, bool Disabled)> _items = new();
    bool _pressedInside;

    public event IdPressedEventHandler IdPressed;

    /// <summary>The OptionButton that owns this list hears the picked index here.</summary>
    internal Action<long> Picked;

    public int ItemCount => _items.Count;

    public void AddItem(string label, int id = -1, Key accel = Key.None) =>
        _items.Add((label, id < 0 ? _items.Count : id, false));

    public void Clear(bool freeSubmenus = false) => _items.Clear();

    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public string GetItemText(int index) => index >= 0 && index < _items.Count ? _items[index].Text : "";
    public bool IsItemDisabled(int index) => index >= 0 && index < _items.Count && _items[index].Disabled;

    public void SetItemDisabled(int index, bool disabled)
    {
        if (index >= 0 && index < _items.Count) _items[index] = _items[index] with { Disabled = disabled };
    }

    int FontSize => ThemeLookup.Find(this, ThemeKind.FontSize, "font_size", ThemeTypeVariation, ClassName) is int i ? i : ThemeLookup.DefaultFontSize(this);
    float RowHeight => TextMetrics.LineHeight(FontSize) + 4;
    (float L, float T, float R, float B) Insets => Control.Margins(ThemeStyleBox("panel"));

    internal override Vector2 ContentMinimum()
    {
        var (l, t, r, b) = Insets;
        float widest = _items.Count == 0 ? 0 : _items.Max(i => TextMetrics.Size(i.Text, FontSize).X);
        return new Vector2(widest + 16 + l + r, _items.Count * RowHeight + t + b);
    }

    /// <summary>The item under a point in the popup, or -1.</summary>
    int ItemAt(Vector2 local)
    {
        var (l, t, r, _) = Insets;
        if (local.X < l || local.X >= Size.X - r || local.Y < t) return -1;
        int i = (int)((local.Y - t) / RowHeight);
        return i < _items.Count ? i : -1;
    }

    internal override void PopupInput(InputEvent e)
    {
        if (e is InputEventKey { Pressed: true, Keycode: Key.Escape }) { Hide(); return; }
        if (e is not InputEventMouseButton { ButtonIndex: MouseButton.Left } mb) return;
        var local = mb.Position - (Vector2)Position;
        if (mb.Pressed) { _pressedInside = true; return; }
        if (!_pressedInside) return;
        _pressedInside = false;
        int index = ItemAt(local);
        if (index < 0 || _items[index].Disabled) return;
        Hide();
        EmitSignal(SignalName.IdPressed, _items[index].Id);
        if (Picked != null) Runtime.Guard(() => Picked(index));
    }

    public new class SignalName : Popup.SignalName
    {
        public static readonly StringName IdPressed = "id_pressed";
    }
}
