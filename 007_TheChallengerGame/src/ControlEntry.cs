using System.Collections.Generic;
using SFML.Window;

namespace TheChallenger.Game;

/// <summary>
/// One keyboard chord and the action it triggers.
/// </summary>
/// <param name="Chord">The rendered chord string, e.g. "Ctrl+Shift+Tab".</param>
/// <param name="Action">What pressing the chord does.</param>
/// <param name="Keys">The primary key plus its modifiers, in on-screen order.</param>
public sealed record ControlEntry(
    string Chord,
    string Action,
    IReadOnlyList<Keyboard.Key> Keys);
