using Microsoft.Xna.Framework.Graphics;

namespace NoelSkin.Tests;

public class MapTests {
	private const string Skin = "Beltafen_Noel_Friends";

	private static string Pedestal() => Read.Field<Image>(new TheoCrystalPedestal(new EntityData(), Vector2.Zero), "sprite").Texture.AtlasPath;

	[Fact]
	public void BloomIsKeptOffThePlayerAndTheDimmedSprites() {
		Level level = Host.Level("Beltafen_Noel");
		var player = new Player(new(160, 120));
		var dummy = new BadelineDummy(new(150, 100));
		level.Add(player);
		level.Add(dummy);
		level.Render();
		// The alpha-only batch that clears the mask, with its three draws at half strength, just before the mask's.
		int mask = Record.Entries.IndexOf(BloomRenderer.BlurredScreenToMask);
		Assert.Equal((ColorWriteChannels.Alpha, Blend.Zero), Record.Entries[mask - 4] is BlendState clear ? (clear.ColorWriteChannels, clear.ColorSourceBlend) : default);
		Color half = Color.White * .5f;
		Assert.Equal([("characters/player/idle00", half), ("characters/player/hair00", half), ("characters/badeline/idle00", half)], Record.Entries.GetRange(mask - 3, 3).Cast<Drawn>().Select(d => (d.Texture, d.Color)));
		Assert.Equal((Color.White, 1f, Color.White), (player.Sprite.Color, player.Hair.Alpha, dummy.Sprite.Color));

		Host.Wear(null);
		Record.Entries.Clear();
		level.Render();
		Assert.Equal(1, Record.Entries.Count(e => e is BlendState { ColorWriteChannels: ColorWriteChannels.Alpha }));
	}

	[Fact]
	public void AMapsOwnSpriteShowsUnlessLockedToThePlayer() {
		Host.Level(Skin, "Host/OwnSprites");
		Assert.Null(Host.DefaultSkin("theo_crystal"));
		Assert.Equal(Skin, Host.DefaultSkin("theo_crystal", "LockedToPlayer"));
		Assert.Null(Host.DefaultSkin("badeline_projectile"));
		dynamic settings = Host.Helper._Settings!;
		settings.FreeCollocations_OffOn = true;
		settings.FreeCollocations_Sprites["badeline_boss"] = "LockedToPlayer";
		try {
			Assert.Equal(Skin, Host.DefaultSkin("badeline_projectile"));
		} finally {
			settings.FreeCollocations_OffOn = false;
		}
	}

	[Fact]
	public void TheSkinShowsWhereTheMapBringsNoOtherSprite() {
		// The map's path differs from the game's only in case and a trailing slash.
		Host.Level(Skin, "Host/SameSprites");
		Assert.Equal(Skin, Host.DefaultSkin("theo_crystal"));
		Host.Level(Skin);
		Assert.Equal(Skin, Host.DefaultSkin("theo_crystal"));
	}

	[Fact]
	public void ThePedestalShotAndBossParticlesAreTheMapsOwnWhereItShowsThem() {
		Host.Level(Skin);
		Assert.Equal("characters/theoCrystal/Beltafen/Noel/pedestal", Pedestal());

		Level level = Host.Level(Skin, "Host/OwnSprites");
		foreach (string id in new[] { "theo_crystal", "badeline_boss", "badeline_projectile" }) {
			Host.DefaultSkin(id);
		}

		Assert.Equal("characters/theoCrystal/pedestal", Pedestal());
		var shot = new FinalBossShot(new(100, 80), new(30, 40));
		level.Add(shot);
		Engine.Update();
		Assert.Equal(0, Read.Field<Sprite>(shot, "sprite").Rotation);
		Assert.NotEqual(Calc.HexToColor("ff3344"), FinalBoss.P_Burst.Color);
	}
}
