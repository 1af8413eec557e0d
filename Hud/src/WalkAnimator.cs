using Godot;

/// <summary>Walking for a piece: a Sprite2D strip of 4 frames per direction,
/// cycled on a timer while moving, parked on the facing row's first frame when still.</summary>
public sealed class WalkAnimator
{
    private const float StepSeconds = 0.16f;
    private int _row;     // 0 = down, 1 = left, 2 = right, 3 = up
    private float _time;

    public void Update(Sprite2D sprite, Vector2 motion, float delta)
    {
        if (sprite?.Texture == null) return;
        if (motion.LengthSquared() < 0.0001f)
        {
            // Resetting the timer makes the next walk start on the row's first frame.
            _time = 0f;
            sprite.Frame = _row * 4;
            return;
        }

        // Horizontal wins only when strictly larger, so an exact diagonal picks the up or down
        // row.
        _row = Mathf.Abs(motion.X) > Mathf.Abs(motion.Y) ? (motion.X < 0 ? 1 : 2) : (motion.Y < 0 ? 3 : 0);
        _time += delta;
        // Example: after 0.5 s of walking, 0.5 / 0.16 gives step 3, so the frame is _row * 4 + 3.
        sprite.Frame = _row * 4 + (int)(_time / StepSeconds) % 4;
    }
}
