/*
 * Shows a four-row standings panel, one clickable row per kingdom. _Ready builds the rows and
 * wires each click to focus the camera on that kingdom's castle. Refresh must be called with the
 * current game to fill each row's figures, badge and tooltip. Each Row then draws itself from
 * those values.
 */
using Godot;
using Monarch.Core.Sim;

/// <summary>
/// Who holds what. Each row carries the kingdom's own colour down its spine. Click a kingdom to look at its castle.
/// </summary>
public partial class Standings : PanelContainer
{
    public CameraController? Camera { get; set; }

    /// <summary>
    /// Indexed by kingdom number; _Ready and Refresh both assume exactly kingdoms 0 to 3.
    /// </summary>
    private readonly Row[] _rows = new Row[4];

    public override void _Ready()
    {
        // The panel lets mouse events through, and each Row sets Stop for itself, so only the rows
        // catch clicks.
        MouseFilter = MouseFilterEnum.Ignore;

        var column = Ui.Column(2);
        column.AddChild(Ui.Label("Kingdoms", "Caption"));

        for (int k = 0; k < 4; k++)
        {
            _rows[k] = new Row { Kingdom = k, CustomMinimumSize = new Vector2(212, 30) };
            // A per-iteration copy; the handlers would otherwise share k and all see its final
            // value 4.
            int index = k;
            // World.Game is read when the click happens. A null game or camera makes the click do
            // nothing.
            _rows[k].Clicked += _ => { var g = World.Game; if (g is not null) Camera?.Focus(Board.Center(g.Castles[index])); };
            column.AddChild(_rows[k]);
        }

        AddChild(column);
    }

    /// <summary>Updates the rows from the game.</summary>
    public void Refresh(Game game, int me)
    {
        var population = new long[4];
        long headcount = 0;
        // Stores each kingdom's population and sums them in one pass; populations 30, 10, 0, 0
        // give a headcount of 40.
        for (int k = 0; k < 4; k++) headcount += population[k] = game.Population(k);

        // A negative me, such as -1, means the viewer has no kingdom, and that changes the badge
        // rules below.
        Kingdom? own = me >= 0 ? game.KingdomOf(me) : null;

        for (int k = 0; k < 4; k++)
        {
            var kingdom = game.KingdomOf(k);
            var row = _rows[k];
            row.Population = population[k];
            // With the example above, kingdom 0 gets 0.75 and kingdom 1 gets 0.25. A zero
            // headcount yields 0 rather than dividing by zero.
            row.Share = headcount > 0 ? (float)population[k] / headcount : 0;
            row.Bases = game.BaseCount(k);
            row.Alive = kingdom.Alive;

            // The name is taken from the room roster only when that slot exists and has an Id;
            // otherwise it is null.
            string? name = Net.Instance.Room?.Slots is { } roster && k < roster.Length && roster[k].Id is not null ? roster[k].Name : null;
            // The first match wins: the viewer's own kingdom, then the viewer's ally, then a human
            // player's name. Only a viewer without a kingdom sees other alliances; otherwise the
            // badge is empty and is not drawn.
            row.Badge = k == me ? "You"
                        : own is not null && own.Ally == k ? "Ally"
                        : name is not null && kingdom.Human ? name
                        : own is null && kingdom.Ally >= 0 ? "+ " + Ui.KingdomName(kingdom.Ally)
                        : "";

            row.TooltipText = kingdom.Alive
                ? $"{Ui.KingdomName(k)}: {Ui.Number(population[k])} people in {row.Bases} bases\nClick to look at the castle"
                : $"{Ui.KingdomName(k)} has fallen";
            // Rows paint only in _Draw, so new values appear only after a redraw is requested.
            row.QueueRedraw();
        }
    }

    /// <summary>A kingdom row: crest-coloured spine, name, population, a badge if it earns one, a thin meter.</summary>
    private partial class Row : Control
    {
        public event System.Action<int>? Clicked;
        public int Kingdom { get; set; }
        public long Population { get; set; }
        public float Share { get; set; }
        public int Bases { get; set; }
        public bool Alive { get; set; } = true;
        public string Badge { get; set; } = "";
        private bool _hover;

        public override void _Ready()
        {
            MouseFilter = MouseFilterEnum.Stop;
            MouseDefaultCursorShape = CursorShape.PointingHand;
            MouseEntered += () => { _hover = true; QueueRedraw(); };
            MouseExited += () => { _hover = false; QueueRedraw(); };
        }

        public override void _GuiInput(InputEvent @event)
        {
            // Reacts to the left-button press, not its release.
            if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true })
            {
                Clicked?.Invoke(Kingdom);
                AcceptEvent();
            }
        }

        public override void _Draw()
        {
            Color colour = Ui.KingdomColour(Kingdom);

            if (_hover) DrawRect(new Rect2(Vector2.Zero, Size), new Color(1, 1, 1, 0.06f));

            // The spine is the kingdom's identity at a glance.
            DrawRect(new Rect2(0, 4, 3, Size.Y - 8), Alive ? colour : Ui.Faint);

            // If either font is missing, only the hover tint and the spine are drawn.
            if (Ui.Bold is not { } display || Ui.Body is not { } text) return;
            Color ink = Alive ? Ui.Ink : Ui.Faint;
            float x = 10;

            DrawString(display, new Vector2(x, 17), Ui.KingdomName(Kingdom), HorizontalAlignment.Left, -1, 14, ink);
            // The pen moves past the name plus a 6 px gap, so the badge pill starts right after
            // the name.
            x += display.GetStringSize(Ui.KingdomName(Kingdom), HorizontalAlignment.Left, -1, 14).X + 6;

            if (Badge != "")
            {
                var size = text.GetStringSize(Badge, HorizontalAlignment.Left, -1, 10);
                var pill = new Rect2(x, 5, size.X + 10, 15);
                DrawStyleBox(Ui.Box(colour with { A = 0.25f }, 7), pill);
                DrawString(text, new Vector2(x + 5, 16), Badge, HorizontalAlignment.Left, -1, 10, Ui.Ink);
            }

            // The figure is set right-aligned at the end of the row.
            string figure = Alive ? Ui.Number(Population) : "Fallen";
            // Starting at x 0 with width Size.X - 2 and right alignment sets the figure 2 px from
            // the right edge.
            DrawString(Alive ? display : text, new Vector2(0, 17), figure, HorizontalAlignment.Right, Size.X - 2, 13,
                Alive ? Ui.Ink : Ui.Faint);

            // A meter along the bottom: reads at a glance, never needs a number next to it.
            var track = new Rect2(10, Size.Y - 7, Size.X - 12, 3);
            DrawRect(track, new Color(1, 1, 1, 0.08f));
            // The filled width scales with Share: a 200 px track at Share 0.25 fills 50 px.
            if (Alive && Share > 0) DrawRect(new Rect2(track.Position, new Vector2(track.Size.X * Share, track.Size.Y)), colour);
        }
    }
}
