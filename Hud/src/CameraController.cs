using Godot;

/// <summary>Map nav: wheel/pinch = zoom (anchored on the cursor's world point), middle-drag pans,
/// edge-pan + WASD pan, everything clamped to the playfield plus an overscroll margin.
/// Focus glides to a point, JumpTo moves there at once.</summary>
public partial class CameraController : Camera2D
{
    public bool EdgePanEnabled { get; set; } = Settings.EdgePan;
    /// <summary>False stops key, edge-pan, wheel, gesture and drag-start input.</summary>
    public bool InputEnabled { get; set; } = true;

    private const float MinZoom = 0.3f, MaxZoom = 2.5f;
    private const float ZoomStep = 1.15f;
    private const float ZoomSmoothing = 12f;     // per-second exponential approach to the zoom target
    private const float KeyPanSpeed = 900f;      // screen px/s for WASD / edge-pan at zoom 1
    private const float EdgeMargin = 12f;
    private const float GlideSpeed = 8f;         // exponential per-second approach for focus moves
    // Overscroll: how far the view may reach beyond each edge of the playfield (screen px)
    private const float OverscrollLeft = 230f, OverscrollRight = 230f, OverscrollTop = 60f, OverscrollBottom = 230f;

    private static Vector2 MapSize => Board.MapSize;

    private float _targetZoom = 1f;
    private Vector2? _zoomAnchorScreen;
    private Vector2? _glideTo;

    public override void _Ready()
    {
        // Engine limits are pushed far out so Clamp alone sets the bounds, including the
        // overscroll.
        LimitLeft = LimitTop = -100000; LimitRight = LimitBottom = 100000; // ours to manage (we clamp ourselves)
        _targetZoom = Zoom.X;
    }

    public void Focus(Vector2 world) => _glideTo = world;
    public void JumpTo(Vector2 world) { _glideTo = null; Position = world; Clamp(); }

    // ---- input ----

    private bool _dragging;     // middle-button drag
    private Vector2? _fittedTo; // last "whole map" fit request, refreshed on viewport resize

    /// <summary>Jump to the map center and zoom out until the whole map is on screen. Sticky across
    /// viewport resizes: while it's the active request, any pan or zoom clears it and a viewport size
    /// change refits it.</summary>
    public void ShowWholeMap()
    {
        var viewport = GetViewportRect().Size;
        _fittedTo = viewport;
        // The 0.95 leaves a small margin. The 0.05 floor can go below MinZoom so a large map still
        // fits. Example: a 1920x1080 view of a 4000x2000 map gives min(0.48, 0.54) * 0.95 ≈ 0.456.
        _targetZoom = Mathf.Clamp(Mathf.Min(viewport.X / MapSize.X, viewport.Y / MapSize.Y) * 0.95f, 0.05f, MaxZoom);
        // Zoom is set to match the target at once, so _Process has no zoom animation left to run.
        Zoom = new Vector2(_targetZoom, _targetZoom);
        _zoomAnchorScreen = null;
        JumpTo(MapSize / 2f);
    }

    /// <summary>Middle-drag pan — works outside _UnhandledInput: overlays may stop event propagation,
    /// for which the release/motion would otherwise vanish and leave the camera dragging on bare motion.</summary>
    public override void _Input(InputEvent @event)
    {
        if (!_dragging) return;
        if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Middle && !button.Pressed)
        {
            _dragging = false;
            return;
        }
        if (@event is InputEventMouseMotion motion)
        {
            _glideTo = null; _fittedTo = null;
            // Relative is in screen px. Dividing by Zoom turns it into world units, so the map
            // stays under the cursor.
            Position -= motion.Relative / Zoom;
            Clamp();
        }
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (!InputEnabled) return;
        if (@event is InputEventMouseButton button)
        {
            switch (button.ButtonIndex)
            {
                case MouseButton.WheelUp when button.Pressed:
                    ZoomBy(ZoomStep, button.Position); GetViewport().SetInputAsHandled(); break;
                case MouseButton.WheelDown when button.Pressed:
                    ZoomBy(1f / ZoomStep, button.Position); GetViewport().SetInputAsHandled(); break;
                case MouseButton.Middle when button.Pressed:
                    _dragging = true; break;   // release is caught by _Input
            }
        }
        else if (@event is InputEventMagnifyGesture magnify) ZoomBy(magnify.Factor, magnify.Position);
        else if (@event is InputEventPanGesture pan) { _glideTo = null; _fittedTo = null; Position += pan.Delta * 20f / Zoom; Clamp(); }
    }

    /// <summary>Zoom factor around a screen anchor (cursor or pinch) — keeps that point fixed on screen.</summary>
    private void ZoomBy(float factor, Vector2 screenAnchor)
    {
        _fittedTo = null;
        // The clamp applies to the target, so quick wheel ticks add up: two ticks give 1.15² ≈
        // 1.32.
        _targetZoom = Mathf.Clamp(_targetZoom * factor, MinZoom, MaxZoom);
        _zoomAnchorScreen = screenAnchor;
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;

        // resized while the whole-map fit is active: refit
        if (_fittedTo is { } fitted && fitted != GetViewportRect().Size) ShowWholeMap();

        // zoom (exponential approach to the target, keeping the anchored world point under its screen spot)
        if (!Mathf.IsEqualApprox(Zoom.X, _targetZoom))
        {
            var anchor = _zoomAnchorScreen ?? GetViewportRect().Size / 2f;
            // The world point is read before the zoom changes. The shift below then keeps it under
            // the same screen spot.
            var worldAtAnchor = ScreenToWorld(anchor);
            // This does not depend on frame rate. At 60 fps it closes 1 - e^(-0.2) ≈ 18% of the
            // gap each frame.
            var z = Mathf.Lerp(Zoom.X, _targetZoom, 1f - Mathf.Exp(-ZoomSmoothing * dt));
            // Snapping ends the approach, which would otherwise only near the target and keep this
            // block running.
            if (Mathf.Abs(z - _targetZoom) < 0.001f) z = _targetZoom;
            Zoom = new Vector2(z, z);
            Position += worldAtAnchor - ScreenToWorld(anchor);
        }

        // keys (arrows/WASD) + edge-pan
        var keyPan = InputEnabled ? Input.GetVector("ui_left", "ui_right", "ui_up", "ui_down") : Vector2.Zero;
        // While Ctrl is held, letter keys are left to shortcuts and do not pan.
        if (InputEnabled && !Input.IsKeyPressed(Key.Ctrl))
        {
            if (Input.IsKeyPressed(Key.A)) keyPan.X -= 1;
            if (Input.IsKeyPressed(Key.D)) keyPan.X += 1;
            if (Input.IsKeyPressed(Key.W)) keyPan.Y -= 1;
            if (Input.IsKeyPressed(Key.S)) keyPan.Y += 1;
        }
        if (InputEnabled && EdgePanEnabled && DisplayServer.WindowIsFocused())
        {
            var mouse = GetViewport().GetMousePosition();
            var viewport = GetViewportRect().Size;
            // Edge-pan only acts while the cursor is inside the viewport.
            if (mouse.X >= 0 && mouse.Y >= 0 && mouse.X <= viewport.X && mouse.Y <= viewport.Y)
            {
                if (mouse.X < EdgeMargin) keyPan.X -= 1;
                if (mouse.X > viewport.X - EdgeMargin) keyPan.X += 1;
                if (mouse.Y < EdgeMargin) keyPan.Y -= 1;
                if (mouse.Y > viewport.Y - EdgeMargin) keyPan.Y += 1;
            }
        }
        if (keyPan != Vector2.Zero)
        {
            _glideTo = null; _fittedTo = null;
            // LimitLength caps diagonal or key-plus-edge input at full speed. Example: at zoom 0.5
            // that is 1800 world px/s.
            Position += keyPan.LimitLength(1f) * KeyPanSpeed * dt / Zoom.X;
        }

        if (_glideTo is { } target)
        {
            Position = Position.Lerp(target, 1f - Mathf.Exp(-GlideSpeed * dt));
            if (Position.DistanceTo(target) < 1f) _glideTo = null;
        }

        // The final clamp runs after zoom, pan and glide, so a glide target past the bounds stops
        // at the edge.
        Clamp();
    }

    private Vector2 ScreenToWorld(Vector2 screen) => GetCanvasTransform().AffineInverse() * screen;

    /// <summary>Clamp center to playfield ± overscroll. If the map is smaller than the view,
    /// center it instead of going out of bounds.</summary>
    private void Clamp()
    {
        var view = GetViewportRect().Size / Zoom / 2f;
        var map = MapSize;

        // Overscroll is in screen px and is divided by zoom: at zoom 2, 230 px equals 115 world
        // units.
        var minX = view.X - OverscrollLeft / Zoom.X;
        var maxX = map.X - view.X + OverscrollRight / Zoom.X;
        var minY = view.Y - OverscrollTop / Zoom.Y;
        var maxY = map.Y - view.Y + OverscrollBottom / Zoom.Y;

        // When the view covers the map on an axis, the camera centers on it because min would
        // exceed max.
        var x = view.X * 2 >= map.X ? map.X / 2f : Mathf.Clamp(Position.X, minX, maxX);
        var y = view.Y * 2 >= map.Y ? map.Y / 2f : Mathf.Clamp(Position.Y, minY, maxY);
        Position = new Vector2(x, y);
    }
}
