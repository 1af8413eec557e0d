// The stand-in host: it does the engine's part of starting and running the game on the Godot
// stand-in (stubs/godot), where nothing is rendered and no sound is played. It reads project.godot
// (autoloads, main scene), builds the scenes the game loads (the engine's .tscn files are not
// written), and runs frames: in real time, or as fast as it can with --fixed-fps N.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Godot;
using GodotStub;

namespace StandIn;

/// <summary>
/// Starts the game and steps its frames, from the command line (<see cref="Program"/>) or
/// in-process from a test: <c>GameHost.Start("--fixed-fps", "60", "--", "--menu")</c>, then
/// <see cref="Step"/> or <see cref="RunUntil"/>, then <see cref="Stop"/>.
/// </summary>
public static class GameHost
{
    /// <summary>Seconds per frame when fixed (--fixed-fps N gives 1/N); 0 runs in real time.</summary>
    public static double FixedDelta { get; private set; }

    /// <summary>Frames to run before quitting (--quit-after N); 0 for no limit.</summary>
    public static long QuitAfter { get; private set; }

    public static SceneTree Tree => Runtime.Tree;
    public static bool Quit => Runtime.QuitRequested;
    public static int ExitCode => Runtime.ExitCode;

    /// <summary>
    /// Godot's command line: [--path DIR] [--fixed-fps N] [--quit-after N] [--headless] [-- game args].
    /// Boots the project (DIR, else the nearest folder up from here holding project.godot), adds the
    /// autoloads to the root in order, loads the main scene, and lets the tree start (_EnterTree,
    /// _Ready).
    /// </summary>
    public static void Start(params string[] args)
    {
        int split = Array.IndexOf(args, "--");
        var engine = split < 0 ? args : args[..split];
        var user = split < 0 ? Array.Empty<string>() : args[(split + 1)..];
        string Value(string flag) => Array.IndexOf(engine, flag) is var i and >= 0 && i + 1 < engine.Length ? engine[i + 1] : null;

        FixedDelta = int.TryParse(Value("--fixed-fps"), out var fps) && fps > 0 ? 1.0 / fps : 0;
        QuitAfter = long.TryParse(Value("--quit-after"), out var frames) ? frames : 0;
        Runtime.Headless = engine.Contains("--headless");
        string project = Value("--path") ?? FindProject()
            ?? throw new DirectoryNotFoundException("No project.godot here or in any folder above; give --path DIR.");

        Runtime.Shutdown();
        Runtime.Boot(project, user);
        Runtime.SceneFactory = Scenes.Build;
        foreach (var (name, value) in Runtime.Settings("autoload"))
        {
            var node = Runtime.InstantiateScript(value.TrimStart('*'));
            if (node == null) throw new InvalidOperationException($"Autoload {name}: no node class for {value}.");
            node.Name = name;
            Runtime.Tree.Root.AddChild(node);
        }
        string main = Runtime.ProjectSetting("application/run/main_scene");
        var scene = main == null ? null : Scenes.Build(main)
            ?? throw new InvalidOperationException($"Main scene {main}: the host does not know it.");
        if (scene != null) Runtime.SetCurrentScene(scene);
        Runtime.Initialize();
    }

    /// <summary>Runs frames (of FixedDelta, or 1/60 s when running in real time), stopping early on quit.</summary>
    public static void Step(int frames = 1)
    {
        double delta = FixedDelta > 0 ? FixedDelta : 1.0 / 60;
        for (int i = 0; i < frames && !Runtime.QuitRequested; i++) Runtime.Iterate(delta);
    }

    /// <summary>Steps until the condition holds (checked before each frame); false if it never did within maxFrames.</summary>
    public static bool RunUntil(Func<bool> done, int maxFrames = 100_000)
    {
        for (int i = 0; i < maxFrames; i++)
        {
            if (done()) return true;
            if (Runtime.QuitRequested) return false;
            Step();
        }
        return done();
    }

    /// <summary>The main loop until the game quits (or --quit-after); gives the exit code.</summary>
    public static int Run()
    {
        var clock = Stopwatch.StartNew();
        double last = 0;
        for (long frame = 0; !Runtime.QuitRequested && (QuitAfter <= 0 || frame < QuitAfter); frame++)
        {
            if (FixedDelta > 0)
            {
                Runtime.Iterate(FixedDelta);
                continue;
            }
            // Real time, at most 60 frames a second.
            double now = clock.Elapsed.TotalSeconds;
            Runtime.Iterate(Math.Min(now - last, 0.25));
            last = now;
            double spare = 1.0 / 60 - (clock.Elapsed.TotalSeconds - now);
            if (spare > 0) Thread.Sleep(TimeSpan.FromSeconds(spare));
        }
        int code = Runtime.ExitCode;
        Stop();
        return code;
    }

    /// <summary>Ends the game: every node leaves the tree.</summary>
    public static void Stop() => Runtime.Shutdown();

    static string FindProject()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            for (var dir = new DirectoryInfo(start); dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "project.godot"))) return dir.FullName;
        return null;
    }
}

/// <summary>The scenes that the game loads, built as their .tscn files would hold them.</summary>
public static class Scenes
{
    public const string Menu = "res://scenes/menu.tscn";
    public const string Main = "res://scenes/main.tscn";

    public static Node Build(string path) => path switch
    {
        Menu => new global::Menu { Name = "Menu" },
        Main => BuildMain(),
        _ => null,
    };

    /// <summary>
    /// Main: the World (with World.tscn's terrain layer, territory overlay and entity layers), the
    /// camera, the selection, the HUD and the end screen. Nodes are owned by their scene's root, as
    /// loaded scenes are: World's own nodes by World, the rest by Main.
    /// </summary>
    static Node BuildMain()
    {
        var main = new GameScene { Name = "Main" };
        var world = new World { Name = "World" };
        world.AddChild(new TileMapLayer { Name = "TileMapLayer_Terrain" });
        world.AddChild(new TerritoryOverlay { Name = "TerritoryOverlay" });
        var entities = new Node2D { Name = "EntityLayer" };
        foreach (var name in new[] { "Castles", "Villages", "Structures", "Units" })
            entities.AddChild(new Node2D { Name = name });
        world.AddChild(entities);
        Own(world, world);
        main.AddChild(world);
        main.AddChild(new CameraController { Name = "CameraController" });
        main.AddChild(new SelectionController { Name = "SelectionController" });
        main.AddChild(new Hud { Name = "HUD" });
        main.AddChild(new EndScreen { Name = "EndScreen" });
        foreach (var child in main.GetChildren()) child.Owner = main;
        return main;
    }

    static void Own(Node root, Node owner)
    {
        foreach (var child in root.GetChildren())
        {
            child.Owner = owner;
            Own(child, owner);
        }
    }
}

public static class Program
{
    public static int Main(string[] args)
    {
        try
        {
            GameHost.Start(args);
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            Console.Error.WriteLine("ERROR: " + e.Message);
            return 1;
        }
        return GameHost.Run();
    }
}
