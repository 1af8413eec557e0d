using System;
using Godot;
using Monarch.Core.Net;

/// <summary>
/// Developer launch flags: the arguments after <c>--</c> on the command line, as
/// <c>--flag</c> or <c>--flag value</c>. Any of them starts a practice match at once, set up from
/// <c>--map ID</c>, <c>--partner K</c>, <c>--speed S</c>, <c>--seed N</c> and <c>--watch</c>
/// (see <see cref="Menu"/>); the rest are read where they are used.
/// </summary>
public static class DevArgs
{
    static string[] _args;

    /// <summary>
    /// Read once: the command line does not change while the game runs.
    /// </summary>
    static string[] Args => _args ??= OS.GetCmdlineUserArgs();

    public static bool Any => Args.Length > 0;

    public static bool Has(string flag) => Array.IndexOf(Args, flag) >= 0;

    /// <summary>
    /// The argument after the flag, or null when the flag is missing or another flag follows it.
    /// </summary>
    public static string Value(string flag)
    {
        int i = Array.IndexOf(Args, flag);
        return i >= 0 && i + 1 < Args.Length && !Args[i + 1].StartsWith("--") ? Args[i + 1] : null;
    }

    /// <summary>
    /// Starts practice from the flags. A flag that is left out, or does not parse, leaves the
    /// setting at its default.
    /// </summary>
    public static void StartPractice()
    {
        var settings = new RoomSettings();
        if (Value("--map") is { } map) settings.MapId = map;
        if (int.TryParse(Value("--partner"), out var partner)) settings.Partner = partner;
        if (int.TryParse(Value("--speed"), out var speed)) settings.Speed = speed;
        if (long.TryParse(Value("--seed"), out var seed)) settings.Seed = seed;
        Net.Instance.StartPractice(settings, Has("--watch"));
    }
}
