/*
 * Holds one faction's exported art, accent colour and display name as a Godot resource, so each
 * faction's look is set on an asset instead of in code.
 */
using Godot;

/// <summary>Art for one faction: all sprite sheets and building textures.</summary>
[GlobalClass]
public partial class FactionTheme : Resource
{
    /// <summary>
    /// PieceView cuts each unit sheet into a 4 by 4 frame grid and picks between these sheets by
    /// piece strength.
    /// </summary>
    [Export] public Texture2D PeasantSheet { get; set; }
    [Export] public Texture2D SoldierSheet { get; set; }
    [Export] public Texture2D KnightSheet { get; set; }
    [Export] public Texture2D KingSheet { get; set; }
    [Export] public Texture2D CastleTexture { get; set; }
    [Export] public Texture2D VillageTexture { get; set; }
    [Export] public Texture2D HouseTexture { get; set; }
    /// <summary>
    /// Stays white unless the resource sets it.
    /// </summary>
    [Export] public Color AccentColour { get; set; } = Colors.White;
    [Export] public string FactionName { get; set; } = "Kingdom";
}
