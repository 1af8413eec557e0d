/*
 * Draws small icons on a Godot Control as filled polygons, lines, circles and arcs, picking the
 * shape from a Kind value and the colour from a tint. Each shape is written in a 0–1 unit square.
 * _Draw first sets _scale and _origin so that square fits the largest centred square of the
 * control. The private helpers then map coordinates and stroke widths through those two fields, so
 * they give correct pixels only inside _Draw, after that step. Setting Icon or Tint queues a
 * redraw, and Make builds a square instance that ignores the mouse, ready to add to a container.
 */
using System.Linq;
using Godot;

/// <summary>
/// Crisp vector glyphs.  One vocabulary, used for every small icon in the game,
/// so that the HUD, the orders strip and the log all speak the same language.
///
/// They are drawn rather than supplied as images: the art had no glyph
/// row of its own and the system font cannot be relied upon for symbols
/// (see Ui.cs).  Being code, each one scales to any size without blurring.
/// </summary>
public partial class Glyph : Control
{
    /// <summary>
    /// Each member selects one case in _Draw. A value with no case draws nothing, because the
    /// switch has no default.
    /// </summary>
    public enum Kind
    {
        Coin, People, House, Crown, Sword,
        Pause, Play, Slower, Faster,
        Menu, Note, Flag,
        Shield, BuildBase, Axe, Bridge, Fence, Hammer, Seal, Auto, Castle,
        Scales, Eye,
    }

    private Kind _kind;
    private Color _colour = Ui.Ink;

    /// <summary>
    /// The setter queues a redraw, so a new icon appears on the next frame without the caller
    /// asking for one.
    /// </summary>
    public Kind Icon
    {
        get => _kind;
        set { _kind = value; QueueRedraw(); }
    }

    public Color Tint
    {
        get => _colour;
        set { _colour = value; QueueRedraw(); }
    }

    // Glyphs are described on a unit square, then scaled up.
    private float _scale;
    /// <summary>
    /// Written at the start of each _Draw and read by the helpers, so both fields hold only the
    /// last drawn size.
    /// </summary>
    private Vector2 _origin;

    /// <summary>
    /// The size sets only the minimum size, so a container can still stretch the control; _Draw
    /// then fits the icon to whatever size it gets. With no colour given, the tint falls back to
    /// Ui.Ink.
    /// </summary>
    public static Glyph Make(Kind kind, float size, Color? colour = null)
    {
        var g = new Glyph { Icon = kind, Tint = colour ?? Ui.Ink };
        g.CustomMinimumSize = new Vector2(size, size);
        // Ignore lets clicks and hovers pass to the controls beneath, such as a button holding the
        // glyph.
        g.MouseFilter = MouseFilterEnum.Ignore;
        g.SizeFlagsVertical = SizeFlags.ShrinkCenter;
        return g;
    }

    // --- drawing helpers (unit square in, pixels out) ------------------------

    private Vector2 P(float x, float y) => _origin + new Vector2(x, y) * _scale;
    /// <summary>
    /// Widths are scaled like coordinates but never drop below one pixel. At a scale of 8, a width
    /// of 0.09 would give 0.72 px, so it is drawn at 1 px and stays visible.
    /// </summary>
    private float W(float w) => Mathf.Max(1f, w * _scale);

    /// <summary>
    /// Coordinates come as flat x, y pairs. Integer division means an odd trailing value is
    /// dropped.
    /// </summary>
    private void Poly(Color c, params float[] xy)
    {
        var pts = new Vector2[xy.Length / 2];
        for (int i = 0; i < pts.Length; i++) pts[i] = P(xy[2 * i], xy[2 * i + 1]);
        DrawColoredPolygon(pts, c);
    }

    /// <summary>
    /// With no colour given, Line, Circle and Ring draw in the current tint. Arc always does.
    /// </summary>
    private void Line(float x1, float y1, float x2, float y2, float w, Color? c = null)
        => DrawLine(P(x1, y1), P(x2, y2), c ?? _colour, W(w), true);

    private void Circle(float x, float y, float r, Color? c = null)
        => DrawCircle(P(x, y), r * _scale, c ?? _colour);

    /// <summary>
    /// Ring draws a full circle as 32 segments, and Arc uses 24 for its partial sweep. Both pass
    /// true for antialiasing, as Line does.
    /// </summary>
    private void Ring(float x, float y, float r, float w, Color? c = null)
        => DrawArc(P(x, y), r * _scale, 0, Mathf.Tau, 32, c ?? _colour, W(w), true);

    private void Arc(float x, float y, float r, float from, float to, float w)
        => DrawArc(P(x, y), r * _scale, Mathf.DegToRad(from), Mathf.DegToRad(to), 24, _colour, W(w), true);

    // --- the glyphs ----------------------------------------------------------

    public override void _Draw()
    {
        // Fit the largest square that fits the control, centred on the longer axis. A 40×24
        // control gives _scale = 24 and _origin = (8, 0).
        _scale = Mathf.Min(Size.X, Size.Y);
        // If the control is not square, the spare space is split evenly on both sides of the
        // longer axis, which centres the icon.
        _origin = (Size - new Vector2(_scale, _scale)) / 2f;
        var ink = _colour;
        var cut = new Color(0, 0, 0, 0.45f); // a keyhole, dart, slot, eye - knocked out of the shape

        switch (_kind)
        {
            case Kind.Coin:
                // coin: a circle with a dark bar through the middle
                Circle(0.5f, 0.5f, 0.42f);
                // The cut colour is drawn over the ink, so its marks darken the coin rather than
                // removing paint. It only reads as a hole because it is semi-transparent black.
                Ring(0.5f, 0.5f, 0.30f, 0.06f, cut);
                Line(0.50f, 0.34f, 0.50f, 0.66f, 0.08f, cut);
                break;

            case Kind.People:
                // head and shoulders
                Circle(0.36f, 0.32f, 0.13f);
                Poly(ink, 0.12f, 0.86f, 0.14f, 0.62f, 0.24f, 0.50f, 0.48f, 0.50f, 0.58f, 0.62f, 0.60f, 0.86f);
                // The second figure uses the tint at three quarters of its alpha. This sets it
                // behind the first without needing a second colour.
                Circle(0.68f, 0.38f, 0.11f, new Color(ink, ink.A * 0.75f));
                Poly(new Color(ink, ink.A * 0.75f),
                     0.64f, 0.86f, 0.64f, 0.62f, 0.56f, 0.55f, 0.80f, 0.55f, 0.88f, 0.64f, 0.88f, 0.86f);
                break;

            case Kind.House:
                Poly(ink, 0.50f, 0.12f, 0.90f, 0.48f, 0.10f, 0.48f);
                Poly(ink, 0.20f, 0.46f, 0.80f, 0.46f, 0.80f, 0.88f, 0.20f, 0.88f);
                // A door in the cut colour, sitting on the wall's bottom edge.
                Poly(cut, 0.42f, 0.62f, 0.58f, 0.62f, 0.58f, 0.88f, 0.42f, 0.88f);
                break;

            case Kind.Crown:
                // three points over a band
                Poly(ink, 0.12f, 0.78f, 0.10f, 0.28f, 0.32f, 0.52f, 0.50f, 0.18f, 0.68f, 0.52f, 0.90f, 0.28f, 0.88f, 0.78f);
                Poly(ink, 0.12f, 0.82f, 0.88f, 0.82f, 0.88f, 0.90f, 0.12f, 0.90f);
                break;

            case Kind.Sword:
                // a blade on the diagonal, hilt below it
                Poly(ink, 0.80f, 0.12f, 0.88f, 0.20f, 0.42f, 0.66f, 0.34f, 0.58f);
                Line(0.24f, 0.56f, 0.44f, 0.76f, 0.09f);
                Line(0.34f, 0.66f, 0.16f, 0.84f, 0.10f);
                break;

            case Kind.Pause:
                Poly(ink, 0.26f, 0.18f, 0.42f, 0.18f, 0.42f, 0.82f, 0.26f, 0.82f);
                Poly(ink, 0.58f, 0.18f, 0.74f, 0.18f, 0.74f, 0.82f, 0.58f, 0.82f);
                break;

            case Kind.Play:
                Poly(ink, 0.28f, 0.16f, 0.84f, 0.50f, 0.28f, 0.84f);
                break;

            case Kind.Slower:
                Poly(ink, 0.50f, 0.20f, 0.50f, 0.80f, 0.14f, 0.50f);
                Poly(ink, 0.86f, 0.20f, 0.86f, 0.80f, 0.50f, 0.50f);
                break;

            case Kind.Faster:
                Poly(ink, 0.14f, 0.20f, 0.50f, 0.50f, 0.14f, 0.80f);
                Poly(ink, 0.50f, 0.20f, 0.86f, 0.50f, 0.50f, 0.80f);
                break;

            case Kind.Menu:
                Line(0.18f, 0.28f, 0.82f, 0.28f, 0.09f);
                Line(0.18f, 0.50f, 0.82f, 0.50f, 0.09f);
                Line(0.18f, 0.72f, 0.82f, 0.72f, 0.09f);
                break;

            case Kind.Note:
                Circle(0.32f, 0.74f, 0.14f);
                Circle(0.74f, 0.64f, 0.14f);
                Line(0.44f, 0.74f, 0.44f, 0.18f, 0.08f);
                Line(0.86f, 0.64f, 0.86f, 0.10f, 0.08f);
                Poly(ink, 0.40f, 0.14f, 0.90f, 0.06f, 0.90f, 0.22f, 0.40f, 0.30f);
                break;

            case Kind.Flag:
                // a banner on a pole
                Line(0.26f, 0.10f, 0.26f, 0.90f, 0.08f);
                Poly(ink, 0.28f, 0.12f, 0.82f, 0.30f, 0.28f, 0.50f);
                break;

            case Kind.Shield:
                Poly(ink, 0.50f, 0.10f, 0.86f, 0.22f, 0.80f, 0.60f, 0.50f, 0.90f, 0.20f, 0.60f, 0.14f, 0.22f);
                Poly(cut, 0.50f, 0.22f, 0.74f, 0.30f, 0.70f, 0.58f, 0.50f, 0.77f);
                break;

            case Kind.BuildBase:
                // a hut with a plus
                Poly(ink, 0.42f, 0.18f, 0.76f, 0.46f, 0.08f, 0.46f);
                Poly(ink, 0.16f, 0.44f, 0.68f, 0.44f, 0.68f, 0.86f, 0.16f, 0.86f);
                Line(0.80f, 0.12f, 0.80f, 0.40f, 0.09f, Ui.Gold);
                Line(0.66f, 0.26f, 0.94f, 0.26f, 0.09f, Ui.Gold);
                break;

            case Kind.Axe:
                Line(0.30f, 0.88f, 0.70f, 0.20f, 0.09f);
                Poly(ink, 0.56f, 0.12f, 0.88f, 0.22f, 0.86f, 0.48f, 0.60f, 0.36f);
                break;

            case Kind.Bridge:
                Line(0.06f, 0.42f, 0.94f, 0.42f, 0.09f);
                // Godot's y axis points down, so a sweep from 180° to 360° passes through 270°,
                // which is straight up. The arch centred at y 0.82 with radius 0.30 therefore
                // peaks at y 0.52, below the deck.
                Arc(0.50f, 0.82f, 0.30f, 180f, 360f, 0.09f);
                Line(0.14f, 0.42f, 0.14f, 0.84f, 0.08f);
                Line(0.86f, 0.42f, 0.86f, 0.84f, 0.08f);
                break;

            case Kind.Fence:
                // Each picket is a five-point shape 0.14 wide, centred on x, with a point at y
                // 0.12. The four centres are spaced 0.20 apart, leaving a 0.06 gap between
                // pickets.
                foreach (var x in new[] { 0.20f, 0.40f, 0.60f, 0.80f })
                    Poly(ink, x - 0.07f, 0.88f, x - 0.07f, 0.26f, x, 0.12f, x + 0.07f, 0.26f, x + 0.07f, 0.88f);
                // The two rails go on after the pickets, in the cut colour, so they show as darker
                // bands across every picket.
                Line(0.08f, 0.42f, 0.92f, 0.42f, 0.07f, cut);
                Line(0.08f, 0.66f, 0.92f, 0.66f, 0.07f, cut);
                break;

            case Kind.Hammer:
                Line(0.28f, 0.88f, 0.62f, 0.40f, 0.10f);
                Poly(ink, 0.40f, 0.30f, 0.62f, 0.10f, 0.90f, 0.38f, 0.70f, 0.58f);
                break;

            case Kind.Seal:
                // As with the bridge, this arc bulges upward, peaking at y 0.32. The legs and the
                // gold base line under it are drawn afterwards, so they sit on top.
                Arc(0.5f, 0.66f, 0.34f, 180f, 360f, 0.10f);
                Line(0.16f, 0.66f, 0.16f, 0.88f, 0.10f);
                Line(0.84f, 0.66f, 0.84f, 0.88f, 0.10f);
                Line(0.10f, 0.62f, 0.90f, 0.62f, 0.10f, Ui.Gold);
                break;

            case Kind.Auto:
                // The sweep runs 270°, from 200° to 470°, which leaves a quarter-circle gap on the
                // left.
                Arc(0.5f, 0.5f, 0.32f, 200f, 470f, 0.09f);
                // An arrowhead pointing down, placed on the left where the ring's sweep begins.
                Poly(ink, 0.10f, 0.40f, 0.30f, 0.40f, 0.20f, 0.58f);
                break;

            case Kind.Castle:
                Poly(ink, 0.14f, 0.88f, 0.14f, 0.20f, 0.30f, 0.20f, 0.30f, 0.34f, 0.42f, 0.34f,
                     0.42f, 0.20f, 0.58f, 0.20f, 0.58f, 0.34f, 0.70f, 0.34f, 0.70f, 0.20f, 0.86f, 0.20f, 0.86f, 0.88f);
                Poly(cut, 0.40f, 0.88f, 0.40f, 0.62f, 0.50f, 0.54f, 0.60f, 0.62f, 0.60f, 0.88f);
                break;

            case Kind.Scales:
                Line(0.50f, 0.14f, 0.50f, 0.84f, 0.08f);
                Line(0.16f, 0.26f, 0.84f, 0.26f, 0.08f);
                // The pans hang below the beam ends at x 0.18 and 0.82. The thin lines that follow
                // run from each beam end to the two outer corners of its pan.
                Poly(ink, 0.04f, 0.58f, 0.32f, 0.58f, 0.18f, 0.70f);
                Poly(ink, 0.68f, 0.58f, 0.96f, 0.58f, 0.82f, 0.70f);
                Line(0.18f, 0.28f, 0.06f, 0.58f, 0.04f);
                Line(0.18f, 0.28f, 0.30f, 0.58f, 0.04f);
                Line(0.82f, 0.28f, 0.70f, 0.58f, 0.04f);
                Line(0.82f, 0.28f, 0.94f, 0.58f, 0.04f);
                Line(0.30f, 0.86f, 0.70f, 0.86f, 0.08f);
                break;

            case Kind.Eye:
                Poly(ink, 0.06f, 0.50f, 0.28f, 0.28f, 0.72f, 0.28f, 0.94f, 0.50f, 0.72f, 0.72f, 0.28f, 0.72f);
                // The pupil uses the cut colour, so it shows as a darkened disc inside the eye
                // rather than a separate colour.
                Circle(0.50f, 0.50f, 0.16f, cut);
                break;
        }
    }
}
