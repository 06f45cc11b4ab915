namespace NoelSkin.Tests;

public class BossTests {
	[Fact]
	public void TheBossShotTurnsAlongItsSpeed() {
		Level level = Host.Level("Beltafen_Noel_Friends");
		var shot = new FinalBossShot(new(100, 80), new(30, 40));
		var stopped = new FinalBossShot(new(100, 80), Vector2.Zero);
		level.Add(shot);
		level.Add(stopped);
		Engine.Update();
		Assert.Equal(Calc.Angle(new(30, 40)), Read.Field<Sprite>(shot, "sprite").Rotation);
		Assert.Equal(0, Read.Field<Sprite>(stopped, "sprite").Rotation);
	}

	[Fact]
	public void TheBoostsStretchTakesTheSkinsImage() {
		Level level = Host.Level("Beltafen_Noel_Friends");
		var boost = new BadelineBoost(new(220, 100));
		level.Add(boost);
		Engine.Update();
		Assert.Equal("objects/badelineBoost/Beltafen/Noel/stretch", Read.Field<Image>(boost, "stretch").Texture.AtlasPath, ignoreCase: true);
	}

	[Fact]
	public void DummiesStandAroundThePlayerWhileTheSpinLasts() {
		Level level = Host.Level("Beltafen_Noel");
		var higher = new BadelineDummy(new(150, 100)) { Depth = 7 };
		var lower = new BadelineDummy(new(170, 140)) { Depth = 7 };
		var ascend = new CS07_Ascend();
		foreach (Entity entity in new Entity[] { new Player(new(160, 120)), higher, lower, ascend }) {
			level.Add(entity);
		}

		ascend.Spin(true);
		Engine.Update();
		Assert.Equal((1, -1), (higher.Depth, lower.Depth));
		ascend.Spin(false);
		Engine.Update();
		Assert.Equal((7, 7), (higher.Depth, lower.Depth));
	}

	[Fact]
	public void ParticlesAreTintedWhileFriendsIsWorn() {
		Host.Level(null).Update();
		Color own = FinalBoss.P_Burst.Color;
		Level level = Host.Level("Beltafen_Noel_Friends");
		level.Update();
		Assert.All(new[] { BadelineBoost.P_Move, FinalBoss.P_Burst }, type => Assert.Equal((Calc.HexToColor("ff3344"), Calc.HexToColor("140b0d"), ParticleType.ColorModes.Choose), (type.Color, type.Color2, type.ColorMode)));
		Host.Wear("Beltafen_Noel");
		level.Update();
		Assert.Equal(own, FinalBoss.P_Burst.Color);
	}

	[Fact]
	public void TheHolyHitFollowsThePlayerFrameByFrameThenEnds() {
		Level level = Host.Level("Beltafen_Noel");
		var player = new Player(new(160, 120));
		level.Add(player);
		new FinalBoss(new(100, 80)) { Scene = level }.OnPlayer(player);
		player.Position = new(170, 120);
		// 8 frames, 0.133 s: back frame 2 behind the player, and the front strip's frame 2 ahead of her.
		for (int i = 0; i < 7; i++) {
			Engine.Update();
		}

		Record.Entries.Clear();
		Engine.Update();
		List<string> drawn = Read.Drawn().Where(d => d.Position == new Vector2(170, 110) || d.Texture.Contains("player/idle")).Select(d => d.Texture).ToList();
		Assert.Equal(["effects/Beltafen/Noel/holyHit02", "characters/player/idle00", "effects/Beltafen/Noel/holyHitFront02"], drawn[..3]);
		// Ten back frames of 0.06 s: gone after 0.6 s.
		for (int i = 0; i < 29; i++) {
			Engine.Update();
		}

		Assert.Single(level.Entities);
	}

	[Fact]
	public void CryingBadelinesWhiteTakesTheSkinsImage() {
		Host.Level("Beltafen_Noel_Friends");
		var crying = new NPC06_Badeline_Crying(new EntityData(), Vector2.Zero);
		Assert.Equal("characters/badelineBoss/Beltafen/Noel/calm_white", Read.Field<Image>(crying, "white").Texture.AtlasPath);
	}
}
