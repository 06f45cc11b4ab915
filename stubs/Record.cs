// The stand-ins' record of what would be drawn and played, in place of a screen and speakers: batches begun (their
// BlendState), sprites drawn (Drawn), vertex strips drawn (Strip) and clips played (FMOD.Channel).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Stubs;

public static class Record {
	public static readonly List<object> Entries = [];
}

public record Drawn(string Texture, Rectangle Clip, Vector2 Position, Vector2 Origin, Color Color, Vector2 Scale, float Rotation);

public record Strip(string? Texture, VertexPositionColorTexture[] Vertices) {
	public override string ToString() => $"Strip {{ Texture = {Texture}, Vertices = {Vertices.Length} }}";
}
