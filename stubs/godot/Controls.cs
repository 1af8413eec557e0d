// Stand-in for the Godot engine (GodotSharp 4.4 API): the leaf controls (labels, buttons, ranges,
// line edits, texture and colour rects, separators). They keep their values and items and emit
// their signals as Godot's do. Nothing is rendered and no sound is played anywhere in this
// stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GodotStub;

namespace Godot;

public partial class Label : Control
{
    string _text = "";
    TextServer.AutowrapMode _autowrap;

    public Label() => MouseFilter = MouseFilterEnum.Ignore;

    public string Text { get => _text; set { if (_text == (value ?? "")) return; _text = value ?? ""; Runtime.Invalidate(); QueueRedraw(); } }
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get => _autowrap; set { _autowrap = value; Runtime.Invalidate(); } }

    /// <summary>One line per text line; with autowrap, no width of its own and lines at its current width.</summary>
    internal override Vector2 MinimumSize()
    {
        int fontSize = ThemeFontSize();
        if (_autowrap == TextServer.AutowrapMode.Off) return TextMetrics.Size(_text, fontSize);
        float width = Math.Max(Size.X, CustomMinimumSize.X);
        int lines = width > 0 ? TextMetrics.WrappedLines(_text, fontSize, width) : 1;
        return new Vector2(0, lines * TextMetrics.LineHeight(fontSize));
    }
}

public partial class RichTextLabel : Control
{
    string _text = "";

    /// <summary>
    /// Setting Text here keeps whatever AppendText added, so GetParsedText returns both. In Godot,
    /// setting text rebuilds the shown content from the new text alone and drops what was appended.
    /// </summary>
    public string Text { get => _text; set { _text = value ?? ""; Runtime.Invalidate(); } }
    public bool BbcodeEnabled { get; set; }
    public bool ScrollFollowing { get; set; }
    public bool FitContent { get; set; }

    /// <summary>Adds BBCode to what is shown; as in Godot, the Text property is left as it was.</summary>
    public void AppendText(string bbcode)
    {
        _shown += bbcode;
        Runtime.Invalidate();
    }

    string _shown = "";

    public void Clear()
    {
        _shown = "";
        Runtime.Invalidate();
    }

    /// <summary>What the label shows, without its BBCode tags ([lb] reads as '[').</summary>
    public string GetParsedText()
    {
        string all = _text + _shown;
        return BbcodeEnabled ? Regex.Replace(all, @"\[/?[a-z]+(=[^\]]*)?\]", "").Replace("[lb]", "[") : all;
    }

    internal override Vector2 MinimumSize() => FitContent ? TextSize(GetParsedText()) : Vector2.Zero;
}

public partial class BaseButton : Control
{
    internal enum ActionModeEnum : long { ButtonPress = 0, ButtonRelease = 1 }

    public delegate void ToggledEventHandler(bool toggledOn);

    bool _pressed, _toggleMode, _disabled;
    bool _pressAttempt, _pressingInside;
    ButtonGroup _group;

    public event Action Pressed;
    public event ToggledEventHandler Toggled;

    public BaseButton() => FocusMode = FocusModeEnum.All;

    internal ActionModeEnum ActionMode = ActionModeEnum.ButtonRelease;
    public MouseButtonMask ButtonMask { get; set; } = MouseButtonMask.Left;

    /// <summary>
    /// Turning toggle mode off clears the pressed state here without emitting Toggled. Godot sets
    /// pressed to false through its setter, which emits toggled for a button that was on.
    /// </summary>
    public bool ToggleMode { get => _toggleMode; set { _toggleMode = value; if (!value) _pressed = false; } }

    public bool Disabled
    {
        get => _disabled;
        set
        {
            if (_disabled == value) return;
            _disabled = value;
            if (value) _pressAttempt = _pressingInside = false;
            QueueRedraw();
        }
    }

    /// <summary>Toggled on (only in toggle mode). Setting it emits Toggled when it changes.</summary>
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            bool before = _pressed;
            SetPressedNoSignal(value);
            if (_pressed == before) return;
            if (_pressed) UnpressGroup();
            EmitSignal(SignalName.Toggled, _pressed);
        }
    }

    public ButtonGroup ButtonGroup
    {
        get => _group;
        set
        {
            _group?.Buttons.Remove(this);
            _group = value;
            _group?.Buttons.Add(this);
        }
    }

    public void SetPressedNoSignal(bool pressed)
    {
        if (!_toggleMode || _pressed == pressed) return;
        _pressed = pressed;
        QueueRedraw();
    }

    public virtual void _Pressed() { }

    void UnpressGroup()
    {
        if (_group == null) return;
        if (_toggleMode) _pressed = true;
        foreach (var other in _group.Buttons.ToList())
            if (other != this) other.ButtonPressed = false;
    }

    /// <summary>A press as Godot makes it: toggles in toggle mode, then _Pressed and the Pressed signal.</summary>
    void Activate()
    {
        if (_toggleMode)
        {
            _pressed = !_pressed;
            UnpressGroup();
            _group?.EmitSignal(ButtonGroup.SignalName.Pressed, this);
            EmitSignal(SignalName.Toggled, _pressed);
        }
        Runtime.Guard(_Pressed);
        OnPressed();
        EmitSignal(SignalName.Pressed);
        QueueRedraw();
    }

    /// <summary>The engine's own reaction to a press (an option button opens its list).</summary>
    internal virtual void OnPressed() { }

    internal override void GuiInputNative(InputEvent e)
    {
        if (_disabled) return;
        // The keys are fixed to Enter, keypad Enter and Space. Godot checks the ui_accept input
        // action instead, so a remapped action does not press the button here.
        bool accept = e is InputEventKey { Echo: false } key && key.Keycode is Key.Enter or Key.KpEnter or Key.Space;
        bool masked = e is InputEventMouseButton { ButtonIndex: > MouseButton.None } mb && ((long)ButtonMask & (1L << ((int)mb.ButtonIndex - 1))) != 0;
        if (masked || accept)
        {
            bool down = e is InputEventMouseButton b ? b.Pressed : ((InputEventKey)e).Pressed;
            if (down)
            {
                _pressAttempt = _pressingInside = true;
                if (ActionMode == ActionModeEnum.ButtonPress) { _pressAttempt = _pressingInside = false; Activate(); }
            }
            else
            {
                if (e is InputEventMouseButton up) _pressingInside = _pressingInside && HasPoint(up.Position);
                if (_pressAttempt && _pressingInside && ActionMode == ActionModeEnum.ButtonRelease) Activate();
                _pressAttempt = _pressingInside = false;
            }
            if (accept) AcceptEvent();
            return;
        }
        if (e is InputEventMouseMotion motion && _pressAttempt) _pressingInside = HasPoint(motion.Position);
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed";
        public static readonly StringName Toggled = "toggled";
    }
}

public partial class ButtonGroup : Resource
{
    public delegate void PressedEventHandler(BaseButton button);

    internal readonly List<BaseButton> Buttons = new();

    public event PressedEventHandler Pressed;

    public new class SignalName : Resource.SignalName
    {
        public static readonly StringName Pressed = "pressed";
    }
}

public partial class Button : BaseButton
{
    string _text = "";

    public string Text { get => _text; set { _text = value ?? ""; Runtime.Invalidate(); QueueRedraw(); } }
    public bool Flat { get; set; }

    /// <summary>The text in its font size, inside the margins of its normal stylebox.</summary>
    internal override Vector2 MinimumSize()
    {
        var box = ThemeStyleBox("normal");
        var (l, t, r, b) = box == null ? (4f, 4f, 4f, 4f) : Margins(box);
        var text = _text.Length > 0 ? TextSize(_text) : new Vector2(0, TextMetrics.LineHeight(ThemeFontSize()));
        return text + new Vector2(l + r, t + b) + Extra();
    }

    internal virtual Vector2 Extra() => Vector2.Zero;
}

public partial class CheckButton : Button
{
    public CheckButton() => ToggleMode = true;

    /// <summary>Room for the switch beside the text.</summary>
    internal override Vector2 Extra() => new(48, 0);
}

/// <summary>A button that opens its list of items (a PopupMenu) and emits ItemSelected on a pick.</summary>
public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    readonly List<(string Text, int Id, bool Disabled)> _items = new();
    readonly PopupMenu _popup = new();
    int _selected = -1;

    public event ItemSelectedEventHandler ItemSelected;

    public OptionButton()
    {
        ActionMode = ActionModeEnum.ButtonPress;
        _popup.Picked = index => Choose((int)index);
        AddChild(_popup, false, InternalMode.Front);
    }

    public int ItemCount => _items.Count;

    public int Selected
    {
        get => _selected;
        set => Select(value);
    }

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id, false));
        if (_items.Count == 1) Select(0);
        Runtime.Invalidate();
    }

    public void Clear()
    {
        _items.Clear();
        _selected = -1;
        Text = "";
    }

    public string GetItemText(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].Text : "";
    public int GetItemIndex(int id) => _items.FindIndex(i => i.Id == id);
    public bool IsItemDisabled(int idx) => idx >= 0 && idx < _items.Count && _items[idx].Disabled;

    public void SetItemDisabled(int idx, bool disabled)
    {
        if (idx >= 0 && idx < _items.Count) _items[idx] = _items[idx] with { Disabled = disabled };
    }

    /// <summary>Selects without emitting ItemSelected; -1 selects nothing.</summary>
    public void Select(int idx)
    {
        _selected = idx >= 0 && idx < _items.Count ? idx : -1;
        Text = _selected >= 0 ? _items[_selected].Text : "";
    }

    void Choose(int idx)
    {
        if (idx == _selected) return;
        Select(idx);
        EmitSignal(SignalName.ItemSelected, idx);
    }

    internal override void OnPressed()
    {
        _popup.Clear();
        for (int i = 0; i < _items.Count; i++)
        {
            _popup.AddItem(_items[i].Text, i);
            _popup.SetItemDisabled(i, _items[i].Disabled);
        }
        var at = GetGlobalRect();
        _popup.Popup(new Rect2I((int)at.Position.X, (int)at.End.Y, (int)at.Size.X, 0));
    }

    internal override Vector2 MinimumSize()
    {
        var box = ThemeStyleBox("normal");
        var (l, t, r, b) = box == null ? (4f, 4f, 4f, 4f) : Margins(box);
        float widest = _items.Count == 0 ? 0 : _items.Max(i => TextSize(i.Text).X);
        return new Vector2(widest + 20 + l + r, TextMetrics.LineHeight(ThemeFontSize()) + t + b);
    }

    public new class SignalName : BaseButton.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize = 0, IgnoreSize = 1, FitWidth = 2, FitWidthProportional = 3, FitHeight = 4, FitHeightProportional = 5 }
    public enum StretchModeEnum : long { Scale = 0, Tile = 1, Keep = 2, KeepCentered = 3, KeepAspect = 4, KeepAspectCentered = 5, KeepAspectCovered = 6 }

    public TextureRect() => MouseFilter = MouseFilterEnum.Pass;

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }

    /// <summary>
    /// Each expand mode except IgnoreSize gives the texture's own size here, and StretchMode is
    /// never read. In Godot, the fit-width and fit-height modes work the minimum size out from the
    /// rect's other dimension.
    /// </summary>
    internal override Vector2 MinimumSize() =>
        Texture == null || ExpandMode == ExpandModeEnum.IgnoreSize ? Vector2.Zero : new Vector2(Texture.GetWidth(), Texture.GetHeight());
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = Colors.White;
}

public partial class Separator : Control
{
    internal override Vector2 MinimumSize()
    {
        float thickness = ThemeConstant("separation", 4);
        return this is VSeparator ? new Vector2(thickness, 0) : new Vector2(0, thickness);
    }
}

public partial class HSeparator : Separator { }

public partial class VSeparator : Separator { }

/// <summary>A value between MinValue and MaxValue, snapped to Step; ValueChanged fires when it changes.</summary>
public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    double _min, _max = 100, _step = 0.01, _value;

    public event ValueChangedEventHandler ValueChanged;

    public double MinValue { get => _min; set { _min = value; Value = _value; } }
    public double MaxValue { get => _max; set { _max = Math.Max(value, _min); Value = _value; } }
    public double Step { get => _step; set { _step = value; } }

    public double Value
    {
        get => _value;
        set
        {
            double before = _value;
            SetValueNoSignal(value);
            if (_value != before) EmitSignal(SignalName.ValueChanged, _value);
        }
    }

    public void SetValueNoSignal(double value)
    {
        if (!double.IsFinite(value)) return;
        if (_step > 0) value = Math.Round((value - _min) / _step) * _step + _min;
        value = Math.Clamp(value, _min, Math.Max(_min, _max));
        if (_value == value) return;
        _value = value;
        QueueRedraw();
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;

    internal override Vector2 MinimumSize() => new(0, ShowPercentage ? TextMetrics.LineHeight(ThemeFontSize()) : 4);
}

/// <summary>A click or drag sets the value from where the pointer is along it; the wheel steps it.</summary>
public partial class Slider : Range
{
    bool _dragging;

    public Slider()
    {
        FocusMode = FocusModeEnum.All;
        Step = 1;
    }

    public bool Editable { get; set; } = true;

    internal override Vector2 MinimumSize() => this is HSlider ? new Vector2(0, 16) : new Vector2(16, 0);

    /// <summary>
    /// Only the mouse moves the slider here. In Godot, a focused slider also steps its value on the
    /// ui_left and ui_right actions (ui_up and ui_down for a vertical one).
    /// </summary>
    internal override void GuiInputNative(InputEvent e)
    {
        if (!Editable) return;
        if (e is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                _dragging = mb.Pressed;
                if (mb.Pressed) SetFromPointer(mb.Position);
            }
            else if (mb.Pressed && mb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown)
            {
                Value += mb.ButtonIndex == MouseButton.WheelUp ? Step : -Step;
                AcceptEvent();
            }
        }
        else if (e is InputEventMouseMotion motion && _dragging) SetFromPointer(motion.Position);
    }

    void SetFromPointer(Vector2 local)
    {
        float length = this is HSlider ? Size.X : Size.Y;
        if (length <= 0) return;
        double ratio = Math.Clamp(this is HSlider ? local.X / length : 1 - local.Y / length, 0, 1);
        Value = MinValue + ratio * (MaxValue - MinValue);
    }
}

public partial class HSlider : Slider { }

/// <summary>One line of text: typed characters (InputEventKey.Unicode) go in at the caret.</summary>
public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    string _text = "";
    int _caret;

    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;

    public LineEdit() => FocusMode = FocusModeEnum.All;

    /// <summary>Setting the text emits nothing; the caret stays within it.</summary>
    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? "";
            if (MaxLength > 0 && _text.Length > MaxLength) _text = _text[..MaxLength];
            _caret = Math.Min(_caret, _text.Length);
            QueueRedraw();
        }
    }

    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;

    public int CaretColumn
    {
        get => _caret;
        set => _caret = Math.Clamp(value, 0, _text.Length);
    }

    public void Clear()
    {
        _text = "";
        _caret = 0;
        QueueRedraw();
    }

    internal override Vector2 MinimumSize()
    {
        var (l, t, r, b) = Margins(ThemeStyleBox("normal"));
        int fontSize = ThemeFontSize();
        return new Vector2(4 * TextMetrics.CharWidth(fontSize) + l + r, TextMetrics.LineHeight(fontSize) + t + b);
    }

    internal override void GuiInputNative(InputEvent e)
    {
        // A click puts the caret at the character under the pointer.
        if (e is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } click)
        {
            float left = Margins(ThemeStyleBox("normal")).L;
            _caret = Math.Clamp((int)MathF.Round((click.Position.X - left) / TextMetrics.CharWidth(ThemeFontSize())), 0, _text.Length);
            return;
        }
        // There is no selection, clipboard or undo here. A Ctrl or Alt chord adds nothing (see the
        // default case) and is still accepted, unlike Godot, where such shortcuts select all,
        // copy, paste, undo or delete whole words.
        if (e is not InputEventKey { Pressed: true } key || !Editable) return;
        switch (key.Keycode)
        {
            case Key.Enter or Key.KpEnter:
                EmitSignal(SignalName.TextSubmitted, _text);
                break;
            case Key.Backspace when _caret > 0:
                _text = _text.Remove(_caret - 1, 1);
                _caret--;
                EmitSignal(SignalName.TextChanged, _text);
                break;
            case Key.Delete when _caret < _text.Length:
                _text = _text.Remove(_caret, 1);
                EmitSignal(SignalName.TextChanged, _text);
                break;
            case Key.Left: _caret = Math.Max(0, _caret - 1); break;
            case Key.Right: _caret = Math.Min(_text.Length, _caret + 1); break;
            case Key.Home: _caret = 0; break;
            case Key.End: _caret = _text.Length; break;
            default:
                if (key.Unicode < 32 || key.Unicode > 0x10FFFF || key.Unicode is >= 0xD800 and <= 0xDFFF || key.CtrlPressed || key.AltPressed) return;
                if (MaxLength > 0 && _text.Length >= MaxLength) break;
                string typed = char.ConvertFromUtf32((int)key.Unicode);
                _text = _text.Insert(_caret, typed);
                _caret += typed.Length;
                EmitSignal(SignalName.TextChanged, _text);
                break;
        }
        QueueRedraw();
        AcceptEvent();
    }

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed";
        public static readonly StringName TextSubmitted = "text_submitted";
    }
}

public abstract partial class TextServer : RefCounted
{
    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }
}
