/*
 * Draws the in-game interface as a view over the running match: _Ready builds every panel once and
 * must run before Bind, which connects them to the camera and selection controllers and fills them
 * for the first time. Each frame, _Process drains the match's events into alert toasts, mirrors
 * pause and tax state, and moves the hover tip, while the numbers refresh every quarter second.
 * Whether the player is spectating is read from SelectionController.Me, but the top bar's layout
 * is fixed by that value at build time. Tax, auto tax and stand-by go to Net.Instance as commands;
 * pause and speed go through its own calls.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Monarch.Core;
using Monarch.Core.Sim;
using Monarch.Core.Net;
using Monarch.Hud;

/// <summary>
/// The in-game interface: top bar and tax panel, standings and alerts on the right,
/// the minimap, selection panel and action tip at the bottom. Everything here is a view over
/// sim state; the only things it writes are tax and standing orders, pause and speed.
/// </summary>
public partial class Hud : CanvasLayer
{
    // The speed settings the -/+ buttons step through; 30 is the top.
    private static readonly int[] SpeedSteps = { 10, 15, 20, 25, 27, 28, 29, 30 };

    /// <summary>
    /// Null until Bind runs, which is why SetInGameVisible and UpdateTip check for null before
    /// using them.
    /// </summary>
    public CameraController Camera { get; private set; }
    public SelectionController Selection { get; private set; }

    /// <summary>
    /// Assigned in BuildBottom during _Ready and handed to the toasts in Bind so alerts can point
    /// at it.
    /// </summary>
    public Minimap Minimap { get; private set; }

    // The kingdom to show is the player's pick, or nothing once spectating.
    private static int PlayerKingdom => SelectionController.Me;
    /// <summary>
    /// Read fresh on every use, so it follows SelectionController.Me as it changes; the panels
    /// chosen in BuildTopBar do not.
    /// </summary>
    private static bool Spectating => PlayerKingdom < 0;
    private static Game Game => World.Game;
    /// <summary>
    /// Null outside a match; Refresh and _Process test Net.Instance.Match before any use of this
    /// property.
    /// </summary>
    private static ClientMatch Match => Net.Instance.Match;

    /// <summary>
    /// The last day OnEvent saw, starting at 0, so the day-2,900 warning fires once when the count
    /// crosses it.
    /// </summary>
    private int _lastDay;
    private Control _root;
    private Label _gold;
    private Label _people;
    private Label _bases;
    private Label _king;
    private Label _taxValue;
    private Label _taxAuto;
    private Label _day;
    private Label _speed;
    private ProgressBar _dayBar;
    private Button _pause;
    private Knob _music;
    private PopupPanel _taxPanel;
    private HSlider _taxSlider;
    private CheckButton _autoTax;
    private Label _taxLabel;
    private Standings _standings;
    private Toasts _toasts;
    private SelectionPanel _selectionPanel;
    private PanelContainer _tip;
    private Label _tipAction;
    private Label _tipTitle;
    private Label _tipDetail;
    private PanelContainer _pausedBanner;
    private PauseMenu _menu;
    /// <summary>
    /// Set while SyncTaxUi writes into the slider and check button, so their change handlers return
    /// without sending commands back.
    /// </summary>
    private bool _syncingTax;
    /// <summary>
    /// The rate the slider last sent that the sim has not yet reported back; null when nothing is
    /// pending.
    /// </summary>
    private int? _sentTax;
    /// <summary>
    /// Engine tick in milliseconds when _sentTax was sent, used for its 1,500 ms timeout.
    /// </summary>
    private ulong _sentTaxAt;
    /// <summary>
    /// Seconds until the next Refresh; it starts at 0, so the first frame refreshes at once.
    /// </summary>
    private float _refreshIn;
    /// <summary>
    /// Starts at (-1, -1), so the first hovered tile that differs from it restarts the dwell timer.
    /// </summary>
    private Cell _hoverTile = new Cell(-1, -1);
    /// <summary>
    /// Per alert key, the time in seconds when that toast was last shown, used by Throttled.
    /// </summary>
    private readonly Dictionary<string, double> _lastAlert = new();
    /// <summary>
    /// Den cells already announced, so repeated release events for one cell give one toast.
    /// </summary>
    private readonly HashSet<Cell> _wokenCaves = new();

    public override void _Ready()
    {
        // Puts the HUD on canvas layer 1, above the default layer 0.
        Layer = 1;
        // _root must exist before the builders, since they add their panels to it. BuildTopBar and
        // BuildTaxPanel read Spectating, and BuildTaxPanel reads the player's kingdom from the
        // game unless spectating.
        _root = Ui.Root(this);
        BuildTopBar();
        BuildTaxPanel();
        BuildRightColumn();
        BuildBottom();
        BuildTip();

        // Created after the top bar, whose menu button reads _menu only when pressed.
        _menu = new PauseMenu { Hud = this };
        AddChild(_menu);
    }

    /// <summary>Connect the panels to the world and grab the values that need a game.</summary>
    public void Bind(World world, CameraController camera, SelectionController selection)
    {
        // Relies on _Ready having created Minimap, _standings, _toasts and _selectionPanel.
        Camera = camera;
        Selection = selection;
        Minimap.Camera = camera;
        Minimap.Selection = selection;
        _standings.Camera = camera;
        _toasts.Camera = camera;
        _toasts.Minimap = Minimap;
        _selectionPanel.Bind(selection);
        // Spectators get no selection input.
        selection.InputEnabled = !Spectating;
        _selectionPanel.Visible = false;

        // Fills the tax controls and numbers now rather than waiting for the first frame.
        SyncTaxUi();
        Refresh();
    }

    /// <summary>
    /// Show or hide the whole in-game interface, and give the pointer to whichever
    /// view is on screen.
    /// </summary>
    public void SetInGameVisible(bool visible)
    {
        _root.Visible = visible;
        // Selection input needs both a visible HUD and a player kingdom; camera input needs only
        // the HUD visible.
        if (Selection != null) Selection.InputEnabled = visible && !Spectating;
        if (Camera != null) Camera.InputEnabled = visible;
    }

    // ================================================================== top bar

    private void BuildTopBar()
    {
        // Stop keeps clicks on the bar from reaching the map beneath.
        var bar = new PanelContainer { ThemeTypeVariation = "Bar", MouseFilter = Control.MouseFilterEnum.Stop };
        bar.SetAnchorsPreset(Control.LayoutPreset.TopWide);
        bar.CustomMinimumSize = new Vector2(0, 44);
        var row = Ui.Row(14);
        bar.AddChild(row);
        _root.AddChild(bar);

        if (Spectating)
        {
            row.AddChild(Glyph.Make(Glyph.Kind.Eye, 20, Ui.Gold));
            row.AddChild(Ui.Label("Watching the computer play", "Heading"));
            // When spectating, the four stat fields share one label that is never added to the
            // tree. This keeps them non-null, while _taxValue and _taxAuto stay null; Refresh and
            // ToggleTaxPanel return early for spectators before reaching them.
            _gold = _people = _bases = _king = new Label();
        }
        else
        {
            // The crest is skipped if the faction theme or its castle texture is missing.
            var crest = Factions.Theme(PlayerKingdom)?.CastleTexture;
            if (crest != null)
                row.AddChild(new TextureRect
                {
                    Texture = crest, CustomMinimumSize = new Vector2(30, 30),
                    ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                    StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                    MouseFilter = Control.MouseFilterEnum.Ignore,
                });
            row.AddChild(Ui.Label(Ui.KingdomName(PlayerKingdom), "Heading"));
            row.AddChild(Ui.Divider());

            // Stat returns the number label, which Refresh rewrites.
            _gold = Stat(row, Glyph.Kind.Coin, Ui.Gold,
                "Gold. Tax comes in each time the sweep passes your castle (about every 8 days), if your king is home and the gate is clear.");
            _people = Stat(row, Glyph.Kind.People, Ui.Ink, "People in all your bases and units.");
            _bases = Stat(row, Glyph.Kind.House, Ui.Ink, "Bases you hold.");
            _king = Stat(row, Glyph.Kind.Crown, Ui.Ink,
                "Your king's strength. He heals at the castle; if he falls, so does the kingdom.");

            var taxButton = new Button
            {
                ThemeTypeVariation = "Flat",
                FocusMode = Control.FocusModeEnum.None,
                TooltipText = "Tax rate and standing orders [T]",
            };
            var taxRow = Ui.Row(6);
            taxRow.AddChild(Glyph.Make(Glyph.Kind.Scales, 18, Ui.Muted));
            _taxValue = Ui.Label("Tax 10", "Value");
            _taxAuto = Ui.Label("AUTO", "Hotkey");
            taxRow.AddChild(_taxValue);
            taxRow.AddChild(_taxAuto);
            var taxMargin = Ui.Margin(taxRow, 8, 0);
            taxMargin.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            taxButton.AddChild(taxMargin);
            taxButton.CustomMinimumSize = new Vector2(124, 32);
            taxButton.Pressed += ToggleTaxPanel;
            row.AddChild(taxButton);
        }

        row.AddChild(Ui.Spacer(true));

        // Time: the day count over a progress bar for the 3000 days of a stage.
        var clock = Ui.Column(2);
        // Pass lets the column pick up the mouse for its tooltip while still passing the event on.
        clock.MouseFilter = Control.MouseFilterEnum.Pass;
        clock.SizeFlagsVertical = Control.SizeFlags.ShrinkCenter;
        _day = Ui.Label("Day 0", "Value", HorizontalAlignment.Center);
        // The bar's range runs from day 0 to Rules.MaxDays; Refresh sets its value to the current
        // day.
        _dayBar = new ProgressBar
        {
            MinValue = 0, MaxValue = Rules.MaxDays, ShowPercentage = false,
            CustomMinimumSize = new Vector2(150, 4),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        clock.AddChild(_day);
        clock.AddChild(_dayBar);
        clock.TooltipText = $"A stage lasts {Rules.MaxDays:N0} days.";
        row.AddChild(clock);

        row.AddChild(Ui.Spacer(true));

        // Toggle mode lets _Process show the pause state in the pressed look through
        // SetPressedNoSignal.
        _pause = IconButton(Glyph.Kind.Pause, "Pause [Space]", TogglePause);
        _pause.ToggleMode = true;
        row.AddChild(_pause);
        row.AddChild(IconButton(Glyph.Kind.Slower, "Slower [-]", () => StepSpeed(-1)));
        _speed = Ui.Label("x1", "Value", HorizontalAlignment.Center);
        _speed.CustomMinimumSize = new Vector2(44, 0);
        row.AddChild(_speed);
        row.AddChild(IconButton(Glyph.Kind.Faster, "Faster [+]", () => StepSpeed(+1)));
        row.AddChild(Ui.Divider());
        row.AddChild(Glyph.Make(Glyph.Kind.Note, 16, Ui.Muted));
        _music = new Knob
        {
            CustomMinimumSize = new Vector2(32, 32),
            ShowPercent = false,
            DefaultValue = 0.6f,
            TooltipText = "Music volume: drag, scroll or use the arrow keys. Double-click resets.",
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        };
        // No signal here, so loading the knob does not write the volume back.
        _music.SetValueNoSignal(Audio.MusicVolume);
        // Volume is local: the knob sets Audio.MusicVolume directly and sends nothing to the
        // match.
        _music.ValueChanged += v => Audio.MusicVolume = v;
        row.AddChild(_music);
        row.AddChild(Ui.Divider());
        // A lambda, because _menu does not exist yet when the bar is built; it is read at press
        // time.
        row.AddChild(IconButton(Glyph.Kind.Menu, "Menu [Esc]", () => _menu.Open()));
    }

    /// <summary>
    /// Builds an icon and a number with a tooltip on the shared box; the 52 px minimum gives the
    /// number a fixed width.
    /// </summary>
    private static Label Stat(HBoxContainer row, Glyph.Kind icon, Color tint, string tooltip)
    {
        var box = Ui.Row(5);
        box.MouseFilter = Control.MouseFilterEnum.Pass;
        box.TooltipText = tooltip;
        box.AddChild(Glyph.Make(icon, 18, tint));
        var label = Ui.Label("0", "Value");
        label.CustomMinimumSize = new Vector2(52, 0);
        box.AddChild(label);
        row.AddChild(box);
        return label;
    }

    /// <summary>
    /// The button has no text; a 16 px glyph at (8, 8) sits centred in the 32 px button, since (32
    /// − 16) / 2 = 8.
    /// </summary>
    private static Button IconButton(Glyph.Kind icon, string tooltip, Action action)
    {
        var button = Ui.Button("", action, "Flat");
        button.TooltipText = tooltip;
        button.CustomMinimumSize = new Vector2(32, 32);
        var glyph = Glyph.Make(icon, 16);
        glyph.Position = new Vector2(8, 8);
        glyph.Size = new Vector2(16, 16);
        button.AddChild(glyph);
        return button;
    }

    // ================================================================= tax panel

    private void BuildTaxPanel()
    {
        // Added to the HUD node itself rather than _root, and opened as a popup by ToggleTaxPanel.
        _taxPanel = new PopupPanel { Name = "TaxPanel", Theme = Ui.Theme };
        var col = Ui.Column(8);
        col.CustomMinimumSize = new Vector2(300, 0);
        col.AddChild(Ui.Label("Treasury", "Heading"));
        _taxLabel = Ui.Label("", "Value");
        col.AddChild(_taxLabel);
        // Starts at Rules.StartingTaxRate until SyncTaxUi writes the sim's rate into it.
        _taxSlider = new HSlider
        {
            Name = "TaxSlider",
            MinValue = 0, MaxValue = Rules.MaxTaxRate, Step = 1, Value = Rules.StartingTaxRate,
            CustomMinimumSize = new Vector2(0, 20),
            FocusMode = Control.FocusModeEnum.None,
        };
        _taxSlider.ValueChanged += OnTaxSliderChanged;
        col.AddChild(_taxSlider);
        var note = Ui.Label(
            "Each base pays rate × people ÷ 256 at every collection. High tax shrinks bases; low tax leaves you short of gold.",
            "Small");
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(note);
        _autoTax = new CheckButton
        {
            Text = "Auto tax",
            FocusMode = Control.FocusModeEnum.None,
            TooltipText = "Let the rate follow your funds: up to 20 when poor, less as gold piles up.",
        };
        _autoTax.Toggled += OnAutoTaxToggled;
        col.AddChild(_autoTax);

        col.AddChild(Ui.Divider(false));
        col.AddChild(Ui.Label("Standing orders", "Heading"));
        // The short-circuit avoids looking up kingdom −1. This state is read once at build time;
        // SyncTaxUi does not update it.
        var standBy = new CheckButton
        {
            Text = "New units stand by",
            FocusMode = Control.FocusModeEnum.None,
            ButtonPressed = !Spectating && Game.KingdomOf(PlayerKingdom).NewUnitsStandBy,
            TooltipText = "Off: new units act on their own (auto). On: they wait where they appear for your orders.",
        };
        // Unlike the tax controls, this handler has no _syncingTax guard and sends every toggle.
        standBy.Toggled += on => Net.Instance.Command(Command.StandBy(on));
        col.AddChild(standBy);

        _taxPanel.AddChild(col);
        AddChild(_taxPanel);
    }

    private void ToggleTaxPanel()
    {
        // Spectators have no tax button, and _taxValue is null for them.
        if (Spectating) return;
        if (_taxPanel.Visible) _taxPanel.Hide();
        else
        {
            // Brings the controls up to the sim's values before the panel shows.
            SyncTaxUi();
            var rect = _taxValue.GetGlobalRect();
            // Opens the panel 40 px left of and 36 px below the top-left of the tax label.
            _taxPanel.Popup(new Rect2I((Vector2I)(rect.Position + new Vector2(-40, 36)), Vector2I.Zero));
        }
    }

    // ================================================================ minimap et al.

    private void BuildRightColumn()
    {
        // Anchored top-right and growing left; offsets −300 and −12 give a 288 px column 12 px
        // from the right edge, and 56 px clears the 44 px top bar.
        var column = Ui.Column(10);
        column.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        column.GrowHorizontal = Control.GrowDirection.Begin;
        column.OffsetLeft = -300;
        column.OffsetRight = -12;
        column.OffsetTop = 56;

        _standings = new Standings();
        _standings.SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd;
        column.AddChild(_standings);

        _toasts = new Toasts { SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd };
        column.AddChild(_toasts);
        _root.AddChild(column);

        // Ignores the mouse and starts hidden; _Process decides each frame whether it shows.
        _pausedBanner = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        _pausedBanner.AddThemeStyleboxOverride("panel", Ui.Floating(
            Ui.Box(Ui.Glass, 16, Ui.GoldDim, 1, 18, 6)));
        var bannerRow = Ui.Row(8);
        bannerRow.AddChild(Glyph.Make(Glyph.Kind.Pause, 14, Ui.Gold));
        bannerRow.AddChild(Ui.Label("Paused · Space to resume", "Value"));
        _pausedBanner.AddChild(bannerRow);
        _pausedBanner.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        _pausedBanner.GrowHorizontal = Control.GrowDirection.Both;
        _pausedBanner.OffsetTop = 58;
        _pausedBanner.Visible = false;
        _root.AddChild(_pausedBanner);
    }

    private void BuildBottom()
    {
        // The minimap sits bottom-left with 12 px margins and grows upward; Stop keeps its clicks
        // off the map.
        var corner = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Stop };
        corner.AddThemeStyleboxOverride("panel", Ui.Floating(
            Ui.Box(Ui.Glass, 10, Ui.Edge, 1, 6, 6)));
        Minimap = new Minimap { Name = "Minimap" };
        corner.AddChild(Minimap);
        corner.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        corner.GrowVertical = Control.GrowDirection.Begin;
        corner.OffsetLeft = 12;
        corner.OffsetBottom = -12;
        _root.AddChild(corner);

        // Anchored bottom-right, growing up and left, so it stays 12 px from that corner at any
        // size.
        _selectionPanel = new SelectionPanel { Name = "SelectionPanel" };
        _selectionPanel.SetAnchorsPreset(Control.LayoutPreset.BottomRight);
        _selectionPanel.GrowHorizontal = Control.GrowDirection.Begin;
        _selectionPanel.GrowVertical = Control.GrowDirection.Begin;
        _selectionPanel.OffsetRight = -12;
        _selectionPanel.OffsetBottom = -12;
        _root.AddChild(_selectionPanel);
    }

    // ------------------------------------------------------------------ tip

    private void BuildTip()
    {
        // TopLevel lets UpdateTip set Position in viewport coordinates, free of the parent's
        // layout; Ignore keeps the tip from catching the pointer it follows.
        _tip = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore, Visible = false, TopLevel = true };
        _tip.AddThemeStyleboxOverride("panel", Ui.Floating(
            Ui.Box(new Color(0.05f, 0.055f, 0.075f, 0.94f), 6, Ui.Edge, 1, 10, 6)));
        var col = Ui.Column(1);
        _tipAction = Ui.Label("", "Value");
        // Gold by default; UpdateTip switches the action line to Ui.Bad when the action is
        // refused.
        _tipAction.AddThemeColorOverride("font_color", Ui.Gold);
        _tipAction.AddThemeFontSizeOverride("font_size", 14);
        _tipTitle = Ui.Label("", "Value");
        _tipTitle.AddThemeFontSizeOverride("font_size", 14);
        _tipDetail = Ui.Label("", "Small");
        col.AddChild(_tipAction);
        col.AddChild(_tipTitle);
        col.AddChild(_tipDetail);
        _tip.AddChild(col);
        _root.AddChild(_tip);
    }

    public override void _Process(double delta)
    {
        // The numbers refresh four times a second; events and the tip every frame.
        _refreshIn -= (float)delta;
        if (_refreshIn <= 0f) { _refreshIn = 0.25f; Refresh(); }

        // Without a match there are no events, pause or tax to show.
        if (Net.Instance.Match == null) return;
        foreach (var e in Match.TakeEvents()) OnEvent(e);

        // NoSignal, so mirroring the state does not fire TogglePause.
        _pause.SetPressedNoSignal(Match.Paused);
        // The banner hides behind the menu, while the HUD is hidden, and after the game ends.
        _pausedBanner.Visible = Match.Paused && !_menu.Visible && _root.Visible && !Game.State.Over;
        // Runs every frame so the tax controls follow the sim, for example when auto tax moves the
        // rate.
        SyncTaxUi();

        // Repeated every frame after the end so these panels stay closed.
        if (Game.State.Over)
        {
            _selectionPanel.Visible = false;
            _taxPanel.Hide();
        }
        UpdateTip((float)delta);
    }

    private void Refresh()
    {
        // Refresh is also called from Bind and OnGameOver, so it makes its own match check.
        if (Net.Instance.Match == null) return;
        int day = Game.State.Day;
        _day.Text = $"Day {day:N0}";
        _dayBar.Value = day;
        _speed.Text = SpeedLabel(Match.Speed);
        _standings.Refresh(Game, PlayerKingdom);

        // Spectators get only the day, speed and standings; the stat labels are not on screen for
        // them.
        if (Spectating) return;
        var mine = Game.KingdomOf(PlayerKingdom);
        _gold.Text = Ui.Number(mine.Gold);
        _people.Text = Ui.Number(Game.Population(PlayerKingdom));
        _bases.Text = Game.BaseCount(PlayerKingdom).ToString();
        // A missing king shows as 0.
        _king.Text = Ui.Number(Game.KingOf(PlayerKingdom)?.Strength ?? 0);
        _taxValue.Text = $"Tax {mine.TaxRate}";
        _taxAuto.Visible = mine.AutoTax;
    }

    private void UpdateTip(float dt)
    {
        // Off the map or with the HUD hidden, the tip hides and the dwell timer resets.
        if (Selection == null || !Selection.HoverOnMap || !_root.Visible)
        {
            _tip.Visible = false;
            _hoverTime = 0;
            return;
        }

        var hover = Selection.HoverTile;
        // Moving to a new tile restarts the dwell timer that delays the heading.
        if (hover != _hoverTile) { _hoverTile = hover; _hoverTime = 0; }
        _hoverTime += dt;

        string action = "";
        bool bad = false;
        // In targeting mode, Problem returns a reason string or null; with no reason the line
        // reads as the command's name plus " here".
        if (Selection.Targeting is { } wanted)
        {
            var reason = Selection.Problem(wanted, hover);
            action = reason ?? (SelectionController.Info(wanted).Name + " here");
            bad = reason != null;
        }
        else if (Selection.Selected.Count > 0)
        {
            var (command, label) = Selection.SmartAction(hover);
            bad = Selection.Problem(command, hover) != null;
            action = bad ? Selection.Problem(command, hover) : label;
        }

        var (heading, detail) = Selection.DescribeTile(hover);
        // The action line shows at once; the tile heading and detail wait until the pointer has
        // stayed 0.35 s on one tile.
        bool showHeading = _hoverTime > 0.35f;

        _tipAction.Text = action;
        _tipAction.Visible = action != "";
        _tipAction.AddThemeColorOverride("font_color", bad ? Ui.Bad : Ui.Gold);
        _tipTitle.Text = heading;
        _tipDetail.Text = detail;
        _tipTitle.Visible = showHeading;
        _tipDetail.Visible = showHeading && detail != "";
        _tip.Visible = _tipAction.Visible || showHeading;

        if (!_tip.Visible) return;
        // Shrinks the panel to its new text before its size is used for edge checks.
        _tip.ResetSize();
        var mouse = GetViewport().GetMousePosition();
        var screen = GetViewport().GetVisibleRect().Size;
        // The tip sits 18, 20 px off the pointer and flips to the other side if it would come
        // within 8 px of the edge. With a 1,280 px screen, a 200 px tip and the mouse at x 1,100:
        // 1,118 + 200 = 1,318 > 1,272, so X becomes 1,100 − 200 − 12 = 888.
        var pos = mouse + new Vector2(18, 20);
        if (pos.X + _tip.Size.X > screen.X - 8) pos.X = mouse.X - _tip.Size.X - 12;
        if (pos.Y + _tip.Size.Y > screen.Y - 8) pos.Y = mouse.Y - _tip.Size.Y - 12;
        _tip.Position = pos;
    }

    /// <summary>
    /// Seconds the pointer has spent on _hoverTile.
    /// </summary>
    private float _hoverTime;

    // ------------------------------------------------------------- input

    /// <summary>Hotkeys: Space pause, -/+ speed, T tax, Esc and F10 menu.</summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh presses count: held-key repeats and presses while the HUD is hidden are
        // skipped.
        if (@event is not InputEventKey key || !key.Pressed || key.Echo || !_root.Visible) return;
        bool handled = true;
        switch (key.Keycode)
        {
            case Key.Space: TogglePause(); break;
            case Key.Minus or Key.KpSubtract: StepSpeed(-1); break;
            case Key.Equal or Key.Plus or Key.KpAdd: StepSpeed(+1); break;
            // Only T without Ctrl opens the panel.
            case Key.T when !key.CtrlPressed: ToggleTaxPanel(); break;
            // Escape first closes the tax panel, then lets the selection use it, and opens the
            // menu only if neither did. With no Selection bound, the comparison is null != true,
            // so the menu opens.
            case Key.Escape:
                if (_taxPanel.Visible) _taxPanel.Hide();
                else if (Selection?.Escape() != true) _menu.Open();
                break;
            case Key.F10: _menu.Open(); break;
            default: handled = false; break;
        }
        // Marking the key handled stops it from reaching other nodes.
        if (handled) GetViewport().SetInputAsHandled();
    }

    private static void TogglePause()
    {
        var match = Net.Instance.Match;
        // Ignored with no match, after it ends, or for a non-player outside practice.
        if (match == null || match.Over || (match.Me < 0 && !Net.Instance.IsPractice)) return;
        Net.Instance.SetPaused(!match.Paused);
        Audio.Play("click");
    }

    private void StepSpeed(int dir)
    {
        // Clients return here without sending anything, so only the host changes speed.
        if (!Net.Instance.IsHost) return;   // the host paces the match
        int now = Match.Speed;
        // Moves to the next table entry above or below the current speed, clamped to the ends.
        // From 20, + gives 25; from 26, − gives 25; from 10, − finds nothing lower and stays at
        // 10; from 30, + stays at 30.
        int next = dir > 0
            ? SpeedSteps.FirstOrDefault(s => s > now, SpeedSteps[^1])
            : SpeedSteps.LastOrDefault(s => s < now, SpeedSteps[0]);
        Net.Instance.SetSpeed(next);
        Audio.Play("click");
    }

    /// <summary>Speed 30 reads "Max"; below it the label shows 5 / (30 - speed).</summary>
    public static string SpeedLabel(int speed)
    {
        // Anything at or above Rules.MaxSpeed reads "Max", which also keeps the divisor below
        // positive.
        if (speed >= Rules.MaxSpeed) return "Max";
        // Speed 25 gives 5 / 5 = 1, "x1"; 29 gives "x5"; 27 gives 1.67, "x1.7"; 10 gives 0.25,
        // "x0.25", with two decimals below 1.
        float ratio = 5f / (Rules.MaxSpeed - speed);
        return ratio < 1f ? $"x{ratio:0.##}" : $"x{ratio:0.#}";
    }

    // ------------------------------------------------------------- tax

    private void OnTaxSliderChanged(double value)
    {
        // Skips values SyncTaxUi writes, so only the player's drags send commands.
        if (_syncingTax) return;
        // The pending value and its time let SyncTaxUi hold the slider until the sim reports the
        // same rate.
        _sentTax = (int)value;
        _sentTaxAt = Time.GetTicksMsec();
        Net.Instance.Command(Command.Tax((int)value));
    }

    private void OnAutoTaxToggled(bool on)
    {
        if (_syncingTax) return;
        Net.Instance.Command(Command.AutoTax(on));
    }

    private void SyncTaxUi()
    {
        // World.Game is checked directly here because this runs from Bind and ToggleTaxPanel as
        // well as each frame.
        if (Spectating || World.Game == null) return;
        var mine = Game.KingdomOf(PlayerKingdom);
        // Hold our own order until the sim has echoed it: without this the UI
        // fights the network round trip and the number seems to bounce back.
        if (_sentTax.HasValue && (mine.TaxRate == _sentTax.Value || Time.GetTicksMsec() - _sentTaxAt > 1500))
            _sentTax = null;
        // The flag wraps the writes below, since setting the slider or check button fires their
        // change handlers.
        _syncingTax = true;
        // While an order is pending the slider keeps the player's value; the label below always
        // shows the sim's rate.
        if (!_sentTax.HasValue) _taxSlider.Value = mine.TaxRate;
        _autoTax.ButtonPressed = mine.AutoTax;
        _taxLabel.Text = $"Tax rate {mine.TaxRate} of {Rules.MaxTaxRate}{(mine.AutoTax ? " (auto)" : "")}";
        _syncingTax = false;
    }

    // ------------------------------------------------------------- events

    /// <summary>Run an event through this HUD's usual handling.</summary>
    public void Notify(GameEvent e) => OnEvent(e);

    /// <summary>
    /// Each event goes to its alert; after any event the day is checked against 2,900 for the stage
    /// warning.
    /// </summary>
    private void OnEvent(GameEvent e)
    {
        switch (e.Kind)
        {
            case EventKind.TaxCollected: OnTaxCollected(e.Kingdom); break;
            case EventKind.KingdomFell: OnKingDefeated(e.Kingdom, e.Other); break;
            // The world changed all at once: one banner, not one per broken pair.
            case EventKind.AlliancesBroken: OnAlliancesBroken(); break;
            case EventKind.BaseRazed: OnBaseRazed(e.Cell, e.Kingdom, e.Other); break;
            case EventKind.KingAttacked: OnKingAttacked(e.Kingdom, e.Cell); break;
            case EventKind.MonsterReleased: OnMonsterReleased(e.Cell); break;
            case EventKind.GameOver: OnGameOver(); break;
        }
        int day = Game.State.Day;
        // Checked only when an event arrives, so the warning comes with the first event on or
        // after day 2,900: with _lastDay 2,895 and an event on day 2,901, it shows.
        if (_lastDay < 2900 && day >= 2900)
            _toasts.Show("100 days remain", "The stage ends on day 3,000.", Ui.Gold, null, "alert");
        _lastDay = day;
    }

    private void OnTaxCollected(int kingdom)
    {
        // Flashes the gold number in the Good colour and fades it back to white over 0.8 s.
        if (kingdom != PlayerKingdom || Spectating) return;
        _gold.Modulate = Ui.Good;
        var tween = CreateTween();
        tween.TweenProperty(_gold, "modulate", Colors.White, 0.8);
    }

    private void OnKingDefeated(int kingdom, int victor)
    {
        // The player's own fall gets no toast here; a spectator sees every fall.
        if (kingdom == PlayerKingdom && !Spectating) return;
        // Only a victor from 0 to 3 is named; any other value gives the generic line.
        string how = victor is >= 0 and < 4 ? $"Conquered by {Ui.KingdomName(victor)}." : "Its king has fallen.";
        _toasts.Show($"{Ui.KingdomName(kingdom)} has fallen", how, Ui.KingdomColour(kingdom), Game.Castles[kingdom], "alert");
    }

    private void OnAlliancesBroken() =>
        _toasts.Show("Every alliance is broken", "Two kingdoms have fallen. It's every kingdom for itself now.", Ui.Bad, null, "alert");

    private void OnBaseRazed(Cell cell, int kingdom, int raider)
    {
        // Throttled runs last because it records the time: only the player's own razes start the 8
        // s quiet window.
        if (kingdom != PlayerKingdom || Spectating || Throttled("razed", 8)) return;
        string who = raider == Piece.MonsterKingdom ? "Monsters" : Ui.KingdomName(raider);
        _toasts.Show("A base was razed", $"{who} destroyed one of your bases.", Ui.KingdomColour(raider), cell, "alert");
    }

    private void OnKingAttacked(int kingdom, Cell cell)
    {
        // At most one king alert every 20 s, counted from the last one shown.
        if (kingdom != PlayerKingdom || Spectating || Throttled("king", 20)) return;
        _toasts.Show("Your king is under attack!", "Send help, or bring him home.", Ui.Bad, cell, "alert");
    }

    private void OnMonsterReleased(Cell cell)
    {
        // Add returns false for a den already announced; this toast shows to spectators too.
        if (!_wokenCaves.Add(cell)) return;
        _toasts.Show("Monsters stir", "A den has woken. A unit can seal it.", new Color("b48ce0"), cell, "select");
    }

    private void OnGameOver()
    {
        // A last refresh so the final numbers show, then every panel that takes orders closes.
        Refresh();
        _taxPanel.Hide();
        _tip.Visible = false;
        _selectionPanel.Visible = false;
    }

    /// <summary>
    /// Returns true inside the window without moving its start, so the window runs from the last
    /// toast shown. With an 8 s window and a toast at 100 s, one at 105 s is held and one at 108.5
    /// s shows.
    /// </summary>
    private bool Throttled(string key, double seconds)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        if (_lastAlert.TryGetValue(key, out double last) && now - last < seconds) return true;
        _lastAlert[key] = now;
        return false;
    }
}
