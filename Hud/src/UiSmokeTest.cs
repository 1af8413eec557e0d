/*
 * Plays a scripted session against the live HUD and SelectionController and prints a PASS or FAIL
 * line for each check. `_Process` runs at most once per new game day. It hands the day to `Step`,
 * which switches on `_step`. Each case sends real input events, or checks what the previous case
 * caused, and then calls `Next` to advance and set how many days and frames to wait. Some checks
 * run later on engine timers through `After`, and the last ones chain through the settings knob,
 * minimap, pause menu, end screen and a reload. `Finish` prints the failure count and quits with a
 * nonzero exit code if any check failed.
 */
using System.Linq;
using Godot;
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Sim;
using Monarch.Hud;

/// Drives the real HUD and SelectionController through the same input events a player's clicks
/// and keys produce, and asserts on the outcome.
public partial class UiSmokeTest : Node
{
    /// <summary>
    /// Checked before every step against the game day, so a step that never advances still ends the
    /// run with a failure and an exit code of 1.
    /// </summary>
    const int GiveUpDay = 400;     // well past any step's wait; a step stuck this long has failed
    /// <summary>
    /// Must be assigned from outside, because `_Process` does nothing while it is null.
    /// </summary>
    public SelectionController Selection { get; set; }

    static Game Game => World.Game;
    /// <summary>
    /// Looks the worker up by id in the current game each time, so it follows the piece as it
    /// moves; step 12 treats a null result as the worker being gone.
    /// </summary>
    Piece Worker => Game.PieceById(_workerId);

    /// <summary>
    /// Index of the next case in `Step`. `Next` advances it, step 19 increments it directly, and
    /// steps 17 and 18 reset it to 16 to retry.
    /// </summary>
    int _step;
    /// <summary>
    /// First game day on which the current step may run. Steps 10, 12 and 15 also use it as the
    /// start of a grace window while they poll for a result.
    /// </summary>
    int _waitUntil;
    /// <summary>
    /// Starts at -1 so the first frame with a game always counts as a new day.
    /// </summary>
    int _lastDay = -1;
    Cell _target;
    int _workerId;
    /// <summary>
    /// A menu item id to activate on the next new day, or -1 for none. Step 3 sets it so the castle
    /// menu is answered a day after it opened.
    /// </summary>
    int _pendingChoice = -1;
    /// <summary>
    /// Static, so every instance of this class adds to one count.
    /// </summary>
    static int _failures;
    static bool _afterReload;
    /// <summary>
    /// Process-frame count that must be reached before the step looks, so the HUD has handled the
    /// events the previous step sent.
    /// </summary>
    ulong _waitFrame;
    // The units there were when Ctrl+A went down.
    System.Collections.Generic.HashSet<int> _unitsAtCtrlA = new();

    /// <summary>
    /// Runs pending menu choices, waits, the reload check, the give-up check and the king check in
    /// that order, and only then steps.
    /// </summary>
    public override void _Process(double delta)
    {
        if (World.Game == null || Selection == null) return;
        int day = Game.State.Day;
        // Frames within the same day return here, so each step runs at most once per game day.
        if (day == _lastDay) return;
        _lastDay = day;
        // Runs before the wait check, so the pending choice goes through even while the step is
        // still waiting.
        if (_pendingChoice >= 0)
        {
            Choose(_pendingChoice);
            _pendingChoice = -1;
        }
        // Each step lets a few frames pass after its day before it looks.
        if (day < _waitUntil || Engine.GetProcessFrames() < _waitFrame) return;

        // After a reload the game is a fresh one, so the step's worker and target are gone
        // with the old game. Check the reload alone and stop.
        if (_afterReload)
        {
            // Skips the step machine entirely, because `_target` and `_workerId` belong to the
            // game before the reload.
            CheckAfterReload();
            return;
        }
        if (day >= GiveUpDay)
        {
            Fail($"gave up at step {_step}");
            Finish();
            return;
        }
        // Kingdom 0 is the player's throughout; losing its king ends the run, since most steps
        // click him or use his castle.
        Piece king = Game.KingOf(0);
        if (king == null) { Fail("player king is gone"); Finish(); return; }

        Step(day, king);
    }

    void Step(int day, Piece king)
    {
        switch (_step)
        {
            // Step 0 waits only one day before step 1 reads the selection summary.
            case 0:
                // Selecting: a left-click on the king, as a player's click lands.
                Click(Selection.PositionOf(king));
                Next(day, 1);
                break;
            case 1:
                Check(Info().Contains("King"), "clicking the king selects him", Info());
                // And the bottom panel opens on a selection, since the command buttons live in it.
                var panel = Hud().FindChild("SelectionPanel", true, false) as Control;
                Check(panel != null && panel.Visible, "selecting shows the selection panel", "");
                // A tile 3 right and 2 up from the king; 15 days are allowed for the walk before
                // step 3 compares tiles.
                _target = king.Tile + new Cell(3, -2);
                RightClick(_target, shift: false);
                Next(day, 15);
                break;
            case 2:
                Check(!Menu().Visible, "a plain right-click gives an order without a menu", "");
                // A wait of 0 still defers step 3 to the next new day, because `_Process` steps
                // once per day change.
                Next(day, 0);
                break;
            case 3:
                Check(king.Tile == _target, "right-click walks the king to the tile",
                    $"king at {king.Tile}, wanted {_target}");
                Click(Selection.PositionOf(king));
                // A shift+right-click on the player's castle opens the order menu, and the pending
                // choice picks item 0 from it on the next day.
                RightClick(Game.Castles[0], shift: true);
                _pendingChoice = 0;
                Next(day, 15);
                break;
            case 4:
                // The call without an offset may reuse a standing unit. The call with an offset
                // always spawns one more unit, so the box-drag has at least one unit to catch.
                TestUnit();
                TestUnit(new Cell(3, -1));
                var size = GetViewport().GetVisibleRect().Size;
                // Drags from 4,60 in from the top-left corner to the same inset from the
                // bottom-right, covering most of the view.
                Drag(new Vector2(4, 60), size - new Vector2(4, 60));
                Next(day, 1);
                break;
            case 5:
            {
                // Building: box-select a worker, B, left-click a free tile.
                Check(Info().Contains("unit"), "box-drag selects units", Info());
                var worker = TestUnit();
                var site = NearbySite(worker.Tile);
                if (site == null) { Fail("no buildable tile near the first unit"); Finish(); return; }
                _target = site.Value;
                Click(Selection.PositionOf(worker));
                // Only the key press is sent; the HUD is expected to arm Build on the press alone.
                Input.ParseInputEvent(new InputEventKey { Keycode = Key.B, Pressed = true });
                // A local copy, so the timer's closure clicks this tile even if a later step has
                // changed `_target` by then.
                Cell tile = _target;
                After(0.2, () =>
                {
                    Check(Selection.Targeting == SelectionController.Command.Build,
                        "the B hotkey arms Build", $"{Selection.Targeting}");
                    Click(Board.Center(tile));
                    After(0.2, () => Check(!Selection.Targeting.HasValue,
                        "a left-click gives the armed command", $"{Selection.Targeting}"));
                });
                Next(day, 25);
                break;
            }
            case 6:
                Check(Game.IsOwnBase(_target, 0), "the Build command founds a base at the tile",
                    $"no base at {_target}; units: {Describe()}");
                // Runs its own timers alongside the land-clearing steps that follow.
                CheckAutoTax();
                // Clearing land: shift+right-click forest or swamp.
                var clearer = TestUnit();
                var land = NearbyTile(clearer.Tile, t => Game.IsWasteland(t));
                if (land == null) { Fail("no forest or swamp near a unit"); Finish(); return; }
                _target = land.Value;
                Click(Selection.PositionOf(clearer));
                // `RightClick` holds shift by default, which is what brings up the menu here.
                RightClick(_target);
                Next(day, 1);
                break;
            case 7:
                // `GetItemIndex(3) >= 0` means the menu holds an item with id 3; `Choose` then
                // activates that id.
                Check(Menu().Visible && Menu().GetItemIndex(3) >= 0,
                    "Shift+right-click on forest or swamp offers Clear land", MenuDump());
                Choose(3);
                Next(day, 30);
                break;
            case 8:
                Check(!Game.IsWasteland(_target), "Clear land turns the tile to grass",
                    $"{_target} still wasteland; units: {Describe()}");
                // Barricades: shift+right-click free grass near a worker.
                var fencer = TestUnit();
                _workerId = fencer.Id;
                var spotFence = NearbyTile(fencer.Tile,
                    t => Game.CanBuildFence(t) && Game.WorkSpot(WorkKind.BuildFence, t, fencer.Tile).HasValue);
                if (spotFence == null) { Fail("no tile to fence near a unit"); Finish(); return; }
                _target = spotFence.Value;
                Click(Selection.PositionOf(fencer));
                RightClick(_target);
                Next(day, 1);
                break;
            case 9:
                Check(Menu().Visible && Menu().GetItemIndex(5) >= 0,
                    "right-clicking clear land offers Build barricade", MenuDump());
                Choose(5);
                Next(day, 15);
                break;
            case 10:
            {
                Structure barricade = Game.StructureAt(_target);
                bool standing = barricade != null && barricade.Kind == StructureKind.Fence
                                && barricade.Standing && Game.IsSolid(_target);
                // `break` without `Next` leaves `_step` and `_waitUntil` alone, so this case runs
                // again each day. With `_waitUntil` at 60 it keeps polling through day 99 and then
                // records a failure on day 100.
                if (!standing && day < _waitUntil + 40) break;   // the fencer may be walking there
                Check(standing, "a barricade goes up and blocks the tile", $"at {_target}");
                // The command menus offer the right things for what is under the cursor.
                var menuman = TestUnit();
                _workerId = menuman.Id;
                Click(Selection.PositionOf(menuman));
                RightClick(_target);
                Next(day, 1);
                break;
            }
            case 11:
                Check(Menu().Visible && Menu().GetItemIndex(6) >= 0,
                    "right-clicking a barricade offers Tear down", MenuDump());
                Choose(6);
                Next(day, 1);
                break;
            case 12:
            {
                bool gone = Game.StructureAt(_target) == null && !Game.IsSolid(_target);
                // Same polling as step 10, with a longer window of 60 days for the unit to reach
                // the barricade and tear it down.
                if (!gone && day < _waitUntil + 60) break;
                Check(gone, "tearing down removes the barricade", $"at {_target}");
                // Bridges: a fresh worker to the bank, shift+right-click the water.
                _target = new Cell(10, 16);
                var bank = _target + Cell.Up;
                if (Worker == null) _workerId = TestUnit().Id;
                // The id is copied into a local, so the lambda does not read the `Worker` property
                // when it runs.
                int id = _workerId;
                // Teleports the worker, raises its strength to 1000 and gives it a Standby order
                // at the bank, and tops up gold to 5000, so the bridge order is not held back by
                // distance or cost.
                DevHost.Both(g => { var b = g.PieceById(id); g.Teleport(b, bank); b.Strength = 1000;
                                    g.Order(b, OrderType.Standby, bank); g.KingdomOf(0).Gold = 5000; });
                // Moves the camera so the bank and the water are on screen, where `ToScreen` can
                // turn them into clicks.
                Camera().JumpTo(Board.Center(bank));
                Next(day, 1);
                break;
            }
            case 13:
                Click(Selection.PositionOf(Worker));
                RightClick(_target);
                Next(day, 1);
                break;
            case 14:
                Check(Menu().Visible && Menu().GetItemIndex(4) >= 0,
                    "right-clicking water by the bank offers Build bridge", MenuDump());
                Choose(4);
                Next(day, 6);
                break;
            case 15:
            {
                Structure bridge = Game.StructureAt(_target);
                bool built = bridge != null && bridge.Kind == StructureKind.Bridge
                             && bridge.Standing && !Game.IsSolid(_target);
                // Polls like step 10, here for up to 30 days after `_waitUntil`.
                if (!built && day < _waitUntil + 30) break;
                Check(built, "a bridge makes the water crossable", $"at {_target}");
                var idle = TestUnit();
                _workerId = idle.Id;
                // Centres the view on the chosen unit so step 16's clicks land on screen.
                Camera().JumpTo(Board.Center(idle.Tile));
                Next(day, 1);
                break;
            }
            case 16:
            {
                var site = NearbySite(Worker.Tile);
                if (site == null) { Fail("no buildable tile near a unit for Defend"); Finish(); return; }
                _target = site.Value;
                // Refills gold, since the earlier steps may have spent it.
                DevHost.Both(g => g.KingdomOf(0).Gold = 5000);
                Click(Selection.PositionOf(Worker));
                RightClick(_target);
                Next(day, 1);
                break;
            }
            case 17:
                // An auto unit may have settled beside the spot since the menu opened, and the
                // order would be refused: again, with a standing worker.
                if (Selection.Problem(SelectionController.Command.Hold, _target) != null)
                { Menu().Hide(); _workerId = TestUnit().Id; _step = 16; break; }
                Check(Menu().Visible && Menu().GetItemIndex(8) >= 0 && !Menu().IsItemDisabled(Menu().GetItemIndex(8)),
                    "right-clicking a free spot offers Defend", MenuDump());
                Choose(8);
                Next(day, 25);
                break;
            case 18:
                // Likewise while the worker walked there, which dropped the order.
                if (!Game.IsOwnBase(_target, 0) && !Game.CanBuildBase(_target, 0)) { _workerId = TestUnit().Id; _step = 16; break; }
                Check(Game.IsOwnBase(_target, 0) && OwnUnits().Any(u => u.Tile == _target && u.Order == OrderType.Defend),
                    "Defend founds a base and a unit stays on it", $"at {_target}");
                // Ctrl+A: every unit of the player's, including one that was never selected.
                Input.ParseInputEvent(new InputEventKey
                    { Keycode = Key.A, CtrlPressed = true, Pressed = true });
                // Snapshots the unit ids at the moment of the key press, so units spawned later
                // are not counted as expected.
                _unitsAtCtrlA = OwnUnits().Select(u => u.Id).ToHashSet();
                Next(day, 1);
                break;
            case 19:
            {
                int ctrlAUnits = OwnUnits().Count(u => _unitsAtCtrlA.Contains(u.Id));
                int selUnits = Selection.Selected.Count(p => p.IsUnit);
                // Passes if the selection holds at least every surviving unit from the snapshot
                // and no more units than the player has now.
                Check(selUnits >= ctrlAUnits && selUnits <= OwnUnits().Count(),
                      "Ctrl+A selects every unit", $"{Info()} (expected {ctrlAUnits})");
                // New units stand by: a fresh unit lands on Stand while the button is on.
                Toggle("New units stand by").ButtonPressed = true;
                // Advances without `Next`. Later days match no case, so the rest of the run lives
                // in timers and ends through the reload check, or through `GiveUpDay` if it never
                // reloads.
                _step++;
                After(0.3, () =>
                {
                    // Spawns a strength-50 unit at the player's first starting base and reads the
                    // order it was given on arrival.
                    var order = DevHost.Both(g => g.SpawnUnit(0, g.Map.StartingBases(0)[0], 50)).Order;
                    Check(order == OrderType.Standby,
                          "with New units stand by on, new units get a Standby order", "");
                    // Turned off again so the setting does not affect what follows.
                    Toggle("New units stand by").ButtonPressed = false;
                    CheckChrome(() =>
                    {
                        DevHost.Both(g => { g.ForceEnd(0); });
                        After(0.3, () =>
                        {
                            var end = GetTree().Root.GetNode<EndScreen>("Main/EndScreen");
                            Check(end.Visible && Game.State.Over, "game over shows the end screen", "");
                            // Set before "Play again" runs, so the first new day after the reload
                            // goes to `CheckAfterReload`.
                            _afterReload = true;
                            end.CallDeferred(EndScreen.MethodName.PlayAgain);
                        });
                    });
                });
                break;
            }
        }
    }

    /// After "Play again" the new game is back on day 0 and up again.
    void CheckAfterReload()
    {
        var end = GetTree().Root.GetNode<EndScreen>("Main/EndScreen");
        // Allows up to day 2, since the new game may have advanced a day or two before the check
        // runs.
        Check(Game.State.Day <= 2 && !Game.State.Over && !end.Visible
              && Game.State.Kingdoms.All(k => k.Alive),
            "Play again starts a fresh game", $"day {Game.State.Day}, over {Game.State.Over}");
        Finish();
    }

    /// Runs @then after @seconds, even while the tree is paused.
    void After(double seconds, System.Action then)
    {
        // `processAlways` keeps the timer running while the tree is paused, which the pause-menu
        // check needs.
        GetTree().CreateTimer(seconds, processAlways: true).Timeout += () => then();
    }

    /// The chrome, driven the way a player drives it; @then runs once it is done.
    void CheckChrome(System.Action then)
    {
        // Settings: a knob's value reaches the bus it is labelled for.
        var knob = Hud().FindChildren("*", owned: false).OfType<Knob>().First();
        knob.Value = 0.5f;
        float music = AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Music"));
        // Expects a knob value of 0.5 to give a linear gain of 0.25 on the Music bus, about -12
        // dB, within 0.1 dB.
        Check(Mathf.Abs(music - Mathf.LinearToDb(0.25f)) < 0.1f,
              "the music knob sets the Music bus volume", $"{music} dB");
        // The minimap: a left-click moves the camera to the point clicked.
        var map = Hud().Minimap;
        var camera = Camera();
        // A point 90% of the way across the minimap; the camera should end up at 90% of the map
        // size, within 600 units.
        Vector2 onMap = map.GetGlobalRect().Position + map.Size * 0.9f;
        // This is already a screen position, so it skips `ToScreen`.
        Button(MouseButton.Left, true, onMap);
        Button(MouseButton.Left, false, onMap);
        Vector2 expected = new Vector2(0.9f, 0.9f) * Board.MapSize;
        After(0.2, () =>
        {
            Check(camera.Position.DistanceTo(expected) < 600,
                  "clicking the minimap moves the camera there", $"camera {camera.Position}, wanted near {expected}");
            // Esc as a player's keyboard reports it, walking the chain from a bare board.
            Selection.Escape();
            Selection.Escape();
            Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
            After(0.3, () =>
            {
                var menu = Hud().FindChildren("*", owned: false).OfType<PauseMenu>().First();
                Check(menu.Visible && Net.Instance.Match.Paused,
                      "Esc with nothing selected opens the menu and pauses practice", "");
                // Resumption is checked 0.3 seconds later, and `then` runs only after that check.
                menu.Close();
                After(0.3, () =>
                {
                    Check(!menu.Visible && !Net.Instance.Match.Paused, "closing the menu resumes", "");
                    then();
                });
            });
        });
    }

    void CheckAutoTax()
    {
        var kingdom = Game.KingdomOf(0);
        var slider = (HSlider)Hud().FindChild("TaxSlider", true, false);
        Check(kingdom.AutoTax, "tax starts on auto", "");
        // Sets the slider value directly; 0.3 seconds later the kingdom should report rate 25 with
        // auto tax off.
        slider.Value = 25;
        After(0.3, () =>
        {
            var k = Game.KingdomOf(0);
            Check(!k.AutoTax && k.TaxRate == 25, "dragging the slider sets the rate and turns auto off",
                  $"auto {k.AutoTax}, rate {k.TaxRate}");
            Toggle("Auto tax").ButtonPressed = true;
            After(0.3, () => Check(Game.KingdomOf(0).AutoTax, "the Auto tax toggle turns auto back on", ""));
        });
    }

    /// <summary>
    /// Throws if the scene has no `Main/HUD` node of type `Hud`.
    /// </summary>
    Hud Hud() => GetTree().Root.GetNode<Hud>("Main/HUD");

    /// <summary>
    /// The cast throws if the active 2D camera is not a `CameraController`.
    /// </summary>
    CameraController Camera() => (CameraController)GetViewport().GetCamera2D();

    /// <summary>
    /// `First` throws if no toggle has this exact text.
    /// </summary>
    CheckButton Toggle(string text) => Hud().FindChildren("*", "CheckButton", owned: false)
        .OfType<CheckButton>().First(b => b.Text == text);

    /// Every unit of the player's own.
    static System.Collections.Generic.IEnumerable<Piece> OwnUnits() =>
        Game.Units.Where(u => u.Kingdom == 0);

    /// <summary>
    /// For example, with `day` 40 and `wait` 15, the next step runs on day 55 or later, and no
    /// sooner than two process frames from now.
    /// </summary>
    void Next(int day, int wait)
    {
        _step++;
        _waitUntil = day + wait;
        _waitFrame = Engine.GetProcessFrames() + 2;
    }

    /// <summary>
    /// Lists at most six units to keep failure lines short.
    /// </summary>
    static string Describe() => $"king {Game.KingOf(0)?.Tile} "
        + string.Join("; ", OwnUnits().Take(6).Select(u =>
            $"{u.Tile} n={u.Strength} order={u.Order} plan={u.Plan} work={u.Working} path={u.HasPath}"));

    /// <summary>
    /// Reuses the first standing unit unless an offset is given. Otherwise it spawns a strength-300
    /// unit at the castle, by default at (2,-1) from it, and orders it to stand by.
    /// </summary>
    static Piece TestUnit(Cell? offset = null)
    {
        var existing = OwnUnits().FirstOrDefault(u => u.Order == OrderType.Standby);
        if (existing != null && offset == null) return existing;
        Cell at = Game.Castles[0] + (offset ?? new Cell(2, -1));
        return DevHost.Both(g => { var p = g.SpawnUnit(0, at, 300); g.Order(p, OrderType.Standby, p.Tile); return p; });
    }

    /// A tile near @from that passes @ok, else null. Walks outward in rings.
    static Cell? NearbyTile(Cell from, System.Func<Cell, bool> ok)
    {
        // Each radius scans the whole square, so inner cells are checked again and `from` itself
        // is tested at radius 1. The result is the closest match by Chebyshev distance, with ties
        // going to the upper-left first.
        for (int radius = 1; radius <= 16; radius++)
            for (int dy = -radius; dy <= radius; dy++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    var cell = from + new Cell(dx, dy);
                    if (MapData.InBounds(cell) && ok(cell)) return cell;
                }
        return null;
    }

    /// <summary>
    /// The predicate rejects anything more than 6 tiles away, so the search can only succeed within
    /// radius 6 even though it keeps looping to 16.
    /// </summary>
    static Cell? NearbySite(Cell from) =>
        NearbyTile(from, c => Cell.Chebyshev(c, from) <= 6 && Game.CanBuildBase(c, 0, watchtower: false));

    // Clicks go through the real input path as mouse events, at screen positions.
    Vector2 ToScreen(Vector2 world) => GetViewport().GetCanvasTransform() * world;

    /// <summary>
    /// Sets both `Position` and `GlobalPosition` to the same screen point.
    /// </summary>
    static void Button(MouseButton button, bool pressed, Vector2 at, bool shift = false)
    {
        Input.ParseInputEvent(new InputEventMouseButton
        {
            ButtonIndex = button, Pressed = pressed, Position = at, GlobalPosition = at,
            ShiftPressed = shift,
        });
    }

    /// <summary>
    /// A press followed by a release at the same point, so it reads as a click and not a drag.
    /// </summary>
    void Click(Vector2 world)
    {
        Vector2 at = ToScreen(world);
        Button(MouseButton.Left, true, at);
        Button(MouseButton.Left, false, at);
    }

    /// Right-clicks a tile's centre, as a player does.
    void RightClick(Cell tile, bool shift = true) => Button(MouseButton.Right, true, ToScreen(Board.Center(tile)), shift);

    /// <summary>
    /// A press, a single motion event with the left button held, and a release at the end, which
    /// together form a box drag.
    /// </summary>
    static void Drag(Vector2 from, Vector2 to)
    {
        Button(MouseButton.Left, true, from);
        var motion = new InputEventMouseMotion { Position = to, GlobalPosition = to, ButtonMask = MouseButtonMask.Left };
        Input.ParseInputEvent(motion);
        Button(MouseButton.Left, false, to);
    }

    PopupMenu Menu() => Selection.OrderMenu;

    /// <summary>
    /// Lists every item's text so that a failure shows what the menu did offer.
    /// </summary>
    string MenuDump()
    {
        var items = string.Join(", ", Enumerable.Range(0, Menu().ItemCount).Select(Menu().GetItemText));
        return $"menu {(Menu().Visible ? "open" : "closed")} at {_target}: {items}; " +
               $"selected '{Info()}'; units: {Describe()}";
    }

    string Info() => Selection.Summary();

    /// <summary>
    /// Hiding afterwards keeps the menu from staying open into the next step.
    /// </summary>
    void Choose(int id)
    {
        // The real activation signal, not a direct set: proof the menu's wiring works.
        Menu().EmitSignal(PopupMenu.SignalName.IdPressed, id);
        Menu().Hide();
    }

    /// <summary>
    /// A passing check only prints; a failing one goes through `Fail`, which counts it.
    /// </summary>
    static void Check(bool ok, string what, string detail)
    {
        if (ok) GD.Print("UI PASS: " + what);
        else Fail(what + " (" + detail + ")");
    }

    static void Fail(string what) { _failures++; GD.Print("UI FAIL: " + what); }

    /// <summary>
    /// Exits with code 1 if any check failed, and with 0 otherwise.
    /// </summary>
    void Finish()
    {
        GD.Print(_failures == 0 ? "UI DONE: all passed" : $"UI DONE: {_failures} failed");
        GetTree().Quit(_failures != 0 ? 1 : 0);
    }
}
