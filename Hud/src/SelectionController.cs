/*
 * Turns mouse and keyboard input into a selection of the local player's own units and king, and
 * into orders sent through Net.Instance.Command. The selection is a list of piece ids that
 * _Process prunes each frame with IsSelectable, and Selected turns those ids back into Piece
 * objects whenever it is read. Left clicks go through OnLeftButton: a press either completes a
 * waiting command (Targeting), selects everything on screen on a double click, or starts a press
 * that _Input follows as a drag until the release picks by point or by box. Right clicks, hotkeys
 * and the popup menu end in Begin, Give or OrderSmart, and Give checks Problem before mapping the
 * command to an OrderType. _Draw repaints order lines, selection rings, the hover tile, fading
 * pings and the drag box every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Monarch.Core;
using Monarch.Core.Maps;
using Monarch.Core.Sim;

/// <summary>
/// Selection and orders for your own side.
///
/// Left click - select a unit, or drag round several. Double click - every unit
/// you have on the screen. Ctrl+A - every unit you have, wherever it is.
/// 1-9 - pick up a group, Ctrl+1-9 - store it, press it again to go to it.
/// K - the king, press it again to go to him.
///
/// Right click - the thing the mouse is over: move there, or attack an enemy.
/// Shift+right click - the full list of orders. M - move. L - seal a cave. H - found a base
/// and hold it. B - build a base. R - bridge water. F - raise a barricade.
/// X - wreck. C - clear land. U - automatic. Home - send the king home.
/// </summary>
public partial class SelectionController : Node2D
{
    /// <summary>
    /// Emitted by Changed and by the per-frame pruning; Changed emits it even when the set of ids
    /// did not actually change.
    /// </summary>
    [Signal] public delegate void SelectionChangedEventHandler();

    /// <summary>
    /// The order of these values must match the Commands table, because Info looks an entry up by
    /// casting the enum value to an index.
    /// </summary>
    public enum Command
    {
        Move, Hold, Build, Clear, Bridge, Fence, Demolish, Seal, Auto, Home,
    }

    /// <summary>
    /// King is true for Move and Home, the two commands that Give also turns into a MoveKing order
    /// for a selected king.
    /// </summary>
    public readonly record struct CommandInfo(
        Command Id, string Name, Key Hotkey, Glyph.Kind Icon, string Help, bool King);

    /// <summary>
    /// Listed in Command order so Info(c) finds the right entry; OnKey scans it top to bottom and
    /// acts on the first hotkey that matches.
    /// </summary>
    public static readonly CommandInfo[] Commands =
    {
        new(Command.Move, "Move", Key.M, Glyph.Kind.Flag,
            "Go there and stand by. Units sent to one tile merge; walking into an enemy attacks it.", true),
        new(Command.Hold, "Hold", Key.H, Glyph.Kind.Shield,
            "Found a base there (or take up one of ours) and hold it for good.", false),
        new(Command.Build, "Base", Key.B, Glyph.Kind.BuildBase,
            $"Found a base on clear land ({Rules.BaseCost} gold), then carry on alone.", false),
        new(Command.Clear, "Clear", Key.C, Glyph.Kind.Axe,
            "Clear forest or swamp so it can be settled.", false),
        new(Command.Bridge, "Bridge", Key.R, Glyph.Kind.Bridge,
            $"Build a bridge on water by the bank ({Rules.BridgeCostPerPoint} gold a point, " +
            $"{Rules.BridgePointsNeeded} points), or repair a broken one ({Rules.BridgeRepairPerPoint} a point).", false),
        new(Command.Fence, "Barricade", Key.F, Glyph.Kind.Fence,
            "Raise a barricade that blocks the way (1 gold per 4 points).", false),
        new(Command.Demolish, "Wreck", Key.X, Glyph.Kind.Hammer,
            "Break a bridge or tear down a barricade.", false),
        new(Command.Seal, "Seal cave", Key.L, Glyph.Kind.Seal,
            "Wear a monster den down until it's sealed.", false),
        new(Command.Auto, "Auto", Key.U, Glyph.Kind.Auto,
            "Drop orders and act on their own again.", false),
        new(Command.Home, "Home", Key.Home, Glyph.Kind.Castle,
            "Send the king back to his castle.", true),
    };

    /// <summary>
    /// Set from outside; PositionOf reads drawn positions from it.
    /// </summary>
    public World World { get; set; }
    /// <summary>
    /// May be null; every camera call here goes through ?. so a missing camera just skips the
    /// focus.
    /// </summary>
    public CameraController Camera { get; set; }
    /// <summary>
    /// Gates _UnhandledInput and HoverOnMap, but not the drag tracking in _Input once a press has
    /// started.
    /// </summary>
    public bool InputEnabled { get; set; } = true;

    /// <summary>Null unless a command is waiting for its target.</summary>
    public Command? Targeting { get; private set; }
    /// <summary>
    /// Recomputed every frame from the mouse, even when the mouse is off the map; HoverOnMap tells
    /// whether it should be trusted.
    /// </summary>
    public Cell HoverTile { get; private set; }
    public bool HoverOnMap { get; private set; }

    /// <summary>
    /// Static so static helpers can reach the game; it is null before a game exists, and most entry
    /// points return early in that case.
    /// </summary>
    static Game Game => World.Game;
    /// <summary>
    /// -1 when there is no match; OwnPieces then yields nothing and Give refuses every command.
    /// </summary>
    public static int Me => Net.Instance.Match?.Me ?? -1;

    /// <summary>
    /// Piece ids in the order they were picked, with no duplicates, since every add checks Contains
    /// first; ids rather than Piece references let stale entries be dropped by lookup.
    /// </summary>
    private readonly List<int> _selected = new();
    /// <summary>
    /// Control groups keyed 1 to 9; each holds its own copy of the ids and is pruned only when it
    /// is recalled.
    /// </summary>
    private readonly Dictionary<int, List<int>> _groups = new();
    /// <summary>
    /// Each ping holds its world position, its age in seconds and its colour; _Process ages them
    /// and drops them after 0.6 seconds.
    /// </summary>
    private readonly List<(Vector2 At, float T, Color Colour)> _pings = new();

    /// <summary>
    /// _pressing is true from a left press that may select until its release; _dragging turns true
    /// once the pointer has moved more than DragThreshold pixels.
    /// </summary>
    private bool _pressing, _dragging;
    /// <summary>
    /// _pressScreen is in screen pixels for the threshold test, while the drag corners are in world
    /// coordinates for the box test.
    /// </summary>
    private Vector2 _pressScreen, _dragStart, _dragEnd;
    /// <summary>
    /// Last recalled group key and its time in seconds, used to spot a second quick press of the
    /// same key.
    /// </summary>
    private int _lastGroupKey = -1;
    private double _lastGroupTime;

    /// <summary>
    /// Remembered when the menu opens, so the chosen item goes to the clicked tile wherever the
    /// mouse is afterwards.
    /// </summary>
    private Cell _orderTile;
    private PopupMenu _menu;

    /// <summary>
    /// In world units; it is also how far a ping ring grows.
    /// </summary>
    private const float PickRadius = 16f;
    /// <summary>
    /// In screen pixels, so the drag test does not change with zoom.
    /// </summary>
    private const float DragThreshold = 6f;
    /// <summary>
    /// Seconds allowed between two presses of the same group key.
    /// </summary>
    private const float DoubleTap = 0.35f;

    public override void _Ready()
    {
        // The popup menu sits in its own CanvasLayer, so it is placed in screen pixels and does
        // not move with the camera.
        ZIndex = 3;
        var layer = new CanvasLayer { Layer = 2 };
        AddChild(layer);

        _menu = new PopupMenu { Theme = Ui.Theme };
        _menu.IdPressed += OnMenuPressed;
        layer.AddChild(_menu);
    }

    /// <summary>
    /// Order matters: the selection is pruned first so that the CanUse check on a waiting command
    /// sees only live pieces.
    /// </summary>
    public override void _Process(double delta)
    {
        if (Game == null)
            return;

        // anything of yours that has died, or been taken, goes out of the selection
        int before = _selected.Count;
        // Drops pieces that have died or now belong to someone else; the signal fires only if
        // something was removed.
        _selected.RemoveAll(id => !IsSelectable(id));
        if (_selected.Count != before)
            EmitSignalSelectionChanged();

        // For example, if Hold is waiting and the last selected unit dies, HasUnits turns false
        // and the wait is dropped.
        if (Targeting is { } c && !CanUse(c))
            Targeting = null;

        var mouse = GetViewport().GetMousePosition();
        HoverTile = Board.CellAt(ScreenToWorld(mouse));
        // True only when input is on, no GUI control is under the mouse, the mouse is inside the
        // viewport and the tile is on the map.
        HoverOnMap = InputEnabled
            && GetViewport().GuiGetHoveredControl() == null
            && GetViewport().GetVisibleRect().HasPoint(mouse)
            && MapData.InBounds(HoverTile);

        // ping markers fade out
        for (int i = _pings.Count - 1; i >= 0; i--)
        {
            // The list indexer returns a copy of the value tuple, so the aged copy has to be
            // written back; walking backwards keeps RemoveAt from skipping an entry.
            var p = _pings[i];
            p.T += (float)delta;
            if (p.T > 0.6f) _pings.RemoveAt(i);
            else _pings[i] = p;
        }

        // Redrawn every frame because pings age and unit positions move.
        QueueRedraw();
    }

    /// <summary>
    /// _Input runs before the GUI gets the event, so a press that started on the map still tracks
    /// motion and ends on release even over a panel.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (!_pressing)
            return;
        if (@event is InputEventMouseMotion motion)
        {
            // The end corner follows the mouse from the first motion, but the box counts only once
            // the threshold is crossed.
            _dragEnd = ScreenToWorld(motion.Position);
            if (motion.Position.DistanceTo(_pressScreen) > DragThreshold)
                _dragging = true;
        }
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } release)
        {
            // The release takes the selecting branch of OnLeftButton; marking it handled keeps it
            // from reaching _UnhandledInput as well.
            OnLeftButton(release);
            GetViewport().SetInputAsHandled();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!InputEnabled || Game == null)
            return;

        // Both presses and releases arrive here; OnLeftButton tells them apart.
        if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left } left)
        {
            OnLeftButton(left);
            GetViewport().SetInputAsHandled();
        }
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Right, Pressed: true } right)
        {
            var tile = Board.CellAt(ScreenToWorld(right.Position));
            if (Targeting != null)
            {
                // a right click cancels a waiting command
                Targeting = null;
            }
            else
            {
                // With nothing selected the click is left unhandled, so other nodes may still
                // receive it.
                if (_selected.Count == 0)
                    return;
                if (right.ShiftPressed)
                    OpenMenu(tile, (Vector2I)right.Position);
                else
                    OrderSmart(tile);
            }
            GetViewport().SetInputAsHandled();
        }
        else if (@event is InputEventKey { Pressed: true, Echo: false } key && OnKey(key))
        {
            GetViewport().SetInputAsHandled();
        }
    }

    private void OnLeftButton(InputEventMouseButton left)
    {
        if (left.Pressed)
        {
            if (Targeting is { } c)
            {
                // waiting for a place - this click is it
                var tileAt = Board.CellAt(ScreenToWorld(left.Position));
                if (Give(c, tileAt) && !left.ShiftPressed)
                    Targeting = null;
                return;
            }
            if (left.DoubleClick)
            {
                // Clearing _pressing makes the following release do nothing, so the double click
                // is not followed by a single-unit pick.
                _pressing = false;
                SelectAllOnScreen();
                return;
            }
            _pressing = true;
            _dragging = false;
            _pressScreen = left.Position;
            // Start and end begin equal, so a click with no motion gives an empty box.
            _dragStart = _dragEnd = ScreenToWorld(left.Position);
        }
        else if (_pressing)
        {
            _pressing = false;
            // Shift adds to the current selection instead of replacing it.
            if (!left.ShiftPressed)
                _selected.Clear();
            if (_dragging)
                SelectBox();
            else
                SelectAt(ScreenToWorld(left.Position));
            _dragging = false;
            // Called even if nothing was picked; the sound plays only when something is selected.
            Changed();
        }
    }

    private bool OnKey(InputEventKey key)
    {
        if (key.CtrlPressed && key.Keycode == Key.A)
        {
            // Selects units only; the king is left out of Ctrl+A.
            Select(OwnPieces().Where(p => p.IsUnit));
            return true;
        }
        // the number keys are groups, not commands
        if (key.Keycode >= Key.Key1 && key.Keycode <= Key.Key9)
        {
            // Key1 to Key9 have consecutive codes, so subtracting Key0 gives 1 to 9; this comes
            // before the Ctrl filter so Ctrl stores a group and Shift adds it.
            ControlGroup((int)key.Keycode - (int)Key.Key0, key.CtrlPressed, key.ShiftPressed);
            return true;
        }
        // Any other Ctrl or Alt combination is left for other handlers.
        if (key.CtrlPressed || key.AltPressed)
            return false;

        if (key.Keycode == Key.K)
        {
            // pick the king; once he is picked, the camera goes to him
            var k = Game.KingOf(Me);
            if (k != null)
            {
                // Only a second press while the king is the sole selection moves the camera; the
                // key is consumed even when there is no king.
                if (_selected.Count == 1 && _selected[0] == k.Id)
                    Camera?.Focus(PositionOf(k));
                Select(new[] { k });
            }
            return true;
        }

        foreach (var c in Commands)
        {
            if (key.Keycode != c.Hotkey)
                continue;
            // With no king selected, Home only looks at the castle; the key is consumed even when
            // Me is -1.
            if (c.Id == Command.Home && !CanUse(Command.Home))
            {
                // no king selected - just look at the castle
                if (Me >= 0) Camera?.Focus(Board.Center(Game.Castles[Me]));
                return true;
            }
            // A known hotkey whose command cannot be used now is not consumed.
            if (!CanUse(c.Id))
                return false;
            Begin(c.Id);
            return true;
        }
        return false;
    }

    /// <summary>Escape: out of the menu, out of a command, then out of the selection.</summary>
    public bool Escape()
    {
        if (_menu.Visible) { _menu.Hide(); return true; }
        if (Targeting != null) { Targeting = null; return true; }
        if (_selected.Count > 0) { _selected.Clear(); Changed(); return true; }
        return false;
    }

    // -- What is selected ------------------------------------------------

    public List<Piece> Selected => Game == null
        ? new List<Piece>()
        : _selected.Select(id => Game.PieceById(id)).OfType<Piece>().ToList();

    /// <summary>Everything that belongs to you right now, wherever it is.</summary>
    public IEnumerable<Piece> OwnPieces()
    {
        // Yields units of Me first; the king is looked up separately and comes last.
        if (Game == null || Me < 0)
            yield break;
        foreach (var u in Game.Units)
            if (u.Kingdom == Me)
                yield return u;
        var k = Game.KingOf(Me);
        if (k != null)
            yield return k;
    }

    public Vector2 PositionOf(Piece p)
        => World.PositionOf(p.Id) ?? Board.Center(p.Tile);

    public void Select(IEnumerable<Piece> pieces, bool add = false)
    {
        // Each piece still has to pass IsSelectable, and ids already present are not added twice.
        if (!add)
            _selected.Clear();
        foreach (var p in pieces)
            if (IsSelectable(p.Id) && !_selected.Contains(p.Id))
                _selected.Add(p.Id);
        Changed();
    }

    private void Changed()
    {
        if (_selected.Count > 0)
            Audio.Play("select");
        EmitSignalSelectionChanged();
    }

    private void SelectAt(Vector2 world)
    {
        // Adds only, without clearing or signalling; OnLeftButton does both around it.
        var tile = Board.CellAt(world);
        // prefer a unit on the tile itself, then the nearest one on screen
        var best = Game.PieceAt(tile) is { } here && here.Kingdom == Me && !here.IsMonster
            ? here
            : OwnPieces()
                .Where(p => PositionOf(p).DistanceTo(world) <= PickRadius)
                .OrderBy(p => PositionOf(p).DistanceTo(world))
                .FirstOrDefault();
        if (best != null && !_selected.Contains(best.Id))
            _selected.Add(best.Id);
    }

    private void SelectBox()
    {
        // Abs makes the box valid whichever way the drag went, for example from bottom right to
        // top left.
        var r = new Rect2(_dragStart, _dragEnd - _dragStart).Abs();
        var hit = OwnPieces().Where(p => r.HasPoint(PositionOf(p))).ToList();
        // units first: dragging across a dozen men shouldn't grab the king too
        if (hit.Any(p => p.IsUnit))
            hit.RemoveAll(p => p.IsKing);
        foreach (var p in hit)
            if (!_selected.Contains(p.Id))
                _selected.Add(p.Id);
    }

    /// <summary>Double click: every unit of yours on the screen.</summary>
    private void SelectAllOnScreen()
    {
        // The visible rect is taken into world coordinates with the same inverse canvas transform
        // as ScreenToWorld; only units are picked, never the king.
        var view = GetViewport().GetCanvasTransform().AffineInverse() * GetViewport().GetVisibleRect();
        Select(OwnPieces().Where(u => u.IsUnit && view.HasPoint(PositionOf(u))));
    }

    private void ControlGroup(int n, bool store, bool add)
    {
        if (store)
        {
            // Stores a copy of the ids, so later selection changes do not alter the group; an
            // empty selection stores an empty group.
            _groups[n] = _selected.ToList();
            Audio.Play("order");
            return;
        }
        if (!_groups.TryGetValue(n, out var ids))
            return;
        // Prunes the stored list in place, so dead or lost pieces leave the group for good.
        ids.RemoveAll(id => !IsSelectable(id));
        double now = Time.GetTicksMsec() / 1000.0;
        var pieces = ids.Select(id => Game.PieceById(id)).OfType<Piece>().ToList();
        // pressing the key twice flies the camera to the group
        if (!add && _lastGroupKey == n && now - _lastGroupTime < DoubleTap && pieces.Count > 0)
            Camera?.Focus(Centre(pieces));
        // The time is updated on every recall, so a third quick press also counts as a double tap
        // against the second.
        _lastGroupKey = n;
        _lastGroupTime = now;
        Select(pieces, add);
    }

    public Vector2 Centre(IEnumerable<Piece> pieces)
    {
        var list = pieces.ToList();
        // An empty list gives Vector2.Zero rather than dividing by zero.
        if (list.Count == 0)
            return Vector2.Zero;
        // The plain mean of the drawn positions.
        return list.Aggregate(Vector2.Zero, (s, p) => s + PositionOf(p)) / list.Count;
    }

    private static bool IsSelectable(int id)
    {
        var p = World.Game?.PieceById(id);
        // A piece counts only while it still exists, is not a monster and belongs to Me.
        return p != null && !p.IsMonster && p.Kingdom == Me;
    }

    // -- Commands --------------------------------------------------------

    public bool HasUnits => Selected.Any(p => p.IsUnit);
    public bool HasKing => Selected.Any(p => p.IsKing);

    /// <summary>
    /// For a king of strength 40 and two units of 10 and 15 people this gives "King (40) + 2 units
    /// (25 people)"; an empty selection gives an empty string.
    /// </summary>
    public string Summary()
    {
        var sel = Selected;
        if (sel.Count == 0)
            return "";
        var units = sel.Where(p => p.IsUnit).ToList();
        var parts = new List<string>();
        var king = sel.FirstOrDefault(p => p.IsKing);
        if (king != null)
            parts.Add($"King ({Ui.Number(king.Strength)})");
        if (units.Count > 0)
            parts.Add($"{units.Count} unit{(units.Count == 1 ? "" : "s")} ({Ui.Number(units.Sum(u => u.Strength))} people)");
        return string.Join(" + ", parts);
    }

    /// <summary>
    /// Move needs any selection and Home needs the king; every other command needs at least one
    /// unit.
    /// </summary>
    public bool CanUse(Command c) => c switch
    {
        Command.Move => _selected.Count > 0,
        Command.Home => HasKing,
        _ => HasUnits
    };

    /// <summary>
    /// Relies on Commands being listed in enum order.
    /// </summary>
    public static CommandInfo Info(Command c) => Commands[(int)c];

    /// <summary>
    /// Auto and Home are given at once; any other command waits for its target.
    /// Starting the command that is already waiting drops it.
    /// </summary>
    public void Begin(Command c)
    {
        // Auto and Home go straight to Give with the player's castle tile, which Give does not
        // check for them; any other command toggles as the waiting one.
        if (!CanUse(c))
            return;
        if (c == Command.Auto || c == Command.Home)
        {
            Give(c, Game.Castles[Me]);
            return;
        }
        Targeting = Targeting == c ? null : c;
        Audio.Play("click");
    }

    /// <summary>
    /// Sends the command to its target right away.
    /// </summary>
    public bool Give(Command c, Cell tile)
    {
        // Returns false when nothing was sent, which keeps a waiting command waiting in
        // OnLeftButton.
        if (!CanUse(c) || Me < 0)
            return false;

        // A refused target plays the deny sound and pings the tile in the bad colour.
        if (c != Command.Home && c != Command.Auto && Problem(c, tile) != null)
        {
            Audio.Play("deny");
            Ping(tile, Ui.Bad);
            return false;
        }

        // Home falls to Standby here, but Home never sends a unit order, so that mapping goes
        // unused.
        var order = c switch
        {
            Command.Move => OrderType.Standby,
            Command.Build => OrderType.Build,
            Command.Hold => OrderType.Defend,
            Command.Clear => OrderType.Clear,
            Command.Bridge => OrderType.BuildBridge,
            Command.Fence => OrderType.BuildFence,
            Command.Demolish => OrderType.Demolish,
            Command.Seal => OrderType.SealCave,
            Command.Auto => OrderType.Auto,
            _ => OrderType.Standby
        };

        var pieces = Selected;
        // All selected units get one Orders command together; the king is handled separately
        // below.
        var ids = pieces.Where(p => p.IsUnit).Select(p => p.Id).ToArray();
        if (ids.Length > 0 && c != Command.Home)
            Net.Instance.Command(Monarch.Core.Sim.Command.Orders(ids, order, tile));

        // the king walks where he is wanted, but never default to him wrecking things
        if (pieces.Any(p => p.IsKing) && c == Command.Move)
            Net.Instance.Command(Monarch.Core.Sim.Command.MoveKing(tile));
        else if (pieces.Any(p => p.IsKing) && c == Command.Home)
            Net.Instance.Command(Monarch.Core.Sim.Command.MoveKing(Game.Castles[Me]));

        Audio.Play("order");
        // Auto and Home have no chosen place, so they get no ping.
        if (c != Command.Auto && c != Command.Home)
            Ping(tile, Ui.Gold);
        return true;
    }

    /// <summary>A little marker that spreads out and fades - where an order went.</summary>
    public void Ping(Cell tile, Color colour)
    {
        // Starts at age 0; _Draw grows the ring and fades it over 0.6 seconds.
        _pings.Add((Board.Center(tile), 0f, colour));
    }

    /// <summary>Null if it can be done - otherwise why it can't be done.</summary>
    public string Problem(Command c, Cell tile)
    {
        if (!MapData.InBounds(tile))
            return "Off the map";
        // Gold counts as 0 when there is no match, so costly commands report the cost.
        int gold = Me >= 0 ? Game.KingdomOf(Me).Gold : 0;
        switch (c)
        {
            case Command.Move:
                // Water is walkable only where a structure, such as a bridge, stands on it.
                return Game.IsWater(tile) && Game.StructureAt(tile) == null ? "Can't walk on water" : null;
            case Command.Build:
            case Command.Hold:
                // Holding one of our own bases is always allowed; otherwise the checks run in
                // order: enough gold, then not wasteland, then room for a base, so with too little
                // gold only the cost is reported.
                return c == Command.Hold && Game.IsOwnBase(tile, Me) ? null
                    : ((gold >= Rules.BaseCost)
                        ? (Game.IsWasteland(tile) ? "Clear the land first"
                            : (Game.CanBuildBase(tile, Me) ? null : "No room for a base here"))
                        : $"Needs {Rules.BaseCost} gold");
            case Command.Clear:
                return !Game.IsWasteland(tile) ? "Only forest or swamp can be cleared" : null;
            case Command.Bridge:
            {
                var s = Game.StructureAt(tile);
                if (s is { Kind: StructureKind.Bridge })
                    return s.Standing ? "This bridge is sound" : null;
                return Game.CanBuildBridge(tile) ? null : "Bridges go on water beside land";
            }
            case Command.Fence:
            {
                var s = Game.StructureAt(tile);
                if (s is { Kind: StructureKind.Fence })
                    return !s.Standing || s.Durability < Rules.MaxDurability ? null : "Already at full strength";
                return Game.CanBuildFence(tile) ? null : "Can't put a barricade here";
            }
            case Command.Demolish:
                return Game.StructureAt(tile) == null ? "Nothing here to wreck" : null;
            case Command.Seal:
            {
                var cave = Game.CaveAt(tile);
                // A sealed cave reads the same as no cave.
                return cave == null || cave.Sealed ? "No monster den here" : null;
            }
            default:
                // Auto and Home need no target check.
                return null;
        }
    }

    /// <summary>What a right click does where the mouse is - the obvious order.</summary>
    public (Command Action, string What) SmartAction(Cell tile)
    {
        // Checked in priority order: unit work on caves, bridges and barricades first, then
        // attacks, then joining, then a plain move; the first match wins.
        var piece = Game.PieceAt(tile);
        // These work orders need units, so a selection holding only the king skips them and moves
        // instead.
        if (HasUnits)
        {
            var cave = Game.CaveAt(tile);
            if (cave is { Sealed: false })
                return (Command.Seal, "Seal the cave");

            var structure = Game.StructureAt(tile);
            // A standing, unbroken bridge matches none of these and falls through to a move.
            if (structure != null && structure.Kind == StructureKind.Bridge && !structure.Broken && !structure.Standing)
                return (Command.Bridge, "Keep building the bridge");
            if (structure != null && structure.Kind == StructureKind.Bridge && structure.Broken)
                return (Command.Bridge, "Repair the bridge");
            if (structure != null && structure.Kind == StructureKind.Fence && !structure.Standing)
                return (Command.Fence, "Keep building the barricade");
            if (structure != null && structure.Kind == StructureKind.Fence && structure.Standing)
                return (Command.Demolish, "Tear down the barricade");

            if (Game.IsWater(tile) && Game.StructureAt(tile) == null && Game.CanBuildBridge(tile))
                return (Command.Bridge, "Build a bridge");
        }

        // Attacks are plain Move orders; the text only names what walking onto the tile will do.
        if (piece != null && piece.IsMonster)
            return (Command.Move, "Attack the monster");
        if (piece != null && Game.IsEnemy(Me, piece.Kingdom))
            return (Command.Move, $"Attack {Ui.KingdomName(piece.Kingdom)}'s {(piece.IsKing ? "king" : "unit")}");
        var castle = Game.CastleOwner(tile);
        if (castle >= 0 && castle != Me && Game.IsEnemy(Me, castle))
            return (Command.Move, $"Storm {Ui.KingdomName(castle)}'s castle");
        var ebase = Game.BaseAt(tile);
        if (ebase != null && Game.IsEnemy(Me, ebase.Kingdom))
            return (Command.Move, $"Raid {Ui.KingdomName(ebase.Kingdom)}'s base");

        // joining your own
        if (piece != null && piece.IsUnit && piece.Kingdom == Me && HasUnits && !_selected.Contains(piece.Id))
            return (Command.Move, "Join up");

        // More than one selected unit reads as "Gather here", one as "Move here".
        return (Command.Move, Selected.Count(p => p.IsUnit) > 1 ? "Gather here" : "Move here");
    }

    /// <summary>
    /// The label is discarded; Give still runs Problem, so for example a move onto open water with
    /// no buildable bridge is refused.
    /// </summary>
    public void OrderSmart(Cell tile) => Give(SmartAction(tile).Action, tile);

    // -- Overlays --------------------------------------------------------

    public PopupMenu OrderMenu => _menu;

    /// <summary>
    /// Item ids for the popup; OnMenuPressed maps them back to commands, and Reinforce sends the
    /// same Move order as Standby.
    /// </summary>
    private enum MenuAction { Standby, Build, Auto, Clear, BuildBridge, BuildFence, Demolish, SealCave, Defend, Reinforce }

    private void OpenMenu(Cell tile, Vector2I screen)
    {
        _orderTile = tile;
        _menu.Clear();
        // Standing by is offered everywhere except open water.
        if (!Game.IsWater(tile) || Game.StructureAt(tile) != null)
            _menu.AddItem("Stand by here", (int)MenuAction.Standby);
        if (HasUnits)
        {
            var cave = Game.CaveAt(tile);
            var structure = Game.StructureAt(tile);
            // At most one of these branches adds items: cave, bridge, barricade, new bridge, then
            // new barricade.
            if (cave is { Sealed: false })
            {
                _menu.AddItem("Seal cave", (int)MenuAction.SealCave);
            }
            else if (structure is { Kind: StructureKind.Bridge })
            {
                if (structure.Broken) _menu.AddItem($"Repair bridge ({Rules.BridgeRepairPerPoint} gold a point)", (int)MenuAction.BuildBridge);
                else if (!structure.Standing) _menu.AddItem($"Keep building bridge ({structure.Progress}/{Rules.BridgePointsNeeded})", (int)MenuAction.BuildBridge);
                _menu.AddItem(structure.Broken ? "Wreck bridge further" : "Break bridge", (int)MenuAction.Demolish);
            }
            else if (structure is { Kind: StructureKind.Fence })
            {
                if (!structure.Standing || structure.Durability < Rules.MaxDurability)
                    _menu.AddItem("Build up barricade", (int)MenuAction.BuildFence);
                _menu.AddItem("Tear down barricade", (int)MenuAction.Demolish);
            }
            else if (Game.CanBuildBridge(tile))
            {
                _menu.AddItem($"Build bridge ({Rules.BridgeCostPerPoint} gold a point, {Rules.BridgePointsNeeded} points)", (int)MenuAction.BuildBridge);
            }
            else if (Game.CanBuildFence(tile))
            {
                _menu.AddItem("Build barricade (1 gold per 4 points)", (int)MenuAction.BuildFence);
            }
            if (Game.IsWasteland(tile))
                _menu.AddItem("Clear land here", (int)MenuAction.Clear);
            if (!Game.IsWater(tile))
            {
                if (Selected.Count(p => p.IsUnit) > 1)
                    _menu.AddItem("Reinforce here (gather and merge)", (int)MenuAction.Reinforce);
                _menu.AddItem("Defend here (found a base and hold it)", (int)MenuAction.Defend);
                // Defend and Build are shown greyed out rather than hidden when Problem rejects
                // the tile; GetItemIndex turns the id into the menu index.
                _menu.SetItemDisabled(_menu.GetItemIndex((int)MenuAction.Defend), Problem(Command.Hold, tile) != null);
                _menu.AddItem($"Build a base here ({Rules.BaseCost} gold)", (int)MenuAction.Build);
                _menu.SetItemDisabled(_menu.GetItemIndex((int)MenuAction.Build), Problem(Command.Build, tile) != null);
            }
            _menu.AddItem("Auto (act on their own)", (int)MenuAction.Auto);
        }
        // For example, a king alone over open water gets no items, and no empty menu is shown.
        if (_menu.ItemCount == 0)
            return;
        _menu.Position = screen;
        // ResetSize shrinks the popup to fit this set of items before it opens.
        _menu.ResetSize();
        _menu.Popup();
    }

    private void OnMenuPressed(long id)
    {
        var action = (MenuAction)id;
        var command = action switch
        {
            MenuAction.Standby => Command.Move,
            MenuAction.Build => Command.Build,
            MenuAction.Clear => Command.Clear,
            MenuAction.BuildBridge => Command.Bridge,
            MenuAction.BuildFence => Command.Fence,
            MenuAction.Demolish => Command.Demolish,
            MenuAction.SealCave => Command.Seal,
            MenuAction.Defend => Command.Hold,
            MenuAction.Auto => Command.Auto,
            MenuAction.Reinforce => Command.Move,
            _ => Command.Move
        };
        // Begin gives Auto at once after checking CanUse again; every other item goes to the tile
        // stored when the menu opened.
        if (command == Command.Auto)
        {
            // auto needs no place
            Begin(Command.Auto);
            return;
        }
        Give(command, _orderTile);
    }

    /// <summary>Summarises what is on a tile, for the hover readout. Title plus detail.</summary>
    public (string Title, string Detail) DescribeTile(Cell tile)
    {
        // Any terrain type not listed reads as Grassland.
        string ground = Game.TerrainAt(tile) switch
        {
            MapData.TileType.Grass => "Grassland",
            MapData.TileType.Forest => "Forest",
            MapData.TileType.Swamp => "Swamp",
            MapData.TileType.Water => "Water",
            MapData.TileType.Mountain => "Mountains",
            MapData.TileType.Road => "Road",
            _ => "Grassland"
        };
        int owner = Game.OwnerAt(tile);
        // Owned land adds the owner's name, for example "Forest · <kingdom> land".
        string land = owner >= 0 ? ground + " · " + Ui.KingdomName(owner) + " land" : ground;

        // What is shown follows this priority: a piece, then a castle, a base, a cave, a
        // structure, and finally the bare land.
        if (Game.PieceAt(tile) is { } p)
        {
            if (p.IsKing)
                return ($"{Ui.KingdomName(p.Kingdom)}'s king",
                    $"Strength {Ui.Number(p.Strength)} · {(p.AtCastle ? "at home" : "in the field")}");
            if (p.IsMonster)
                return ("Monster", $"Strength {Ui.Number(p.Strength)}");
            string detail = $"{Ui.Number(p.Strength)} people";
            // Only your own units show what they are doing.
            if (p.Kingdom == Me)
                detail += " · " + DescribeOrder(p);
            return ($"{Ui.KingdomName(p.Kingdom)} unit", detail);
        }
        int castle = Game.CastleOwner(tile);
        // A castle whose kingdom has no king reads as fallen.
        if (castle >= 0)
            return ($"{Ui.KingdomName(castle)}'s castle", Game.KingOf(castle) != null ? "The king's seat" : "Fallen");
        if (Game.BaseAt(tile) is { } b)
            return ($"{Ui.KingdomName(b.Kingdom)} base", $"{Ui.Number(b.Population)} people · {land}");
        if (Game.CaveAt(tile) is { } cave)
            return cave.Sealed ? ("Sealed cave", "No more monsters here")
                               : ("Monster den", "Monsters come out of here; seal it with a unit");
        if (Game.StructureAt(tile) is { } s)
        {
            if (s.Kind == StructureKind.Bridge)
                return s.Broken ? ("Broken bridge", "Repair it to cross")
                    : (s.Standing ? ("Bridge", $"Durability {s.Durability}/{Rules.MaxDurability}")
                                  : ("Bridge (building)", $"{s.Progress}/{Rules.BridgePointsNeeded} points"));
            return s.Standing ? ("Barricade", $"Durability {s.Durability}/{Rules.MaxDurability}")
                              : ("Barricade (building)", $"{s.Progress}/{100} points");
        }
        return (land, Game.IsWasteland(tile) ? "Clear it before building" : "");
    }

    public static string DescribeOrder(Piece u)
    {
        // An explicit order other than Auto is described directly; otherwise the unit's plan is
        // shown, for example an automatic unit with Intent.Hold and no path reads "auto, waiting".
        if (u.Order is { } o && o != OrderType.Auto)
            return o switch
            {
                OrderType.Standby => u.HasPath ? "moving" : "standing by",
                OrderType.Build => "founding a base",
                OrderType.Defend => "holding a base",
                OrderType.Clear => "clearing land",
                OrderType.BuildBridge => "building a bridge",
                OrderType.BuildFence => "raising a barricade",
                OrderType.Demolish => "wrecking",
                OrderType.SealCave => "sealing a cave",
                _ => "idle"
            };
        string plan = u.Plan switch
        {
            Intent.Build => "expanding",
            Intent.Work => "working",
            Intent.Chase => "hunting a king",
            Intent.Camp => "besieging",
            Intent.Defend => "defending",
            Intent.Hold => u.HasPath ? "on the move" : "waiting",
            _ => "idle"
        };
        return "auto, " + plan;
    }

    // -- Drawing ---------------------------------------------------------

    public override void _Draw()
    {
        if (Game == null)
            return;

        // orders, so you can see where a group is headed
        var gold = Ui.Gold;
        // Units with no order, an Auto order or an order tile equal to their own tile get no line.
        foreach (var u in Selected.Where(p => p.IsUnit))
        {
            if (u.Order is not { } order || u.OrderTile == u.Tile || order == OrderType.Auto)
                continue;
            var from = PositionOf(u);
            var to = Board.Center(u.OrderTile);
            DrawDashedLine(from, to, new Color(gold, 0.45f), 1.5f, 6f);
            DrawMarker(to, gold);
        }
        var king = Selected.FirstOrDefault(p => p.IsKing);
        // The king's line comes from his Destination, not from an order.
        if (king?.Destination is { } kd)
        {
            var to = Board.Center(kd);
            DrawDashedLine(PositionOf(king), to, new Color(gold, 0.45f), 1.5f, 6f);
            DrawMarker(to, gold);
        }
        foreach (var p in Selected)
        {
            var at = PositionOf(p) + new Vector2(0, 11);
            // Scaling y by 0.5 turns the radius 13 circle into a flat ellipse 26 wide and 13 tall,
            // drawn 11 below the piece as a ground ring.
            DrawSetTransform(at, 0f, new Vector2(1, 0.5f));
            // A dark, wider stroke underneath keeps the coloured ring visible on any ground.
            DrawArc(Vector2.Zero, 13f, 0f, Mathf.Tau, 28, new Color(0, 0, 0, 0.5f), 4f, true);
            DrawArc(Vector2.Zero, 13f, 0f, Mathf.Tau, 28, p.IsKing ? Colors.White : gold, 2f, true);
            // The transform is reset so later drawing is not squashed.
            DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
        }

        // where a command would land
        if (HoverOnMap && (Targeting != null || _selected.Count > 0))
        {
            // Grow(-1) pulls the outline one unit inside the tile so it does not overlap the
            // neighbours.
            var rect = new Rect2(new Vector2(HoverTile.X, HoverTile.Y) * Board.TileSize, Board.TileSize * Vector2.One)
                .Grow(-1);
            // While a command waits the tile shows the good or bad colour from Problem; otherwise
            // a faint white.
            var colour = Targeting is { } c
                ? (Problem(c, HoverTile) == null ? Ui.Good : Ui.Bad)
                : new Color(1, 1, 1, 0.35f);
            DrawRect(rect, new Color(colour, 0.12f));
            DrawRect(rect, colour, false, 1.5f);
        }

        foreach (var p in _pings)
        {
            // t runs 0 to 1 over the ping's life; at T = 0.3, t = 0.5, so the radius is 6 + 16 ×
            // 0.5 = 14 and the alpha 0.5.
            float t = p.T / 0.6f;
            DrawArc(p.At, 6 + PickRadius * t, 0f, Mathf.Tau, 28, new Color(p.Colour, 1 - t), 2f, true);
        }

        // The box shows only after the threshold, so a plain click draws nothing.
        if (_dragging)
        {
            var r = new Rect2(_dragStart, _dragEnd - _dragStart).Abs();
            DrawRect(r, new Color(gold, 0.08f));
            DrawRect(r, new Color(gold, 0.8f), false, 1f);
        }
    }

    private void DrawMarker(Vector2 at, Color colour)
    {
        // A diamond reaching 5 units from its centre each way.
        var pts = new[] { at + new Vector2(0, -5), at + new Vector2(5, 0), at + new Vector2(0, 5), at + new Vector2(-5, 0) };
        DrawColoredPolygon(pts, new Color(colour, 0.85f));
    }

    /// <summary>
    /// The inverse canvas transform undoes the camera's pan and zoom, turning viewport pixels into
    /// world coordinates.
    /// </summary>
    private Vector2 ScreenToWorld(Vector2 screen) => GetViewport().GetCanvasTransform().AffineInverse() * screen;
}
