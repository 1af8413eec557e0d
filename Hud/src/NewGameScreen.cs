/*
 * Builds the start-of-game menu entirely in code: map buttons with pixel previews, a choice of
 * alliance partner, a watch toggle, and a footer with Quit or Back plus Begin. The chosen map,
 * partner and watch flag are static fields, so they survive between instances and preselect the
 * buttons whenever the screen is rebuilt. Each handler updates one field and calls Describe to
 * rewrite the explanatory labels. Begin passes the choices to Net.Instance.StartPractice, while
 * Cancel runs OnCancel and frees the screen. CanCancel must be set before the node enters the
 * tree, because _Ready reads it once to build the footer.
 */
using System.Linq;
using Godot;
using Monarch.Core.Maps;
using Monarch.Core.Net;

public partial class NewGameScreen : CanvasLayer
{
    /// <summary>
    /// Starts as the preselected map; Describe resolves it with MapCatalog.ById.
    /// </summary>
    private static string _mapId = "twin-fords";
    /// <summary>
    /// Zero means no alliance; 1 to 3 is the allied kingdom's index, matching the alliance buttons.
    /// </summary>
    private static int _partner;
    private static bool _watch;
    /// <summary>
    /// Read by _Ready to choose Quit or Back, and by _UnhandledInput to allow Escape.
    /// </summary>
    public bool CanCancel { get; set; }
    public System.Action OnCancel { get; set; }

    private Label _mapText;
    private Control _allianceRow;
    private Label _allianceText;

    public override void _Ready()
    {
        // Layer 10 draws above lower canvas layers, and Always keeps the menu responsive while the
        // tree is paused.
        Layer = 10;
        ProcessMode = ProcessModeEnum.Always;
        var root = Ui.Root(this);
        // Stop keeps clicks from reaching controls underneath this full-screen root.
        root.MouseFilter = Control.MouseFilterEnum.Stop;

        var backdrop = new TextureRect
        {
            Texture = Vignette(),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        backdrop.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(backdrop);

        // Only vertical scrolling is allowed, so a short window can still reach every row of the
        // 760-wide panel.
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(scroll);
        var centre = new CenterContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        scroll.AddChild(centre);
        var column = Ui.Column(10);
        centre.AddChild(Ui.Margin(column, 16, 14));

        var title = Ui.Label("MONARCH", "Title", HorizontalAlignment.Center);
        // The title font is optional; without it the label keeps its theme font but still gets
        // size 46.
        if (Ui.Title != null)
        {
            title.AddThemeFontOverride("font", new FontVariation
            {
                BaseFont = Ui.Title,
                SpacingGlyph = 10,
            });
        }
        title.AddThemeFontSizeOverride("font_size", 46);
        column.AddChild(title);
        column.AddChild(Ui.Label("A tribute to Falcom's Lord Monarch",
            "Small", HorizontalAlignment.Center));

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(760, 0) };
        panel.AddThemeStyleboxOverride("panel",
            Ui.Floating(Ui.Box(new Color(0.07f, 0.08f, 0.11f, 0.94f), 14,
                Ui.Edge, 1, 24, 18)));
        column.AddChild(panel);
        var content = Ui.Column(10);
        panel.AddChild(content);

        content.AddChild(Ui.Label("Map", "Heading"));
        var mapRow = Ui.Row(10);
        var mapGroup = new ButtonGroup();
        // All map buttons share one ButtonGroup, so pressing one releases the rest; the button
        // whose id equals _mapId starts pressed.
        foreach (var map in MapCatalog.All)
        {
            var button = new Button
            {
                ToggleMode = true,
                ButtonGroup = mapGroup,
                ButtonPressed = map.Id == _mapId,
                CustomMinimumSize = new Vector2(132, 140),
                FocusMode = Control.FocusModeEnum.None,
                TooltipText = map.Description,
            };
            var slot = Ui.Column(6);
            slot.Alignment = BoxContainer.AlignmentMode.Center;
            var art = new TextureRect
            {
                Texture = Preview(map),
                CustomMinimumSize = new Vector2(104, 104),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            // Nearest filtering keeps each tile's 2x2 pixel block sharp when the preview is scaled
            // up.
            art.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
            slot.AddChild(art);
            var name = Ui.Label(map.Name, "Value", HorizontalAlignment.Center);
            name.AddThemeFontSizeOverride("font_size", 13);
            slot.AddChild(name);
            var inset = Ui.Margin(slot, 6, 6);
            inset.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            button.AddChild(inset);
            var id = map.Id;
            button.Pressed += () =>
            {
                _mapId = id;
                Audio.Play("click");
                Describe();
            };
            mapRow.AddChild(button);
        }
        content.AddChild(mapRow);
        _mapText = Ui.Label("", "Small");
        _mapText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(_mapText);

        content.AddChild(Ui.Divider());
        content.AddChild(Ui.Label("Alliances", "Heading"));
        _allianceRow = Ui.Row(8);
        var partnerGroup = new ButtonGroup();
        // Option 0 is no alliance, and options 1 to 3 name the kingdom to ally with.
        for (var p = 0; p < 4; p++)
        {
            // The loop variable p is shared by every iteration, so without this copy each handler
            // would read p after the loop ended, giving 4.
            var option = p;
            var button = new Button
            {
                Text = option == 0 ? "No alliances" : "Ally with " + Ui.KingdomName(option),
                ToggleMode = true,
                ButtonGroup = partnerGroup,
                ButtonPressed = option == _partner,
                FocusMode = Control.FocusModeEnum.None,
            };
            if (option > 0)
            {
                button.AddThemeColorOverride("font_pressed_color",
                    Ui.KingdomColour(option).Lightened(0.3f));
            }
            button.Pressed += () =>
            {
                _partner = option;
                Audio.Play("click");
                Describe();
            };
            _allianceRow.AddChild(button);
        }
        content.AddChild(_allianceRow);
        _allianceText = Ui.Label("", "Small");
        _allianceText.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        content.AddChild(_allianceText);

        content.AddChild(Ui.Divider());
        var footer = Ui.Row(10);
        // Exactly one of Quit and Back is added, depending on CanCancel.
        if (!CanCancel)
        {
            footer.AddChild(Ui.Button("Quit", () => GetTree().Quit()));
        }
        if (CanCancel)
        {
            footer.AddChild(Ui.Button("Back", Cancel));
        }
        footer.AddChild(Ui.Spacer());
        var watchCheck = new CheckButton
        {
            Text = "Just watch the computer play",
            ButtonPressed = _watch,
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "All four kingdoms play themselves; you spectate.",
        };
        // Toggling watch does not disable the alliance buttons; Describe only dims that row.
        watchCheck.Toggled += on =>
        {
            _watch = on;
            Describe();
        };
        footer.AddChild(watchCheck);
        footer.AddChild(Ui.Button("Begin", Begin, "Primary"));
        content.AddChild(footer);

        Describe();
    }

    /// <summary>
    /// Enter begins and Escape cancels only when CanCancel is set; every unhandled event, key or
    /// not, is then marked handled, so nothing below the menu receives input.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            if (key.Keycode is Key.Enter or Key.KpEnter)
            {
                Begin();
            }
            else if (key.Keycode == Key.Escape && CanCancel)
            {
                Cancel();
            }
        }
        GetViewport().SetInputAsHandled();
    }

    private void Describe()
    {
        var map = MapCatalog.ById(_mapId);
        _mapText.Text = map.Description;
        // Watching fades the alliance row to 60 percent alpha, but its buttons still respond.
        _allianceRow.Modulate = _watch ? new Color(1f, 1f, 1f, 0.6f) : Colors.White;
        if (_partner == 0)
        {
            _allianceText.Text = "Every kingdom for itself.";
        }
        else
        {
            // Lists the kingdoms other than the partner among 1 to 3; with _partner = 2 this
            // yields the names of kingdoms 1 and 3 joined by " and ".
            var against = string.Join(" and ", Enumerable
                .Range(1, 3).Where(i => i != _partner).Select(Ui.KingdomName));
            _allianceText.Text =
                $"You and {Ui.KingdomName(_partner)} against {against}. " +
                "Allies never fight; every alliance ends once two kingdoms have fallen.";
        }
        // This note is appended after either branch, so it follows both the no-alliance and the
        // alliance text.
        if (_watch)
        {
            _allianceText.Text += " You'll watch; Red plays itself.";
        }
    }

    private void Begin()
    {
        Audio.Play("order");
        // The watch flag travels as a separate argument, not inside RoomSettings.
        Net.Instance.StartPractice(
            new RoomSettings { MapId = _mapId, Partner = _partner }, _watch);
    }

    private void Cancel()
    {
        // The callback runs first, then the node is queued for deletion at the end of the frame.
        OnCancel?.Invoke();
        QueueFree();
    }

    /// <summary>
    /// Draws each terrain tile as a 2x2 block in an image twice the map's size, then paints
    /// bridges, caves and castles over it in that order, so castles cover anything under them.
    /// </summary>
    private static ImageTexture Preview(MapDefinition map)
    {
        var terrain = map.BuildTerrain();
        var image = Image.CreateEmpty(MapData.Width * 2, MapData.Height * 2, false, Image.Format.Rgba8);
        for (var y = 0; y < MapData.Height; y++)
        {
            for (var x = 0; x < MapData.Width; x++)
            {
                // Terrain is read row-major, so tile (x, y) is at index y * Width + x.
                var colour = Minimap.TerrainColour(
                    (MapData.TileType)terrain[y * MapData.Width + x]);
                image.FillRect(new Rect2I(x * 2, y * 2, 2, 2), colour);
            }
        }
        foreach (var bridge in map.BrokenBridges)
        {
            image.FillRect(new Rect2I(bridge.X * 2, bridge.Y * 2, 2, 2),
                new Color("8a6a44"));
        }
        foreach (var cave in map.Caves)
        {
            // A 4x4 square starting one pixel up and left of the tile's block, so it overhangs the
            // 2x2 block by one pixel on every side.
            image.FillRect(new Rect2I(cave.X * 2 - 1, cave.Y * 2 - 1, 4, 4),
                new Color("1b1420"));
        }
        for (var i = 0; i < map.Castles.Length; i++)
        {
            var castle = map.Castles[i];
            // For a castle at X = 10 this dark square spans pixels 16 to 25, a five-tile area
            // centred on the castle.
            image.FillRect(
                new Rect2I((castle.X - 2) * 2, (castle.Y - 2) * 2, 10, 10),
                new Color(0.05f, 0.05f, 0.05f));
            // The coloured square spans pixels 17 to 24 for X = 10, leaving a one-pixel dark
            // border; castle order picks the kingdom colour.
            image.FillRect(
                new Rect2I((castle.X - 1) * 2 - 1, (castle.Y - 1) * 2 - 1, 8, 8),
                Ui.KingdomColour(i));
        }
        return ImageTexture.CreateFromImage(image);
    }

    /// <summary>The dim room behind the panel, drawn rather than asked for.</summary>
    private static GradientTexture2D Vignette()
    {
        // A radial gradient from just above centre out past the corner, turning darker and more
        // opaque toward the edges; the 256-pixel texture is scaled over the full screen.
        var gradient = new Gradient();
        gradient.SetColor(0, new Color(0.03f, 0.035f, 0.05f, 0.8f));
        gradient.SetColor(1, new Color(0.01f, 0.01f, 0.02f, 0.97f));
        return new GradientTexture2D
        {
            Gradient = gradient,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.45f),
            FillTo = new Vector2(1.1f, 1.1f),
            Width = 256,
            Height = 256,
        };
    }
}
