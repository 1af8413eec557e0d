// Stand-in for the Godot engine (GodotSharp 4.4 API): the containers (box, grid, flow, margin,
// center, panel and scroll), each arranging its children with a simple version of Godot's rules.
// Nothing is rendered and no sound is played anywhere in this stand-in.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;

    /// <summary>The children it arranges: visible controls that are not top-level.</summary>
    internal List<Control> Sortable() =>
        Children.OfType<Control>().Where(c => c.Visible && !c.TopLevel).ToList();

    internal virtual void SortChildren() { }

    /// <summary>Godot's fit_child_in_rect: fill the rect, or sit at the minimum size per the size flags.</summary>
    internal static void FitChild(Control child, Rect2 rect)
    {
        var min = child.CombinedMinimum();
        var pos = rect.Position;
        var size = rect.Size;
        if ((child.SizeFlagsHorizontal & SizeFlags.Fill) == 0)
        {
            if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkEnd) != 0) pos.X += size.X - min.X;
            else if ((child.SizeFlagsHorizontal & SizeFlags.ShrinkCenter) != 0) pos.X += MathF.Floor((size.X - min.X) / 2);
            size.X = min.X;
        }
        if ((child.SizeFlagsVertical & SizeFlags.Fill) == 0)
        {
            if ((child.SizeFlagsVertical & SizeFlags.ShrinkEnd) != 0) pos.Y += size.Y - min.Y;
            else if ((child.SizeFlagsVertical & SizeFlags.ShrinkCenter) != 0) pos.Y += MathF.Floor((size.Y - min.Y) / 2);
            size.Y = min.Y;
        }
        child.SetRect(pos, new Vector2(Math.Max(size.X, min.X), Math.Max(size.Y, min.Y)));
    }

    /// <summary>The largest minimum size among the children, for containers that stack them.</summary>
    internal Vector2 LargestChild()
    {
        var m = Vector2.Zero;
        foreach (var c in Sortable())
        {
            var cm = c.CombinedMinimum();
            m = new Vector2(Math.Max(m.X, cm.X), Math.Max(m.Y, cm.Y));
        }
        return m;
    }
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    AlignmentMode _alignment;

    public AlignmentMode Alignment { get => _alignment; set { _alignment = value; GodotStub.Runtime.Invalidate(); } }
    public bool Vertical { get; set; }

    int Separation => ThemeConstant("separation", 4);

    internal override Vector2 MinimumSize()
    {
        float along = 0, across = 0;
        var children = Sortable();
        foreach (var c in children)
        {
            var m = c.CombinedMinimum();
            along += Vertical ? m.Y : m.X;
            across = Math.Max(across, Vertical ? m.X : m.Y);
        }
        along += Separation * Math.Max(0, children.Count - 1);
        return Vertical ? new Vector2(across, along) : new Vector2(along, across);
    }

    internal override void SortChildren()
    {
        var children = Sortable();
        if (children.Count == 0) return;
        float total = Vertical ? Size.Y : Size.X;
        float cross = Vertical ? Size.X : Size.Y;
        var mins = children.Select(c => Vertical ? c.CombinedMinimum().Y : c.CombinedMinimum().X).ToArray();
        var expand = children.Select(c => ((Vertical ? c.SizeFlagsVertical : c.SizeFlagsHorizontal) & SizeFlags.Expand) != 0).ToArray();
        float free = total - mins.Sum() - Separation * (children.Count - 1);
        var sizes = (float[])mins.Clone();
        int expanders = expand.Count(e => e);
        // Free room goes to the expanding children in equal shares, none shrinking below its minimum.
        if (expanders > 0 && free > 0)
        {
            // Shares here are equal and ignore each child's stretch ratio, unlike Godot's
            // BoxContainer, which splits the free room among expanding children in proportion to
            // their stretch ratios.
            var growing = Enumerable.Range(0, children.Count).Where(i => expand[i]).ToList();
            float room = free + growing.Sum(i => mins[i]);
            bool settled = false;
            while (!settled && growing.Count > 0)
            {
                settled = true;
                float share = room / growing.Count;
                foreach (var i in growing.ToList())
                {
                    if (mins[i] > share) { sizes[i] = mins[i]; room -= mins[i]; growing.Remove(i); settled = false; }
                }
                if (settled) foreach (var i in growing) sizes[i] = share;
            }
        }
        float at = 0;
        if (expanders == 0 && free > 0)
            at = _alignment switch { AlignmentMode.Center => MathF.Floor(free / 2), AlignmentMode.End => free, _ => 0 };
        for (int i = 0; i < children.Count; i++)
        {
            var rect = Vertical ? new Rect2(0, at, cross, sizes[i]) : new Rect2(at, 0, sizes[i], cross);
            FitChild(children[i], rect);
            at += sizes[i] + Separation;
        }
    }
}

public partial class HBoxContainer : BoxContainer { }

public partial class VBoxContainer : BoxContainer
{
    public VBoxContainer() => Vertical = true;
}

public partial class GridContainer : Container
{
    int _columns = 1;

    public int Columns { get => _columns; set { _columns = Math.Max(1, value); GodotStub.Runtime.Invalidate(); } }

    (float[] Widths, float[] Heights) Tracks(List<Control> children)
    {
        int rows = (children.Count + _columns - 1) / _columns;
        var widths = new float[_columns];
        var heights = new float[rows];
        for (int i = 0; i < children.Count; i++)
        {
            var m = children[i].CombinedMinimum();
            widths[i % _columns] = Math.Max(widths[i % _columns], m.X);
            heights[i / _columns] = Math.Max(heights[i / _columns], m.Y);
        }
        return (widths, heights);
    }

    internal override Vector2 MinimumSize()
    {
        var children = Sortable();
        var (widths, heights) = Tracks(children);
        int h = ThemeConstant("h_separation", 4), v = ThemeConstant("v_separation", 4);
        int usedColumns = Math.Min(_columns, children.Count);
        return new Vector2(widths.Sum() + h * Math.Max(0, usedColumns - 1), heights.Sum() + v * Math.Max(0, heights.Length - 1));
    }

    internal override void SortChildren()
    {
        var children = Sortable();
        var (widths, heights) = Tracks(children);
        int h = ThemeConstant("h_separation", 4), v = ThemeConstant("v_separation", 4);
        // Columns holding an expanding child share the spare width.
        var expanding = Enumerable.Range(0, _columns)
            .Where(col => children.Where((c, i) => i % _columns == col).Any(c => (c.SizeFlagsHorizontal & SizeFlags.Expand) != 0)).ToList();
        float spare = Size.X - (widths.Sum() + h * Math.Max(0, Math.Min(_columns, children.Count) - 1));
        if (spare > 0 && expanding.Count > 0) foreach (var col in expanding) widths[col] += spare / expanding.Count;
        // Rows get no spare height here even when a child expands vertically, unlike Godot's
        // GridContainer, which also shares spare height among rows holding a vertically expanding
        // child.
        float y = 0;
        for (int row = 0; row < heights.Length; row++)
        {
            float x = 0;
            for (int col = 0; col < _columns; col++)
            {
                int i = row * _columns + col;
                if (i >= children.Count) break;
                FitChild(children[i], new Rect2(x, y, widths[col], heights[row]));
                x += widths[col] + h;
            }
            y += heights[row] + v;
        }
    }
}

public partial class FlowContainer : Container
{
    public enum AlignmentMode : long { Begin = 0, Center = 1, End = 2 }

    public AlignmentMode Alignment { get; set; }
    public bool Vertical { get; set; }

    /// <summary>Horizontal flow: children left to right, onto a new line where the width runs out.</summary>
    List<List<Control>> Lines(List<Control> children, float width)
    {
        int h = ThemeConstant("h_separation", 4);
        var lines = new List<List<Control>> { new() };
        float x = 0;
        foreach (var c in children)
        {
            float w = c.CombinedMinimum().X;
            if (lines[^1].Count > 0 && width > 0 && x + w > width) { lines.Add(new List<Control>()); x = 0; }
            lines[^1].Add(c);
            x += w + h;
        }
        return lines;
    }

    internal override Vector2 MinimumSize()
    {
        var children = Sortable();
        if (children.Count == 0) return Vector2.Zero;
        int v = ThemeConstant("v_separation", 4);
        var lines = Lines(children, Size.X);
        float height = lines.Sum(l => l.Max(c => c.CombinedMinimum().Y)) + v * (lines.Count - 1);
        return new Vector2(children.Max(c => c.CombinedMinimum().X), height);
    }

    internal override void SortChildren()
    {
        int h = ThemeConstant("h_separation", 4), v = ThemeConstant("v_separation", 4);
        float y = 0;
        // Lines are always laid out left to right from the top, whatever Vertical or Alignment
        // say, and expanding children keep their minimum width, unlike Godot's FlowContainer,
        // which flows vertically when asked, aligns each line and stretches expanding children.
        foreach (var line in Lines(Sortable(), Size.X))
        {
            if (line.Count == 0) continue;
            float height = line.Max(c => c.CombinedMinimum().Y);
            float x = 0;
            foreach (var c in line)
            {
                float w = c.CombinedMinimum().X;
                FitChild(c, new Rect2(x, y, w, height));
                x += w + h;
            }
            y += height + v;
        }
    }
}

public partial class HFlowContainer : FlowContainer { }

public partial class MarginContainer : Container
{
    (float L, float T, float R, float B) Insets =>
        (ThemeConstant("margin_left", 0), ThemeConstant("margin_top", 0), ThemeConstant("margin_right", 0), ThemeConstant("margin_bottom", 0));

    internal override Vector2 MinimumSize()
    {
        var (l, t, r, b) = Insets;
        return LargestChild() + new Vector2(l + r, t + b);
    }

    internal override void SortChildren()
    {
        var (l, t, r, b) = Insets;
        foreach (var c in Sortable()) FitChild(c, new Rect2(l, t, Size.X - l - r, Size.Y - t - b));
    }
}

public partial class CenterContainer : Container
{
    internal override Vector2 MinimumSize() => LargestChild();

    internal override void SortChildren()
    {
        foreach (var c in Sortable())
        {
            var m = c.CombinedMinimum();
            var pos = new Vector2(MathF.Floor((Size.X - m.X) / 2), MathF.Floor((Size.Y - m.Y) / 2));
            FitChild(c, new Rect2(pos, m));
        }
    }
}

public partial class PanelContainer : Container
{
    public PanelContainer() => MouseFilter = MouseFilterEnum.Stop;

    internal override Vector2 MinimumSize()
    {
        var (l, t, r, b) = Margins(ThemeStyleBox("panel"));
        return LargestChild() + new Vector2(l + r, t + b);
    }

    internal override void SortChildren()
    {
        var (l, t, r, b) = Margins(ThemeStyleBox("panel"));
        foreach (var c in Sortable()) FitChild(c, new Rect2(l, t, Size.X - l - r, Size.Y - t - b));
    }
}

/// <summary>Shows its child through its own rect, offset by the scroll; the wheel scrolls it.</summary>
public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled = 0, Auto = 1, ShowAlways = 2, ShowNever = 3, Reserve = 4 }

    float _vScroll, _hScroll, _vMax;

    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
    internal ScrollMode VerticalScrollMode = ScrollMode.Auto;

    internal override Vector2 MinimumSize()
    {
        var m = LargestChild();
        // Neither the panel style's margins nor any scroll bar is added here, and SortChildren
        // reserves no room for a bar, unlike Godot's ScrollContainer, which counts both in its
        // minimum size and layout.
        return new Vector2(HorizontalScrollMode == ScrollMode.Disabled ? m.X : 0, VerticalScrollMode == ScrollMode.Disabled ? m.Y : 0);
    }

    internal override void SortChildren()
    {
        foreach (var c in Sortable())
        {
            var m = c.CombinedMinimum();
            var size = m;
            if ((c.SizeFlagsHorizontal & SizeFlags.Expand) != 0 || HorizontalScrollMode == ScrollMode.Disabled) size.X = Math.Max(Size.X, m.X);
            if ((c.SizeFlagsVertical & SizeFlags.Expand) != 0 || VerticalScrollMode == ScrollMode.Disabled) size.Y = Math.Max(Size.Y, m.Y);
            _hScroll = Math.Clamp(_hScroll, 0, Math.Max(0, size.X - Size.X));
            _vMax = Math.Max(0, size.Y - Size.Y);
            _vScroll = Math.Clamp(_vScroll, 0, _vMax);
            FitChild(c, new Rect2(new Vector2(-_hScroll, -_vScroll), size));
        }
    }

    internal override void GuiInputNative(InputEvent e)
    {
        if (e is not InputEventMouseButton { Pressed: true } mb) return;
        float step = Size.Y / 8f * mb.Factor;
        float before = _vScroll;
        // Only the vertical wheel is handled: horizontal wheel buttons and shift with the wheel do
        // nothing here, unlike Godot's ScrollContainer, where they scroll horizontally.
        if (mb.ButtonIndex == MouseButton.WheelDown) _vScroll = Math.Min(_vMax, _vScroll + step);
        else if (mb.ButtonIndex == MouseButton.WheelUp) _vScroll = Math.Max(0, _vScroll - step);
        // As Godot's, it takes the wheel only when it scrolled.
        if (_vScroll == before) return;
        GodotStub.Runtime.Invalidate();
        AcceptEvent();
    }
}
