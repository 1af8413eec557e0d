using Godot;
using Monarch.Core;

/// <summary>
/// The dispatches: a short note that something happened that one must know. Each is sounded, holds for a
/// moment, and fades — at most five stand at once, newest at the bottom. A note that names a place can be
/// clicked to look at it; with a map, the place is also pinged there so it is easy to see once there.
/// </summary>
public partial class Toasts : VBoxContainer
{
    private const float Lifetime = 7f;
    private const int MaxShown = 5;

    public CameraController? Camera { get; set; }
    public Minimap? Minimap { get; set; }

    public override void _Ready()
    {
        // The column lets clicks through; only notes with a tile take the mouse.
        MouseFilter = MouseFilterEnum.Ignore;
        AddThemeConstantOverride("separation", 6);
    }

    /// <summary>Posts a note and sounds it. A map position, if given, is marked on the minimap and makes the note clickable.</summary>
    public void Show(string title, string detail, Color colour, Cell? tile = null, string sound = "alert")
    {
        Audio.Play(sound);
        if (tile is { } where) Minimap?.Ping(where, colour);

        var toast = new Toast(title, detail, colour, tile, this);
        AddChild(toast);
        // New notes are appended, so child 0 is the oldest.
        while (GetChildCount() > MaxShown)
        {
            var oldest = GetChild(0);
            // QueueFree alone leaves the child counted until the frame ends, and this loop would
            // never finish; RemoveChild drops the count at once.
            RemoveChild(oldest);
            oldest.QueueFree();
        }
    }

    /// <summary>Brings the camera to a tile, and marks it.</summary>
    public void LookAt(Cell tile)
    {
        Camera?.Focus(Board.Center(tile));
        Minimap?.Ping(tile, Ui.Gold);
    }

    /// <summary>One note on the scroll.</summary>
    private partial class Toast : PanelContainer
    {
        private float _age;
        private readonly Cell? _tile;
        private readonly Toasts _owner;

        /// <summary>
        /// A note made this way has no tile, so _GuiInput never reaches the unset owner.
        /// </summary>
        public Toast()
        {
        }

        /// <summary>Builds a note of a given kingdom colour; a tile (when it has one) makes it clickable.</summary>
        public Toast(string title, string detail, Color colour, Cell? tile, Toasts owner)
        {
            _tile = tile;
            _owner = owner;

            CustomMinimumSize = new Vector2(280, 0);

            var box = Ui.Floating(Ui.Box(Ui.Glass, 8, null, 0, 12, 8));
            box.BorderWidthLeft = 4;
            box.BorderColor = colour;
            AddThemeStyleboxOverride("panel", box);
            MouseFilter = tile is null ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop;
            if (tile is not null) MouseDefaultCursorShape = CursorShape.PointingHand;

            var column = Ui.Column(1);
            var heading = Ui.Label(title, "Value");
            heading.AddThemeFontSizeOverride("font_size", 14);
            column.AddChild(heading);

            if (detail != "")
            {
                var body = Ui.Label(detail, "Small");
                body.AutowrapMode = TextServer.AutowrapMode.WordSmart;
                body.CustomMinimumSize = new Vector2(250, 0);
                column.AddChild(body);
            }

            if (tile is not null) column.AddChild(Ui.Label("Click to look", "Caption"));

            AddChild(column);
            // The note starts invisible and _Process fades it in.
            Modulate = new Color(1, 1, 1, 0);
        }

        public override void _Process(double delta)
        {
            _age += (float)delta;
            // The note fades in over 0.2 s, holds, then fades out over the last 0.6 s. At age 6.7
            // the alpha is (7 - 6.7) / 0.6 = 0.5. The clamp covers a large first delta or an age
            // past Lifetime.
            float fade = _age < 0.2f ? _age / 0.2f : _age > Lifetime - 0.6f ? (Lifetime - _age) / 0.6f : 1f;
            Modulate = new Color(1, 1, 1, Mathf.Clamp(fade, 0, 1));
            // Each note frees itself at Lifetime, whether or not it was trimmed.
            if (_age >= Lifetime) QueueFree();
        }

        public override void _GuiInput(InputEvent @event)
        {
            if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } && _tile is { } where)
            {
                _owner.LookAt(where);
                AcceptEvent();
            }
        }
    }
}
