// What Godot's C# source generator adds to the client's partial classes, for the members that the
// client uses: the events and EmitSignal methods of its [Signal] delegates, and the SignalName and
// MethodName entries it names. Part of the stand-in host (the real build generates these).
using Godot;

partial class SelectionController
{
    public event SelectionChangedEventHandler SelectionChanged;

    protected void EmitSignalSelectionChanged() => EmitSignal("SelectionChanged");
}

partial class EndScreen
{
    public new class MethodName : CanvasLayer.MethodName
    {
        public static readonly StringName PlayAgain = "PlayAgain";
    }
}

namespace Monarch.Hud
{
    partial class Knob
    {
        public event ValueChangedEventHandler ValueChanged;

        public new class SignalName : Control.SignalName
        {
            public static readonly StringName ValueChanged = "ValueChanged";
        }
    }
}
