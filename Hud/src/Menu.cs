using Godot;
using Monarch.Core;

/// <summary>
/// The title screen. Offers the frictionless path (straight into a game), the
/// full path, and lobbies.
/// </summary>
public partial class Menu : Node {
    CanvasLayer _title;

    public override void _EnterTree() => GetTree().Root.Theme = Ui.Theme;

    public override void _Ready() {
        // Always come back up with the game unpaused.
        GetTree().Paused = false;
        Settings.Load();
        // An empty saved name leaves Net's current name unchanged.
        if (Settings.PlayerName.Length > 0) Net.Instance.PlayerName = Settings.PlayerName;

        // DevOnline is parented to Net.Instance rather than to the menu, and Started keeps a
        // second one from being added when the menu loads again. Returning early leaves _title
        // null.
        if (DevOnline.Requested && !DevOnline.Started) {
            Net.Instance.AddChild(new DevOnline());
            return;
        }
        // Developer launch arguments start the game directly instead of sitting
        // on the title screen, unless `--menu` is given.
        if (DevArgs.Any && Net.Instance.Match == null
            && !DevArgs.Has("--menu") && !DevOnline.Requested) {
            DevArgs.StartPractice();
            return;
        }

        Audio.SetMood(Audio.Mood.Menu);
        _title = BuildTitle();
        AddChild(_title);

        // A room that is already joined reopens the online screen. `--lobby` creates one on the
        // returned screen.
        if (Net.Instance.IsOnline && Net.Instance.Room != null) {
            OpenOnline();
        } else if (DevArgs.Has("--lobby")) {
            OpenOnline().Create();
        }
    }

    CanvasLayer BuildTitle() {
        var layer = new CanvasLayer();
        var root = Ui.Root(layer);
        root.MouseFilter = Control.MouseFilterEnum.Stop;

        var bg = new ColorRect { Color = new Color(0.03f, 0.035f, 0.05f) };
        bg.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(bg);

        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(center);
        var col = Ui.Column(14);
        col.CustomMinimumSize = new Vector2(360, 0);
        center.AddChild(col);

        var title = Ui.Label("MONARCH", "Title", HorizontalAlignment.Center);
        // Give the title its own spacing via the theme font, and scale it up.
        var titleFont = Ui.Title;
        // Without a title font, only the size override applies.
        if (titleFont != null)
            title.AddThemeFontOverride("font",
                new FontVariation { BaseFont = titleFont, SpacingGlyph = 12 });
        title.AddThemeFontSizeOverride("font_size", 64);
        col.AddChild(title);
        col.AddChild(Ui.Label(
            "A tribute to Falcom's Lord Monarch", "Small", HorizontalAlignment.Center));
        col.AddChild(Ui.Spacer(false, 0));
        col.AddChild(Ui.Button("Play against the computer", OpenPractice, "Primary"));
        col.AddChild(Ui.Button("Play online", () => OpenOnline(), "Primary"));
        col.AddChild(Ui.Button("Quit", () => GetTree().Quit(), ""));
        return layer;
    }

    void OpenPractice() {
        // _title is always set here, because these buttons exist only after BuildTitle ran.
        _title.Visible = false;
        var screen = new NewGameScreen {
            CanCancel = true,
            OnCancel = () => _title.Visible = true,
        };
        AddChild(screen);
    }

    OnlineScreen OpenOnline() {
        _title.Visible = false;
        var screen = new OnlineScreen { OnBack = () => _title.Visible = true };
        AddChild(screen);
        return screen;
    }
}
