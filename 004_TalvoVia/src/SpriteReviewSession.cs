/*
 * Temporarily replaces the sprites of chosen scene instances in the active room with one of one to
 * four candidate images, lets the caller switch between them and record a decision, then puts the
 * original sprites back. Present checks the request, decodes each base64 image into a texture that
 * must match the targets' shared texture size, remembers each target's original sprite, and shows
 * candidate 0. Select and Decide fail unless a review is active. Whenever a candidate is applied
 * or the review is cleared, any current sprite that is not the original is disposed first. Draw
 * overlays a thumbnail strip in screen space.
 */
using SFML.Graphics;
using SFML.System;
using SFML.Window;

namespace TalvoVia;

internal sealed class SpriteReviewSession : IDisposable
{
    /// <summary>
    /// Maps each target to the sprite it had when presented. Sprites are compared to it by
    /// reference, so only replacement sprites are ever disposed.
    /// </summary>
    private readonly Dictionary<GameObject, Sprite> originals = new();
    /// <summary>
    /// The session owns these textures, and Clear disposes them.
    /// </summary>
    private readonly List<(StudioSpriteReviewCandidate Candidate, Texture Texture)> candidates = new();
    private string? studyId;
    private string? room;
    private string[] instanceIds = [];
    private int selected;
    private StudioSpriteReviewDecisionRequest? decision;

    public StudioSpriteReviewStatus Present(Game game, StudioSpriteReviewPresentRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A null list is rejected as well, so the count must be 1 to 4.
        if (request.Candidates is not { Count: > 0 and <= 4 })
            throw new ArgumentException("SPRITE_REVIEW_CANDIDATE_LIMIT: Supply one to four candidates.");
        if (request.InstanceIds is not { Count: > 0 })
            throw new ArgumentException("SPRITE_REVIEW_TARGET_REQUIRED: Supply at least one stable scene instance id.");
        if (game.ActiveRoom is null)
            throw new InvalidOperationException("SPRITE_REVIEW_NO_ROOM: No room is active.");

        // Clearing before any target check means an earlier review is restored even if this
        // presentation then throws.
        Clear();
        // Instance ids match regardless of letter case.
        var requested = request.InstanceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var targets = game.ActiveRoom.Instances_SortedByCreation.Values
            .Where(value => value.SceneInstanceId != null && requested.Contains(value.SceneInstanceId))
            .ToArray();
        if (targets.Length == 0)
            throw new InvalidOperationException("SPRITE_REVIEW_TARGET_NOT_FOUND: No matching managed sprite instance is active.");
        // The first target sets the size the others must share. For example, targets of 32x32 and
        // 32x48 are rejected.
        var required = targets[0].Sprite.Texture.Size;
        if (targets.Any(value => value.Sprite.Texture.Size != required))
            throw new InvalidOperationException("SPRITE_REVIEW_TARGET_DIMENSION_MISMATCH: Selected instances do not share one exact texture size.");

        try
        {
            foreach (var candidate in request.Candidates)
            {
                byte[] bytes;
                try { bytes = Convert.FromBase64String(candidate.ImageBase64); }
                catch (FormatException) { throw new ArgumentException("SPRITE_REVIEW_INVALID_IMAGE: Candidate imageBase64 is invalid."); }
                using var image = new Image(bytes);
                // Both the declared width and height and the decoded size must equal the targets'
                // size.
                if (image.Size.X != candidate.Width || image.Size.Y != candidate.Height || image.Size != required)
                    throw new InvalidOperationException($"SPRITE_REVIEW_DIMENSION_REJECTED: {candidate.NodeId} is {image.Size.X}x{image.Size.Y}; expected {required.X}x{required.Y}.");
                candidates.Add((candidate, new Texture(image)));
            }

            // Originals are recorded only after every candidate has decoded, so a failed decode
            // leaves no sprite swapped.
            foreach (var target in targets) originals[target] = target.Sprite;
            studyId = request.StudyId;
            room = game.ActiveRoom.RoomName;
            // Keep a private snapshot: a caller-owned request must not affect a
            // later status or become drawable (and required to be non-null) by
            // direct mutation after presentation.
            instanceIds = targets.Select(value => value.SceneInstanceId!).ToArray();
            selected = 0;
            decision = null;
            ApplySelected();
            return Status;
        }
        catch
        {
            // Rolls back textures and state already loaded before rethrowing.
            Clear();
            throw;
        }
    }

    public StudioSpriteReviewStatus Select(StudioSpriteReviewSelectRequest request)
    {
        if (candidates.Count == 0) throw new InvalidOperationException("SPRITE_REVIEW_INACTIVE: No review is active.");
        // An Index is clamped and a Delta wraps. With 3 candidates and selected 0, a Delta of -4
        // gives -4 % 3 = -1, then (0 - 1 + 3) % 3 = 2. An Index of 7 gives 2.
        selected = request.Index is { } index
            ? Math.Clamp(index, 0, candidates.Count - 1)
            : (selected + (request.Delta % candidates.Count) + candidates.Count) % candidates.Count;
        ApplySelected();
        return Status;
    }

    public StudioSpriteReviewStatus Decide(StudioSpriteReviewDecisionRequest request)
    {
        if (candidates.Count == 0) throw new InvalidOperationException("SPRITE_REVIEW_INACTIVE: No review is active.");
        // The action is matched regardless of case. A later decision replaces an earlier one.
        if (!new[] { "continue", "promote", "recommend-archive" }.Contains(request.Action, StringComparer.OrdinalIgnoreCase))
            throw new ArgumentException("SPRITE_REVIEW_DECISION_INVALID: Action must be continue, promote, or recommend-archive.");
        decision = request;
        return Status;
    }

    /// <summary>
    /// Builds a fresh snapshot on every read. NodeId is null when no review is active.
    /// </summary>
    public StudioSpriteReviewStatus Status => new(
        studyId,
        room,
        selected,
        candidates.Count,
        candidates.Count == 0 ? null : candidates[selected].Candidate.NodeId,
        instanceIds,
        decision);

    public StudioSpriteReviewStatus Clear()
    {
        // Captured before the reset, so the caller gets back the state that was cleared.
        var status = Status;
        foreach (var (target, original) in originals)
        {
            // A matching managed sprite must leave with its scenario. Host-object
            // package/profile reviews keep their one original instance alive.
            if (!ReferenceEquals(target.Sprite, original)) target.Sprite.Dispose();
            // The original is assigned back only to instances that are not marked for deletion.
            if (!target.IsMarkedToBeDeleted) target.Sprite = original;
        }
        originals.Clear();
        foreach (var entry in candidates) entry.Texture.Dispose();
        candidates.Clear();
        studyId = room = null;
        instanceIds = [];
        selected = 0;
        return status;
    }

    public void Draw(RenderWindow window)
    {
        // Nothing is drawn for a null window or when no review is active.
        if (window is null || candidates.Count == 0) return;
        var view = window.GetView();
        // The default view puts the strip in window pixel coordinates whatever the camera is. The
        // finally block restores the caller's view.
        window.SetView(window.DefaultView);
        try
        {
            // The width is 82 px per candidate plus 16, capped at the window width minus 24. For
            // example, 3 candidates give 262 px.
            using var strip = new RectangleShape(new((float)Math.Min((long)(window.Size.X - 24u), candidates.Count * 82L + 16), 92f))
            {
                Position = new(12f, window.Size.Y - 104u),
                FillColor = new Color(18, 20, 26, 220),
                OutlineColor = new Color(255, 255, 255, 80),
                OutlineThickness = 1
            };
            window.Draw(strip);
            for (var index = 0; index < candidates.Count; index++)
            {
                var texture = candidates[index].Texture;
                using var preview = new Sprite(texture);
                // Fits the larger side into 64 px. A 32x16 texture gets scale 2 and is drawn at
                // 64x32.
                float scale = MathF.Min(64f / texture.Size.X, 64f / texture.Size.Y);
                preview.Scale = new(scale, scale);
                preview.Position = new(22 + index * 82, window.Size.Y - 90u);
                // The selected candidate is shown at full color and the others are dimmed.
                preview.Color = index == selected ? Color.White : new Color(150, 150, 150, 210);
                window.Draw(preview);
                if (index == selected)
                {
                    // The outline extends 3 px beyond the preview on each side.
                    using var outline = new RectangleShape(new(texture.Size.X * scale + 6f, texture.Size.Y * scale + 6f))
                    {
                        Position = preview.Position - new Vector2f(3, 3),
                        FillColor = Color.Transparent,
                        OutlineColor = new Color(92, 196, 255),
                        OutlineThickness = 2
                    };
                    window.Draw(outline);
                }
            }
        }
        finally { window.SetView(view); }
    }

    private void ApplySelected()
    {
        // Each target gets a new sprite for the selected texture, copying position, rotation,
        // scale, origin, color and texture rect from its original.
        var texture = candidates[selected].Texture;
        foreach (var (target, original) in originals)
        {
            // Retain the first remote replacement. A host may return the same
            // original object on every review transition; disposing a still
            // owned temporary sprite after assigning it would be a use-after-free.
            if (!ReferenceEquals(target.Sprite, original)) target.Sprite.Dispose();
            target.Sprite = new Sprite(texture)
            {
                Position = original.Position,
                Rotation = original.Rotation,
                Scale = original.Scale,
                Origin = original.Origin,
                Color = original.Color,
                TextureRect = original.TextureRect
            };
        }
    }

    /// <summary>
    /// Called by the host only after it has waited for both engine threads to
    /// leave the current frame.
    /// </summary>
    public void Dispose() => Clear();
}
