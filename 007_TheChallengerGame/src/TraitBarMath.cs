/*
 * Converts a pointer position or a step direction into a 0–100 value snapped to a step and kept
 * under a cap rounded down to that step.
 */
namespace TheChallenger.Game;

public static class TraitBarMath
{
    public static int ValueAt(float pointerX, float trackLeft, float trackWidth, int step, int cap)
    {
        if (trackWidth <= 0f) return 0;
        var resolution = Math.Max(1, step);
        // With the pointer 37% across and step 5, 7.4 rounds to 7, giving 35.
        var raw = (int)MathF.Round((pointerX - trackLeft) / trackWidth * 100f / resolution) * resolution;
        var maximum = Math.Clamp(cap, 0, 100) / resolution * resolution;
        return Math.Clamp(raw, 0, maximum);
    }

    public static int Step(int value, int direction, int step, int cap)
    {
        var resolution = Math.Max(1, step);
        var maximum = Math.Clamp(cap, 0, 100) / resolution * resolution;
        return Math.Clamp(value + Math.Sign(direction) * resolution, 0, maximum);
    }
}
