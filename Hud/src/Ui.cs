using System;
using System.Globalization;
using Godot;

/// <summary>
/// The look of every screen in one place: the palette, the fonts, the theme with its type
/// variations, and small builders for the controls the screens are made of. Screens build their
/// controls in code through these, so a change here reaches all of them.
/// </summary>
public static class Ui
{
    // ================================================================== palette

    public static readonly Color Gold = new("e8b84a");
    public static readonly Color GoldDim = new("8a6d2e");
    /// <summary>Text, and anything drawn to be read.</summary>
    public static readonly Color Ink = new("ece6d8");
    public static readonly Color Muted = new("a9a396");
    public static readonly Color Faint = new("6c6961");
    public static readonly Color Good = new("6cc36a");
    public static readonly Color Bad = new("e0574b");
    /// <summary>Thin borders and separators.</summary>
    public static readonly Color Edge = new(1f, 1f, 1f, 0.12f);
    /// <summary>Panels that float over the map and let a little of it through.</summary>
    public static readonly Color Glass = new(0.06f, 0.07f, 0.095f, 0.86f);
    public static readonly Color Raised = new("1e212b");
    public static readonly Color Sunken = new("0b0c10");

    // ================================================================== fonts

    // No font files ship with the game, so the text is set in the system's own faces. Any
    // system has some sans-serif, but not every one has the symbols; Glyph draws those instead.
    private static Font _title, _bold, _body;

    public static Font Title => _title ??= new SystemFont { FontNames = ["serif"], FontWeight = 700 };
    public static Font Bold => _bold ??= new SystemFont { FontNames = ["sans-serif"], FontWeight = 700 };
    public static Font Body => _body ??= new SystemFont { FontNames = ["sans-serif"] };

    // ================================================================== theme

    private static Theme _theme;

    /// <summary>
    /// The theme every screen is built on. Its type variations: Bar (the HUD's top strip), Flat and
    /// Primary (buttons), and Heading, Value, Hotkey, Small, Caption and Title (labels).
    /// </summary>
    public static Theme Theme => _theme ??= BuildTheme();

    private static Theme BuildTheme()
    {
        var t = new Theme { DefaultFont = Body, DefaultFontSize = 15 };

        t.SetColor("font_color", "Label", Ink);
        LabelStyle(t, "Heading", Bold, 17, Ink);
        LabelStyle(t, "Value", Bold, 15, Ink);
        LabelStyle(t, "Hotkey", Bold, 10, Gold);
        LabelStyle(t, "Small", Body, 13, Muted);
        LabelStyle(t, "Caption", Body, 11, Faint);
        LabelStyle(t, "Title", Title, 30, Gold);

        // Buttons: raised by default, Flat shows only on hover, Primary is the gold one.
        ButtonStyle(t, "Button", Raised, Edge, Ink);
        t.SetTypeVariation("Flat", "Button");
        ButtonStyle(t, "Flat", Colors.Transparent, null, Ink);
        t.SetTypeVariation("Primary", "Button");
        ButtonStyle(t, "Primary", Gold, null, new Color("15120a"));
        t.SetFont("font", "Primary", Bold);

        t.SetTypeVariation("Bar", "PanelContainer");
        var bar = Box(Glass, 0, Edge, 0, 14, 4);
        bar.BorderWidthBottom = 1;
        t.SetStylebox("panel", "Bar", bar);
        t.SetStylebox("panel", "PanelContainer", Box(Glass, 8, Edge, 1, 10, 8));
        t.SetStylebox("panel", "PopupPanel", Floating(Box(new Color(0.08f, 0.09f, 0.12f, 0.97f), 10, Edge, 1, 16, 12)));
        t.SetStylebox("panel", "PopupMenu", Floating(Box(new Color(0.08f, 0.09f, 0.12f, 0.97f), 6, Edge, 1, 6, 6)));
        t.SetStylebox("panel", "TooltipPanel", Box(new Color(0.05f, 0.055f, 0.075f, 0.96f), 4, Edge, 1, 8, 5));
        t.SetColor("font_color", "TooltipLabel", Ink);
        t.SetColor("font_color", "PopupMenu", Ink);
        t.SetColor("font_disabled_color", "PopupMenu", Faint);
        t.SetColor("font_hover_color", "PopupMenu", Gold);

        t.SetStylebox("normal", "LineEdit", Box(Sunken, 4, Edge, 1, 8, 4));
        t.SetStylebox("focus", "LineEdit", Box(Colors.Transparent, 4, GoldDim, 1, 8, 4));
        t.SetColor("font_color", "LineEdit", Ink);
        t.SetColor("font_placeholder_color", "LineEdit", Faint);

        var line = new StyleBoxLine { Color = Edge, Thickness = 1 };
        t.SetStylebox("separator", "HSeparator", line);
        t.SetStylebox("separator", "VSeparator", new StyleBoxLine { Color = Edge, Thickness = 1, Vertical = true });

        t.SetStylebox("background", "ProgressBar", Box(new Color(1f, 1f, 1f, 0.08f), 2));
        t.SetStylebox("fill", "ProgressBar", Box(Gold, 2));
        return t;
    }

    private static void LabelStyle(Theme t, string variation, Font font, int size, Color colour)
    {
        t.SetTypeVariation(variation, "Label");
        t.SetFont("font", variation, font);
        t.SetFontSize("font_size", variation, size);
        t.SetColor("font_color", variation, colour);
    }

    private static void ButtonStyle(Theme t, string type, Color fill, Color? border, Color ink)
    {
        bool flat = fill.A == 0;
        t.SetStylebox("normal", type, Box(fill, 6, border, 1, 14, 7));
        t.SetStylebox("hover", type, Box(flat ? new Color(1f, 1f, 1f, 0.08f) : fill.Lightened(0.1f), 6, border, 1, 14, 7));
        t.SetStylebox("pressed", type, Box(flat ? new Color(1f, 1f, 1f, 0.14f) : fill.Darkened(0.15f), 6, Gold, 1, 14, 7));
        t.SetStylebox("disabled", type, Box(flat ? fill : fill with { A = 0.4f }, 6, border, 1, 14, 7));
        t.SetStylebox("focus", type, new StyleBoxEmpty());
        t.SetColor("font_color", type, ink);
        t.SetColor("font_hover_color", type, flat ? Gold : ink);
        t.SetColor("font_pressed_color", type, flat ? Gold : ink);
        t.SetColor("font_disabled_color", type, Faint);
    }

    // ================================================================== builders

    /// <summary>
    /// A control filling the layer, carrying the theme, that the screen's controls hang from. It lets
    /// the mouse through; a screen that must block the map sets its MouseFilter to Stop.
    /// </summary>
    public static Control Root(CanvasLayer layer)
    {
        var root = new Control { Theme = Theme, MouseFilter = Control.MouseFilterEnum.Ignore };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        layer.AddChild(root);
        return root;
    }

    /// <summary>A row with a gap of sep pixels. It lets the mouse through, as does Column.</summary>
    public static HBoxContainer Row(int sep)
    {
        var row = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", sep);
        return row;
    }

    public static VBoxContainer Column(int sep)
    {
        var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        column.AddThemeConstantOverride("separation", sep);
        return column;
    }

    /// <summary>A label in one of the theme's label variations ("" is plain text).</summary>
    public static Label Label(string text, string variation = "", HorizontalAlignment align = HorizontalAlignment.Left) =>
        new() { Text = text, ThemeTypeVariation = variation, HorizontalAlignment = align };

    /// <summary>
    /// A button that runs action when pressed; style is "", "Flat" or "Primary". It never takes the
    /// keyboard focus, so Space and Enter stay with the game's own keys.
    /// </summary>
    public static Button Button(string text, Action action, string style = "")
    {
        var button = new Button { Text = text, ThemeTypeVariation = style, FocusMode = Control.FocusModeEnum.None };
        button.Pressed += () => action();
        return button;
    }

    /// <summary>Empty room: size pixels of it, or all there is when expand is true.</summary>
    public static Control Spacer(bool expand = true, float size = 8)
    {
        var spacer = new Control { CustomMinimumSize = new Vector2(size, size), MouseFilter = Control.MouseFilterEnum.Ignore };
        if (expand)
        {
            spacer.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            spacer.SizeFlagsVertical = Control.SizeFlags.ExpandFill;
        }
        return spacer;
    }

    /// <summary>A thin line between neighbours: upright (for a row) unless vertical is false.</summary>
    public static Separator Divider(bool vertical = true)
    {
        Separator line = vertical ? new VSeparator() : new HSeparator();
        line.MouseFilter = Control.MouseFilterEnum.Ignore;
        return line;
    }

    /// <summary>Wraps control in x pixels of margin left and right, and y above and below.</summary>
    public static MarginContainer Margin(Control control, int x, int y)
    {
        var margin = new MarginContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        margin.AddThemeConstantOverride("margin_left", x);
        margin.AddThemeConstantOverride("margin_right", x);
        margin.AddThemeConstantOverride("margin_top", y);
        margin.AddThemeConstantOverride("margin_bottom", y);
        margin.AddChild(control);
        return margin;
    }

    /// <summary>
    /// A rounded box. A border is drawn only when a border colour is given. pad is the inner margin
    /// left and right, padY above and below (the same as pad when left out).
    /// </summary>
    public static StyleBoxFlat Box(Color fill, int radius, Color? border = null, int width = 1, int pad = 0, int padY = -1)
    {
        var box = new StyleBoxFlat { BgColor = fill };
        box.SetCornerRadiusAll(radius);
        if (border is { } edge)
        {
            box.BorderColor = edge;
            box.SetBorderWidthAll(width);
        }
        box.ContentMarginLeft = box.ContentMarginRight = pad;
        box.ContentMarginTop = box.ContentMarginBottom = padY < 0 ? pad : padY;
        return box;
    }

    /// <summary>Gives a box a soft shadow, so it stands over what lies beneath. Returns the same box.</summary>
    public static StyleBoxFlat Floating(StyleBoxFlat box)
    {
        box.ShadowColor = new Color(0f, 0f, 0f, 0.45f);
        box.ShadowSize = 12;
        box.ShadowOffset = new Vector2(0, 4);
        return box;
    }

    // ================================================================== words

    public static string KingdomName(int k) => Factions.Name(k);

    public static Color KingdomColour(int k) => Factions.Colour(k);

    /// <summary>Thousands separated by commas, whatever the machine's language: 12345 reads "12,345".</summary>
    public static string Number(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>"rrggbb", without the alpha, as BBCode's [color=#...] takes it.</summary>
    public static string Hex(Color c) => c.ToHtml(false);
}
