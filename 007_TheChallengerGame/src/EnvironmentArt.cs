using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TalvoVia;
using SFML.Graphics;
using SFML.System;

namespace TheChallenger.Game
{
	/// <summary>
	/// The environment's painted atlas. A floor piece is a *tile* — repeated across its surface —
	/// and decals are drawn as alpha-blended sprites.
	/// </summary>
	public sealed class EnvironmentArt
	{
		private readonly Dictionary<string, (Texture Texture, Vector2f Origin)> _pieces =
			new(StringComparer.Ordinal);

		private EnvironmentArt()
		{
			// Reads the data synchronously in the constructor. A missing file or property throws
			// from the type's static Shared initializer.
			var resources = Path.Combine(AppContext.BaseDirectory, ".Resources");
			var json = File.ReadAllText(Path.Combine(resources, ".Data", "rig-sprite-kits.json"));
			using var document = JsonDocument.Parse(json);
			var root = document.RootElement;
			// Without an "environment" section the atlas stays empty, and Tile and Decal then draw
			// nothing.
			if (!root.TryGetProperty("environment", out var environment))
			{
				return;
			}
			var atlas = Path.Combine(resources, ".Images", root.GetProperty("atlas").GetString());
			foreach (var property in environment.EnumerateObject())
			{
				var piece = property.Value;
				var region = new IntRect(
					piece.GetProperty("x").GetInt32(), piece.GetProperty("y").GetInt32(),
					piece.GetProperty("width").GetInt32(), piece.GetProperty("height").GetInt32());
				// Repeated: one painted piece tiles a whole floor. Smooth: magnifying never blocks.
				var texture = new Texture(atlas, region) { Repeated = true, Smooth = true };
				// A duplicate piece name overwrites the earlier one. The origin is later used as
				// the decal's rotation pivot.
				_pieces[property.Name] = (texture, new Vector2f(
					piece.GetProperty("originX").GetSingle(),
					piece.GetProperty("originY").GetSingle()));
			}
		}

		/// <summary>
		/// Paint one floor piece across a quad: the atlas image repeated over the quad's size.
		/// </summary>
		public void Tile(RectangleShape shape, string key)
		{
			if (!_pieces.TryGetValue(key, out var piece))
			{
				return;
			}
			// The quad's local size is the texture rect, so the piece repeats across it.
			shape.Texture = piece.Texture;
			// The rect is at least 1×1, because a zero-size rect would show no texture.
			shape.TextureRect = new IntRect(0, 0,
				Math.Max(1, (int)shape.Size.X), Math.Max(1, (int)shape.Size.Y));
		}

		/// <summary>
		/// One alpha-blended decal: scaled to <paramref name="width"/>, rotated and tinted.
		/// </summary>
		public void Decal(string key, Vector2f position, float width, float rotation, Color tint)
		{
			if (!_pieces.TryGetValue(key, out var piece))
			{
				return;
			}
			using var sprite = new Sprite(piece.Texture)
			{
				Position = position,
				Origin = piece.Origin,
				Rotation = rotation,
				Color = tint,
				Scale = new Vector2f(
					width / piece.Texture.Size.X, width / piece.Texture.Size.X)
			};
			// Draws straight to the active game's target, so it must run while that target is
			// being drawn.
			TalvoVia.Game.ActiveGame.Target.Draw(sprite);
		}

		/// <summary>
		/// The floor piece for a level: moss, grass or earth for some levels, stone otherwise.
		/// </summary>
		public static string FloorFor(int level) => level switch
		{
			2 or 5 => "moss",
			7 => "grass",
			1 or 3 or 10 => "earth",
			_ => "stone"
		};

		/// <summary>
		/// Built on first use of the type, so the atlas loads then and not at startup.
		/// </summary>
		public static EnvironmentArt Shared { get; } = new();
	}
}
