/*
 * Plays a practice match in this process through key, click and drag events, then checks the
 * replica game, the HUD labels, the selection and the camera. Each test calls Practice to get from
 * the title screen to a running match, and Dispose stops the game and fails on any engine error.
 * Speed taps + or - four times, Pause presses Space only when the state differs, PauseWithUnits
 * plays until enough units exist, and Look clicks the minimap to move the camera. Kingdom 0's
 * units count as ours.
 */
using Godot;
using Monarch.Core;
using Monarch.Core.Sim;
using static Client.Tests.Play;

namespace Client.Tests;

/// <summary>A practice match, reached from the title screen and played with keys and clicks.</summary>
public sealed class MatchTests : IDisposable
{
    public void Dispose() => Play.Stop();

    static CameraController Camera => (CameraController)Root.GetViewport().GetCamera2D();
    static SelectionController Selection => The<SelectionController>();
    static IEnumerable<Piece> Mine => Replica.Units.Where(u => u.Kingdom == 0);

    /// <summary>Four steps up to Max (or back down to x1) with + and -.</summary>
    static void Speed(bool up)
    {
        for (int i = 0; i < 4; i++) Key(up ? Godot.Key.Equal : Godot.Key.Minus);
    }

    /// <summary>Plays at Max until we have units, then pauses with them at x1.</summary>
    static void PauseWithUnits(int count)
    {
        Speed(up: true);
        // At Max the units come sooner; the wait is bounded at 20000 frames.
        Until(() => Mine.Count() >= count, "units of our own", 20000);
        Speed(up: false);
        // The count can fall between the wait and the pause taking hold, so it is checked again
        // once paused, and play resumes at x1 until it holds while paused.
        do
        {
            Pause(false);
            Until(() => Mine.Count() >= count, "units of our own");
            Pause(true);
        } while (Mine.Count() < count);
    }

    static void Pause(bool paused)
    {
        // Space toggles, so it is pressed only when the state differs; the wait covers the frames
        // before Match reports the change.
        if (Net.Instance.Match.Paused != paused) Key(Godot.Key.Space);
        Until(() => Net.Instance.Match.Paused == paused, "pause " + paused);
    }

    /// <summary>Clicks the minimap where a map point is: the camera goes there.</summary>
    static void Look(Vector2 world)
    {
        var map = The<Minimap>().GetGlobalRect();
        // world / MapSize is the point's fraction of the map, scaled to the minimap: a point at
        // half the map lands in the minimap's middle.
        Click(map.Position + world / Board.MapSize * map.Size);
        Step(2);
    }

    [Fact]
    public void J3_the_practice_replica_keeps_in_step_and_the_world_draws_it()
    {
        Practice();
        Speed(up: true);
        Until(() => Replica.State.Day >= 150 && Mine.Any(), "day 150 with units of our own");
        var host = Net.Instance.Practice!.Session.Match!.Game;
        // The practice host's own game and the replica must agree on tick and hash at the same
        // moment.
        Assert.Equal((host.State.Tick, host.Hash()), (Replica.State.Tick, Replica.Hash()));
        Assert.Equal(0, Net.Instance.Match.Desyncs);
        var world = Root.GetNode("Main/World");
        Assert.Equal(4, world.GetNode("EntityLayer/Castles").GetChildCount());
        // One node per base and one per piece, matching the replica's counts.
        Assert.Equal(Replica.State.Bases.Count, world.GetNode("EntityLayer/Villages").GetChildCount());
        Assert.Equal(Replica.State.Pieces.Count, world.GetNode("EntityLayer/Units").GetChildCount());
    }

    [Fact]
    public void J5_the_hud_shows_the_kingdom_pauses_paces_and_points_at_events()
    {
        Practice();
        Key(Godot.Key.Space);
        Until(() => Shows("Paused · Space to resume"), "the paused banner");
        int day = Replica.State.Day;
        Step(60);
        var red = Replica.KingdomOf(0);
        Assert.Equal(day, Replica.State.Day);
        Assert.Contains($"Day {day:N0}", Texts());
        // Ui.Number makes the expected gold read as the HUD formats it.
        Assert.Contains(Ui.Number(red.Gold), Texts());
        Assert.Contains(Replica.BaseCount(0).ToString(), Texts());
        Assert.Contains(Ui.Number(Replica.Population(0)), Texts());
        Key(Godot.Key.Space);
        Until(() => Replica.State.Day > day && !Shows("Paused · Space to resume"), "play goes on");

        Assert.Contains("x1", Texts());
        Click(Centre(Shown<Godot.Button>(b => b.TooltipText == "Faster [+]").Single()));
        Until(() => Shows("x1.7"), "one step faster");
        Key(Godot.Key.Minus);
        Until(() => Shows("x1"), "one step slower");

        // A kingdom's row in the standings looks at its castle.
        var rows = Shown<Control>(c => c.GetType().Name == "Row").OrderBy(c => c.GetGlobalRect().Position.Y).ToList();
        // Rows are sorted top to bottom; the check below expects the third row to be kingdom 2,
        // whose castle the camera must come near.
        Click(Centre(rows[2]));
        Step(90);
        Assert.True(Camera.Position.DistanceTo(Board.Center(Replica.Castles[2])) < 400, $"camera at {Camera.Position}");

        Speed(up: true);
        Until(() => Shows("Monsters stir"), "a toast when a den wakes", 20000);
        Click(Centre(Shown<Label>(l => l.Text == "Monsters stir").Single()));
        Step(90);
        Assert.Contains(Replica.State.Caves, c => Camera.Position.DistanceTo(Board.Center(c.Cell)) < 400);
    }

    [Fact]
    public void J6_the_treasury_sets_the_tax_and_the_standing_orders()
    {
        Practice();
        Key(Godot.Key.T);
        Assert.True(Shows("Treasury") && Shows("Tax rate 10 of 30 (auto)"), string.Join(", ", Texts()));
        var slider = Shown<HSlider>().Single();
        // The slider's centre is expected to set 15, half the 30 shown as the top, and to turn
        // auto tax off.
        Click(Centre(slider));
        Until(() => Replica.KingdomOf(0) is { TaxRate: 15, AutoTax: false }, "the slider sets the rate, auto off");
        Step(20);
        Assert.True(Shows("Tax 15") && Shows("Tax rate 15 of 30") && !Shows("AUTO"), string.Join(", ", Texts()));
        Press("Auto tax");
        Until(() => Replica.KingdomOf(0).AutoTax, "auto tax back on");
        Press("New units stand by");
        Until(() => Replica.KingdomOf(0).NewUnitsStandBy, "new units stand by");
        Key(Godot.Key.Escape);
        Assert.False(Shows("Treasury"));
    }

    [Fact]
    public void J7_units_are_selected_by_click_box_all_groups_and_the_king()
    {
        Practice();
        PauseWithUnits(2);
        var panel = The<SelectionPanel>();

        Key(Godot.Key.K);
        Assert.True(panel.IsVisibleInTree() && Shows("Your king"), string.Join(", ", Texts()));
        // Ctrl+A selects all our units, Ctrl+1 keeps them as group 1, Escape empties the selection
        // and hides the panel, and 1 brings the group back.
        Key(Godot.Key.A, ctrl: true);
        Assert.Contains($"{Mine.Count()} units", Texts());
        Key(Godot.Key.Key1, ctrl: true);
        Key(Godot.Key.Escape);
        Assert.False(panel.IsVisibleInTree());
        Key(Godot.Key.Key1);
        Assert.Equal(Mine.Count(), Selection.Selected.Count);

        var unit = Mine.First();
        Look(Selection.PositionOf(unit));
        Click(OnScreen(Selection.PositionOf(unit)));
        Assert.Equal([unit.Id], Selection.Selected.Select(p => p.Id));
        Assert.Contains("1 unit", Texts());
        Key(Godot.Key.Escape);
        var at = OnScreen(Selection.PositionOf(unit));
        // An 80 by 80 box round the unit's screen point must take it in.
        Drag(at - new Vector2(40, 40), at + new Vector2(40, 40));
        Assert.Contains(unit, Selection.Selected);
        Key(Godot.Key.Escape);
        // A double click at this fixed screen point must select the unit again, without the king.
        Click(new Vector2(640, 300), twice: true);
        Assert.True(Selection.Selected.Contains(unit) && !Selection.HasKing);

        // K twice: the king, then a look at him.
        Look(Board.MapSize * 0.9f);
        Key(Godot.Key.K);
        Key(Godot.Key.K);
        Step(90);
        Assert.True(Camera.Position.DistanceTo(Selection.PositionOf(Replica.KingOf(0)!)) < 400, $"camera at {Camera.Position}");
    }

    [Fact]
    public void J8_right_click_the_order_menu_and_hotkeys_give_orders_or_say_why_not()
    {
        Practice();
        PauseWithUnits(1);
        var unit = Mine.First();
        Look(Selection.PositionOf(unit));
        Click(OnScreen(Selection.PositionOf(unit)));

        // The nearest free tile that passes, in the open middle of the screen.
        Cell Near(Func<Cell, bool> ok) => (from dy in Enumerable.Range(-14, 29) from dx in Enumerable.Range(-14, 29) select unit.Tile + new Cell(dx, dy))
            .Where(c => c != unit.Tile && Monarch.Core.Maps.MapData.InBounds(c) && Replica.PieceAt(c) == null && ok(c)
                && new Rect2(240, 80, 760, 400).HasPoint(At(c)))
            .OrderBy(c => Cell.Chebyshev(c, unit.Tile)).First();
        // Near searches offsets -14 to 14 round the unit and takes the closest cell by Chebyshev
        // distance that is on the map, empty, not the unit's tile, passes ok and lies in the
        // screen box from (240, 80) to (1000, 480); First throws if none does.
        Vector2 At(Cell c) => OnScreen(Board.Center(c));

        // Grass here means no water, wasteland or solid ground, and a CastleOwner below 0.
        var grass = Near(c => !Replica.IsWater(c) && !Replica.IsWasteland(c) && !Replica.IsSolid(c) && Replica.CastleOwner(c) < 0);
        Click(At(grass), MouseButton.Right);
        Pause(false);
        // The order shows only once play runs, so the wait unpauses for at most 30 frames.
        Until(() => unit.Order == OrderType.Standby && unit.OrderTile == grass, "a right-click sends the unit", 30);
        Pause(true);

        var other = Near(c => c != grass && !Replica.IsWater(c) && !Replica.IsSolid(c) && Replica.CastleOwner(c) < 0);
        // A shift right-click opens the order menu instead of ordering at once.
        Click(At(other), MouseButton.Right, shift: true);
        var menu = Selection.OrderMenu;
        Assert.True(menu.Visible);
        Assert.Equal("Stand by here", menu.GetItemText(0));
        // The menu's height less 12 is split among its items, and the click lands 20 px in, half a
        // row below 6 px, in the first row: at 112 px high with 4 items a row is 25 and the click
        // is at y 18.5.
        float row = (menu.Size.Y - 12f) / menu.ItemCount;
        Click((Vector2)menu.Position + new Vector2(20, 6 + row / 2));
        Pause(false);
        Until(() => unit.OrderTile == other, "the menu's Stand by here", 30);
        Pause(true);

        // B on forest: the tip says why not, and the click gives no order.
        var forest = Near(c => Replica.IsWasteland(c));
        Key(Godot.Key.B);
        Assert.Equal(SelectionController.Command.Build, Selection.Targeting);
        MoveTo(At(forest));
        Step(2);
        Assert.Contains("Clear the land first", Texts());
        Click(At(forest));
        // Targeting is still Build after the click, so no build order was given.
        Assert.Equal(SelectionController.Command.Build, Selection.Targeting);
    }

    [Fact]
    public void J10_the_wheel_zooms_and_the_arrow_keys_pan()
    {
        Practice();
        var at = Camera.Position;
        Click(new Vector2(640, 360), MouseButton.WheelUp);
        Step(60);
        Assert.True(Camera.Zoom.X > 1.1f, $"zoom {Camera.Zoom}");
        // Press and release are sent apart so Right is held for 30 frames, unlike Key, which
        // releases at once.
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Right, Pressed = true });
        Step(30);
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Right });
        Step(2);
        Assert.True(Camera.Position.X > at.X + 200, $"camera {at} to {Camera.Position}");
    }

    [Fact]
    public void J11_a_click_on_the_minimap_moves_the_camera_there()
    {
        Practice();
        var map = The<Minimap>();
        // A click 90% across the minimap should bring the camera within 600 of the point 90%
        // across the map.
        Click(map.GetGlobalRect().Position + map.Size * 0.9f);
        Step(2);
        Assert.True(Camera.Position.DistanceTo(Board.MapSize * 0.9f) < 600, $"camera {Camera.Position}");
    }
}
