/*
 * Restyles parts of Celeste through Everest and MonoMod hooks whenever the player's selected skin,
 * read by reflection from the skin helper module, starts with certain prefixes. Load installs
 * every hook and Unload removes them. Most hooks call the game's method first, then check Worn,
 * Friends or Alice and whether the needed texture exists before swapping images, tinting shared
 * particle types, redrawing reflection tentacles as a custom vertex mesh, clearing bloom under the
 * player, rewriting dialog or playing voice clips through FMOD as text is revealed. Shared static
 * caches hold original particle colours, loaded sounds, reflection lookups and per-map sprite
 * decisions. The map sprite decisions are tied to the current GFX.SpriteBank instance and are
 * rebuilt when it changes. An IL hook on the helper's GetDefaultSkin lets a map's own sprites win
 * over the skin's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml;
using Celeste;
using FMOD;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using Monocle;
using Mono.Cecil.Cil;
using MethodInfo = System.Reflection.MethodInfo;
using BindingFlags = System.Reflection.BindingFlags;
using FieldInfo = System.Reflection.FieldInfo;
using PropertyInfo = System.Reflection.PropertyInfo;
using Logger = Celeste.Mod.Logger;
using LogLevel = Celeste.Mod.LogLevel;
using EverestModule = Celeste.Mod.EverestModule;
using Everest = Celeste.Mod.Everest;

namespace NoelSkin;

public partial class NoelSkinModule : EverestModule {
	/// <summary>
	/// Reflection flags for the game's private instance fields. GetField returns null when a name
	/// is missing, so most uses go through ?. and the related effect is simply skipped.
	/// </summary>
	private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
	/// <summary>
	/// Alpha drawn into the bloom mask over the player. With ClearMask the destination alpha
	/// becomes dst × (1 − 0.5), so a mask value of 1 under the player drops to 0.5.
	/// </summary>
	private const float BloomOnNoel = 0.5f;
	/// <summary>
	/// Target on-screen size for a file-select portrait. The scale is this divided by the sprite
	/// source's size attribute, for example 200 / 160 = 1.25.
	/// </summary>
	private const float SlotPortraitSize = 200f;

	/// <summary>
	/// Set after the first failed playSound so the warning is logged only once.
	/// </summary>
	private static bool playFailed;
	/// <summary>
	/// The last tint state applied to each particle group, so Tint runs only when Friends() or
	/// MapShows flips.
	/// </summary>
	private static bool herTinted;
	private static bool bossTinted;
	/// <summary>
	/// Cached by ??=. While the module is not installed this stays null and the search runs again
	/// on every call.
	/// </summary>
	private static EverestModule? smh;
	private static ILHook? defaultSkin;
	/// <summary>
	/// The sprite bank that mapDraws and mapShows were built against. A new bank instance makes
	/// both stale.
	/// </summary>
	private static SpriteBank? mapBank;

	/// <summary>
	/// Private fields of game types read and written by the hooks below. The TentaclesCreate hook
	/// checks the four tentacle fields for null before it creates a mesh.
	/// </summary>
	private static readonly FieldInfo TentacleVertices = typeof(ReflectionTentacles).GetField("vertices", Private);
	private static readonly FieldInfo TentacleVertexCount = typeof(ReflectionTentacles).GetField("vertexCount", Private);
	private static readonly FieldInfo TentacleArms = typeof(ReflectionTentacles).GetField("arms", Private);
	private static readonly FieldInfo TentacleFillers = typeof(ReflectionTentacles).GetField("fillers", Private);

	private static readonly FieldInfo ShotSprite = typeof(FinalBossShot).GetField("sprite", Private);
	private static readonly FieldInfo ShotSpeed = typeof(FinalBossShot).GetField("speed", Private);

	private static readonly FieldInfo BoostStretch = typeof(BadelineBoost).GetField("stretch", Private);

	private static readonly FieldInfo Ch6Spinning = typeof(CS06_StarJumpEnd).GetField("charactersSpinning", Private);
	private static readonly FieldInfo Ch7Spinning = typeof(CS07_Ascend).GetField("spinning", Private);

	/// <summary>
	/// Weak tables, so an entry goes away with its entity and needs no explicit cleanup.
	/// </summary>
	private static readonly ConditionalWeakTable<ReflectionTentacles, TentacleMesh> TentacleMeshes = new();
	/// <summary>
	/// The depth a dummy had before DummyUpdate overrode it, boxed so it can be stored as a
	/// weak-table value.
	/// </summary>
	private static readonly ConditionalWeakTable<BadelineDummy, StrongBox<int>> OwnDepth = new();

	private static readonly FieldInfo PedestalSprite = typeof(TheoCrystalPedestal).GetField("sprite", Private | BindingFlags.Public);
	private static readonly FieldInfo CryingWhite = typeof(NPC06_Badeline_Crying).GetField("white", Private | BindingFlags.Public);
	private static readonly FieldInfo EyePupil = typeof(TempleBigEyeball).GetField("pupil", Private | BindingFlags.Public);
	private static readonly FieldInfo EyeBursting = typeof(TempleBigEyeball).GetField("bursting", Private);

	// Writes alpha only, clearing the bloom mask under what it draws
	private static readonly BlendState ClearMask = new() {
		ColorWriteChannels = ColorWriteChannels.Alpha,
		AlphaBlendFunction = BlendFunction.Add,
		AlphaSourceBlend = Blend.Zero,
		AlphaDestinationBlend = Blend.InverseSourceAlpha,
		ColorBlendFunction = BlendFunction.Add,
		ColorSourceBlend = Blend.Zero,
		ColorDestinationBlend = Blend.One
	};

	private static readonly Color ParticleRed = Calc.HexToColor("ff3344");
	private static readonly Color ParticleBlack = Calc.HexToColor("140b0d");
	/// <summary>
	/// Each particle type's colours as first seen. Captured only once, so a repeated Tint(true)
	/// never saves the red as the original.
	/// </summary>
	private static readonly Dictionary<ParticleType, (Color, Color, ParticleType.ColorModes)> ParticleOwn = new();
	/// <summary>
	/// Per-type cache of the SelectedPlayerSkin property. A null value is cached too, so a type
	/// without the property is looked up only once.
	/// </summary>
	private static readonly Dictionary<Type, PropertyInfo?> SkinProperty = new();
	/// <summary>
	/// Sprite id → the map's own sprite path. Filled only for ids whose path in the map XML differs
	/// from the bank's first source.
	/// </summary>
	private static readonly Dictionary<string, string> mapDraws = new();
	/// <summary>
	/// Per id, whether GetDefaultSkin last chose the map's sprite over the skin's. Read by
	/// MapShows.
	/// </summary>
	private static readonly Dictionary<string, bool> mapShows = new();

	public override void Load() {
		On.Celeste.ReflectionTentacles.Create += TentaclesCreate;
		On.Celeste.ReflectionTentacles.Render += TentaclesRender;
		On.Celeste.FinalBossShot.Update += ShotUpdate;
		On.Celeste.BadelineBoost.Awake += BoostAwake;
		On.Celeste.BadelineDummy.Update += DummyUpdate;
		IL.Celeste.BloomRenderer.Apply += BloomApply;
		On.Celeste.Level.Update += LevelUpdate;
		On.Celeste.FinalBoss.OnPlayer += BossOnPlayer;
		On.Celeste.TheoCrystalPedestal.ctor += PedestalCtor;
		On.Celeste.NPC06_Badeline_Crying.ctor += CryingCtor;
		On.Celeste.TempleBigEyeball.ctor += EyeballCtor;
		On.Celeste.TempleBigEyeball.Render += EyeballRender;
		On.Monocle.Entity.Added += EntityAdded;
		On.Celeste.Textbox.Update += TextboxUpdate;
		On.Celeste.MiniTextbox.Update += MiniTextboxUpdate;
		On.Celeste.Dialog.Get += DialogGet;
		On.Celeste.Dialog.Clean += DialogClean;
		On.Celeste.OuiFileSelectSlot.Setup += SlotSetup;
		// The helper module is optional. If it is absent, resprite and getDefault are null and
		// only a warning is logged.
		try {
			Type? resprite = SkinModHelper()?.GetType().Assembly.GetType("Celeste.Mod.SkinModHelper.RespriteBankModule");
			MethodInfo? getDefault = resprite?.GetMethod("GetDefaultSkin", Private | BindingFlags.Public, null, new[] { typeof(string), typeof(string) }, null);
			// The IL hook's delegate takes the returned string off the stack, so it is attached
			// only when the return type matches.
			if (getDefault?.ReturnType == typeof(string)) {
				defaultSkin = new ILHook(getDefault, LeaveMapsOwn);
			} else {
				Logger.Log(LogLevel.Warn, "NoelSkin", "SkinModHelperPlus's RespriteBankModule.GetDefaultSkin(id, choice) not found: maps' own Theo is covered by the skin's");
			}
		} catch (Exception e) {
			Logger.Log(LogLevel.Warn, "NoelSkin", $"maps' own Theo: no hook on SkinModHelperPlus ({e.Message})");
		}
	}

	public override void Unload() {
		// The IL hook is disposed and nulled so a later Load can attach it again.
		defaultSkin?.Dispose();
		defaultSkin = null;
		On.Celeste.ReflectionTentacles.Create -= TentaclesCreate;
		On.Celeste.ReflectionTentacles.Render -= TentaclesRender;
		On.Celeste.FinalBossShot.Update -= ShotUpdate;
		On.Celeste.BadelineBoost.Awake -= BoostAwake;
		On.Celeste.BadelineDummy.Update -= DummyUpdate;
		IL.Celeste.BloomRenderer.Apply -= BloomApply;
		On.Celeste.Level.Update -= LevelUpdate;
		On.Celeste.FinalBoss.OnPlayer -= BossOnPlayer;
		On.Celeste.TheoCrystalPedestal.ctor -= PedestalCtor;
		On.Celeste.NPC06_Badeline_Crying.ctor -= CryingCtor;
		On.Celeste.TempleBigEyeball.ctor -= EyeballCtor;
		On.Celeste.TempleBigEyeball.Render -= EyeballRender;
		On.Monocle.Entity.Added -= EntityAdded;
		On.Celeste.Textbox.Update -= TextboxUpdate;
		On.Celeste.MiniTextbox.Update -= MiniTextboxUpdate;
		On.Celeste.Dialog.Get -= DialogGet;
		On.Celeste.Dialog.Clean -= DialogClean;
		On.Celeste.OuiFileSelectSlot.Setup -= SlotSetup;
		// Restores every particle type's saved colours. This is needed because the particle types
		// are shared game statics that would otherwise stay red after unloading.
		TintParticles(false, false);
		// Releases the FMOD samples and empties the cache, so a reload creates them fresh from the
		// same low-level system.
		foreach (Sound sound in VoiceSounds.Values) {
			sound?.release();
		}

		VoiceSounds.Clear();
	}

	/// <summary>
	/// Rebuilds a tentacle's whole vertex list each frame from the game's own vertices. It copies
	/// the root quad, adds a lit rim and a shaded rim along each segment, redraws the segments with
	/// UVs that may be mirrored, then stamps pixel-sized marks. The vertex buffer grows by doubling
	/// and is never shrunk.
	/// </summary>
	private sealed class TentacleMesh {
		private const int Quad = 6; // verts per segment: two triangles
		private const int PerStrand = 66; // 1 root & 10 strand sections

		public readonly MTexture Sheet;
		public int Count;
		private readonly Color tint;
		private readonly Color shadowRim;
		private readonly Color shade;
		private readonly Vector2 rimUV, whiteUV;
		private readonly Vector2 light;

		/// <summary>
		/// Initial capacity only. Put doubles the array when it is full.
		/// </summary>
		public VertexPositionColorTexture[] Vertices = new VertexPositionColorTexture[4096];
		/// <summary>
		/// Centre and half-width of the 11 cross sections: index 0 is the root and 1–10 are the
		/// segments. Mark interpolates between neighbouring entries.
		/// </summary>
		private readonly Vector2[] mid = new Vector2[11];
		private readonly float[] half = new float[11];
		/// <summary>
		/// Pixel sets keyed by Key(x, y), reused and cleared for each mark.
		/// </summary>
		private readonly HashSet<long> white = [], shadow = [], outline = [];

		public TentacleMesh(MTexture sheet, Color tint) {
			Sheet = sheet;
			this.tint = tint;
			shadowRim = Dim(tint, .5f);
			// The shadow colour is Layout.Shadow scaled channel by channel by the tint. The rim
			// shadow is the tint at half brightness.
			shade = new Color(Layout.Shadow[0] * tint.R / 255f, Layout.Shadow[1] * tint.G / 255f, Layout.Shadow[2] * tint.B / 255f);
			var tex = sheet.Texture.Texture_Safe;
			var clip = sheet.ClipRect;
			rimUV = UV(Layout.Rim);
			whiteUV = UV(Layout.White);
			// Centre texel of a Layout rect read as x, y, width, height relative to the sheet's
			// clip, normalised by the texture size. For clip.X 0, r {4,0,2,2} and a width of 256,
			// u is (0 + 4 + 1) / 256.
			Vector2 UV(int[] r) => new((clip.X + r[0] + r[2] / 2f) / tex.Width, (clip.Y + r[1] + r[3] / 2f) / tex.Height);
			light = Vector2.Normalize(new Vector2(Layout.LightDir[0], Layout.LightDir[1]));
		}

		public void Build(VertexPositionColorTexture[] src, int count) {
			// Count is reset so each Build starts empty. Callers read Count afterwards to know how
			// many vertices to draw.
			Count = 0;
			// Only whole strands are built. A count of 140 gives 2 strands (132 vertices) and the
			// remaining 8 are ignored.
			for (int strand = 0; strand < count / PerStrand; strand++) {
				int at = strand * PerStrand;
				// The base's root/first-segment geometry, tinted whole
				for (int v = 0; v < Quad; v++) {
					Put(src[at + v].Position, src[at + v].TextureCoordinate, tint);
				}

				// The axis runs between vertices 1 and 5 of the first segment quad. Its direction
				// d is the offset used for the rims, and its length gives half[0].
				Vector2 axis = P(src, at + Quad + 5) - P(src, at + Quad + 1);
				// A zero-length axis would make Normalize return NaN, so UnitY stands in for it.
				Vector2 d = axis.LengthSquared() > 0 ? Vector2.Normalize(axis) : Vector2.UnitY;
				// When −d points away from the light, the lit and shaded colours swap, so the
				// brighter rim always faces Layout.LightDir.
				bool flip = Vector2.Dot(-d, light) < 0;
				mid[0] = (P(src, at + Quad + 1) + P(src, at + Quad + 5)) / 2;
				half[0] = axis.Length() / 2;
				var lit = tint;
				var shaded = shadowRim;
				if (flip) {
					(shaded, lit) = (lit, shaded);
				}

				for (int k = 1; k <= 10; k++) {
					int v = at + k * Quad;
					var tl = P(src, v);
					var tr = P(src, v + 1);
					var br = P(src, v + 2);
					var bl = P(src, v + 5);
					mid[k] = (tl + br) / 2;
					half[k] = (br - tl).Length() / 2;
					var o = Vector2.Zero;
					// Only the tip segment gets the offset o, which points from the tr/bl midpoint
					// to the tl/br midpoint. The check skips Normalize when the two midpoints
					// coincide.
					if (k == 10 && (mid[k] - (tr + bl) / 2).LengthSquared() > 0)
						o = Vector2.Normalize(mid[k] - (tr + bl) / 2);
					// First-segment rims fade to 35% at their tr and br corners. For example, a
					// channel of 200 becomes 70.
					float s = k == 1 ? .35f : 1;
					var c1 = Dim(lit, s);
					var c2 = Dim(shaded, s);
					// One rim along the tl–tr edge spans −d to +d/2, and the other along br–bl
					// spans −d/2 to +d. Each uses the single rim texel, coloured lit or shaded.
					Corners(tl - d + o, tr - d, tr + d / 2, tl + d / 2 + o, rimUV, rimUV, rimUV, rimUV, lit, c1, c1, lit);
					Corners(br - d / 2 + o, bl - d / 2, bl + d, br + d + o, rimUV, rimUV, rimUV, rimUV, shaded, c2, c2, shaded);
				}

				// The strand's own segments over the rims, mirrored across the strip when flipped
				for (int k = 1; k <= 10; k++) {
					int v = at + k * Quad;
					// The sum of the segment's top and bottom V, so uv.Y = across − uv.Y reflects
					// V within that range. With V values 0.25 and 0.5, across is 0.75 and they
					// swap.
					float across = src[v].TextureCoordinate.Y + src[v + 2].TextureCoordinate.Y;
					for (int j = 0; j < Quad; j++) {
						Vector2 uv = src[v + j].TextureCoordinate;
						if (flip) {
							uv.Y = across - uv.Y;
						}

						Put(src[v + j].Position, uv, tint);
					}
				}

				// Mark sets cycle by strand index, so strand 5 with 2 sets uses set 1.
				foreach (float[] mark in Layout.Marks[strand % Layout.Marks.Length]) {
					Mark(mark, d);
				}
			}
		}

		private void Mark(float[] m, Vector2 n) {
			// m[0] is clamped below 1 so that s + 1 never passes 10. For example, m[0] 0.37 gives
			// u 3.7 and s 3, and the mark sits 70% of the way from mid[3] to mid[4].
			float u = Math.Clamp(m[0], 0f, .999f) * 10;
			int s = (int) u;
			var p = Vector2.Lerp(mid[s], mid[s + 1], u - s);
			var axis = mid[s + 1] - mid[s];
			float h = MathHelper.Lerp(half[s], half[s + 1], u - s);
			// Sections narrower than 3.5 px half-width, or with a degenerate axis, get no mark.
			if (h < 3.5f || axis.LengthSquared() < 1e-8f) {
				return;
			}

			axis.Normalize();
			var across = new Vector2(-axis.Y, axis.X);
			// The across vector is turned toward n (the strand's d), so m[1] offsets toward the
			// same side on every strand.
			if (Vector2.Dot(across, n) < 0) {
				across = -across;
			}

			// f is the half-length along the axis, e = f / m[3] is the half-width, xc = m[1] × 0.8
			// × h is the sideways offset, and inner = h − 1 keeps pixels one unit inside the edge.
			float f = m[2] * h, e = f / m[3], xc = m[1] * .8f * h, inner = h - 1;
			// The shape is squashed across as it moves off centre, with a floor of 0.55. For xc/h
			// 0.6, the factor is √(1 − 0.36) = 0.8.
			float squash = MathF.Max(.55f, MathF.Sqrt(MathF.Max(0, 1 - xc / h * (xc / h))));
			float cos = MathF.Cos(m[4]), sin = MathF.Sin(m[4]);
			Vector2 Corner(float a, float b) {
				return p + axis * (a * cos - b * sin) + across * (xc + (a * sin + b * cos) * squash);
			}
			// Tests whether a pixel centre lies within inner of the strand's centre line, measured
			// across.
			bool On(int x, int y) {
				return MathF.Abs(Vector2.Dot(new Vector2(x + .5f, y + .5f) - p, across)) <= inner;
			}
			white.Clear();
			shadow.Clear();
			outline.Clear();
			// The mark is a diamond outlined by four Bresenham lines between rotated corner
			// points.
			var top = Corner(f, 0);
			var right = Corner(0, e);
			var left = Corner(-f, 0);
			var bottom = Corner(0, -e);
			Line(top, right);
			Line(right, left);
			Line(left, bottom);
			Line(bottom, top);
			foreach (long pos in outline) {
				if (On((int) (pos >> 32), (int) pos)) {
					white.Add(pos);
				}
			}

			// The mark is dropped rather than drawn clipped when under 40% of its outline falls on
			// the strand. For example, 7 of 20 pixels means it is skipped.
			if (white.Count < .4f * outline.Count) {
				return;
			}

			// m[5] > 0 fills a 45%-size inner diamond by testing every pixel centre in its
			// bounding box.
			if (m[5] > 0) {
				float a = .45f * f, b = .45f * e;
				var innerTop = Corner(a, 0);
				var innerRight = Corner(0, b);
				var innerLeft = Corner(-a, 0);
				var innerBottom = Corner(0, -b);
				int minX = (int) MathF.Floor(MathF.Min(MathF.Min(innerTop.X, innerRight.X), MathF.Min(innerLeft.X, innerBottom.X)));
				int maxX = (int) MathF.Floor(MathF.Max(MathF.Max(innerTop.X, innerRight.X), MathF.Max(innerLeft.X, innerBottom.X)));
				int minY = (int) MathF.Floor(MathF.Min(MathF.Min(innerTop.Y, innerRight.Y), MathF.Min(innerLeft.Y, innerBottom.Y)));
				int maxY = (int) MathF.Floor(MathF.Max(MathF.Max(innerTop.Y, innerRight.Y), MathF.Max(innerLeft.Y, innerBottom.Y)));
				for (int y = minY; y <= maxY; y++) {
					for (int x = minX; x <= maxX; x++) {
						if (InQuad(innerTop, innerRight, innerLeft, innerBottom, x + .5f, y + .5f) && On(x, y))
							white.Add(Key(x, y));
					}
				}
			}

			// The drop shadow takes the pixel right of each white pixel when that pixel is not
			// white itself and still lies on the strand.
			foreach (long pos in white) {
				int x = (int) (pos >> 32), y = (int) pos;
				if (!white.Contains(Key(x + 1, y)) && On(x + 1, y))
					shadow.Add(Key(x + 1, y));
			}

			// Shadow pixels are emitted before white ones, so the white pixels come later in the
			// vertex list.
			foreach (long pos in shadow) {
				Pixel(pos, shade);
			}

			foreach (long pos in white) {
				Pixel(pos, tint);
			}
		}

		/// <summary>
		/// Integer Bresenham on floored endpoints. Both endpoints are added to outline.
		/// </summary>
		private void Line(Vector2 from, Vector2 to) {
			int x0 = (int) MathF.Floor(from.X), y0 = (int) MathF.Floor(from.Y);
			int x1 = (int) MathF.Floor(to.X), y1 = (int) MathF.Floor(to.Y);
			int dx = Math.Abs(x1 - x0), dy = Math.Abs(y1 - y0);
			int sx = x1 > x0 ? 1 : -1, sy = y1 > y0 ? 1 : -1;
			int err = dx - dy;
			while (true) {
				outline.Add(Key(x0, y0));
				if (x0 == x1 && y0 == y1) {
					break;
				}

				int doubled = 2 * err;
				if (doubled > -dy) {
					err -= dy;
					x0 += sx;
				}

				if (doubled < dx) {
					err += dx;
					y0 += sy;
				}
			}
		}

		private static bool InQuad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, float px, float py) {
			float i = Side(a, b, px, py), j = Side(b, c, px, py), k = Side(c, d, px, py), l = Side(d, a, px, py);
			// A point is inside when its cross products against all four edges share a sign, so
			// either winding works. Points on an edge count as inside.
			return (i >= 0 && j >= 0 && k >= 0 && l >= 0) || (i <= 0 && j <= 0 && k <= 0 && l <= 0);
		}

		private static float Side(Vector2 a, Vector2 b, float px, float py) {
			return (b.X - a.X) * (py - a.Y) - (b.Y - a.Y) * (px - a.X);
		}

		private static long Key(int x, int y) {
			// x goes in the high 32 bits and y in the low 32 as unsigned, so a negative y cannot
			// sign-extend over x. For example, (−1, 2) becomes 0xFFFFFFFF00000002, and (int)(k >>
			// 32) and (int)k decode it.
			return (long) x << 32 | (uint) y;
		}

		private void Pixel(long k, Color color) {
			float x = (int) (k >> 32), y = (int) k;
			// A 1×1 quad sampling the single white texel, so the colour comes from the vertices.
			Corners(new Vector2(x, y), new Vector2(x + 1, y), new Vector2(x + 1, y + 1), new Vector2(x, y + 1), whiteUV, whiteUV, whiteUV, whiteUV, color, color, color, color);
		}

		private static Vector2 P(VertexPositionColorTexture[] src, int i) {
			return new Vector2(src[i].Position.X, src[i].Position.Y);
		}

		private static Color Dim(Color c, float k) {
			// Scales RGB only. Alpha is kept.
			return new Color((int) (c.R * k), (int) (c.G * k), (int) (c.B * k), c.A);
		}

		private void Put(Vector3 position, Vector2 uv, Color color) {
			// Doubles the capacity when full, so Vertices may be replaced with a larger array
			// between frames.
			if (Count == Vertices.Length) {
				Array.Resize(ref Vertices, Vertices.Length * 2);
			}

			ref var into = ref Vertices[Count++];
			into.Position = position;
			into.TextureCoordinate = uv;
			into.Color = color;
		}

		private void Corners(Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl, Vector2 uvTL, Vector2 uvTR, Vector2 uvBR, Vector2 uvBL, Color cTL, Color cTR, Color cBR, Color cBL) {
			// Two triangles, tl-tr-bl and bl-tr-br, share the tr–bl diagonal.
			Put(new Vector3(tl, 0), uvTL, cTL);
			Put(new Vector3(tr, 0), uvTR, cTR);
			Put(new Vector3(bl, 0), uvBL, cBL);

			Put(new Vector3(bl, 0), uvBL, cBL);
			Put(new Vector3(tr, 0), uvTR, cTR);
			Put(new Vector3(br, 0), uvBR, cBR);
		}
	}

	/// <summary>
	/// Drawn twice for each eyeball: a back copy at depth 150 and a front copy at −10001. Each
	/// draws the current frame at the eyeball's rounded position plus a Layout offset, and switches
	/// to the dead frames once the eyeball's bursting field turns true.
	/// </summary>
	private sealed class ForestLord : Entity {
		private readonly TempleBigEyeball eye;
		private readonly bool front;
		private float burstAt = -1;

		public ForestLord(TempleBigEyeball eye, bool front) {
			this.eye = eye;
			this.front = front;
			Depth = front ? -10001 : 150;
		}

		public override void Update() {
			base.Update();
			// The burst time is recorded once, on the first Update that sees bursting.
			if (burstAt < 0 && EyeBursting?.GetValue(eye) is true) {
				burstAt = Scene.TimeActive;
			}
		}

		public override void Render() {
			string name;
			if (burstAt >= 0) {
				float t = Scene.TimeActive - burstAt;
				// Walks down from the last entry to the last frame whose start time is ≤ t, or to
				// 0. With DeadAt {0, .1, .3} and t .2 it gives 1.
				int i = Layout.ForestLordDeadAt.Length - 1;
				while (i > 0 && Layout.ForestLordDeadAt[i] > t) {
					i--;
				}

				name = (front ? "deadfront" : "dead") + i.ToString("00");
			} else if (front) {
				name = "front";
			} else {
				// The idle loop is 22 frames over 1.8333 s. At 0.9 s, 0.9 / 1.8333 × 22 ≈ 10.8
				// gives frame 10. Min keeps float rounding from reaching 22.
				int frame = (int) (Scene.TimeActive % 1.8333f / 1.8333f * 22);
				name = "idle" + Math.Min(frame, 21).ToString("00");
			}

			var offset = front ? Layout.ForestLordFront : Layout.ForestLordBack;
			// The alternate folder is used only when the Alice skin is selected and that folder
			// has this frame. Otherwise the default folder is used, and a missing frame there
			// draws nothing.
			string path = NoelSkinModule.Alice() && GFX.Game.Has("danger/templeeye/Beltafen/NoelAlice/forestlord/" + name) ? "danger/templeeye/Beltafen/NoelAlice/forestlord/" : "danger/templeeye/Beltafen/Noel/forestlord/";
			if (GFX.Game.Has(path + name)) {
				GFX.Game[path + name]
					.Draw(
						new Vector2(MathF.Round(eye.X) + offset[0], MathF.Round(eye.Y) + offset[1])
					);
			}
		}
	}

	/// <summary>
	/// Per-textbox voicing state. Seen is the character index already voiced, Last is the frame of
	/// the last clip, and Who is the last portrait logged. Who starts at "" so the first update
	/// logs even when the portrait is null.
	/// </summary>
	private sealed class Voicing {
		public int Seen;
		public ulong Last;
		public string? Who = "";
	}

	private static readonly ConditionalWeakTable<Entity, Voicing> Voicings = [];
	private static readonly FieldInfo BoxIndex = typeof(Textbox).GetField("index", Private);
	private static readonly FieldInfo BoxText = typeof(Textbox).GetField("text", Private);
	private static readonly FieldInfo BoxPortrait = typeof(Textbox).GetField("portrait", Private);
	private static readonly FieldInfo BoxTalker = typeof(Textbox).GetField("activeTalker", Private);
	private static readonly FieldInfo SourceInstance = typeof(SoundSource).GetField("instance", Private);

	private static readonly Dictionary<string, Sound?> VoiceSounds = new();
	private static readonly FieldInfo MiniIndex = typeof(MiniTextbox).GetField("index", Private);
	private static readonly FieldInfo MiniText = typeof(MiniTextbox).GetField("text", Private);
	private static readonly FieldInfo MiniPortrait = typeof(MiniTextbox).GetField("portraitData", Private);
	private static readonly FieldInfo MiniTalker = typeof(MiniTextbox).GetField("talkerSfx", Private);
	/// <summary>
	/// Fetched lazily by VoiceSound. PlayVoice does nothing while it is null.
	/// </summary>
	private static FMOD.System? lowLevel;
	private static ChannelGroup? charBus;

	/// <summary>
	/// Layout.Voices entries are read as [portrait, cue, whose]. A portrait matches exactly
	/// (ignoring case), or by prefix when it ends in "_+". The first matching entry decides, and a
	/// cue is returned only if the skin test passes and its sound has loaded.
	/// </summary>
	private static string? Voice(string? portrait) {
		if (portrait == null) {
			return null;
		}

		foreach (string[] voice in Layout.Voices) {
			if (string.Equals(voice[0], portrait, StringComparison.OrdinalIgnoreCase) || portrait.StartsWith(voice[0], StringComparison.OrdinalIgnoreCase) && portrait.EndsWith("_+", StringComparison.Ordinal)) {
				return Wears(voice[2]) && VoiceSound(voice[1]) != null ? voice[1] : null;
			}
		}

		return null;
	}

	private static bool Unvoiced(char c) {
		return c is '\n' or ' ' or '.' or '\u3000' or '・';
	}

	private static void TextboxUpdate(On.Celeste.Textbox.orig_Update orig, Textbox self) {
		// The game's update runs first, so index reflects the characters revealed this frame.
		orig(self);
		Voiced(self, BoxIndex?.GetValue(self), BoxText?.GetValue(self) as FancyText.Text, BoxPortrait?.GetValue(self) as FancyText.Portrait, BoxTalker?.GetValue(self) as SoundSource);
	}

	private static void MiniTextboxUpdate(On.Celeste.MiniTextbox.orig_Update orig, MiniTextbox self) {
		orig(self);
		Voiced(self, MiniIndex?.GetValue(self), MiniText?.GetValue(self) as FancyText.Text, MiniPortrait?.GetValue(self) as FancyText.Portrait, MiniTalker?.GetValue(self) as SoundSource);
	}

	private static void Voiced(Entity box, object? shown, FancyText.Text? text, FancyText.Portrait? portrait, SoundSource? talker) {
		var voicing = Voicings.GetOrCreateValue(box);
		if (shown is not int index) {
			return;
		}

		// An index below Seen means the box started a new page, so counting restarts there.
		if (index < voicing.Seen) {
			voicing.Seen = index;
		}

		string? who = portrait?.Sprite;
		string? cue = Voice(who);
		if (who != voicing.Who) {
			voicing.Who = who;
			Logger.Log(LogLevel.Info, "NoelSkin", $"voice: portrait {who ?? "-"}, skin {Skin() ?? "-"}, worn {Worn()}, friends {Friends()}, cue {cue ?? "-"}");
		}

		// Seen advances even without a cue, so a later voiced portrait does not voice text
		// revealed earlier.
		if (cue == null) {
			voicing.Seen = index;
			return;
		}

		// Her voice replaces the portrait's own talk sound
		if (talker != null && SourceInstance?.GetValue(talker) is EventInstance portraitTalk) {
			portraitTalk.setVolume(0);
		}

		bool spoken = false;
		if (text != null) {
			// Only the newly revealed nodes, bounded by Nodes.Count, are checked. Any voiced
			// character among them triggers a clip.
			for (int i = voicing.Seen; i < index && i < text.Nodes.Count; i++) {
				if (text.Nodes[i] is FancyText.Char ch && !Unvoiced((char) ch.Character)) {
					spoken = true;
				}
			}
		}

		voicing.Seen = index;

		// At most one clip every 3 frames
		if (spoken && Engine.FrameCounter - voicing.Last >= 3) {
			PlayVoice(cue);
			// At 60 frames per second this allows at most 20 clips per second per box.
			voicing.Last = Engine.FrameCounter;
		}
	}

	/// <summary>
	/// Loads a clip once and caches the result, including null, so a missing file is looked up only
	/// once. The path is tried with ".wav" first and then without an extension. OPENMEMORY needs
	/// the byte length in the exinfo, and CREATESAMPLE decodes the whole clip up front.
	/// </summary>
	private static Sound? VoiceSound(string cue) {
		if (VoiceSounds.TryGetValue(cue, out var sound)) {
			return sound;
		}

		sound = null;
		try {
			if (Everest.Content.TryGet("Beltafen/NoelVoice/" + cue + ".wav", out var asset) || Everest.Content.TryGet("Beltafen/NoelVoice/" + cue, out asset)) {
				byte[] data = asset.Data;
				if (lowLevel == null) {
					Celeste.Audio.System.getLowLevelSystem(out lowLevel);
				}
				var wav = new CREATESOUNDEXINFO { cbsize = System.Runtime.InteropServices.Marshal.SizeOf<CREATESOUNDEXINFO>(), length = (uint) data.Length };
				if (lowLevel.createSound(data, MODE.LOOP_OFF | MODE.CREATESAMPLE | MODE.OPENMEMORY, ref wav, out var copy) == RESULT.OK) {
					sound = copy;
				} else { Logger.Log(LogLevel.Warn, "NoelSkin", $"voice {cue}: FMOD could not read {asset.PathVirtual}"); }
			}
		} catch (Exception e) {
			Logger.Log(LogLevel.Warn, "NoelSkin", $"voice {cue}: {e.Message}");
		}

		// Cached even after an exception, so a failing clip is not retried.
		VoiceSounds[cue] = sound;
		Logger.Log(LogLevel.Info, "NoelSkin", $"voice {cue}: {(sound != null ? "loaded" : "no file")}");
		return sound;
	}

	private static ChannelGroup? CharBus() {
		if (charBus != null) {
			return charBus;
		}

		// If the bus or its channel group is unavailable, charBus stays null and the lookup is
		// tried again on the next call.
		if (Celeste.Audio.System.getBus("bus:/gameplay_sfx/char", out var bus) == RESULT.OK) {
			bus.lockChannelGroup();
			if (bus.getChannelGroup(out var group) == RESULT.OK) {
				charBus = group;
			}
		}

		return charBus;
	}

	// Plays paused on the character bus (or the master group), sets the volume
	// itself only off the bus, then unpauses
	private static void PlayVoice(string cue) {
		var sound = VoiceSound(cue);
		if (sound == null || lowLevel == null) {
			return;
		}

		// Falls back to the master channel group. If that also fails, a null group is passed to
		// playSound.
		var channelGroup = CharBus() ?? (lowLevel.getMasterChannelGroup(out var group) == RESULT.OK ? group : null);
		var result = lowLevel.playSound(sound, channelGroup, true, out var channel);
		if (result != RESULT.OK) {
			if (!playFailed) {
				Logger.Log(LogLevel.Warn, "NoelSkin", $"voice {cue}: FMOD playSound {result}");
			}

			playFailed = true;
			return;
		}

		if (charBus == null) {
			// Off the character bus, the game's SFX setting (0–10) is applied directly. A setting
			// of 7 gives a volume of 0.7.
			channel.setVolume(Settings.Instance.SFXVolume / 10f);
		}

		// The clip was started paused so the volume could be set first.
		channel.setPaused(false);
	}

	private static void PedestalCtor(On.Celeste.TheoCrystalPedestal.orig_ctor orig, TheoCrystalPedestal self, EntityData data, Vector2 offset) {
		orig(self, data, offset);
		// The pedestal image is swapped only for Friends skins, and only when the map is not
		// showing its own theo_crystal sprite.
		if (Friends() && !MapShows("theo_crystal") && GFX.Game.Has("characters/theoCrystal/Beltafen/Noel/pedestal")) {
			if (PedestalSprite?.GetValue(self) is Image image) {
				image.Texture = GFX.Game["characters/theoCrystal/Beltafen/Noel/pedestal"];
			}
		}
	}

	private static void CryingCtor(On.Celeste.NPC06_Badeline_Crying.orig_ctor orig, NPC06_Badeline_Crying self, EntityData data, Vector2 offset) {
		orig(self, data, offset);
		if (Friends() && GFX.Game.Has("characters/badelineBoss/Beltafen/Noel/calm_white")) {
			if (CryingWhite?.GetValue(self) is Image image) {
				image.Texture = GFX.Game["characters/badelineBoss/Beltafen/Noel/calm_white"];
			}
		}
	}

	private static void EyeballCtor(On.Celeste.TempleBigEyeball.orig_ctor orig, TempleBigEyeball self, EntityData data, Vector2 offset) {
		orig(self, data, offset);
		if (Friends() && GFX.Game.Has("danger/templeeye/Beltafen/Noel/pupil")) {
			if (EyePupil?.GetValue(self) is Image image) {
				image.Texture = GFX.Game["danger/templeeye/Beltafen/Noel/pupil"];
			}
		}
	}

	/// <summary>
	/// The pupil is hidden during the game's render so the flower heart replaces it. Its visibility
	/// is then restored, and the flower is drawn only if the pupil was visible.
	/// </summary>
	private static void EyeballRender(On.Celeste.TempleBigEyeball.orig_Render orig, TempleBigEyeball self) {
		if (!Friends() || !GFX.Game.Has("danger/templeeye/Beltafen/Noel/flowerHeart") || EyePupil?.GetValue(self) is not Image pupil) {
			orig(self);
			return;
		}

		bool visible = pupil.Visible;
		pupil.Visible = false;
		orig(self);
		pupil.Visible = visible;
		if (visible) {
			DrawFlower(self, pupil);
		}
	}

	/// <summary>
	/// Rows of 24 keyframes: row 0 scales the pupil's scale and row 1 adds to its rotation. Row 1
	/// with i0 3 reads index 27.
	/// </summary>
	private static float Sampled(float[] a, int row, int i0, int i1, float f) {
		return MathHelper.Lerp(a[row * 24 + i0], a[row * 24 + i1], f);
	}

	/// <summary>
	/// The flower heart, centred where the pupil is drawn, in its colour, with its scale and rotation eased through
	/// Layout.Flower's 24 keyframes, one loop every 2 s.
	/// </summary>
	private static void DrawFlower(TempleBigEyeball self, Image pupil) {
		// t runs over [0, 24). At 5.3 s, 1.3 / 2 × 24 = 15.6 gives i0 15, i1 16 and f 0.6. At i0
		// 23, i1 wraps to 0.
		float t = self.Scene.TimeActive % 2f / 2f * 24;
		int i0 = (int) t % 24;
		int i1 = (i0 + 1) % 24;
		float f = t - (int) t;
		GFX.Game["danger/templeeye/Beltafen/Noel/flowerHeart"].DrawCentered(self.Position + pupil.Position, pupil.Color, pupil.Scale * Sampled(Layout.Flower, 0, i0, i1, f), pupil.Rotation + Sampled(Layout.Flower, 1, i0, i1, f));
	}

	/// <summary>
	/// Runs for every entity added. The ForestLord pair is added only for an eyeball in room e-11
	/// of chapter 5, A-side, with a Friends skin and the idle frames present.
	/// </summary>
	private static void EntityAdded(On.Monocle.Entity.orig_Added orig, Entity self, Scene scene) {
		orig(self, scene);
		if (self is not TempleBigEyeball eye || scene is not Level level || !Friends() || !GFX.Game.Has("danger/templeeye/Beltafen/Noel/forestlord/idle00")) {
			return;
		}

		Session session = level.Session;
		if (session.Area.SID != "Celeste/5-MirrorTemple" || session.Area.Mode != AreaMode.Normal || session.Level != "e-11") {
			return;
		}

		scene.Add(new ForestLord(eye, false));
		scene.Add(new ForestLord(eye, true));
	}

	private static void BossOnPlayer(On.Celeste.FinalBoss.orig_OnPlayer orig, FinalBoss self, Player player) {
		orig(self, player);
		// Runs after the game's handling, and only while a Worn skin and the hit frames are
		// present.
		if (Worn() && self.Scene != null && player != null && GFX.Game.Has("effects/Beltafen/Noel/holyHit00")) {
			self.Scene.Add(new HolyHit(player));
		}
	}

	/// <summary>
	/// Inserts a call just before the first load of BlurredScreenToMask, two instructions ahead of
	/// the match. Ldarg_2 supplies Apply's scene argument. If the pattern is missing, Apply is left
	/// unchanged.
	/// </summary>
	private static void BloomApply(ILContext il) {
		var cursor = new ILCursor(il);
		if (!cursor.TryGotoNext(MoveType.Before, i => i.MatchLdsfld<BloomRenderer>("BlurredScreenToMask"))) {
			return;
		}

		cursor.Index -= 2;
		cursor.Emit(OpCodes.Ldarg_2);
		cursor.EmitDelegate<Action<Scene>>(KeepBloomOffNoel);
	}

	/// <summary>
	/// Draws the player's sprite and hair, plus every visible entity sprite whose atlas path
	/// matches Layout.Dim, into the bloom mask with ClearMask at alpha 0.5. Each sprite's colour or
	/// alpha is overridden only for this draw and restored afterwards.
	/// </summary>
	private static void KeepBloomOffNoel(Scene scene) {
		if (scene is not Level level || !Worn()) {
			return;
		}

		Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, ClearMask, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, null, level.Camera.Matrix);
		// All four channels become 0.5, but ClearMask writes only the alpha channel.
		Color dim = Color.White * BloomOnNoel;
		Player player = level.Tracker.GetEntity<Player>();
		if (player != null && player.Visible) {
			if (player.Sprite != null && player.Sprite.Visible) {
				Color color = player.Sprite.Color;
				player.Sprite.Color = dim;
				player.Sprite.Render();
				player.Sprite.Color = color;
			}

			if (player.Hair != null && player.Hair.Visible) {
				float alpha = player.Hair.Alpha;
				player.Hair.Alpha = BloomOnNoel;
				player.Hair.Render();
				player.Hair.Alpha = alpha;
			}
		}

		foreach (Entity entity in level.Entities) {
			// The player is skipped here because it was drawn above.
			if (!entity.Visible || entity is Player) {
				continue;
			}

			foreach (Component component in entity.Components) {
				if (component is Sprite sprite && sprite.Visible && sprite.Texture?.AtlasPath != null && Dimmed(sprite.Texture.AtlasPath)) {
					Color color = sprite.Color;
					sprite.Color = dim;
					sprite.Render();
					sprite.Color = color;
				}
			}
		}

		Draw.SpriteBatch.End();
	}

	private static bool Dimmed(string atlasPath) {
		foreach (string prefix in Layout.Dim) {
			if (atlasPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// While either spin cutscene runs with a Worn skin, the dummy is placed one depth step behind
	/// the player if it is higher on screen, or one step in front otherwise. For player depth 0 and
	/// a smaller dummy Y, its depth becomes 1. The original depth is stored once and restored when
	/// the condition ends.
	/// </summary>
	private static void DummyUpdate(On.Celeste.BadelineDummy.orig_Update orig, BadelineDummy self) {
		orig(self);
		if (self.Scene is not Level level) {
			return;
		}

		Player player = level.Tracker.GetEntity<Player>();
		if (player != null && Worn() && Spinning(level)) {
			if (!OwnDepth.TryGetValue(self, out _)) {
				OwnDepth.Add(self, new StrongBox<int>(self.Depth));
			}

			int depth = self.Y < player.Y ? player.Depth + 1 : player.Depth - 1;
			if (self.Depth != depth) {
				self.Depth = depth;
			}
		} else if (OwnDepth.TryGetValue(self, out var own)) {
			self.Depth = own.Value;
			OwnDepth.Remove(self);
		}
	}

	private static bool Spinning(Level level) {
		var ch6 = level.Entities.FindFirst<CS06_StarJumpEnd>();
		if (ch6 != null && Ch6Spinning?.GetValue(ch6) is true) {
			return true;
		}

		var ch7 = level.Entities.FindFirst<CS07_Ascend>();
		return ch7 != null && Ch7Spinning?.GetValue(ch7) is true;
	}

	private static void LevelUpdate(On.Celeste.Level.orig_Update orig, Level self) {
		bool friends = Friends();
		// Runs before the level update on every frame. TintParticles only changes colours when a
		// state flips. The boss group stays untinted while the map shows its own badeline_boss
		// sprite.
		TintParticles(friends, friends && !MapShows("badeline_boss"));
		orig(self);
	}

	private static void TintParticles(bool her, bool boss) {
		if (her != herTinted) {
			herTinted = her;
			Tint(her, BadelineOldsite.P_Vanish, Player.P_Split, BadelineBoost.P_Ambience, BadelineBoost.P_Move);
		}

		if (boss != bossTinted) {
			bossTinted = boss;
			Tint(boss, FinalBoss.P_Burst, FinalBossShot.P_Trail, FinalBossBeam.P_Dissipate);
		}
	}

	/// <summary>
	/// Null types are skipped. Turning a type off restores the colours saved the first time that
	/// type was seen.
	/// </summary>
	private static void Tint(bool on, params ParticleType[] types) {
		foreach (ParticleType type in types) {
			if (type == null) {
				continue;
			}

			if (!ParticleOwn.ContainsKey(type)) {
				ParticleOwn[type] = (type.Color, type.Color2, type.ColorMode);
			}

			if (on) {
				type.Color = ParticleRed;
				type.Color2 = ParticleBlack;
				type.ColorMode = ParticleType.ColorModes.Choose;
			} else {
				(type.Color, type.Color2, type.ColorMode) = ParticleOwn[type];
			}
		}
	}

	private static void BoostAwake(On.Celeste.BadelineBoost.orig_Awake orig, BadelineBoost self, Scene scene) {
		orig(self, scene);
		if (Friends() && BoostStretch?.GetValue(self) is Image stretch && GFX.Game.Has("objects/badelineBoost/Beltafen/Noel/stretch")) {
			stretch.Texture = GFX.Game["objects/badelineBoost/Beltafen/Noel/stretch"];
		}
	}

	private static EverestModule? SkinModHelper() {
		// Found by metadata name and cached once found.
		return smh ??= Everest.Modules.FirstOrDefault(m => m.Metadata?.Name == "SkinModHelperPlus");
	}

	/// <summary>
	/// The prefixes nest: an Alice skin also counts as Friends and as Worn.
	/// </summary>
	private static bool Worn() {
		return Skin()?.StartsWith("Beltafen_Noel", StringComparison.Ordinal) ?? false;
	}

	private static bool Friends() {
		return Skin()?.StartsWith("Beltafen_Noel_Friends", StringComparison.Ordinal) ?? false;
	}

	private static bool Alice() {
		return Skin()?.StartsWith("Beltafen_Noel_Friends_Alice", StringComparison.Ordinal) ?? false;
	}

	private static bool Wears(string whose) {
		// Layout tags other than these three never match.
		return whose switch {
			"worn" => Worn(),
			"friends" => Friends(),
			"alice" => Alice(),
			_ => false
		};
	}

	/// <summary>
	/// After the game's lookup, three rewrites are applied in turn. Layout.Lines entries [key,
	/// whose, language id, find, replace] are applied in order. Then each Layout.Names entry
	/// replaces that key's text, in the current language and in English, wherever it appears. Last,
	/// {savedata Name} is replaced when the save file is named "Madeline".
	/// </summary>
	private static string DialogGet(On.Celeste.Dialog.orig_Get orig, string name, Language language) {
		string text = orig(name, language);
		if (string.IsNullOrEmpty(text) || !Worn()) {
			return text;
		}

		Language lang = language ?? Dialog.Language;
		string? key = name != null ? Celeste.Mod.Extensions.DialogKeyify(name) : null;
		foreach (string[] line in Layout.Lines) {
			if (string.Equals(line[0], key, StringComparison.OrdinalIgnoreCase) && line[2] == lang?.Id && Wears(line[1])) {
				text = text.Replace(line[3], line[4]);
			}
		}

		Dialog.Languages.TryGetValue("english", out Language? english);
		// Distinct avoids a second pass when the current language is English. A missing English
		// language is skipped.
		foreach (Language? each in new[] { lang, english }.Distinct()) {
			if (each?.Dialog == null) {
				continue;
			}

			foreach (string[] names in Layout.Names) {
				// The empty-string check matters because string.Replace throws on an empty
				// oldValue.
				if (names[2] == each.Id && each.Dialog.TryGetValue(names[0], out string? own) && own.Length > 0 && text.Contains(own) && Wears(names[1])) {
					text = text.Replace(own, names[3]);
				}
			}
		}

		if (text.Contains("{savedata Name}") && SaveData.Instance?.Name == "Madeline") {
			text = text.Replace("{savedata Name}", PlayerName(lang));
		}

		return text;
	}

	/// <summary>
	/// For a Layout.Names key, returns the replacement name with its {…} tags stripped. If the
	/// language's own entry cleans to the same name, the game's text is returned instead. The first
	/// matching entry decides.
	/// </summary>
	private static string DialogClean(On.Celeste.Dialog.orig_Clean orig, string name, Language language) {
		string text = orig(name, language);
		if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(name) || !Worn()) {
			return text;
		}

		string key = Celeste.Mod.Extensions.DialogKeyify(name);
		Language lang = language ?? Dialog.Language;
		foreach (string[] names in Layout.Names) {
			if (names[0] == key && names[2] == lang?.Id && Wears(names[1])) {
				string clean = CleanName(names[3]);
				if (lang.Dialog != null && lang.Dialog.TryGetValue(key, out string? own) && CleanName(own) == clean) {
					return text;
				}

				return clean;
			}
		}

		return text;
	}

	private static string CleanName(string t) {
		// The lazy match removes each tag separately, so "{big}Ann{/big}" becomes "Ann".
		return Regex.Replace(t, "\\{.*?\\}", "");
	}

	private static string PlayerName(Language? lang) {
		foreach (string[] entry in Layout.PlayerName) {
			if (entry[0] == lang?.Id) {
				return entry[1];
			}
		}

		// When no entry matches the language, the first entry's name is used.
		return Layout.PlayerName[0][1];
	}

	/// <summary>
	/// Rescales the file-select portrait when its texture comes from the skin's folder. The first
	/// portrait sprite source whose path attribute prefixes the texture path sets the scale to 200
	/// / size, with size defaulting to 160.
	/// </summary>
	private static void SlotSetup(On.Celeste.OuiFileSelectSlot.orig_Setup orig, OuiFileSelectSlot self) {
		orig(self);
		string? path = self.Portrait?.Texture?.AtlasPath;
		if (path == null || !path.StartsWith("Beltafen/Noel", StringComparison.Ordinal)) {
			return;
		}

		foreach (SpriteData data in GFX.PortraitsSpriteBank.SpriteData.Values) {
			foreach (SpriteDataSource source in data.Sources) {
				string? sourcePath = source.XML == null ? null : Calc.Attr(source.XML, "path", "");
				if (!string.IsNullOrEmpty(sourcePath) && path.StartsWith(sourcePath, StringComparison.Ordinal)) {
					self.Portrait.Scale = Vector2.One * (SlotPortraitSize / Calc.AttrInt(source.XML, "size", 160));
					return;
				}
			}
		}
	}

	private static string? Skin() {
		if (SkinModHelper() == null) {
			return null;
		}

		// Inside a level or while one loads, the session's choice wins. Otherwise, or when the
		// session has none, the settings are used. smh is non-null here because SkinModHelper just
		// returned it.
		bool inLevel = Engine.Scene is Level or LevelLoader;
		return (inLevel ? SelectedSkin(smh!._Session) : null) ?? SelectedSkin(smh!._Settings);
	}

	private static string? SelectedSkin(object? o) {
		if (o == null) {
			return null;
		}

		if (!SkinProperty.TryGetValue(o.GetType(), out PropertyInfo? property)) {
			SkinProperty[o.GetType()] = property = o.GetType().GetProperty("SelectedPlayerSkin");
		}

		return property?.GetValue(o) as string;
	}

	/// <summary>
	/// Returns the first Layout.MapsOwn group that contains id. The group's first entry is the
	/// sprite key whose map override is checked.
	/// </summary>
	private static string[]? Group(string id) {
		foreach (string[] group in Layout.MapsOwn) {
			if (Array.IndexOf(group, id) >= 0) {
				return group;
			}
		}

		return null;
	}

	private static void LeaveMapsOwn(ILContext il) {
		var cursor = new ILCursor(il);
		// Before every ret, the returned skin is passed along with arguments 1 and 2 (as id and
		// choice) to MapsOwnOrSkin, whose result is returned instead. AfterLabel keeps branches to
		// the ret going through the call. Index++ steps past the ret so it is not matched again.
		while (cursor.TryGotoNext(MoveType.AfterLabel, i => i.MatchRet())) {
			cursor.Emit(OpCodes.Ldarg_1);
			cursor.Emit(OpCodes.Ldarg_2);
			cursor.EmitDelegate<Func<string, string, string, string>>(MapsOwnOrSkin);
			cursor.Index++;
		}
	}

	/// <summary>
	/// Returns null instead of the skin when the map has its own sprite for the id's group and it
	/// is not locked to the player skin. The decision is stored in mapShows and logged only when it
	/// changes.
	/// </summary>
	private static string? MapsOwnOrSkin(string? skin, string id, string choice) {
		if (skin == null || !skin.StartsWith("Beltafen_Noel", StringComparison.Ordinal) || Group(id) is not string[] group || !MapDraws(group[0], out string? path)) {
			return skin;
		}

		// Locked when this call's choice is LockedToPlayer. For ids other than the group key, it
		// is also locked when the helper's settings lock the key itself.
		bool shows = choice != "LockedToPlayer" && (id == group[0] || !LockedToPlayer(group[0]));
		if (!mapShows.TryGetValue(id, out bool shown) || shown != shows) {
			mapShows[id] = shows;
			string whose = id == group[0] ? "its own (" + path + ")" : $"the game's, with its own {group[0]} ({path})";
			Logger.Log(LogLevel.Info, "NoelSkin", shows ? $"{id}: the map's - {whose} -, not the skin's (SkinModHelperPlus: Detailed & Precisely - skin choose > Sprites Skin > {group[0]} > Locked to Player Skin shows the skin's)" : id + ": the skin's (locked to the player skin), not the map's - " + whose);
		}

		return shows ? null : skin;
	}

	/// <summary>
	/// Locked only when the helper's free-collocation switch is on and its sprite map has an entry
	/// for id equal to LockedToPlayer.
	/// </summary>
	private static bool LockedToPlayer(string id) {
		object? settings = SkinModHelper()?._Settings;
		Type? type = settings?.GetType();
		if (type?.GetProperty("FreeCollocations_OffOn")?.GetValue(settings) is true
			&& type.GetProperty("FreeCollocations_Sprites")?.GetValue(settings) is Dictionary<string, string> sprites
			&& sprites.TryGetValue(id, out string? choice)) {
			return choice == "LockedToPlayer";
		}

		return false;
	}

	/// <summary>
	/// When GFX.SpriteBank changes, both caches are rebuilt from the current map's Sprites XML,
	/// recording each group key whose path differs from the bank's first source. An exception is
	/// logged and leaves whatever was recorded so far.
	/// </summary>
	private static bool MapDraws(string id, out string? path) {
		if (mapBank != GFX.SpriteBank) {
			mapBank = GFX.SpriteBank;
			mapDraws.Clear();
			mapShows.Clear();
			string? sprites = null;
			try {
				Session? session = Engine.Scene is LevelLoader loader ? loader.Level?.Session : (Engine.Scene as Level)?.Session;
				sprites = session == null ? null : AreaData.Get(session.Area)?.Meta?.Sprites;
				XmlElement? xml = string.IsNullOrEmpty(sprites) ? null : Calc.LoadContentXML(sprites)?["Sprites"];
				foreach (string[] group in Layout.MapsOwn) {
					string key = group[0];
					string? own = xml?[key]?.GetAttribute("path");
					if (!string.IsNullOrEmpty(own) && mapBank != null && mapBank.SpriteData.TryGetValue(key, out SpriteData? data) && data.Sources.Count > 0 && !SamePath(own, data.Sources[0].Path)) {
						mapDraws[key] = own;
					}
				}
			} catch (Exception e) {
				Logger.Log(LogLevel.Warn, "NoelSkin", $"the map's sprites ({sprites}): {e.Message}");
			}
		}

		return mapDraws.TryGetValue(id, out path);
	}

	private static bool SamePath(string? a, string? b) {
		// Ignores case, surrounding spaces and trailing slashes, so "A/b/" equals "a/B".
		return string.Equals(a?.Trim().TrimEnd('/'), b?.Trim().TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
	}

	private static bool MapShows(string id) {
		// Returns false while the caches belong to an older sprite bank or the id has no decision
		// yet.
		return mapBank == GFX.SpriteBank && mapShows.TryGetValue(id, out bool shows) && shows;
	}

	private static void TentaclesCreate(On.Celeste.ReflectionTentacles.orig_Create orig, ReflectionTentacles self, float fearDistance, int slideUntilIndex, int layer, List<Vector2> startNodes) {
		orig(self, fearDistance, slideUntilIndex, layer, startNodes);
		// Any mesh from an earlier Create is dropped first, so a failed check leaves the game's
		// own rendering in place.
		TentacleMeshes.Remove(self);
		if (TentacleArms == null || TentacleFillers == null || TentacleVertices == null || TentacleVertexCount == null || !Friends() || !GFX.Game.Has("scenery/tentacles/Beltafen/Noel/sheet")) {
			return;
		}

		MTexture sheet = GFX.Game["scenery/tentacles/Beltafen/Noel/sheet"];
		var arms = (List<MTexture[]>) TentacleArms.GetValue(self)!;
		int armCount = arms.Count;
		arms.Clear();
		for (int k = 0; k < armCount; k++) {
			// Arms cycle through three 32-pixel rows of the sheet. Five arms take rows at y 0, 32,
			// 64, 0 and 32.
			MTexture strip = sheet.GetSubtexture(0, k % 3 * 32, 120, 32);
			int width = strip.Width / 10;
			var segments = new MTexture[10];
			for (int p = 0; p < 10; p++) {
				// The strip is cut into 10 slices in reverse order. With a 120-pixel strip,
				// segment 0 starts at x 108 and segment 9 at x 0.
				segments[p] = strip.GetSubtexture(width * (10 - p - 1), 0, width, strip.Height);
			}

			arms.Add(segments);
		}

		int fillerCount = ((List<MTexture>) TentacleFillers.GetValue(self)!).Count;
		var fillers = new List<MTexture>();
		for (int r = 0; r < fillerCount; r++) {
			// Fillers use 200-wide rows starting at y 96, cycling through three rows like the
			// arms. The list is replaced, whereas arms were cleared in place.
			fillers.Add(sheet.GetSubtexture(0, 96 + r % 3 * 32, 200, 32));
		}

		TentacleFillers.SetValue(self, fillers);
		// The layer picks a grey level from Layout.Light, clamped to the table's range.
		float light = Layout.Light[Math.Clamp(layer, 0, Layout.Light.Length - 1)];
		TentacleMeshes.Add(self, new TentacleMesh(sheet, new Color(light, light, light)));
	}

	private static void TentaclesRender(On.Celeste.ReflectionTentacles.orig_Render orig, ReflectionTentacles self) {
		// Tentacles without a mesh render normally. With a mesh, the game's render is never
		// called.
		if (!TentacleMeshes.TryGetValue(self, out TentacleMesh? mesh) || self.Scene is not Level level) {
			orig(self);
			return;
		}

		int count = (int) TentacleVertexCount.GetValue(self)!;
		if (count <= 0) {
			return;
		}

		mesh.Build((VertexPositionColorTexture[]) TentacleVertices.GetValue(self)!, count);
		if (mesh.Count <= 0) {
			return;
		}

		// The gameplay batch is ended so the mesh can be drawn directly with the sheet bound to
		// texture slot 0, then the batch is restarted for later entities.
		GameplayRenderer.End();
		Engine.Graphics.GraphicsDevice.Textures[0] = mesh.Sheet.Texture.Texture_Safe;
		GFX.DrawVertices(level.Camera.Matrix, mesh.Vertices, mesh.Count, GFX.FxTexture);
		GameplayRenderer.Begin();
	}

	private static void ShotUpdate(On.Celeste.FinalBossShot.orig_Update orig, FinalBossShot self) {
		orig(self);
		// The shot sprite turns to face its velocity. A zero speed keeps the last rotation, since
		// no angle can be derived from it.
		if (Friends() && !MapShows("badeline_projectile") && ShotSprite?.GetValue(self) is Sprite sprite && ShotSpeed?.GetValue(self) is Vector2 speed && speed != Vector2.Zero) {
			sprite.Rotation = Calc.Angle(speed);
		}
	}
}
