/*
 * Immutable value bundling a light's position, radius, color, and optional intensity, falloff and
 * glow settings.
 */
using SFML.Graphics;
using SFML.System;

namespace TalvoVia;

public readonly record struct Light(
    Vector2f Position,
    float Radius,
    Color Color,
    float Intensity = 1f,
    float Falloff = 0f,
    float GlowRadius = 0f,
    Color? GlowColor = null);
