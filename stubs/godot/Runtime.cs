// Stand-in for the Godot engine: the engine side that a host drives (not part of Godot's C# API).
// It boots a project folder, keeps the scene tree and runs frames in Godot's order: input, deferred
// calls, _Process, the delete queue, a pending scene change, timers, tweens, then layout and the
// queued redraws. Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;

namespace GodotStub;

public static class Runtime
{
    static readonly Queue<InputEvent> InputQueue = new();
    static readonly Queue<Action> Deferred = new();
    static readonly List<CanvasItem> Redraws = new();
    static readonly List<Node> Deletes = new();
    static readonly List<SceneTreeTimer> Timers = new();
    static readonly List<Tween> Tweens = new();
    static List<(string Section, string Key, string Value)> _settings = new();
    static bool _layoutDirty;

    /// <summary>The scene tree; its Root is the main window.</summary>
    public static SceneTree Tree { get; private set; }

    /// <summary>The folder res:// stands for: the one holding project.godot.</summary>
    public static string ProjectDir { get; private set; } = "";

    /// <summary>The folder user:// stands for.</summary>
    public static string UserDir { get; private set; } = "";

    /// <summary>The command line's arguments after "--".</summary>
    public static string[] UserArgs { get; private set; } = Array.Empty<string>();

    /// <summary>The main window's size, from project.godot's [display] window/size/viewport_width and _height.</summary>
    public static Vector2 ViewportSize { get; private set; } = new(1152, 648);

    /// <summary>Started with --headless (DisplayServer.GetName).</summary>
    public static bool Headless { get; set; }

    public static ulong Frames { get; private set; }
    public static bool QuitRequested { get; private set; }
    public static int ExitCode { get; private set; }

    /// <summary>Builds the node tree of a scene path (the host knows the scenes); null for an unknown path.</summary>
    public static Func<string, Node> SceneFactory { get; set; }

    /// <summary>Every engine error and uncaught script exception since boot, as printed.</summary>
    public static List<string> Errors { get; } = new();

    /// <summary>
    /// Starts afresh on a project folder: reads its project.godot, sets up user://
    /// (GODOT_STUB_USER_DIR, else the user data folder under godot/app_userdata/NAME) and makes an
    /// empty tree. The host then adds the autoloads and the main scene, and calls Initialize.
    /// </summary>
    public static void Boot(string projectDir, string[] userArgs)
    {
        InputQueue.Clear();
        Deferred.Clear();
        Redraws.Clear();
        Deletes.Clear();
        Timers.Clear();
        Tweens.Clear();
        Errors.Clear();
        Frames = 0;
        QuitRequested = false;
        ExitCode = 0;
        _layoutDirty = true;
        Godot.Input.Reset();
        AudioServer.Reset();
        DisplayServer.Reset();
        ResourceFiles.Reset();
        GD.Reset();

        ProjectDir = Path.GetFullPath(projectDir);
        UserArgs = userArgs ?? Array.Empty<string>();
        string project = Path.Combine(ProjectDir, "project.godot");
        _settings = File.Exists(project) ? ConfigText.Entries(File.ReadAllText(project)).ToList() : new();
        ViewportSize = new Vector2(
            ProjectSetting("display/window/size/viewport_width") is { } w && int.TryParse(w, out var wi) ? wi : 1152,
            ProjectSetting("display/window/size/viewport_height") is { } h && int.TryParse(h, out var hi) ? hi : 648);

        string name = ProjectSetting("application/config/name") ?? "Unnamed Project";
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } xdg
            ? xdg : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        UserDir = Environment.GetEnvironmentVariable("GODOT_STUB_USER_DIR") is { Length: > 0 } own
            ? Path.GetFullPath(own) : Path.Combine(data, "godot", "app_userdata", name);
        Directory.CreateDirectory(UserDir);

        Tree = new SceneTree();
    }

    /// <summary>
    /// A project.godot setting by Godot's name ("application/run/main_scene" is key run/main_scene in
    /// [application]), as text with string quotes removed; null when absent. Keys of the [autoload]
    /// section come in file order from Settings("autoload").
    /// </summary>
    public static string ProjectSetting(string name)
    {
        int slash = name.IndexOf('/');
        string section = slash < 0 ? "" : name[..slash], key = slash < 0 ? name : name[(slash + 1)..];
        var entry = _settings.FirstOrDefault(s => s.Section == section && s.Key == key);
        return entry.Key == null ? null : ConfigText.Parse(entry.Value).ToString();
    }

    /// <summary>The keys and values (string quotes removed) of one project.godot section, in file order.</summary>
    public static IReadOnlyList<(string Key, string Value)> Settings(string section) =>
        _settings.Where(s => s.Section == section).Select(s => (s.Key, ConfigText.Parse(s.Value).ToString())).ToList();

    /// <summary>Makes a node by its script path ("res://.../Net.cs" makes a Net), as an autoload is made.</summary>
    public static Node InstantiateScript(string scriptPath) =>
        Scripts.TypeFor(scriptPath) is { } type && typeof(Node).IsAssignableFrom(type) ? (Node)Activator.CreateInstance(type) : null;

    /// <summary>Makes the scene the current scene (before Initialize, as the main scene).</summary>
    public static void SetCurrentScene(Node scene)
    {
        Tree.CurrentScene = scene;
        Tree.Root.AddChild(scene);
    }

    /// <summary>The tree starts: every node enters it (parents first), then gets _Ready (children first).</summary>
    public static void Initialize()
    {
        Tree.Root.PropagateEnterTree(Tree);
        Tree.Root.PropagateReady();
        FlushMessages();
    }

    /// <summary>One frame of delta seconds.</summary>
    public static void Iterate(double delta)
    {
        if (QuitRequested || Tree == null) return;
        Frames++;
        while (InputQueue.Count > 0)
        {
            var e = InputQueue.Dequeue();
            Godot.Input.Track(e);
            InputHandled = InputAccepted = false;
            Tree.Root.PushInput(e);
        }
        FlushMessages();

        var nodes = new List<Node>();
        void Walk(Node n) { nodes.Add(n); foreach (var c in n.Children) Walk(c); }
        Walk(Tree.Root);
        foreach (var n in nodes)
            if (!n.Freed && n.CanProcess()) Guard(() => n._Process(delta));
        FlushMessages();

        while (Deletes.Count > 0)
        {
            var batch = Deletes.ToList();
            Deletes.Clear();
            foreach (var n in batch) n.Free();
        }
        Tree.FlushSceneChange();

        foreach (var timer in Timers.ToList())
        {
            if (Tree.Paused && !timer.ProcessAlways) continue;
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            Timers.Remove(timer);
            timer.Fire();
        }
        foreach (var tween in Tweens.ToList())
            if (!tween.Step(delta)) Tweens.Remove(tween);

        FlushMessages();
        Tree.Root.RefreshHover();
    }

    /// <summary>Leaves the tree (every node gets _ExitTree) and frees it.</summary>
    public static void Shutdown()
    {
        if (Tree == null) return;
        if (Tree.Root.IsInsideTree()) Tree.Root.PropagateExitTree();
        Tree.Root.Free();
        Tree = null;
    }

    // ------------------------------------------------------------------ engine internals

    internal static bool InputHandled;
    internal static bool InputAccepted;

    internal static void AcceptInput()
    {
        InputAccepted = true;
        InputHandled = true;
    }

    /// <summary>Queues an event for the next delivery; mouse motions merge as Godot accumulates them.</summary>
    internal static void QueueInput(InputEvent e)
    {
        if (e == null) return;
        if (e is InputEventMouseMotion m && InputQueue.Count > 0 && InputQueue.Last() is InputEventMouseMotion last
            && last.ButtonMask == m.ButtonMask && last.ShiftPressed == m.ShiftPressed && last.CtrlPressed == m.CtrlPressed && last.AltPressed == m.AltPressed)
        {
            last.Relative += m.Relative;
            last.Position = m.Position;
            last.GlobalPosition = m.GlobalPosition;
            return;
        }
        InputQueue.Enqueue(e);
    }

    internal static void RequestQuit(int code)
    {
        QuitRequested = true;
        ExitCode = code;
    }

    internal static Node Instantiate(string path) => SceneFactory?.Invoke(path);

    internal static string Globalize(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ProjectDir, path[6..]);
        if (path.StartsWith("user://")) return Path.Combine(UserDir, path[7..]);
        return path;
    }

    internal static void Invalidate() => _layoutDirty = true;

    internal static void QueueRedraw(CanvasItem item) => Redraws.Add(item);

    internal static void QueueDelete(Node node) => Deletes.Add(node);

    internal static SceneTreeTimer AddTimer(SceneTreeTimer timer)
    {
        Timers.Add(timer);
        return timer;
    }

    internal static Tween AddTween(Tween tween)
    {
        Tweens.Add(tween);
        return tween;
    }

    /// <summary>A deferred call by method name, made with the arguments converted to its parameters.</summary>
    internal static void Defer(GodotObject target, string method, Variant[] args) => Deferred.Enqueue(() =>
    {
        if (target.Freed) return;
        var found = target.GetType()
            .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Length);
        if (found == null)
        {
            PrintError($"CallDeferred: method \"{method}\" not found on {target.GetType().Name}.");
            return;
        }
        var values = found.GetParameters().Select((p, i) => args[i].As(p.ParameterType)).ToArray();
        Guard(() =>
        {
            try { found.Invoke(target, values); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        });
    });

    /// <summary>Deferred calls, then the layout (when something changed), then queued redraws, until all is settled.</summary>
    static void FlushMessages()
    {
        for (int round = 0; round < 100; round++)
        {
            bool busy = false;
            while (Deferred.Count > 0)
            {
                busy = true;
                Deferred.Dequeue()();
            }
            if (_layoutDirty && Tree != null)
            {
                busy = true;
                _layoutDirty = false;
                GuiLayout.Run(Tree.Root);
            }
            if (Redraws.Count > 0)
            {
                busy = true;
                var items = Redraws.ToList();
                Redraws.Clear();
                foreach (var item in items)
                    if (!item.Freed) item.Redraw();
            }
            if (!busy) return;
        }
    }

    /// <summary>Runs script code as the engine does: an exception is printed and the game goes on.</summary>
    internal static void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            PrintError(e.ToString());
        }
    }

    /// <summary>Calls each handler of an event on its own, as signal connections are.</summary>
    internal static void Raise(Action handlers)
    {
        if (handlers == null) return;
        foreach (Action h in handlers.GetInvocationList()) Guard(h);
    }

    internal static void PrintError(string message)
    {
        Errors.Add(message);
        Console.Error.WriteLine("ERROR: " + message);
    }
}
