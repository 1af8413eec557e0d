using System.Linq;
using Godot;
using Monarch.Core;
using Monarch.Core.Sim;

/// <summary>
/// Puts the interface into states a still needs: a selection with its actions ready, a build
/// target waiting for a tile, and the two pop-ups. Which one is picked by <see cref="Shot"/>.
/// </summary>
/// <remarks>All in one so the capture rig need not teach every node about every scene. Waits
/// until the game reaches a set day, then stages the scene once.</remarks>
public partial class UiShowcase : Node
{
    public SelectionController Selection { get; set; }
    public string Shot { get; set; } = "hud";

    /// <summary>
    /// The "site" shot waits until day 420; every other shot waits until day 60.
    /// </summary>
    int StageDay => Shot == "site" ? 420 : 60;

    bool _staged;

    public override void _Process(double delta)
    {
        // Staged once only, and only after a game exists.
        if (_staged || World.Game is not { } game || game.State.Day < StageDay) return;
        _staged = true;
        if (Net.Instance.IsHost) Net.Instance.SetSpeed(Rules.DefaultSpeed);
        var units = DevHost.Both(g =>
        {
            var mine = g.Units.Where(u => u.Kingdom == 0).Take(4).ToList();
            // Pads kingdom 0 to at least three units beside its castle. With one unit, i=1 spawns
            // at castle+(3,-2) with 270, and i=2 at castle+(4,-2) with 360.
            for (var i = mine.Count; i < 3; i++)
                mine.Add(g.SpawnUnit(0, g.Castles[0] + new Cell(2 + i, -2), 180 + 90 * i));
            // The first unit gets a move order.
            g.Order(mine[0], OrderType.Standby, mine[0].Tile + new Cell(4, -3));
            return mine;
        });
        // The king joins the selection, and the camera centres on it.
        Selection.Select(units.Append(game.KingOf(0)), false);
        ((CameraController)GetViewport().GetCamera2D()).JumpTo(Selection.Centre(Selection.Selected));
        var hud = GetTree().Root.GetNode<Hud>("Main/HUD");
        switch (Shot)
        {
            case "target":
                // The build target uses only two of the units.
                Selection.Select(units.Take(2), false);
                Selection.Begin(SelectionController.Command.Build);
                Input.WarpMouse(GetViewport().GetVisibleRect().Size / 2 + new Vector2(70, -40));
                break;
            case "menu":
                hud.FindChildren("*", owned: false).OfType<PauseMenu>().First().Open();
                break;
            case "settings":
                var menu = hud.FindChildren("*", owned: false).OfType<PauseMenu>().First();
                menu.Open();
                // Pressed is emitted as a click would; First throws if no button reads "Settings".
                menu.FindChildren("*", "Button", owned: false).OfType<Button>()
                    .First(b => b.Text == "Settings").EmitSignal(BaseButton.SignalName.Pressed);
                break;
            case "site":
                // The strongest on it, not whichever happens to come first in the list.
                Selection.Select(game.Units.Where(u => u.Kingdom == 0).OrderByDescending(u => u.Strength).Take(5), false);
                break;
            case "end":
                DevHost.Both(g => g.ForceEnd(0));
                break;
            default:
                // Needs at least three castles and one cave.
                hud.Notify(new GameEvent(EventKind.KingdomFell, 2, 3, game.Castles[2]));
                hud.Notify(new GameEvent(EventKind.MonsterReleased, -1, -1, game.Map.Caves[0]));
                break;
        }
    }
}
