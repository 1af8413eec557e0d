/*
 * Shows the current selection in the HUD as an info card (icon, title, totals, status and per-unit
 * chips) beside a grid of command buttons. _Ready builds every control, and Bind must come after
 * it, because Rebuild fills the chip container that _Ready creates. Bind subscribes Rebuild to
 * SelectionChanged; Rebuild recreates the chips and text whenever the selection changes. Each
 * frame, _Process syncs the command buttons to the controller, and it re-reads the status text
 * every quarter second so changing unit state stays current.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Monarch.Core;
using Monarch.Core.Sim;
using Command = SelectionController.Command;

public partial class SelectionPanel : HBoxContainer
{
    public SelectionController Selection { get; set; }

    /// <summary>
    /// Caps the number of chips; with 25 units, 18 chips are shown plus a "+7 more" label.
    /// </summary>
    private const int MaxChips = 18;

    /// <summary>
    /// Filled once in _Ready and walked every frame in _Process to update visibility, enabled state
    /// and pressed state.
    /// </summary>
    private readonly Dictionary<Command, CommandButton> _buttons = new();
    private PanelContainer _info, _card;
    private Glyph _icon;
    private Label _title, _detail, _status;
    private HFlowContainer _chips;
    /// <summary>
    /// Seconds left until the next throttled RefreshText.
    /// </summary>
    private float _refreshIn;

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore; // the viewport gets clicks around the panel
        AddThemeConstantOverride("separation", 10);
        Alignment = AlignmentMode.End;

        // Stop makes clicks on the card stay on the card instead of reaching the viewport.
        _info = new PanelContainer { CustomMinimumSize = new Vector2(300, 0), MouseFilter = MouseFilterEnum.Stop };
        var column = Ui.Column(4);
        var title = Ui.Row(8);
        _icon = Glyph.Make(Glyph.Kind.People, 22, Ui.Gold);
        _title = Ui.Label("", "Value");
        _title.AddThemeFontSizeOverride("font_size", 17);
        title.AddChild(_icon);
        title.AddChild(_title);
        column.AddChild(title);
        _detail = Ui.Label("", "Value");
        _status = Ui.Label("", "Small");
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _status.CustomMinimumSize = new Vector2(276, 0);
        column.AddChild(_detail);
        column.AddChild(_status);
        _chips = new HFlowContainer { MouseFilter = MouseFilterEnum.Ignore };
        _chips.AddThemeConstantOverride("h_separation", 4);
        _chips.AddThemeConstantOverride("v_separation", 4);
        column.AddChild(_chips);
        column.AddChild(Ui.Spacer());
        column.AddChild(Ui.Label("Right-click: smart order · Shift+right-click: all orders", "Caption"));
        _info.AddChild(column);
        AddChild(_info);

        _card = new PanelContainer { MouseFilter = MouseFilterEnum.Stop };
        var grid = new GridContainer { Columns = 5, MouseFilter = MouseFilterEnum.Ignore };
        grid.AddThemeConstantOverride("h_separation", 6);
        grid.AddThemeConstantOverride("v_separation", 6);
        // One button per command. The lambda reads Selection when pressed, not when built, so it
        // uses whatever Bind later set.
        foreach (var info in SelectionController.Commands)
        {
            var button = new CommandButton(info);
            button.Pressed += () => Selection.Begin(info.Id);
            _buttons[info.Id] = button;
            grid.AddChild(button);
        }
        _card.AddChild(grid);
        AddChild(_card);
    }

    public void Bind(SelectionController selection)
    {
        // Rebuild runs at once so the panel matches a selection that already exists when binding.
        Selection = selection;
        Selection.SelectionChanged += Rebuild;
        Rebuild();
    }

    public override void _ExitTree()
    {
        // The controller may already be freed during tree teardown, so unsubscribing only happens
        // while it is still valid.
        if (GodotObject.IsInstanceValid(Selection)) Selection.SelectionChanged -= Rebuild;
    }

    public override void _Process(double delta)
    {
        // Nothing to sync before Bind or while the panel is hidden.
        if (Selection == null || !Visible) return;
        foreach (var (command, button) in _buttons)
        {
            // Home is shown only while HasKing is true; every other command is always shown.
            button.Visible = command != Command.Home || Selection.HasKing;
            button.Disabled = !Selection.CanUse(command);
            // Mirrors the controller's targeting mode without emitting toggle signals.
            button.SetPressedNoSignal(Selection.Targeting == command);
        }
        // Throttle: at 60 fps the text refreshes roughly every 15 frames.
        _refreshIn -= (float)delta;
        if (_refreshIn > 0) return;
        _refreshIn = 0.25f;
        RefreshText();
    }

    private void Rebuild()
    {
        Visible = Selection.Selected.Count > 0;
        // QueueFree defers removal, so old chips go at the end of the frame.
        foreach (var child in _chips.GetChildren()) child.QueueFree();
        var units = Selection.Selected.Where(p => p.IsUnit).ToList();
        // A single unit gets no chip, because RefreshText describes it in the status line.
        if (units.Count > 1)
        {
            // Strongest first, so the cap drops the weakest units.
            foreach (var unit in units.OrderByDescending(u => u.Strength).Take(MaxChips))
            {
                var chip = new Chip(unit);
                chip.Picked += () => Selection.Select(new[] { unit }, false);
                _chips.AddChild(chip);
            }
            if (units.Count > MaxChips)
                _chips.AddChild(Ui.Label($"+{units.Count - MaxChips} more", "Caption"));
        }
        _chips.Visible = units.Count > 1;
        RefreshText();
    }

    /// <summary>
    /// Recomputes everything from Selection.Selected on each call, so it holds no state of its own
    /// besides the labels.
    /// </summary>
    private void RefreshText()
    {
        var selected = Selection.Selected;
        var units = selected.Where(p => p.IsUnit).ToList();
        var king = selected.FirstOrDefault(p => p.IsKing);
        // A king with no units gets its own card and returns early. The tint set here is reset
        // below for every other case.
        if (king != null && units.Count == 0)
        {
            _icon.Icon = Glyph.Kind.Crown;
            _title.Text = "Your king";
            _detail.Text = "Strength " + Ui.Number(king.Strength);
            _status.Text = king.CallingForHelp ? "In danger! Calling his units for help."
                : king.AtCastle ? "At the castle: collecting tax, healing, defending."
                : king.HasPath ? "On the move. No tax is collected while he's away."
                : "In the field. No tax while he's away.";
            _status.Modulate = king.CallingForHelp ? Ui.Bad : Godot.Colors.White;
            return;
        }
        _status.Modulate = Godot.Colors.White;
        // Sums as long so a large total cannot overflow int.
        var sum = units.Sum(u => (long)u.Strength);
        _icon.Icon = king != null ? Glyph.Kind.Crown : Glyph.Kind.People;
        // A king with 3 units gives "King + 3 units".
        _title.Text = (king != null ? "King + " : "") + (units.Count == 1 ? "1 unit" : $"{units.Count} units");
        _detail.Text = Ui.Number(sum) + " people" + (king != null ? " · king " + Ui.Number(king.Strength) : "");
        if (units.Count == 1)
        {
            var u = units[0];
            // Strength at or above Rules.LargeUnit is Large, at or above Rules.MediumUnit is
            // Medium, and anything else is Small.
            var size = u.Strength >= Rules.LargeUnit ? "Large" : u.Strength >= Rules.MediumUnit ? "Medium" : "Small";
            _status.Text = size + " unit, " + SelectionController.DescribeOrder(u) + ". Away from a base it loses a little strength each day.";
        }
        else
        {
            var ordered = units.Count(u => u.IsOrdered);
            // With 5 units and 2 under orders this reads "2 under orders, 3 on auto."
            _status.Text = ordered == 0 ? "All on auto." : ordered == units.Count ? "All under orders." : $"{ordered} under orders, {units.Count - ordered} on auto.";
        }
    }

    /// <summary>A tappable Strength value for the group card.</summary>
    private partial class Chip : Button
    {
        /// <summary>
        /// Godot needs a parameterless constructor to create the node type itself.
        /// </summary>
        public Chip() { }

        public Chip(Piece u)
        {
            // 12345 becomes "12k", 1234 becomes "1.2k", and 999 stays "999".
            Text = u.Strength >= 10000 ? $"{u.Strength / 1000f:0}k"
                : u.Strength >= 1000 ? $"{u.Strength / 1000f:0.0}k" : $"{u.Strength}";
            ThemeTypeVariation = "Flat";
            FocusMode = FocusModeEnum.None;
            CustomMinimumSize = new Vector2(42, 24);
            AddThemeFontSizeOverride("font_size", 12);
            // Units under orders get a gold-tinted background; the rest get a faint white one.
            var box = Ui.Box(u.IsOrdered ? new Color(0.91f, 0.72f, 0.29f, 0.16f) : new Color(1, 1, 1, 0.06f),
                4, null, 0, 4, 2);
            AddThemeStyleboxOverride("normal", box);
            TooltipText = $"{Ui.Number(u.Strength)} people, {SelectionController.DescribeOrder(u)}\nClick to select just this unit";
            // Forwards the press as Picked, so the panel decides what selecting does.
            Pressed += () => Picked?.Invoke();
        }

        public event System.Action Picked;
    }

    private partial class CommandButton : Button
    {
        public CommandButton() { }

        public CommandButton(SelectionController.CommandInfo info)
        {
            // Toggle mode lets _Process show the active targeting command as pressed.
            ToggleMode = true;
            FocusMode = FocusModeEnum.None;
            CustomMinimumSize = new Vector2(58, 56);
            AddThemeStyleboxOverride("normal", Ui.Box(Ui.Raised, 6, Ui.Edge, 1, 2, 2));
            TooltipText = $"{info.Name}  [{OS.GetKeycodeString(info.Hotkey)}]\n{info.Help}";
            var icon = Glyph.Make(info.Icon, 24);
            icon.Position = new Vector2(17, 7);
            icon.Size = new Vector2(24, 24);
            AddChild(icon);
            var name = Ui.Label(info.Name, "Caption", HorizontalAlignment.Center);
            name.AddThemeFontSizeOverride("font_size", 11);
            name.AddThemeColorOverride("font_color", Ui.Ink);
            name.Position = new Vector2(0, 34);
            name.Size = new Vector2(58, 16);
            AddChild(name);
            // Home gets a two-letter label; other keys use the OS keycode name.
            var hot = Ui.Label(info.Hotkey == Key.Home ? "Hm" : OS.GetKeycodeString(info.Hotkey), "Hotkey");
            hot.Position = new Vector2(46, 2);
            AddChild(hot);
            // The tint is recomputed on every redraw, so state set by _Process shows up. Disabled
            // wins over pressed.
            Draw += () =>
            {
                icon.Tint = Disabled ? Ui.Faint : ButtonPressed ? Ui.Gold : Ui.Ink;
            };
        }

        /// <summary>
        /// Plays the click sound on each press, along with the Pressed handler attached in _Ready.
        /// </summary>
        public override void _Pressed() => Audio.Play("click");
    }
}
