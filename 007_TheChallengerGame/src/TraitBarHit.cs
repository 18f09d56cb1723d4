/*
 * Pairs a string id with two SFML rectangles, a track and a hit area.
 */
using SFML.Graphics;

namespace TheChallenger.Game;

internal readonly record struct TraitBarHit(string Id, FloatRect Track, FloatRect Hit);
