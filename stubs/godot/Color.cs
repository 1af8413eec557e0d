// Stand-in for the Godot engine (GodotSharp 4.4 API): Color and the named Colors, with Godot's
// semantics. Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Globalization;

namespace Godot;

/// <summary>An RGBA colour with float components; a struct with settable fields, as in Godot.</summary>
public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }

    /// <summary>Hex codes: "rgb", "rgba", "rrggbb" or "rrggbbaa", with or without a leading '#'.</summary>
    public Color(string code)
    {
        string hex = code.StartsWith('#') ? code[1..] : code;
        if (hex.Length is 3 or 4)
        {
            float Digit(int i) => Convert.ToInt32(hex.Substring(i, 1), 16) / 15f;
            R = Digit(0); G = Digit(1); B = Digit(2); A = hex.Length == 4 ? Digit(3) : 1f;
        }
        else if (hex.Length is 6 or 8)
        {
            float Pair(int i) => Convert.ToInt32(hex.Substring(i, 2), 16) / 255f;
            R = Pair(0); G = Pair(2); B = Pair(4); A = hex.Length == 8 ? Pair(6) : 1f;
        }
        else throw new ArgumentOutOfRangeException(nameof(code), $"Invalid color code: {code}");
    }

    public readonly Color Lerp(Color to, float weight) =>
        new(Mathf.Lerp(R, to.R, weight), Mathf.Lerp(G, to.G, weight), Mathf.Lerp(B, to.B, weight), Mathf.Lerp(A, to.A, weight));

    public readonly Color Lightened(float amount) =>
        new(R + (1f - R) * amount, G + (1f - G) * amount, B + (1f - B) * amount, A);

    public readonly Color Darkened(float amount) =>
        new(R * (1f - amount), G * (1f - amount), B * (1f - amount), A);

    /// <summary>Lower-case hex without '#': "rrggbbaa", or "rrggbb" without the alpha.</summary>
    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string Hex(float v) => ((byte)Mathf.RoundToInt(Mathf.Clamp(v * 255f, 0f, 255f))).ToString("x2");
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : "");
    }

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public readonly bool Equals(Color o) => R == o.R && G == o.G && B == o.B && A == o.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public override readonly string ToString()
    {
        static string F(float v) => v.ToString(CultureInfo.InvariantCulture);
        return $"({F(R)}, {F(G)}, {F(B)}, {F(A)})";
    }
}

public static class Colors
{
    public static Color Transparent => new(1f, 1f, 1f, 0f);
    public static Color White => new(1f, 1f, 1f, 1f);
}
