// Stand-in for the Godot engine (GodotSharp 4.4 API): the 2D math types and Mathf, with Godot's
// semantics. Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Globalization;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float LengthSquared() => X * X + Y * Y;
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));
    public readonly Vector2 Lerp(Vector2 to, float weight) => new(Mathf.Lerp(X, to.X, weight), Mathf.Lerp(Y, to.Y, weight));

    public readonly Vector2 LimitLength(float length = 1f)
    {
        float l = Length();
        return l > 0 && length < l ? this / l * length : this;
    }

    public readonly Vector2 MoveToward(Vector2 to, float delta)
    {
        var vd = to - this;
        float len = vd.Length();
        return len <= delta || len < Mathf.Epsilon ? to : this + vd / len * delta;
    }

    public static Vector2 FromAngle(float angle) => new(MathF.Cos(angle), MathF.Sin(angle));

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
    public static Vector2 operator *(float s, Vector2 v) => new(v.X * s, v.Y * s);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
    public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
    public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2 v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() =>
        $"({X.ToString(CultureInfo.InvariantCulture)}, {Y.ToString(CultureInfo.InvariantCulture)})";
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;

    public Vector2I(int x, int y) { X = x; Y = y; }

    public static Vector2I Zero => new(0, 0);

    public static bool operator ==(Vector2I a, Vector2I b) => a.Equals(b);
    public static bool operator !=(Vector2I a, Vector2I b) => !a.Equals(b);
    public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
    public static explicit operator Vector2I(Vector2 v) => new((int)v.X, (int)v.Y);

    public readonly bool Equals(Vector2I other) => X == other.X && Y == other.Y;
    public override readonly bool Equals(object obj) => obj is Vector2I v && Equals(v);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2 : IEquatable<Rect2>
{
    public Vector2 Position { readonly get; set; }
    public Vector2 Size { readonly get; set; }

    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 End
    {
        readonly get => Position + Size;
        set => Size = value - Position;
    }

    /// <summary>As Godot: the start edges are inside, the end edges are not.</summary>
    public readonly bool HasPoint(Vector2 point) =>
        point.X >= Position.X && point.Y >= Position.Y && point.X < Position.X + Size.X && point.Y < Position.Y + Size.Y;

    public readonly Rect2 Abs()
    {
        var end = End;
        var topLeft = new Vector2(MathF.Min(Position.X, end.X), MathF.Min(Position.Y, end.Y));
        return new Rect2(topLeft, Size.Abs());
    }

    public readonly Rect2 Grow(float by) => new(Position.X - by, Position.Y - by, Size.X + by * 2, Size.Y + by * 2);

    public readonly Rect2 Intersection(Rect2 b)
    {
        var start = new Vector2(MathF.Max(Position.X, b.Position.X), MathF.Max(Position.Y, b.Position.Y));
        var end = new Vector2(MathF.Min(End.X, b.End.X), MathF.Min(End.Y, b.End.Y));
        // Rectangles that only touch along an edge give a zero-width or zero-height rectangle on
        // that edge in this stub. For example, (0,0,10,10) and (10,0,5,5) give position (10,0) and
        // size (0,5). Godot counts touching as no overlap and returns an empty Rect2 at the
        // origin.
        if (end.X < start.X || end.Y < start.Y) return new Rect2();
        return new Rect2(start, end - start);
    }

    public static bool operator ==(Rect2 a, Rect2 b) => a.Equals(b);
    public static bool operator !=(Rect2 a, Rect2 b) => !a.Equals(b);
    public readonly bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Rect2 r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

public struct Rect2I : IEquatable<Rect2I>
{
    public Vector2I Position { readonly get; set; }
    public Vector2I Size { readonly get; set; }

    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
    public Rect2I(int x, int y, int width, int height) : this(new Vector2I(x, y), new Vector2I(width, height)) { }

    public static implicit operator Rect2(Rect2I r) => new(r.Position, r.Size);
    public static bool operator ==(Rect2I a, Rect2I b) => a.Equals(b);
    public static bool operator !=(Rect2I a, Rect2I b) => !a.Equals(b);
    public readonly bool Equals(Rect2I other) => Position == other.Position && Size == other.Size;
    public override readonly bool Equals(object obj) => obj is Rect2I r && Equals(r);
    public override readonly int GetHashCode() => HashCode.Combine(Position, Size);
    public override readonly string ToString() => $"[P: {Position}, S: {Size}]";
}

/// <summary>A 2D affine transform: the X and Y basis columns and the origin.</summary>
public struct Transform2D : IEquatable<Transform2D>
{
    public Vector2 X;
    public Vector2 Y;
    public Vector2 Origin;

    public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
    public Transform2D(float xx, float xy, float yx, float yy, float ox, float oy)
        : this(new Vector2(xx, xy), new Vector2(yx, yy), new Vector2(ox, oy)) { }

    /// <summary>
    /// Identity is internal in this stub, while Godot's Transform2D.Identity is public, so code
    /// outside this assembly can't use it here.
    /// </summary>
    internal static Transform2D Identity => new(1, 0, 0, 1, 0, 0);

    public readonly Transform2D AffineInverse()
    {
        float det = X.X * Y.Y - X.Y * Y.X;
        // A singular basis (det 0) makes idet infinite, so the result holds infinities or NaN in
        // this stub; Godot's C# AffineInverse throws InvalidOperationException in that case.
        float idet = 1f / det;
        var inv = new Transform2D(Y.Y * idet, -X.Y * idet, -Y.X * idet, X.X * idet, 0, 0);
        inv.Origin = -(inv.BasisXform(Origin));
        return inv;
    }

    readonly Vector2 BasisXform(Vector2 v) => new(X.X * v.X + Y.X * v.Y, X.Y * v.X + Y.Y * v.Y);

    public static Vector2 operator *(Transform2D t, Vector2 v) => t.BasisXform(v) + t.Origin;

    public static Rect2 operator *(Transform2D t, Rect2 r)
    {
        var a = t * r.Position;
        var b = t * new Vector2(r.Position.X, r.End.Y);
        var c = t * r.End;
        var d = t * new Vector2(r.End.X, r.Position.Y);
        var min = new Vector2(MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X)), MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y)));
        var max = new Vector2(MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X)), MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y)));
        return new Rect2(min, max - min);
    }

    public static bool operator ==(Transform2D a, Transform2D b) => a.Equals(b);
    public static bool operator !=(Transform2D a, Transform2D b) => !a.Equals(b);
    public readonly bool Equals(Transform2D o) => X == o.X && Y == o.Y && Origin == o.Origin;
    public override readonly bool Equals(object obj) => obj is Transform2D t && Equals(t);
    public override readonly int GetHashCode() => HashCode.Combine(X, Y, Origin);
    public override readonly string ToString() => $"[X: {X}, Y: {Y}, O: {Origin}]";
}

public static class Mathf
{
    public const float Tau = MathF.PI * 2f;
    /// <summary>
    /// Pi and Epsilon are internal in this stub, while Godot's Mathf.Pi and Mathf.Epsilon are
    /// public, so code outside this assembly can't use them here.
    /// </summary>
    internal const float Pi = MathF.PI;
    internal const float Epsilon = 1e-06f;

    public static int Abs(int s) => Math.Abs(s);
    public static float Abs(float s) => MathF.Abs(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Exp(float s) => MathF.Exp(s);
    public static float Sin(float s) => MathF.Sin(s);
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
    public static float DegToRad(float deg) => deg * (Pi / 180f);
    public static int FloorToInt(float s) => (int)MathF.Floor(s);
    public static int RoundToInt(float s) => (int)MathF.Round(s);
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;

    public static bool IsEqualApprox(float a, float b)
    {
        if (a == b) return true;
        float tolerance = Epsilon * Abs(a);
        if (tolerance < Epsilon) tolerance = Epsilon;
        return Abs(a - b) < tolerance;
    }
}
