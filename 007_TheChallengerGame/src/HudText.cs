using System.Globalization;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>Number formats shared by the screens and the HUD.</summary>
public static class HudText
{
    /// <summary>A percentage such as "35 %"; below 10 a fraction keeps one decimal ("2.5 %").</summary>
    public static string Percent(float value) =>
        (MathF.Abs(value) < 10f ? value.ToString("0.#", CultureInfo.InvariantCulture) : MathF.Round(value).ToString("0", CultureInfo.InvariantCulture)) + " %";

    /// <summary>Ticks at 50 per second as "m:ss".</summary>
    public static string Clock(int ticks)
    {
        var seconds = Math.Max(0, (ticks + ArenaSimulation.TickRate - 1) / ArenaSimulation.TickRate);
        return $"{seconds / 60}:{seconds % 60:00}";
    }
}
