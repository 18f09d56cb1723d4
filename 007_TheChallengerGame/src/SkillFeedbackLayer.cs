/*
 * Draws a fading ring and name label for each skill cast reported by the arena view, and plays a
 * sound for the local seat's own casts. Each Draw first syncs _seen with the view's current cast
 * list, so a cast id starts feedback only once while it stays listed. _casts holds each new cast
 * with its start time until FeedbackSeconds have passed. Over that time the ring radius grows and
 * its alpha falls.
 */
using TalvoVia;
using LufulusOnline.Shared;
using SFML.Graphics;
using SFML.System;
using TheChallenger.Match;

namespace TheChallenger.Game;

/// <summary>
/// Authoritative skill effects only; local input never creates a cast animation.
/// </summary>
public sealed class SkillFeedbackLayer(IArenaView view) : GameObject("", false)
{
    private const float FeedbackSeconds = 0.65f;
    private const int GuardSkillId = 2012;
    private const int BowSkillId = 2016;

    private IArenaView _view = view;
    private readonly CircleShape _ring = new(1f, 48);
    private readonly TextLabel _label = new(GameAssets.BoldFont, 13);
    private readonly Dictionary<int, (ArenaSkillVisual Cast, float Seconds)> _casts = [];
    private readonly HashSet<int> _seen = [];

    public override void Draw()
    {
        var now = Engine.ElapsedSeconds;
        IReadOnlyList<ArenaSkillVisual> current = _view.SkillVisuals;
        // Forgetting ids that are no longer listed lets a later cast reusing the same id trigger
        // feedback again.
        _seen.RemoveWhere(id => !System.Linq.Enumerable.Any(current, cast => cast.Id == id));
        foreach (ArenaSkillVisual cast in current)
        {
            // Casts whose style has no name are still marked as seen but get no ring, label or
            // sound.
            if (!_seen.Add(cast.Id) || SkillVisualStyle.For(cast.SkillId).Name == null) continue;
            _casts[cast.Id] = (cast, now);
            if (cast.CasterId == _view.SeatId)
                GameSounds.Play(cast.SkillId == GuardSkillId ? "guard" : cast.SkillId == BowSkillId ? "bow" : "skill", 25f);
        }
        foreach (var id in _casts.Where(pair => now - pair.Value.Seconds > FeedbackSeconds).Select(pair => pair.Key).ToArray()) _casts.Remove(id);

        // Ratio of camera size to UI size, so the outline and label keep a fixed on-screen size at
        // any zoom.
        var uiScale = Engine.Camera.Size.X / Engine.UiSize.X;
        foreach (var (cast, startedAt) in _casts.Values)
        {
            var style = SkillVisualStyle.For(cast.SkillId);
            // Phase runs from 0 to 1. At 0.325 s in, phase is 0.5, so the radius is 0.8 of full
            // and alpha is 105.
            var phase = (now - startedAt) / FeedbackSeconds;
            if (!_view.Arena.Contains(cast.X, cast.Z, 6f)) continue;
            var position = WorldView.ToScreen(cast.X, cast.Z);
            // Radius is clamped to 0.8–3 world units before conversion, then grows from 60% to
            // 100% over the feedback time.
            var radius = WorldView.ToPixels(Math.Clamp(cast.Radius, 0.8f, 3f)) * (0.6f + phase * 0.4f);
            _ring.Position = position;
            _ring.Origin = new Vector2f(radius, radius);
            _ring.Radius = radius;
            _ring.FillColor = Color.Transparent;
            _ring.OutlineThickness = 2f * uiScale;
            _ring.OutlineColor = new Color(style.R, style.G, style.B, (byte)(210 * (1f - phase)));
            Engine.Target.Draw(_ring);
            _label.Value = style.Name;
            _label.Scale = new Vector2f(uiScale, uiScale);
            _label.Position = position + new Vector2f(-40f * uiScale, (-45f - 10f * phase) * uiScale);
            _label.Color = _ring.OutlineColor;
            _label.OutlineColor = new Color(15, 15, 20, _label.Color.A);
            _label.OutlineThickness = 1f;
            _label.Draw();
        }
    }
}
