// Stand-in for the game's entities (Celeste) that the module hooks or reads: each holds the fields the module reads by
// reflection and does plainly what the game does there; the host's part (example, tests) makes and drives them.
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Celeste;

public class Player : Entity {
	public static readonly ParticleType P_Split = new() { Color = Calc.HexToColor("ac3232"), Color2 = Calc.HexToColor("6dd0ff"), ColorMode = ParticleType.ColorModes.Static };
	public readonly Sprite Sprite = new(GFX.Game["characters/player/idle00"]);
	public readonly PlayerHair Hair = new();

	public Player(Vector2 position) : base(position) {
		Add(Hair);
		Add(Sprite);
	}
}

public class PlayerHair : Component {
	public float Alpha = 1;
	public override void Render() => GFX.Game["characters/player/hair00"].Draw(Entity.Position, color: Color.White * Alpha);
}

public class BadelineOldsite {
	public static readonly ParticleType P_Vanish = new() { Color = Calc.HexToColor("aa0088"), ColorMode = ParticleType.ColorModes.Static };
}

public class FinalBossBeam {
	public static readonly ParticleType P_Dissipate = new() { Color = Calc.HexToColor("e60022"), ColorMode = ParticleType.ColorModes.Static };
}

public class FinalBoss(Vector2 position) : Entity(position) {
	public static readonly ParticleType P_Burst = new() { Color = Calc.HexToColor("ff00ff"), Color2 = Calc.HexToColor("ff88ff"), ColorMode = ParticleType.ColorModes.Blink };

	/// <summary>Called by the host's part when the boss touches the player.</summary>
	public void OnPlayer(Player player) => On.Celeste.FinalBoss.RunOnPlayer(this, player, (self, p) => { });
}

public class FinalBossShot : Entity {
	public static readonly ParticleType P_Trail = new() { Color = Calc.HexToColor("ff00ff"), Color2 = Calc.HexToColor("aa00aa"), ColorMode = ParticleType.ColorModes.Choose };
	private readonly Sprite sprite = new(GFX.Game["characters/badelineBoss/projectile00"]);
	private Vector2 speed;

	public FinalBossShot(Vector2 position, Vector2 speed) : base(position) {
		this.speed = speed;
		Add(sprite);
	}

	public override void Update() => On.Celeste.FinalBossShot.RunUpdate(this, self => self.Position += self.speed * Engine.DeltaTime);
}

public class BadelineBoost : Entity {
	public static readonly ParticleType P_Ambience = new() { Color = Calc.HexToColor("f78ae7"), ColorMode = ParticleType.ColorModes.Static };
	public static readonly ParticleType P_Move = new() { Color = Calc.HexToColor("e0a8d8"), ColorMode = ParticleType.ColorModes.Static };
	private readonly Image stretch = new(GFX.Game["objects/badelineboost/stretch"]);

	public BadelineBoost(Vector2 position) : base(position) => Add(stretch);

	public override void Awake(Scene scene) => On.Celeste.BadelineBoost.RunAwake(this, scene, (self, s) => base.Awake(s));
}

public class BadelineDummy : Entity {
	public readonly Sprite Sprite = new(GFX.Game["characters/badeline/idle00"]);

	public BadelineDummy(Vector2 position) : base(position) => Add(Sprite);

	public override void Update() => On.Celeste.BadelineDummy.RunUpdate(this, _ => base.Update());
}

/// <summary>The chapter 6 ending; the host's part starts and stops its spin.</summary>
public class CS06_StarJumpEnd : Entity {
	private bool charactersSpinning;
	public void Spin(bool on) => charactersSpinning = on;
}

/// <summary>The chapter 7 ascent; the host's part starts and stops its spin.</summary>
public class CS07_Ascend : Entity {
	private bool spinning;
	public void Spin(bool on) => spinning = on;
}

public class NPC06_Badeline_Crying : Entity {
	private Image white = null!;

	public NPC06_Badeline_Crying(EntityData data, Vector2 offset) => On.Celeste.NPC06_Badeline_Crying.RunCtor(this, data, offset, (self, d, o) => self.Ctor(d, o));

	private void Ctor(EntityData data, Vector2 offset) {
		Position = data.Position + offset;
		Add(white = new Image(GFX.Game["characters/badelineBoss/calm_white"]));
	}
}

public class TheoCrystalPedestal : Entity {
	private Image sprite = null!;

	public TheoCrystalPedestal(EntityData data, Vector2 offset) => On.Celeste.TheoCrystalPedestal.RunCtor(this, data, offset, (self, d, o) => self.Ctor(d, o));

	private void Ctor(EntityData data, Vector2 offset) {
		Position = data.Position + offset;
		Add(sprite = new Image(GFX.Game["characters/theoCrystal/pedestal"]));
	}
}

public class TempleBigEyeball : Entity {
	private Image pupil = null!;
	private bool bursting;

	public TempleBigEyeball(EntityData data, Vector2 offset) => On.Celeste.TempleBigEyeball.RunCtor(this, data, offset, (self, d, o) => self.Ctor(d, o));

	private void Ctor(EntityData data, Vector2 offset) {
		Position = data.Position + offset;
		Add(new Image(GFX.Game["danger/templeeye/body00"]).CenterOrigin());
		Add(pupil = new Image(GFX.Game["danger/templeeye/pupil"]).CenterOrigin());
	}

	/// <summary>Called by the host's part when the player's hit bursts the eye.</summary>
	public void Burst() => bursting = true;

	public override void Render() => On.Celeste.TempleBigEyeball.RunRender(this, _ => base.Render());
}

public class ReflectionTentacles : Entity {
	private readonly List<MTexture[]> arms = [];
	private List<MTexture> fillers = [];
	private VertexPositionColorTexture[] vertices = [];
	private int vertexCount;
	private List<Vector2> nodes = [];

	public void Create(float fearDistance, int slideUntilIndex, int layer, List<Vector2> startNodes) => On.Celeste.ReflectionTentacles.RunCreate(this, fearDistance, slideUntilIndex, layer, startNodes, (self, f, s, l, n) => self.Setup(n));

	/// <summary>Three arms of ten 12-pixel segments each, and three fillers, from the game's sheets.</summary>
	private void Setup(List<Vector2> startNodes) {
		nodes = startNodes;
		MTexture arm = GFX.Game["scenery/tentacles/arms"], filler = GFX.Game["scenery/tentacles/fillers"];
		for (int k = 0; k < 3; k++) {
			arms.Add(Enumerable.Range(0, 10).Select(p => arm.GetSubtexture(p * 12, k * 32, 12, 32)).ToArray());
			fillers.Add(filler.GetSubtexture(0, k * 32, 200, 32));
		}
	}

	/// <summary>
	/// One strand a node, 66 vertices: a root quad, then 10 sections hanging down and narrowing to the tip. Each
	/// section goes tl, tr, br, tl, br, bl: tl to tr runs down one side, bl and br are the other; u follows the
	/// section's arm segment along the strand and v spans it across.
	/// </summary>
	public override void Update() {
		vertexCount = nodes.Count * 66;
		vertices = new VertexPositionColorTexture[vertexCount];
		int at = 0;
		for (int s = 0; s < nodes.Count; s++) {
			MTexture[] arm = arms[s % arms.Count];
			Vector2 Side(int k, float sign) => nodes[s] + new Vector2(sign * (8 - k * .6f), k * 12);
			Section(arm[0], nodes[s] + new Vector2(-8, -4), Side(0, -1), Side(0, 1), nodes[s] + new Vector2(8, -4));
			for (int k = 0; k < 10; k++) {
				Section(arm[k], Side(k, -1), Side(k + 1, -1), Side(k + 1, 1), Side(k, 1));
			}
		}

		void Section(MTexture t, Vector2 tl, Vector2 tr, Vector2 br, Vector2 bl) {
			Texture2D sheet = t.Texture.Texture_Safe;
			Vector2 UV(int u, int v) => new((t.ClipRect.X + u * t.Width) / (float) sheet.Width, (t.ClipRect.Y + v * t.Height) / (float) sheet.Height);
			foreach ((Vector2 p, Vector2 uv) in new[] { (tl, UV(0, 0)), (tr, UV(1, 0)), (br, UV(1, 1)), (tl, UV(0, 0)), (br, UV(1, 1)), (bl, UV(0, 1)) }) {
				vertices[at++] = new VertexPositionColorTexture { Position = new(p, 0), Color = Color.White, TextureCoordinate = uv };
			}
		}
	}

	public override void Render() => On.Celeste.ReflectionTentacles.RunRender(this, self => {
		Engine.Graphics.GraphicsDevice.Textures[0] = self.arms[0][0].Texture.Texture_Safe;
		GFX.DrawVertices(default, self.vertices, self.vertexCount, GFX.FxTexture);
	});
}
