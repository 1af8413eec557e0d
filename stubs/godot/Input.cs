// Stand-in for the Godot engine (GodotSharp 4.4 API): input events, the Key and mouse enums, and
// the Input singleton. Input.ParseInputEvent queues an event for the start of the next frame; the
// key, mouse-button and pointer state follow the events as they are delivered. Nothing is rendered
// and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using GodotStub;

namespace Godot;

public partial class InputEvent : Resource
{
    internal InputEvent Copy() => (InputEvent)MemberwiseClone();

    /// <summary>Moves a pointer event to a point (local to the control or window receiving it).</summary>
    internal virtual void MoveTo(Vector2 position) { }
}

public partial class InputEventFromWindow : InputEvent { }

public partial class InputEventWithModifiers : InputEventFromWindow
{
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    public bool AltPressed { get; set; }
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public bool Echo { get; set; }
    public Key Keycode { get; set; }
    /// <summary>The character typed, for text fields; 0 for keys that type nothing.</summary>
    public long Unicode { get; set; }
}

public partial class InputEventMouse : InputEventWithModifiers
{
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }

    internal override void MoveTo(Vector2 position) => Position = position;
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public bool DoubleClick { get; set; }
    public float Factor { get; set; } = 1f;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public partial class InputEventGesture : InputEventWithModifiers
{
    public Vector2 Position { get; set; }

    internal override void MoveTo(Vector2 position) => Position = position;
}

public partial class InputEventMagnifyGesture : InputEventGesture
{
    public float Factor { get; set; } = 1f;
}

public partial class InputEventPanGesture : InputEventGesture
{
    public Vector2 Delta { get; set; }
}

public enum MouseButton : long
{
    None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5, WheelLeft = 6, WheelRight = 7,
    Xbutton1 = 8, Xbutton2 = 9,
}

[Flags]
public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256 }

/// <summary>Key codes, with the engine's values.</summary>
public enum Key : long
{
    None = 0, Space = 32, Exclam = 33, Quotedbl = 34, Numbersign = 35, Dollar = 36, Percent = 37,
    Ampersand = 38, Apostrophe = 39, Parenleft = 40, Parenright = 41, Asterisk = 42, Plus = 43,
    Comma = 44, Minus = 45, Period = 46, Slash = 47, Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51,
    Key4 = 52, Key5 = 53, Key6 = 54, Key7 = 55, Key8 = 56, Key9 = 57, Colon = 58, Semicolon = 59,
    Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65, B = 66, C = 67, D = 68,
    E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79, P = 80,
    Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90, Bracketleft = 91,
    Backslash = 92, Bracketright = 93, Asciicircum = 94, Underscore = 95, Quoteleft = 96,
    Braceleft = 123, Bar = 124, Braceright = 125, Asciitilde = 126, Yen = 165, Section = 167,
    Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308,
    Enter = 4194309, KpEnter = 4194310, Insert = 4194311, Delete = 4194312, Pause = 4194313,
    Print = 4194314, Sysreq = 4194315, Clear = 4194316, Home = 4194317, End = 4194318, Left = 4194319,
    Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323, Pagedown = 4194324,
    Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329,
    Numlock = 4194330, Scrolllock = 4194331, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335,
    F5 = 4194336, F6 = 4194337, F7 = 4194338, F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342,
    F12 = 4194343, F13 = 4194344, F14 = 4194345, F15 = 4194346, F16 = 4194347, F17 = 4194348,
    F18 = 4194349, F19 = 4194350, F20 = 4194351, F21 = 4194352, F22 = 4194353, F23 = 4194354,
    F24 = 4194355, F25 = 4194356, F26 = 4194357, F27 = 4194358, F28 = 4194359, F29 = 4194360,
    F30 = 4194361, F31 = 4194362, F32 = 4194363, F33 = 4194364, F34 = 4194365, F35 = 4194366,
    Menu = 4194370, Hyper = 4194371, Help = 4194373, Back = 4194376, Forward = 4194377, Stop = 4194378,
    Refresh = 4194379, Volumedown = 4194380, Volumemute = 4194381, Volumeup = 4194382,
    Mediaplay = 4194388, Mediastop = 4194389, Mediaprevious = 4194390, Medianext = 4194391,
    Mediarecord = 4194392, Homepage = 4194393, Favorites = 4194394, Search = 4194395,
    Standby = 4194396, Openurl = 4194397, Launchmail = 4194398, Launchmedia = 4194399,
    Launch0 = 4194400, Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403, Launch4 = 4194404,
    Launch5 = 4194405, Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408, Launch9 = 4194409,
    Launcha = 4194410, Launchb = 4194411, Launchc = 4194412, Launchd = 4194413, Launche = 4194414,
    Launchf = 4194415, Globe = 4194416, Keyboard = 4194417, JisEisu = 4194418, JisKana = 4194419,
    KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435, KpPeriod = 4194436,
    KpAdd = 4194437, Kp0 = 4194438, Kp1 = 4194439, Kp2 = 4194440, Kp3 = 4194441, Kp4 = 4194442,
    Kp5 = 4194443, Kp6 = 4194444, Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447, Unknown = 8388607,
}

/// <summary>The input singleton: state that follows the delivered events, and event injection.</summary>
public static class Input
{
    static readonly HashSet<Key> Keys = new();

    /// <summary>Queues the event; it is delivered at the start of the next frame.</summary>
    public static void ParseInputEvent(InputEvent @event) => Runtime.QueueInput(@event);

    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);

    /// <summary>
    /// The ui_* actions are the arrow keys. The vector has at most length 1; with keys it is 0 or 1
    /// along each axis, normalised on a diagonal.
    /// </summary>
    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f)
    {
        var v = new Vector2(Strength(positiveX) - Strength(negativeX), Strength(positiveY) - Strength(negativeY));
        if (deadzone < 0) deadzone = 0.5f;
        float length = v.Length();
        if (length <= deadzone) return Vector2.Zero;
        if (length > 1f) return v / length;
        return v * ((length - deadzone) / (1f - deadzone) / length);
    }

    static float Strength(string action)
    {
        Key key = action switch
        {
            "ui_left" => Key.Left,
            "ui_right" => Key.Right,
            "ui_up" => Key.Up,
            "ui_down" => Key.Down,
            _ => Key.None,
        };
        return key != Key.None && Keys.Contains(key) ? 1f : 0f;
    }

    /// <summary>Moves the pointer there, as the window system would: a motion event.</summary>
    public static void WarpMouse(Vector2 position) =>
        Runtime.QueueInput(new InputEventMouseMotion { Position = position, GlobalPosition = position });

    /// <summary>Called as each event is delivered, before the viewport sees it.</summary>
    internal static void Track(InputEvent e)
    {
        if (e is InputEventKey { Echo: false } k && k.Keycode != Key.None)
        {
            if (k.Pressed) Keys.Add(k.Keycode);
            else Keys.Remove(k.Keycode);
        }
    }

    internal static void Reset() => Keys.Clear();
}
