using Godot;

/// <summary>
/// The root of the main scene ("Main"), loaded when a match starts. Its children are the World,
/// the CameraController, the SelectionController, the HUD and the EndScreen; once they are all
/// ready this joins them up, puts the camera on the player's castle (or shows the whole map to a
/// spectator) and starts the play music.
/// </summary>
/// <remarks>Two launch flags add a driver for the match: <c>--ui-test</c> the UiSmokeTest, and
/// <c>--shot NAME</c> the UiShowcase staging that shot.</remarks>
public partial class GameScene : Node2D
{
    public override void _Ready()
    {
        // Children are ready before their parent, so every node below has built itself by now.
        var world = GetNode<World>("World");
        var camera = GetNode<CameraController>("CameraController");
        var selection = GetNode<SelectionController>("SelectionController");
        var hud = GetNode<Hud>("HUD");

        selection.World = world;
        selection.Camera = camera;
        // The HUD hands the camera and selection on to its minimap, standings and toasts. The
        // EndScreen needs nothing: it watches the match itself.
        hud.Bind(world, camera, selection);
        camera.MakeCurrent();

        var match = Net.Instance.Match;
        // A spectator has no castle to look at, so the whole map is shown.
        if (match == null || match.Me < 0) camera.ShowWholeMap();
        else camera.JumpTo(Board.Center(match.Game.Castles[match.Me]));
        Audio.SetMood(Audio.Mood.Play);

        // A new one comes with every load of this scene, Play again included; the smoke test
        // keeps what it must across that in statics.
        if (DevArgs.Has("--ui-test")) AddChild(new UiSmokeTest { Selection = selection });
        else if (DevArgs.Value("--shot") is { } shot) AddChild(new UiShowcase { Selection = selection, Shot = shot });
    }
}
