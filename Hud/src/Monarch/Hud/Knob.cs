/*
 * A round control that holds a value from 0 to 1, redrawing and emitting ValueChanged only when
 * the clamped value actually changes. Dragging, the wheel and arrow keys all adjust it through the
 * Value setter, so clamping and signalling happen in one place. _Draw turns the value into an
 * angle along a 270° arc and can print a percentage under the disc. Hover, drag and focus only
 * change the outline colour.
 */
using Godot;

namespace Monarch.Hud;

/// <summary>
/// Rotary slider: a dark disc ringed by a gold sweep gauge, 270° of travel.
/// Drag vertically or scroll to adjust; shift for fine steps; double-click
/// resets to the default.
/// </summary>
public partial class Knob : Control
{
    const float StartDeg = 135f;   // 7:30 position
    const float SweepDeg = 270f;   // around the back to 4:30
    /// <summary>
    /// At 160 px, dragging 80 px moves the value by 0.5, or by 0.1 with shift held.
    /// </summary>
    const float DragPixels = 160f; // full range over this many px

    float _value;
    bool _dragging, _hover;

    public float Value
    {
        get => _value;
        set
        {
            var v = Mathf.Clamp(value, 0f, 1f);
            // Assigning the current value, for example from a ValueChanged handler, neither
            // redraws nor emits.
            if (Mathf.IsEqualApprox(v, _value)) return;
            _value = v;
            QueueRedraw();
            EmitSignal(SignalName.ValueChanged, _value);
        }
    }

    public float DefaultValue { get; set; } = 0.6f;
    public bool ShowPercent { get; set; } = true;

    [Signal] public delegate void ValueChangedEventHandler(float value);

    public Knob()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.Vsize;
        CustomMinimumSize = new Vector2(44, 44);
    }

    /// <summary>
    /// Skips the equality check and never emits ValueChanged.
    /// </summary>
    public void SetValueNoSignal(float v) { _value = Mathf.Clamp(v, 0f, 1f); QueueRedraw(); }

    public override void _Ready()
    {
        MouseEntered += () => { _hover = true; QueueRedraw(); };
        MouseExited += () => { _hover = false; QueueRedraw(); };
        FocusEntered += QueueRedraw;
        FocusExited += QueueRedraw;
    }

    public override void _GuiInput(InputEvent @event)
    {
        switch (@event)
        {
            // This case must stay above the plain left-button case, which would also match a
            // double-click.
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb when mb.DoubleClick:
                Value = DefaultValue;
                AcceptEvent();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.Left } mb:
                _dragging = mb.Pressed;
                if (mb.Pressed) GrabFocus();
                AcceptEvent();
                break;
            case InputEventMouseMotion m when _dragging:
                var fine = Input.IsKeyPressed(Key.Shift) ? 0.2f : 1f;
                // Rightward and upward motion both raise the value, since screen Y grows downward.
                // Relative (10, -30) adds 40/160 = 0.25, or 0.05 with shift.
                Value += (m.Relative.X - m.Relative.Y) / DragPixels * fine;
                AcceptEvent();
                break;
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelUp } w when w.Pressed:
                Value += Step(); AcceptEvent(); break;
            case InputEventMouseButton { ButtonIndex: MouseButton.WheelDown } w when w.Pressed:
                Value -= Step(); AcceptEvent(); break;
            case InputEventKey { Pressed: true } k:
                switch (k.Keycode)
                {
                    case Key.Up or Key.Right: Value += Step(); AcceptEvent(); break;
                    case Key.Down or Key.Left: Value -= Step(); AcceptEvent(); break;
                }
                break;
        }
    }

    static float Step() => Input.IsKeyPressed(Key.Shift) ? 0.01f : 0.05f;

    public override void _Draw()
    {
        float labelH = ShowPercent ? 16f : 0f;
        // The disc shares the height with a 16 px label band. For a 44×60 control: min(44, 44) =
        // 44, so the radius is 20.
        float diameter = Mathf.Min(Size.X, Size.Y - labelH);
        var c = new Vector2(Size.X / 2f, diameter / 2f);
        float r = diameter / 2f - 2f;

        // With Y pointing down, angles turn clockwise from the right, so 135° sits lower-left and
        // the arc ends at 405°, lower-right.
        float a0 = Mathf.DegToRad(StartDeg);
        float sweep = Mathf.DegToRad(SweepDeg);
        float valueAngle = a0 + sweep * _value;

        bool active = _hover || _dragging || HasFocus();

        // body
        DrawCircle(c, r - 3f, new Color(0.12f, 0.13f, 0.17f));
        DrawArc(c, r - 3f, 0, Mathf.Tau, 40, active ? new Color(1, 1, 1, 0.25f) : Ui.Edge, 1f, true);
        // track
        DrawArc(c, r, a0, a0 + sweep, 40, new Color(1, 1, 1, 0.12f), 3f, true);
        // fill
        if (_value > 0.001f)
            DrawArc(c, r, a0, valueAngle, 40, Ui.Gold, 3f, true);
        // pointer
        var dir = Vector2.FromAngle(valueAngle);
        DrawLine(c + dir * (r * 0.25f), c + dir * (r - 6f), _value > 0.001f ? Ui.Ink : Ui.Faint, 2.5f, true);

        if (ShowPercent && Ui.Body is { } font)
        {
            // Values below 0.01 read "Off", while the fill arc is hidden only below 0.001.
            string text = _value < 0.01f ? "Off" : $"{Mathf.RoundToInt(_value * 100)}%";
            var w = font.GetStringSize(text, fontSize: 12).X;
            DrawString(font, new Vector2((Size.X - w) / 2f, diameter + 13f), text,
                modulate: Ui.Muted, fontSize: 12);
        }
    }
}
