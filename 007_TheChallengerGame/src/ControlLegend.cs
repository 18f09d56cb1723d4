using System;
using System.Linq;
using LufulusOnline.Simulation.World;
using SFML.Window;

namespace TheChallenger.Game
{
    /// <summary>
    /// The arena's controls, named once, so every arena screen shows the bindings from
    /// the same table.
    /// </summary>
    public static class ControlLegend
    {
        /// <summary>The number of hotbar slots, one number key each.</summary>
        public const int HotbarSlots = 5;

        /// <summary>
        /// Each entry pairs the display chord with the action name and the keys that trigger it, so
        /// hints and input come from one table.
        /// </summary>
        public static ControlEntry Move { get; } =
            new("WASD", nameof(ControlAction.Move), [Keyboard.Key.W, Keyboard.Key.A, Keyboard.Key.S, Keyboard.Key.D]);

        public static ControlEntry Run { get; } =
            new("Shift", nameof(ControlAction.Run), [Keyboard.Key.LShift, Keyboard.Key.RShift]);

        public static ControlEntry Jump { get; } =
            new("Space", nameof(ControlAction.Jump), [Keyboard.Key.Space]);

        /// <summary>
        /// Num1 + slot gives Num1 through Num5, so the key list follows HotbarSlots. The "1-5"
        /// label does not change with it.
        /// </summary>
        public static ControlEntry Cast { get; } =
            new("1-5", nameof(ControlAction.Cast), [.. Enumerable.Range(0, HotbarSlots).Select(slot => Keyboard.Key.Num1 + slot)]);

        public static ControlEntry Recenter { get; } =
            new("Backspace", nameof(ControlAction.Recenter), [Keyboard.Key.BackSpace]);

        public static ControlEntry Leave { get; } =
            new("Esc", nameof(ControlAction.Leave), [Keyboard.Key.Escape]);

        public static ControlEntry Retry { get; } =
            new("R or Space", nameof(ControlAction.Retry), [Keyboard.Key.R, Keyboard.Key.Space]);

        public static ControlEntry Levels { get; } =
            new("Space", nameof(ControlAction.RetryOrLeave), [Keyboard.Key.Space, Keyboard.Key.Escape]);

        /// <summary>The one-line control hint shown in the arena.</summary>
        public static string ArenaHint =>
            $"{Move.Chord} {Move.Action}   {Run.Chord} {Run.Action}   LMB swing   {Cast.Chord} {Cast.Action}   {Leave.Chord} {Leave.Action}";
    }
}
