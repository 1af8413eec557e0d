using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using Godot;
using Monarch.Core.Sim;
using Button = Godot.Button;
using StandIn;

// The stand-in engine is all static: one game at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Client.Tests;

/// <summary>
/// The game in this process on the stand-in host, played through input events as a player plays
/// it. Every start here uses one flag set (none: the title screen), since the client reads its
/// flags once; other flag sets run as child processes (<see cref="Child"/>).
/// </summary>
static class Play
{
    /// <summary>user:// of the games in this process (a driven child keeps the one it is given).</summary>
    public static string UserDir => Environment.GetEnvironmentVariable("GODOT_STUB_USER_DIR")!;

    [ModuleInitializer]
    internal static void Init()
    {
        if (Assembly.GetEntryAssembly() == typeof(Play).Assembly) return;
        Environment.SetEnvironmentVariable("GODOT_STUB_USER_DIR", NewDir());
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Temp, recursive: true);
    }

    static string? _temp;
    static string Temp => _temp ??= Directory.CreateTempSubdirectory("client-tests-").FullName;

    /// <summary>A fresh folder for a game's user://, gone when the tests end.</summary>
    public static string NewDir() => Directory.CreateDirectory(Path.Combine(Temp, Guid.NewGuid().ToString("N"))).FullName;

    public static Game Replica => World.Game;
    public static Node Root => GameHost.Tree.Root;

    public static void Start()
    {
        GameHost.Start("--fixed-fps", "60");
        Step(2);
    }

    /// <summary>Ends the game; no engine error or script exception was printed meanwhile.</summary>
    public static void Stop()
    {
        var errors = GodotStub.Runtime.Errors.ToList();
        GameHost.Stop();
        Assert.Empty(errors);
    }

    public static void Step(int frames = 1) => GameHost.Step(frames);

    public static void Until(Func<bool> done, string what, int frames = 5000) =>
        Assert.True(GameHost.RunUntil(done, frames), "never: " + what);

    /// <summary>Steps in real time too, for what comes over a socket.</summary>
    public static void Wait(Func<bool> done, string what, double seconds = 15)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed.TotalSeconds < seconds, "never: " + what);
            Step();
            Thread.Sleep(1);
        }
    }

    // ---------------------------------------------------------------- input

    static void Send(InputEvent e) => Input.ParseInputEvent(e);

    public static void Key(Key key, bool ctrl = false, bool shift = false, char typed = '\0')
    {
        Send(new InputEventKey { Keycode = key, Pressed = true, CtrlPressed = ctrl, ShiftPressed = shift, Unicode = typed });
        Send(new InputEventKey { Keycode = key, CtrlPressed = ctrl, ShiftPressed = shift });
        Step(2);
    }

    public static void Type(string text)
    {
        foreach (char c in text) Key(char.IsAsciiLetterOrDigit(c) ? (Key)char.ToUpperInvariant(c) : Godot.Key.Unknown, typed: c);
    }

    public static void Mouse(MouseButton button, Vector2 at, bool pressed, bool shift = false, bool twice = false) =>
        Send(new InputEventMouseButton { ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at, ShiftPressed = shift, DoubleClick = twice });

    public static void Click(Vector2 at, MouseButton button = MouseButton.Left, bool shift = false, bool twice = false)
    {
        MoveTo(at);
        Mouse(button, at, true, shift, twice);
        Mouse(button, at, false, shift);
        Step(2);
    }

    public static void MoveTo(Vector2 at, bool leftHeld = false) =>
        Send(new InputEventMouseMotion { Position = at, GlobalPosition = at, ButtonMask = leftHeld ? MouseButtonMask.Left : 0 });

    public static void Drag(Vector2 from, Vector2 to)
    {
        MoveTo(from);
        Mouse(MouseButton.Left, from, true);
        MoveTo(to, leftHeld: true);
        Mouse(MouseButton.Left, to, false);
        Step(2);
    }

    /// <summary>The middle of a control on screen (a popup's controls sit in its window).</summary>
    public static Vector2 Centre(Control c)
    {
        var rect = c.GetGlobalRect();
        var window = Nodes().OfType<Window>().FirstOrDefault(w => Nodes(w).Contains(c));
        return rect.Position + rect.Size / 2 + (window == null ? Vector2.Zero : (Vector2)window.Position);
    }

    /// <summary>Clicks the shown button that reads text.</summary>
    public static void Press(string text) => Click(Centre(Shown<Button>(b => b.Text == text).Single()));

    /// <summary>A map point as it is on screen now.</summary>
    public static Vector2 OnScreen(Vector2 world) => Root.GetViewport().GetCanvasTransform() * world;

    // ---------------------------------------------------------------- what is on screen

    public static IEnumerable<Node> Nodes(Node? from = null)
    {
        foreach (var child in (from ?? Root).GetChildren(true))
        {
            yield return child;
            foreach (var n in Nodes(child)) yield return n;
        }
    }

    public static T The<T>() where T : Node => Nodes().OfType<T>().Single();

    public static IEnumerable<T> Shown<T>(Func<T, bool>? which = null) where T : CanvasItem =>
        Nodes().OfType<T>().Where(c => c.IsVisibleInTree() && (which == null || which(c)));

    public static List<string> Texts() => Shown<Label>().Select(l => l.Text).ToList();

    public static bool Shows(string text) => Texts().Contains(text);

    // ---------------------------------------------------------------- a practice match

    /// <summary>From the title screen into a practice match on Twin Fords, as a player gets there.</summary>
    public static void Practice()
    {
        Start();
        Press("Play against the computer");
        Click(Centre(Shown<Label>(l => l.Text == "Twin Fords").Single()));
        Press("No alliances");
        if (Shown<CheckButton>(b => b.Text.StartsWith("Just watch")).Single().ButtonPressed) Press("Just watch the computer play");
        Press("Begin");
        Until(() => Replica?.State.Day >= 2, "the match starts");
    }
}
