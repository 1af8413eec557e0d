// Stand-in for the Godot engine (GodotSharp 4.4 API): GD, Time, Engine, OS, DisplayServer (a
// headless one), and audio: AudioServer's buses keep their settings and AudioStreamPlayer keeps
// its state. Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GodotStub;

namespace Godot;

public static partial class GD
{
    static Random _random = new();

    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(w => w?.ToString() ?? "<null>")));

    public static uint Randi() => (uint)_random.NextInt64(0, 1L << 32);

    internal static void Reset() => _random = new Random();
}

public static class Time
{
    static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>Real milliseconds since the engine started.</summary>
    public static ulong GetTicksMsec() => (ulong)Clock.ElapsedMilliseconds;
    public static ulong GetTicksUsec() => (ulong)(Clock.ElapsedTicks * 1_000_000.0 / Stopwatch.Frequency);
}

public static class Engine
{
    /// <summary>Frames processed so far; it counts up at the start of each frame.</summary>
    public static ulong GetProcessFrames() => Runtime.Frames;
}

public static class OS
{
    /// <summary>The command line's arguments after "--", which the engine leaves to the game.</summary>
    public static string[] GetCmdlineUserArgs() => (string[])Runtime.UserArgs.Clone();

    public static bool IsDebugBuild() => true;

    /// <summary>A key's name: "M" for a letter, "Home" or "Escape" for the others.</summary>
    public static string GetKeycodeString(Key code) => code switch
    {
        >= Key.A and <= Key.Z => ((char)code).ToString(),
        >= Key.Key0 and <= Key.Key9 => ((char)code).ToString(),
        _ => code.ToString(),
    };
}

/// <summary>A display server with no display: the stand-in always runs headless.</summary>
public static class DisplayServer
{
    static string _clipboard = "";

    /// <summary>"headless" when the host was started with --headless, as in Godot; else the stand-in's display.</summary>
    public static string GetName() => Runtime.Headless ? "headless" : "stand-in";

    /// <summary>The one window counts as focused, so edge panning reads the pointer.</summary>
    public static bool WindowIsFocused(int windowId = 0) => true;

    public static void ClipboardSet(string clipboard) => _clipboard = clipboard ?? "";
    public static string ClipboardGet() => _clipboard;

    internal static void Reset() => _clipboard = "";
}

/// <summary>The audio buses: name, volume, mute and send are kept, and nothing is mixed.</summary>
public static class AudioServer
{
    sealed class Bus
    {
        public string Name = "";
        public float VolumeDb;
        public bool Mute;
        public string Send = "";
    }

    static readonly List<Bus> Buses = new() { new Bus { Name = "Master" } };

    public static int BusCount
    {
        get => Buses.Count;
        set
        {
            while (Buses.Count < value) AddBus();
            while (Buses.Count > Math.Max(1, value)) Buses.RemoveAt(Buses.Count - 1);
        }
    }

    public static void AddBus(int atPosition = -1)
    {
        var bus = new Bus { Name = "New Bus", Send = "Master" };
        if (atPosition < 0 || atPosition >= Buses.Count) Buses.Add(bus);
        else Buses.Insert(atPosition, bus);
    }

    public static int GetBusIndex(StringName busName) => Buses.FindIndex(b => b.Name == busName);
    public static void SetBusName(int busIdx, string name) { if (Valid(busIdx)) Buses[busIdx].Name = name; }
    public static void SetBusSend(int busIdx, StringName send) { if (Valid(busIdx)) Buses[busIdx].Send = send; }
    public static void SetBusVolumeDb(int busIdx, float volumeDb) { if (Valid(busIdx)) Buses[busIdx].VolumeDb = volumeDb; }
    public static float GetBusVolumeDb(int busIdx) => Valid(busIdx) ? Buses[busIdx].VolumeDb : 0f;
    public static void SetBusMute(int busIdx, bool enable) { if (Valid(busIdx)) Buses[busIdx].Mute = enable; }
    public static bool IsBusMute(int busIdx) => Valid(busIdx) && Buses[busIdx].Mute;

    static bool Valid(int i) => i >= 0 && i < Buses.Count;

    internal static void Reset()
    {
        Buses.Clear();
        Buses.Add(new Bus { Name = "Master" });
    }
}

/// <summary>Play sets Playing and Stop clears it; no sound is made, so Finished never comes.</summary>
public partial class AudioStreamPlayer : Node
{
    public event Action Finished;

    public AudioStream Stream { get; set; }
    public StringName Bus { get; set; } = "Master";
    public float VolumeDb { get; set; }

    public bool Playing
    {
        get => _playing;
        set { if (value) Play(); else Stop(); }
    }

    bool _playing;

    public void Play(float fromPosition = 0f) => _playing = Stream != null;
    public void Stop() => _playing = false;
}
