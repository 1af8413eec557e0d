/*
 * Builds a hidden end-of-match overlay once in _Ready, then polls the network match each frame and
 * fills in and shows the overlay the first time the match reports it is over. Show works out the
 * headline from the local player index (negative means spectator), the winner and the day count.
 * It ranks the kingdoms into a table, adds personal stats and a score for players, and rebuilds
 * the buttons for practice or room play. The buttons restart a practice with the saved settings,
 * change to the menu scene, or quit.
 */
using System.Linq;
using Godot;
using Monarch.Core;
using Monarch.Core.Net;
using Monarch.Core.Sim;

// Shown when the match is over.
public partial class EndScreen : CanvasLayer
{
    Label _title;
    Label _subtitle;
    GridContainer _table;
    Label _stats;
    HBoxContainer _buttons;
    Control _root;

    public override void _Ready()
    {
        Layer = 5;
        Visible = false;
        // Always keeps this overlay's processing and buttons working even while the scene tree is
        // paused.
        ProcessMode = ProcessModeEnum.Always;

        _root = Ui.Root(this);
        // The root stops mouse input reaching the game beneath, while the dim layer and centring
        // container ignore input so clicks still reach the panel.
        _root.MouseFilter = Control.MouseFilterEnum.Stop;

        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.6f), MouseFilter = Control.MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(dim);

        var centre = new CenterContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        centre.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        _root.AddChild(centre);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(460, 0) };
        panel.AddThemeStyleboxOverride("panel", Ui.Floating(Ui.Box(new Color(0.08f, 0.09f, 0.12f, 0.97f),
            14, Ui.Edge, 1, 30, 24)));
        centre.AddChild(panel);

        var col = Ui.Column(12);
        panel.AddChild(col);

        _title = Ui.Label("", "Title", HorizontalAlignment.Center);
        _title.AddThemeFontSizeOverride("font_size", 40);
        _subtitle = Ui.Label("", "Small", HorizontalAlignment.Center);

        col.AddChild(_title);
        col.AddChild(_subtitle);
        col.AddChild(Ui.Divider(false));

        _table = new GridContainer { Columns = 4 };
        _table.AddThemeConstantOverride("h_separation", 22);
        _table.AddThemeConstantOverride("v_separation", 6);
        col.AddChild(_table);

        _stats = Ui.Label("", "Small", HorizontalAlignment.Center);
        col.AddChild(_stats);

        _buttons = Ui.Row(10);
        _buttons.Alignment = BoxContainer.AlignmentMode.Center;
        col.AddChild(Ui.Spacer(false, 0));
        col.AddChild(_buttons);
    }

    public override void _Process(double delta)
    {
        // Once shown, Show is not called again, because Visible stays true.
        if (Visible) return;
        var match = Net.Instance.Match;
        if (match != null && match.Over) Show(match.Game, match.Me);
    }

    void Show(Game game, int me)
    {
        var state = game.State;
        bool spectator = me < 0;
        int winner = state.Winner;
        bool timeUp = state.Day >= Rules.MaxDays;
        bool won = !spectator && winner == me;

        // A Result of -2 overrides every other headline; a player with no winner who is still
        // alive when time runs out gets "Time has run out", and otherwise "Defeat".
        if (Net.Instance.Result == -2) _title.Text = "The host ended the game";
        else if (spectator) _title.Text = winner >= 0 ? $"{Ui.KingdomName(winner)} wins" : "Time has run out";
        else _title.Text = won ? "Victory" : winner >= 0 ? $"{Ui.KingdomName(winner)} wins" :
            timeUp && state.Kingdoms[me].Alive ? "Time has run out" : "Defeat";

        _title.AddThemeColorOverride("font_color",
            won ? Ui.Gold : winner < 0 ? Ui.Ink : Ui.KingdomColour(winner).Lightened(0.2f));

        _subtitle.Text = $"{game.Map.Name} · day {state.Day:N0} of {Rules.MaxDays:N0}";

        // Clears earlier rows before rebuilding; the blank fourth header sits above the status
        // column.
        foreach (var c in _table.GetChildren()) c.QueueFree();
        foreach (string h in new[] { "Kingdom", "People", "Bases", "" })
            _table.AddChild(Ui.Label(h, "Caption"));

        // Orders kingdoms 0 to 3 with the living first, then the fallen by latest fall, then by
        // larger population. For example, two living kingdoms with 80 and 50 people, one that fell
        // on day 30 and one that fell on day 12 appear in that order.
        var order = Enumerable.Range(0, 4)
            .OrderByDescending(k => state.Kingdoms[k].Alive)
            .ThenByDescending(k => state.Kingdoms[k].FellOnDay)
            .ThenByDescending(k => game.Population(k));

        foreach (int k in order)
        {
            var kingdom = state.Kingdoms[k];
            var name = Ui.Label(Ui.KingdomName(k) + (k == me ? " (you)" : ""));
            name.AddThemeColorOverride("font_color", Ui.KingdomColour(k).Lightened(0.25f));
            _table.AddChild(name);
            _table.AddChild(Ui.Label(kingdom.Alive ? Ui.Number(game.Population(k)) : "-"));
            _table.AddChild(Ui.Label(kingdom.Alive ? game.BaseCount(k).ToString() : "-"));
            _table.AddChild(Ui.Label(!kingdom.Alive ? $"Fell on day {kingdom.FellOnDay:N0}" :
                k == winner ? "Winner" : "Standing", "Small"));
        }

        // Spectators get no stats, since a negative index cannot look up a kingdom.
        _stats.Visible = !spectator;
        if (!spectator)
        {
            var mine = state.Kingdoms[me];
            // Shares connected territory over all cells, so 300 of 2000 gives 15.0.
            float land = 100f * game.ConnectedTerritory(me).Count / state.Owner.Length;
            // Guards against dividing by zero; 7 wins in 10 battles gives 0.7.
            float battles = mine.BattlesFought == 0 ? 0 : (float)mine.BattlesWon / mine.BattlesFought;
            _stats.Text = $"Territory {land:0.0}% · battles won {battles * 100:0}% · " +
                          $"score {Score(state, land, battles):N0}";
        }

        foreach (var c in _buttons.GetChildren()) c.QueueFree();
        // Only practice offers a replay; room play returns to the menu scene without calling
        // Leave.
        if (Net.Instance.IsPractice)
        {
            _buttons.AddChild(Ui.Button("Play again", PlayAgain, "Primary"));
            _buttons.AddChild(Ui.Button("Main menu", MainMenu));
        }
        else
        {
            _buttons.AddChild(Ui.Button("Back to the room", BackToRoom, "Primary"));
            _buttons.AddChild(Ui.Button("Main menu", MainMenu));
        }
        _buttons.AddChild(Ui.Button("Quit", () => GetTree().Quit()));

        // Spectators hear the victory cue and mood as well.
        Audio.Play(won || spectator ? "fanfare" : "alert");
        Audio.SetMood(won || spectator ? Audio.Mood.Victory : Audio.Mood.Defeat);

        // Set last so the overlay appears only once its contents are built.
        Visible = true;
    }

    /// <summary>
    /// Each term is truncated on its own; 100 spare days, 15% land and 0.7 battles give 40 + 52 +
    /// 175 = 267.
    /// </summary>
    static int Score(GameState s, float territoryPercent, float battles) =>
        // Days left to spare, land owned, and the share of battles won.
        (int)((Rules.MaxDays - s.Day) * 0.4f) +
        (int)(territoryPercent * 10f * 0.35f) +
        (int)(battles * 1000f * 0.25f);

    /// <summary>
    /// Does nothing without stored practice settings; otherwise it copies only the map, partner and
    /// speed into new settings and keeps the previous watching flag.
    /// </summary>
    public void PlayAgain()
    {
        var net = Net.Instance;
        var settings = net.PracticeSettings;
        if (settings != null)
            net.StartPractice(new RoomSettings { MapId = settings.MapId, Partner = settings.Partner,
                                                 Speed = settings.Speed }, net.PracticeWatching);
    }

    void BackToRoom() => GetTree().ChangeSceneToFile(Net.MenuScene);

    void MainMenu()
    {
        Net.Instance.Leave();
        GetTree().ChangeSceneToFile(Net.MenuScene);
    }
}
