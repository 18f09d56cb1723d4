/*
 * Draws immediate-mode controls onto the active game window each frame by reusing one
 * RectangleShape and four text labels, and records clickable regions as it draws. BeginFrame must
 * run first with the mouse in UI space: it clears Hits and TraitBars and rescales the labels, so
 * both lists hold only what has been drawn since. Buttons and toggles go through DrawButton, which
 * picks colours from enabled, hover and committed state and adds to Hits only when enabled.
 * TraitBar and Meter draw percentage tracks clamped to 0..100 and share DrawMilestones for the
 * three difficulty marks.
 */
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace TheChallenger.Game;

/// <summary>
/// Immediate-mode widgets built on SFML primitives: rectangles plus cached TextLabels.
/// </summary>
internal sealed class UiWidgets
{
  internal const float ButtonHeight = 48f;
  internal const float ToggleHeight = 44f;
  internal const float ButtonGap = 10f;
  /// <summary>
  /// Height of a trait bar's pointer area, which covers the value caption drawn at y+2 and the
  /// track starting at TrackTop.
  /// </summary>
  internal const float TraitBarHeight = 36f;

  /// <summary>
  /// Used to centre the key cap vertically; DrawKeyCap draws the cap panel with a literal height of
  /// 22, so the two must stay equal.
  /// </summary>
  private const float KeyCapHeight = 22f;
  private const float TrackHeight = 10f;
  /// <summary>
  /// Pushes the track below the value caption; the cap caption then sits at y + TrackTop +
  /// TrackHeight + 2, that is y+34.
  /// </summary>
  private const float TrackTop = 22f;

  /// <summary>
  /// Shared by every rectangle drawn here, so each draw sets size, position, fill and outline
  /// first; Panel never sets Rotation, which is why the slash loop puts it back to 0 after each
  /// slash.
  /// </summary>
  private readonly RectangleShape _rect = new();
  private readonly TextLabel _label;
  private readonly TextLabel _sub;
  private readonly TextLabel _key;
  /// <summary>
  /// Also used to measure text: callers set Value and read GlobalBounds.Width before a Caption call
  /// overwrites the label.
  /// </summary>
  private readonly TextLabel _small;
  private Vector2f _mouse;

  /// <summary>
  /// Enabled buttons drawn this frame, in draw order, each with the rectangle it occupied.
  /// </summary>
  internal readonly System.Collections.Generic.List<(string Id, FloatRect Bounds)> Hits = new();
  internal readonly System.Collections.Generic.List<TraitBarHit> TraitBars = new();

  public UiWidgets()
  {
    _label = new(GameAssets.MediumFont, 17);
    _sub = new(GameAssets.MainFont, 13);
    _key = new(GameAssets.MediumFont, 12);
    _small = new(GameAssets.MediumFont, 12);
  }

  internal Vector2f Mouse => _mouse;

  /// <summary>Call once per frame with the mouse already mapped into UI space.</summary>
  internal void BeginFrame(Vector2f mouseUi, float uiScale)
  {
    _mouse = mouseUi;
    Hits.Clear();
    TraitBars.Clear();
    // The base sizes must match those passed in the constructor.
    UiText.Crisp(_label, 17, uiScale);
    UiText.Crisp(_sub, 13, uiScale);
    UiText.Crisp(_key, 12, uiScale);
    UiText.Crisp(_small, 12, uiScale);
  }

  internal void Button(UiButton button, float x, float y, float w, Color accent) =>
      DrawButton(button, x, y, w, ButtonHeight, accent);

  internal void Toggle(UiButton button, float x, float y, float w, Color accent) =>
      DrawButton(button, x, y, w, ToggleHeight, accent);

  /// <summary>
  /// When outline is null no outline is drawn, whatever thickness is passed.
  /// </summary>
  internal void Panel(float x, float y, float w, float h, Color fill, Color? outline = null, float thickness = 1f)
  {
    _rect.Size = new Vector2f(w, h);
    _rect.Position = new Vector2f(x, y);
    _rect.FillColor = fill;
    _rect.OutlineColor = outline ?? Color.Transparent;
    _rect.OutlineThickness = outline is null ? 0 : thickness;
    TalvoVia.Game.ActiveGame.Window.Draw(_rect);
  }

  internal float Caption(float x, float y, string text, Color color)
  {
    _small.Value = text;
    _small.Color = color;
    _small.Position = new Vector2f(x, y);
    _small.Draw();
    _small.Position = new Vector2f(0, 0);
    // Returns the drawn text's width so callers can lay out the next item.
    return _small.GlobalBounds.Width;
  }

  /// <summary>Filled labelled pill without an action; returns its width.</summary>
  internal float Pill(float x, float y, string text, Color fill, Color textColor)
  {
    _small.Value = text;
    _small.Position = new Vector2f(0, 0);
    // The text gets 9 px of padding on each side, matching x + 9 below; 40 px of text gives a 58
    // px pill.
    float width = _small.GlobalBounds.Width + 18;
    Panel(x, y, width, 22, fill);
    _small.Color = textColor;
    _small.Position = new Vector2f(x + 9, y + 4);
    _small.Draw();
    return width;
  }

  internal void TraitBar(string id, float x, float y, float w, int value, int cap, int step,
      Color accent, bool focused)
  {
    FloatRect track = new(x, y + TrackTop, w, TrackHeight);
    FloatRect hit = new(x - 6, y, w + 12, TraitBarHeight);
    bool hovered = hit.Contains(_mouse.X, _mouse.Y);

    // With w = 200 and cap = 60, capX is x + 120; a value of 150 clamps to 100, so fillX is x +
    // 200.
    float capX = x + w * Math.Clamp(cap, 0, 100) / 100f;
    float fillX = x + w * Math.Clamp(value, 0, 100) / 100f;

    // Framed track.
    Panel(track.Left, track.Top, track.Width, track.Height, UiTheme.SurfaceRaised,
        focused ? accent : UiTheme.Outline);

    if (cap < 100)
    {
      // Locked region from the cap to the end of the track, hatched with slashes.
      Panel(capX, track.Top, x + w - capX, track.Height, new Color(8, 10, 14, 200));
      // Slashes start 3 px right of the cap, repeat every 7 px and stop 2 px before the track end.
      for (float slash = capX + 3; slash < x + w - 2; slash += 7)
      {
        _rect.Size = new Vector2f(2, track.Height + 2);
        _rect.Position = new Vector2f(slash, track.Top - 1);
        _rect.Rotation = 28;
        _rect.FillColor = new(70, 80, 96, 150);
        _rect.OutlineThickness = 0;
        TalvoVia.Game.ActiveGame.Window.Draw(_rect);
        _rect.Rotation = 0;
      }
    }

    // Accent fill up to the current value.
    if (fillX > x) Panel(x, track.Top, fillX - x, track.Height, accent);

    // Step ticks for discrete values such as generations.
    int ticks = Math.Max(1, step);
    // With step 25, ticks appear at 25, 50 and 75; a step of 0 or less becomes 1 and gives 99
    // ticks. Ticks at or below value are drawn darker so they read on the fill.
    for (int i = ticks; i < 100; i += ticks)
    {
      float tx = x + w * i / 100f;
      Panel(tx, track.Top + 2, 1, track.Height - 4,
          i <= value ? new Color(0, 0, 0, 70) : new Color(160, 176, 200, 60));
    }

    // Cap: bright vertical line plus legible percentage, so the limit never has to be
    // inferred from the eye alone.
    if (cap < 100)
    {
      Panel(capX - 1, track.Top - 5, 2, track.Height + 10, UiTheme.Attention);
      string capText = $"max {cap} %";
      _small.Value = capText;
      _small.Position = new Vector2f(0, 0);
      float capTextW = _small.GlobalBounds.Width;
      // Shifted left when needed so the caption never runs past the track's right end.
      Caption(Math.Min(capX + 4, x + w - capTextW), y + TrackTop + TrackHeight + 2,
          capText, UiTheme.Attention);
    }

    DrawMilestones(x, track.Top, w, track.Height, value, cap, accent, labels: false);

    // Thumb at the current value.
    float thumbHalf = 5f;
    Panel(fillX - thumbHalf, track.Top - 4, thumbHalf * 2, track.Height + 8,
        hovered || focused ? UiTheme.Text : new Color(210, 218, 230),
        accent, focused ? 2f : 1f);

    // Any value of 0 or below reads "+0 %", and its thumb sits at the track start because fillX is
    // clamped.
    string valueText = value > 0 ? $"+{value} %" : "+0 %";
    _small.Value = valueText;
    _small.Position = new Vector2f(0, 0);
    float valueW = _small.GlobalBounds.Width;
    // Centred on the thumb but kept within 4 px of the track ends; with w = 200, valueW = 30 and
    // fillX = x + 195, the centred x + 180 is limited to x + 174.
    float valueX = Math.Clamp(fillX - valueW * 0.5f, x - 4, x + w - valueW + 4);
    Caption(valueX, y + 2, valueText, value > 0 ? UiTheme.Text : UiTheme.TextMuted);

    // The hit rectangle is 6 px wider on each side than the track and TraitBarHeight tall.
    TraitBars.Add(new(id, track, hit));
  }

  /// <summary>Read-only opportunity meter for the victory analysis.</summary>
  internal void Meter(float x, float y, float w, float h, float valuePercent,
      int minimumPercent, bool met)
  {
    // Sets the colour of the fill, the minimum line and its caption.
    Color need = met ? UiTheme.Success : UiTheme.Attention;
    Panel(x, y, w, h, UiTheme.SurfaceRaised, UiTheme.Outline);
    float fillW = w * Math.Clamp(valuePercent, 0, 100) / 100f;
    if (fillW > 0) Panel(x, y, fillW, h, ArenaPalette.WithAlpha(need, 210));
    // A cap of 100 means no milestone is drawn locked here; labels are on, unlike on trait bars.
    DrawMilestones(x, y, w, h, valuePercent, 100, UiTheme.Success, labels: true);
    float minX = x + w * Math.Clamp(minimumPercent, 0, 100) / 100f;
    Panel(minX - 1.5f, y - 6, 3, h + 12, need);
    string minText = $"min {minimumPercent} %";
    _small.Value = minText;
    _small.Position = new Vector2f(0, 0);
    float minW = _small.GlobalBounds.Width;
    // Placed at y + h + 24, below the milestone labels at y + h + 6, and kept inside the meter's
    // width.
    Caption(Math.Clamp(minX - minW * 0.5f, x, x + w - minW), y + h + 24, minText, need);
  }

  /// <summary>
  /// Marks the difficulty milestones (1/2/3) on a track. A mark on a locked band is drawn
  /// muted, so a milestone the current ceiling cannot reach never reads as achievable.
  /// </summary>
  private void DrawMilestones(float x, float y, float w, float h, float value, int cap,
      Color accent, bool labels)
  {
    for (int step = 1; step <= 3; step++)
    {
      float fraction = DifficultyMilestones.Fraction(step);
      float mx = x + (w * fraction);
      bool reached = DifficultyMilestones.Reached(value, step);
      // Locked beats reached: with cap 40, any milestone whose fraction is above 0.4 is drawn
      // disabled even when the value reaches it.
      bool locked = cap / 100f < fraction;
      Color mark = locked ? UiTheme.TextDisabled
          : reached ? accent : UiTheme.TextMuted;
      Panel(mx - 2, y - 5, 4, h + 10, mark);
      Panel(mx - 4, y - 7, 8, 3, mark);
      // The third label is shifted 25 px left instead of 10.
      if (labels) Caption(mx - (step == 3 ? 25 : 10), y + h + 6, $"{step}/3", mark);
    }
  }

  private void DrawButton(UiButton button, float x, float y, float w, float h, Color accent)
  {
    bool on = button.Enabled;
    // A disabled button never shows hover.
    bool hovered = on && new FloatRect(x, y, w, h).Contains(_mouse.X, _mouse.Y);
    // Committed choices (primary or selected) fill with their own "selected" state,
    // separate from hover. Disabled ignores the flags, so a committed
    // choice locked for the rest of the run cannot read as actionable.
    bool committed = on && (button.Primary || button.Selected);

    _rect.Size = new Vector2f(w, h);
    _rect.Position = new Vector2f(x, y);
    // Disabled wins; otherwise hover and committed each switch between plain and primary fills.
    _rect.FillColor = !on ? UiTheme.ButtonDisabled
        : hovered ? (committed ? UiTheme.ButtonPrimaryHover : UiTheme.ButtonHover)
        : (committed ? UiTheme.ButtonPrimary : UiTheme.ButtonFill);
    _rect.OutlineColor = committed ? accent : ArenaPalette.WithAlpha(UiTheme.Outline, on ? (byte)220 : (byte)90);
    _rect.OutlineThickness = committed ? 1.5f : 1f;
    TalvoVia.Game.ActiveGame.Window.Draw(_rect);

    // Accent stripe makes the resting button legible without needing the hover state.
    if (on) Panel(x + 4, y + 4, 3, h - 8, committed ? accent : UiTheme.Outline);

    float textX = x + 16;
    // DisabledReason takes precedence over SubLabel whenever it is non-null, even on an enabled
    // button.
    string sub = button.DisabledReason ?? button.SubLabel;
    _label.Value = button.Label;
    _label.Color = on ? UiTheme.Text : UiTheme.TextDisabled;
    if (sub is not null)
    {
      _label.Position = new Vector2f(textX, y + 6);
      _label.Draw();
      _sub.Value = sub;
      _sub.Color = on ? UiTheme.TextMuted : UiTheme.TextDisabled;
      _sub.Position = new Vector2f(textX, y + h - 20);
      _sub.Draw();
    }
    else
    {
      // Centres a line of about 20 px; with ButtonHeight 48 the label sits at y + 14.
      _label.Position = new Vector2f(textX, y + (h - 20) * 0.5f);
      _label.Draw();
    }

    if (button.KeyCap is { } key)
      DrawKeyCap(x + w, y + (h - KeyCapHeight) * 0.5f, key, on, accent);

    // Only enabled buttons are registered, so a disabled one can never be hit.
    if (on) Hits.Add((button.Id, new(x, y, w, h)));
  }

  private void DrawKeyCap(float rightX, float y, string text, bool enabled, Color accent)
  {
    _key.Value = text;
    _key.Position = new Vector2f(0, 0);
    float width = _key.GlobalBounds.Width + 14;
    Panel(rightX - width - 10, y, width, 22, new Color(8, 12, 20, 160),
        enabled ? accent : UiTheme.TextDisabled);
    _key.Color = enabled ? accent : UiTheme.TextDisabled;
    _key.Position = new Vector2f(rightX - width - 3, y + 4);
    _key.Draw();
  }
}
