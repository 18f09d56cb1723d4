// Bloom, LightingLayer and Material write Glsl.Vec2/Vec3/Vec4 under `using SFML.Graphics;`, which does not import the nested namespace.
global using Glsl = SFML.Graphics.Glsl;
