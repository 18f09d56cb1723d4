using System;
using System.Collections.Generic;

namespace TalvoVia;

/// <summary>
/// A pressed/down/released snapshot for one kind of device. Press/Release record changes as they
/// arrive; <see cref="EndFrame"/> clears the pressed/released transients while the down set persists.
/// </summary>
public sealed class InputState<TKey> where TKey : notnull
{
    /// <summary>Marks <paramref name="key"/> as down and tags this frame's <c>pressed</c> set.</summary>
    public void Press(TKey key)
    {
        // HashSet.Add returns false for a key already down, so a repeated Press (such as OS key
        // repeat) never re-tags pressed after the first frame.
        if (down.Add(key))
        {
            pressed.Add(key);
        }
    }

    /// <summary>Marks <paramref name="key"/> as up and tags this frame's <c>released</c> set.</summary>
    public void Release(TKey key)
    {
        // Only a key that was actually down counts as released; a Release with no matching Press
        // is ignored.
        if (down.Remove(key))
        {
            released.Add(key);
        }
    }

    /// <summary>True while the key (or mouse button) is currently held.</summary>
    public bool IsDown(TKey key) => down.Contains(key);

    /// <summary>True only on the frame the key/button went down.</summary>
    public bool IsPressed(TKey key) => pressed.Contains(key);

    /// <summary>True only on the frame the key/button went up.</summary>
    public bool IsReleased(TKey key) => released.Contains(key);

    /// <summary>Drops this frame's transient pressed/released flags. The down set persists.</summary>
    public void EndFrame()
    {
        // Call this once per frame after game logic has read the flags, or IsPressed and
        // IsReleased would stay true for more than one frame.
        pressed.Clear();
        released.Clear();
    }

    /// <summary>Clears every flag.</summary>
    public void Reset()
    {
        // Unlike EndFrame this also empties down, so a key held across a Reset reports neither
        // pressed nor released until its next Press.
        down.Clear();
        pressed.Clear();
        released.Clear();
    }

    private readonly HashSet<TKey> down = new();
    private readonly HashSet<TKey> pressed = new();
    private readonly HashSet<TKey> released = new();
}
