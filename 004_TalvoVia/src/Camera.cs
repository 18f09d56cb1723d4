using SFML.Graphics;
using SFML.System; // Vector2f

namespace TalvoVia;

/// <summary>
/// The world camera: moves coordinates, zooms around its center, rotates, shakes and follows a
/// target, applying the result to the underlying view before rendering.
/// </summary>
public sealed class Camera
{
    private readonly View view;
    /// <summary>
    /// Kept apart from view.Center so the per-frame shake offset is never stored into the resting
    /// position.
    /// </summary>
    private Vector2f center;
    private float shakeStrength;
    private float shakeDuration;
    private float shakeSecondsLeft;

    internal Camera(View view)
    {
        this.view = view;
        this.center = view.Center;
    }

    internal View View => this.view;

    /// <summary>The world point the camera looks at.</summary>
    public Vector2f Position
    {
        get => this.center;
        set => this.center = value;
    }

    /// <summary>World units visible at once.</summary>
    public Vector2f Size
    {
        get => this.view.Size;
        set => this.view.Size = value;
    }

    /// <summary>Rotation of the view in degrees.</summary>
    public float Rotation
    {
        get => this.view.Rotation;
        set => this.view.Rotation = value;
    }

    /// <summary>
    /// Where this camera shows the world, normalized to the window. Must be a positive rectangle
    /// lying inside 0..1 on both axes.
    /// </summary>
    public FloatRect Viewport
    {
        get => this.view.Viewport;
        set
        {
            // IsFinite rejects NaN, which every ordinary comparison below would let through.
            if (!float.IsFinite(value.Left)
                || !float.IsFinite(value.Top)
                || !float.IsFinite(value.Width)
                || !float.IsFinite(value.Height)
                || value.Left < 0f
                || value.Top < 0f
                || value.Width <= 0f
                || value.Height <= 0f
                || value.Left + value.Width > 1f
                || value.Top + value.Height > 1f)
            {
                throw new System.ArgumentOutOfRangeException(
                    nameof(value),
                    "Camera viewport must be a positive normalized rectangle inside the window.");
            }

            this.view.Viewport = value;
        }
    }

    /// <summary>
    /// The axis-aligned world bounds currently on screen: the view rectangle grown to the
    /// bounding box of its rotation.
    /// </summary>
    public FloatRect WorldView =>
        CameraMath.ViewBounds(this.view.Center, this.view.Size, this.view.Rotation);

    /// <summary>Pans by a world delta.</summary>
    public void Move(Vector2f delta) => this.center += delta;

    /// <summary>Multiplies the view size by the factor (1.2 = 20% more visible space) around the center.</summary>
    public void Zoom(float factor) => this.view.Zoom(factor);

    /// <summary>Resets size and center to a world rectangle (top-left origin) and stops any shake.</summary>
    public void Reset(FloatRect rectangle)
    {
        this.view.Reset(rectangle);
        // Re-reads the view so center matches the rectangle's middle, for example (0,0,800,600)
        // gives (400,300).
        this.center = this.view.Center;
        this.shakeSecondsLeft = 0f;
    }

    /// <summary>
    /// Screenshake: offsets each rendered frame randomly within [-strength, +strength] world units,
    /// decaying linearly over <paramref name="durationSeconds"/>. A shake already running with at
    /// least this much current amplitude is kept rather than replaced.
    /// </summary>
    public void Shake(float strength, float durationSeconds)
    {
        // Compares against the current decayed amplitude: strength 10 at half its time left gives
        // 5, so a new shake of 6 replaces it and one of 4 is dropped.
        if (CameraMath.ShakeAmplitude(this.shakeStrength, this.shakeSecondsLeft, this.shakeDuration) >= strength)
        {
            return;
        }

        this.shakeStrength = strength;
        this.shakeDuration = durationSeconds;
        this.shakeSecondsLeft = durationSeconds;
    }

    /// <summary>
    /// Moves the camera center toward <paramref name="target"/> by <c>catchUpPerSecond</c> of the
    /// remaining distance per second. Snaps outright when the target is
    /// <paramref name="snapDistance"/> or more away. Call with the target's position each frame.
    /// </summary>
    public void FollowSmooth(Vector2f target, float deltaSeconds, float snapDistance = 400f, float catchUpPerSecond = 5f)
    {
        this.center = CameraMath.FollowStep(this.center, target, deltaSeconds, snapDistance, catchUpPerSecond);
    }

    /// <summary>
    /// Clamps the center so the view never shows outside <paramref name="worldBounds"/>
    /// (each axis centers when the view is wider/taller than the region).
    /// </summary>
    public void ClampToBounds(FloatRect worldBounds)
    {
        this.center = CameraMath.ClampCenter(this.center, this.view.Size, worldBounds);
    }

    /// <summary>Applies shake offset for this frame and decays it.</summary>
    internal void PrepareForRender(float deltaSeconds)
    {
        // With no shake running the offset is zero, so the view returns exactly to the stored
        // center.
        Vector2f offset = new(0f, 0f);
        if (this.shakeSecondsLeft > 0f)
        {
            // Decay happens before sampling, so the final frame of a shake has amplitude 0.
            this.shakeSecondsLeft = System.Math.Max(0f, this.shakeSecondsLeft - deltaSeconds);
            float amplitude = CameraMath.ShakeAmplitude(
                this.shakeStrength,
                this.shakeSecondsLeft,
                this.shakeDuration);
            offset = new Vector2f(
                ((System.Random.Shared.NextSingle() * 2f) - 1f) * amplitude,
                ((System.Random.Shared.NextSingle() * 2f) - 1f) * amplitude);
        }

        // This is the only place the view center is written, so Position and Move take effect only
        // at the next render.
        this.view.Center = this.center + offset;
    }
}
