using Godot;
using Monarch.Core.Sim;

/// <summary>Client-side art lookups, from the theme resources in assets/factions.</summary>
public static class Factions
{
    // Art and colours are presentation; the rest of the catalogue is Core data.
    static readonly string[] Dirs = ["red", "blue", "green", "yellow"];

    /// <summary>
    /// Filled lazily, one slot per entry in Dirs.
    /// </summary>
    static readonly FactionTheme[] Themes = new FactionTheme[4];

    public static FactionTheme Theme(int k) =>
        k < 0 || k >= 4 ? null
        : Themes[k] ??= GD.Load<FactionTheme>($"res://assets/factions/{Dirs[k]}/theme.tres");

    public static string Name(int k) =>
        k is >= 0 and < 4 ? Theme(k)?.FactionName ?? $"Kingdom {k + 1}"
        : k == Piece.MonsterKingdom ? "Monsters" : "Nobody";

    /// <summary>One colour per faction. Anything without a theme gets a fixed purple.</summary>
    public static Color Colour(int k) =>
        k is >= 0 and < 4 ? Theme(k)?.AccentColour ?? Colors.White
        : new Color("9b7bd0");
}
