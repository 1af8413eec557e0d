/*
 * Builds an in-game overlay menu with three pages (main, settings and controls) stacked in one
 * panel, and Show makes exactly one of them visible. Open records whether the match was already
 * paused and pauses it only in practice games. Close unpauses only if the match was running before
 * Open. Both hide or restore the in-game HUD through the Hud property. Escape or F10 closes the
 * menu from the main page, or returns to the main page from a sub-page, and the settings controls
 * write their changes straight to Audio, Settings and Net.
 */
using Godot;
using Monarch.Core;
using Monarch.Core.Net;
using Monarch.Hud;

/// <summary>Game menu: resume, settings (sound knobs, edge pan, game speed), controls, leave, quit.</summary>
public partial class PauseMenu : CanvasLayer
{
    /// <summary>
    /// Must be set before Open or Close run, since both call into it, and the edge-pan toggle reads
    /// its Camera.
    /// </summary>
    public Hud Hud { get; set; }

    private Control _main, _settings, _controls;
    private Knob _music, _effects;
    private HSlider _speed;
    private Label _speedLabel;
    /// <summary>
    /// Pause state of the match at the moment Open ran, so Close only unpauses a practice match
    /// that the menu itself paused.
    /// </summary>
    private bool _wasPaused;

    public override void _Ready()
    {
        Layer = 8;
        Visible = false;
        // Always lets the menu keep handling input and clicks while the scene tree is paused.
        ProcessMode = ProcessModeEnum.Always;
        var root = Ui.Root(this);
        // The root stops mouse events so clicks don't fall through to the game underneath; the dim
        // and center layers use Ignore so they don't consume events themselves.
        root.MouseFilter = Control.MouseFilterEnum.Stop;

        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = Control.MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(dim);

        var center = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(center);

        var panelBox = new PanelContainer { CustomMinimumSize = new Vector2(380, 0) };
        panelBox.AddThemeStyleboxOverride("panel",
            Ui.Floating(Ui.Box(new Color(0.08f, 0.09f, 0.12f, 0.97f), 12, Ui.Edge, 1, 28, 24)));
        center.AddChild(panelBox);

        var stack = new VBoxContainer();
        panelBox.AddChild(stack);
        // Each page is built and added once here; switching pages later only flips visibility.
        _main = BuildMain();
        _settings = BuildSettings();
        _controls = BuildControls();
        stack.AddChild(_main);
        stack.AddChild(_settings);
        stack.AddChild(_controls);
    }

    public void Open()
    {
        if (Visible) return;
        var m = Net.Instance.Match;
        // Opening does nothing when the menu is already showing, when there is no match, or when
        // the match is over.
        if (m == null || m.Over) return;
        _wasPaused = m.Paused;
        // Only practice matches are paused; any other match keeps running behind the menu.
        if (Net.Instance.IsPractice) Net.Instance.SetPaused(true);
        Show(_main);
        Visible = true;
        Hud.SetInGameVisible(false);
        Audio.Play("click");
    }

    public void Close()
    {
        if (!Visible) return;
        Visible = false;
        // Example: if the player paused with Space before opening, _wasPaused is true and closing
        // leaves the match paused.
        if (Net.Instance.IsPractice && !_wasPaused) Net.Instance.SetPaused(false);
        Hud.SetInGameVisible(true);
    }

    private void Show(Control page)
    {
        _main.Visible = page == _main;
        _settings.Visible = page == _settings;
        _controls.Visible = page == _controls;
        // Refreshes the settings controls from current values with SetValueNoSignal, so opening
        // the page doesn't re-save volumes or send a speed change. Speed falls back to
        // Rules.DefaultSpeed without a match, and only the host can move the slider.
        if (page == _settings)
        {
            _music.SetValueNoSignal(Audio.MusicVolume);
            _effects.SetValueNoSignal(Audio.EffectsVolume);
            int speed = Net.Instance.Match?.Speed ?? Rules.DefaultSpeed;
            _speed.SetValueNoSignal(speed);
            _speed.Editable = Net.Instance.IsHost;
            _speedLabel.Text = SpeedText(speed) + (Net.Instance.IsHost ? "" : " · the host sets it");
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // Only fresh key presses while the menu is visible count; held-key echoes are ignored.
        if (!Visible || @event is not InputEventKey k || !k.Pressed || k.Echo) return;
        if (k.Keycode != Key.Escape && k.Keycode != Key.F10) return;
        // Marking the input handled keeps the same Escape or F10 press from reaching other
        // handlers after it.
        if (_main.Visible) Close();
        else Show(_main);
        GetViewport().SetInputAsHandled();
    }

    private Control BuildMain()
    {
        var col = Ui.Column(10);
        col.AddChild(Ui.Label("Menu", "Title", HorizontalAlignment.Center));
        // This empty label at child index 1 is filled with day and map name each time the layer
        // becomes visible; the handler below finds it by that index, so adding children before it
        // would break the lookup.
        col.AddChild(Ui.Label("", "Small", HorizontalAlignment.Center));
        col.AddChild(Ui.Spacer());
        col.AddChild(Ui.Button("Resume", Close, style: "Primary"));
        col.AddChild(Ui.Button("Settings", () => Show(_settings)));
        col.AddChild(Ui.Button("Controls", () => Show(_controls)));
        col.AddChild(Ui.Button("Leave game", () =>
        {
            Net.Instance.Leave();
            GetTree().ChangeSceneToFile(Net.MenuScene);
        }));
        col.AddChild(Ui.Button("Quit to desktop", () => GetTree().Quit()));
        VisibilityChanged += () =>
        {
            // Falls back to empty text when World.Game is null.
            if (Visible && col.GetChild(1) is Label info) info.Text =
                World.Game is { } g ? $"Day {g.State.Day:N0} · {g.Map.Name}" : "";
        };
        return col;
    }

    private Control BuildSettings()
    {
        var col = Ui.Column(14);
        col.AddChild(Ui.Label("Settings", "Title", HorizontalAlignment.Center));

        var sound = Ui.Row(40);
        sound.Alignment = BoxContainer.AlignmentMode.Center;
        // The last argument becomes the knob's DefaultValue, which double-click restores: 0.6 for
        // music, 0.8 for effects.
        _music = BigKnob(sound, "Music", Audio.MusicVolume, 0.6f);
        _music.ValueChanged += v => Audio.MusicVolume = v;
        _effects = BigKnob(sound, "Effects", Audio.EffectsVolume, 0.8f);
        _effects.ValueChanged += v =>
        {
            Audio.EffectsVolume = v;
            // Plays a sound on every change so the user hears the new effects level.
            Audio.Play("select");
        };
        col.AddChild(sound);
        // The hint depends on the track count when the page is built and is not re-checked later.
        if (Audio.TrackCount == 0)
        {
            var no = Ui.Label("No music yet: put .ogg or .mp3 files in assets/music (see the README there).",
                "Caption", HorizontalAlignment.Center);
            no.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            col.AddChild(no);
        }

        col.AddChild(Ui.Divider());
        var edge = new CheckButton { Text = "Pan when the mouse touches the screen edge", ButtonPressed = Settings.EdgePan, FocusMode = Control.FocusModeEnum.None };
        edge.Toggled += on =>
        {
            Settings.EdgePan = on;
            // The choice is saved at once and also applied to the live camera when the HUD has
            // one.
            Settings.Save();
            if (Hud.Camera != null) Hud.Camera.EdgePanEnabled = on;
        };
        col.AddChild(edge);

        var speedRow = Ui.Row(10);
        speedRow.AddChild(Ui.Label("Game speed", "Value", HorizontalAlignment.Left));
        _speedLabel = Ui.Label("", "Small", HorizontalAlignment.Left);
        speedRow.AddChild(_speedLabel);
        col.AddChild(speedRow);
        // Whole steps from 0 to Rules.MaxSpeed; because Show sets the value without signals, only
        // user changes reach the handler that sends the speed through Net.
        _speed = new HSlider { MinValue = 0, MaxValue = Rules.MaxSpeed, Step = 1, CustomMinimumSize = new Vector2(0, 20), FocusMode = Control.FocusModeEnum.None };
        _speed.ValueChanged += v =>
        {
            Net.Instance.SetSpeed((int)v);
            _speedLabel.Text = SpeedText((int)v);
        };
        col.AddChild(_speed);

        col.AddChild(Ui.Button("Back", () => Show(_main)));
        return col;
    }

    /// <summary>
    /// A speed equal to Rules.DefaultSpeed gets an extra note inside the parentheses; any other
    /// speed reads as the value, the maximum and the Hud label.
    /// </summary>
    private static string SpeedText(int speed) =>
        $"{speed} of {Rules.MaxSpeed} ({Hud.SpeedLabel(speed)}"
        + (speed == Rules.DefaultSpeed ? ", the original's default" : "") + ")";

    /// <summary>One clickable knob over a caption, for the settings rows.</summary>
    private static Knob BigKnob(HBoxContainer row, string caption, float value, float reset)
    {
        var col = Ui.Column(4);
        var knob = new Knob
        {
            CustomMinimumSize = new Vector2(76, 92),
            DefaultValue = reset,
            TooltipText = "Drag up or down, scroll, or use the arrow keys. Double-click resets."
        };
        // Sets the starting value without raising ValueChanged.
        knob.SetValueNoSignal(value);
        col.AddChild(knob);
        col.AddChild(Ui.Label(caption, "Value", HorizontalAlignment.Center));
        row.AddChild(col);
        return knob;
    }

    private Control BuildControls()
    {
        var col = Ui.Column(10);
        col.AddChild(Ui.Label("Controls", "Title", HorizontalAlignment.Center));
        // Each Row call adds a gold key label and then its description, so the two columns stay
        // paired only if entries are always added in twos.
        var grid = new GridContainer { Columns = 2 };
        grid.AddThemeConstantOverride("h_separation", 18);
        grid.AddThemeConstantOverride("v_separation", 5);
        void Row(string keys, string what)
        {
            var k = Ui.Label(keys, "Value", HorizontalAlignment.Left);
            k.AddThemeColorOverride("font_color", Ui.Gold);
            k.AddThemeFontSizeOverride("font_size", 13);
            grid.AddChild(k);
            grid.AddChild(Ui.Label(what, "Small", HorizontalAlignment.Left));
        }

        Row("WASD / arrows / edge", "Move the camera");
        Row("Wheel · middle-drag", "Zoom · drag the map");
        Row("Click · drag a box", "Select (Shift adds)");
        Row("Double-click", "Every unit on screen");
        Row("Ctrl+A · K", "All units · the king");
        Row("Right-click", "Smart order: move, attack, repair...");
        Row("Shift+right-click", "All the orders for that tile");
        Row("M H B C R F X L U", "Commands (see the command card)");
        Row("Home", "King home, or look at the castle");
        Row("Ctrl+1-9 · 1-9", "Store · recall a group (twice: look)");
        Row("Space · + / -", "Pause · game speed");
        Row("T · Esc", "Treasury · cancel or menu");
        col.AddChild(grid);
        col.AddChild(Ui.Button("Back", () => Show(_main)));
        return col;
    }
}
