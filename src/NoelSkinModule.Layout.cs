namespace NoelSkin;

public partial class NoelSkinModule {
	/// <summary>
	/// The skin's numbers and names. "whose" is the variant that must be worn: worn, friends or alice.
	/// </summary>
	private static class Layout {
		// Solid swatches in the tentacle sheet's free part, right of the 120-wide arm strips: x, y, width, height
		public static readonly int[] Rim = [128, 8, 8, 8];
		public static readonly int[] White = [144, 8, 8, 8];

		// The marks' shading, r, g, b from 0 to 1, times the strand's tint
		public static readonly float[] Shadow = [.55f, .45f, .6f];

		// Light from the upper left
		public static readonly float[] LightDir = [-1, -1];

		// Brightness by tentacle layer, back to front
		public static readonly float[] Light = [.6f, .8f, 1f];

		// Per strand in turn, each mark: { along 0..1, across -1..1, size times half-width, length to width, turn in
		// radians, filled when > 0 }
		public static readonly float[][][] Marks = [
			[[.25f, 0, .7f, 1.6f, 0, 1], [.55f, .3f, .5f, 1.2f, .4f, 0]],
			[[.35f, -.2f, .6f, 1.4f, -.3f, 1]],
			[[.2f, .2f, .5f, 1, .8f, 0], [.5f, -.1f, .6f, 1.5f, 0, 1]]
		];

		// Start time of each death frame, in seconds from the burst
		public static readonly float[] ForestLordDeadAt = [0, .1f, .2f, .35f, .5f];

		// Top-left of each part, from the eye's position
		public static readonly int[] ForestLordBack = [-48, -72];
		public static readonly int[] ForestLordFront = [-48, -24];

		// { portrait, cue, whose }
		public static readonly string[][] Voices = [["madeline", "noel", "worn"], ["badeline", "alice", "alice"]];

		// { dialog key, whose, language id, text, replacement }
		public static readonly string[][] Lines = [["CH6_REFLECT_AFTER", "worn", "english", "my hair", "my ribbon"]];

		// { name key, whose, language id, replacement }
		public static readonly string[][] Names = [
			["MADELINE", "worn", "english", "Noel"],
			["BADELINE", "alice", "english", "{#ff3344}Alice{#}"],
			["THEO", "friends", "english", "{~}Theo{/~}"]
		];

		// { language id, name }; the first serves languages without one
		public static readonly string[][] PlayerName = [["english", "Noel"], ["japanese", "ノエル"]];

		// Sprite-id groups; the first id is the one whose map path counts
		public static readonly string[][] MapsOwn = [["theo_crystal"], ["badeline_boss", "badeline_projectile"]];

		// Atlas path prefixes of the sprites kept off the bloom
		public static readonly string[] Dim = ["characters/badeline/"];

		// DrawFlower's keyframes, 24 a row: row 0 scale, row 1 rotation in radians
		public static readonly float[] Flower = [
			1, 1.02f, 1.05f, 1.08f, 1.1f, 1.08f, 1.05f, 1.02f, 1, .98f, .96f, .95f, .96f, .98f, 1, 1.02f, 1.04f, 1.05f, 1.04f, 1.02f, 1, .99f, .98f, .99f,
			0, .02f, .04f, .06f, .08f, .06f, .04f, .02f, 0, -.02f, -.04f, -.06f, -.08f, -.06f, -.04f, -.02f, 0, .01f, .02f, .01f, 0, -.01f, -.02f, -.01f
		];
	}
}
