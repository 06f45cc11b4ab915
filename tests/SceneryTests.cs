using Microsoft.Xna.Framework.Graphics;

namespace NoelSkin.Tests;

public class SceneryTests {
	private const string Sheet = "scenery/tentacles/Beltafen/Noel/sheet";
	private const string Lord = "danger/templeeye/Beltafen/Noel/forestlord/";

	private static ReflectionTentacles Tentacles(Level level) {
		var tentacles = new ReflectionTentacles();
		level.Add(tentacles);
		tentacles.Create(0, 0, 1, [new Vector2(100, 40)]);
		Engine.Update();
		return tentacles;
	}

	private static TempleBigEyeball Eye(Level level) {
		var eye = new TempleBigEyeball(new EntityData { Position = new(200, 60) }, Vector2.Zero);
		level.Add(eye);
		return eye;
	}

	private static void Frames(int count) {
		for (int i = 0; i < count; i++) {
			Engine.Update();
		}
	}

	[Fact]
	public void TentaclesAreCutFromTheSheetAndDrawnWithRimsAndMarks() {
		ReflectionTentacles tentacles = Tentacles(Host.Level("Beltafen_Noel_Friends"));
		List<MTexture[]> arms = Read.Field<List<MTexture[]>>(tentacles, "arms");
		Assert.Equal([0, 32, 64], arms.Select(arm => arm[0].ClipRect.Y));
		Assert.All(arms, arm => Assert.Equal(Sheet, arm[0].AtlasPath));
		Assert.Equal([96, 128, 160], Read.Field<List<MTexture>>(tentacles, "fillers").Select(filler => filler.ClipRect.Y));
		Strip strip = Assert.Single(Record.Entries.OfType<Strip>());
		Assert.Equal(Sheet, strip.Texture);
		// The game draws 66 vertices a strand; the skin's root, rims and segments make 186, and marks more.
		Assert.True(strip.Vertices.Length > 186);

		tentacles = Tentacles(Host.Level(null));
		Assert.Equal("scenery/tentacles/arms", Read.Field<List<MTexture[]>>(tentacles, "arms")[0][0].AtlasPath);
		Assert.Equal(66, Record.Entries.OfType<Strip>().Last().Vertices.Length);
	}

	[Fact]
	public void AStrandTooThinForAMarkGetsNone() {
		ReflectionTentacles tentacles = Tentacles(Host.Level("Beltafen_Noel_Friends"));
		// Shrunk to a quarter around its node, each section's half diagonal stays under 3.5.
		foreach (ref VertexPositionColorTexture v in Read.Field<VertexPositionColorTexture[]>(tentacles, "vertices").AsSpan()) {
			v.Position = new Vector3(100 + (v.Position.X - 100) / 4, 40 + (v.Position.Y - 40) / 4, 0);
		}

		Record.Entries.Clear();
		tentacles.Render();
		Assert.Equal(186, Assert.Single(Record.Entries.OfType<Strip>()).Vertices.Length);
	}

	[Fact]
	public void TheTempleEyeShowsTheFlowerHeartInThePupilsPlace() {
		TempleBigEyeball eye = Eye(Host.Level("Beltafen_Noel_Friends"));
		Image pupil = Read.Field<Image>(eye, "pupil");
		Assert.Equal("danger/templeeye/Beltafen/Noel/pupil", pupil.Texture.AtlasPath);
		eye.Render();
		Assert.DoesNotContain(Read.Drawn(), d => d.Texture.EndsWith("pupil"));
		Drawn flower = Assert.Single(Read.Drawn(), d => d.Texture.EndsWith("flowerHeart"));
		Assert.Equal((eye.Position + pupil.Position, new Vector2(12, 12), pupil.Color), (flower.Position, flower.Origin, flower.Color));
		Assert.True(pupil.Visible);
	}

	[Fact]
	public void TheForestLordIdlesThenDiesAfterTheBurst() {
		TempleBigEyeball eye = Eye(Host.Level("Beltafen_Noel_Friends"));
		// 22 frames every 1.8333 s: 32 frames of the game in, idle frame 6.
		Frames(32);
		Assert.Contains(Read.Drawn(), d => d.Texture == Lord + "idle06" && d.Position == new Vector2(152, -12));
		Assert.Contains(Read.Drawn(), d => d.Texture == Lord + "front" && d.Position == new Vector2(152, 36));
		eye.Burst();
		// The burst frame, then 0.25 s: the death frame that starts at 0.2 s.
		Frames(16);
		Record.Entries.Clear();
		Engine.Scene!.Render();
		Assert.Equal([Lord + "dead02", Lord + "deadfront02"], Read.Drawn().Select(d => d.Texture).Where(t => t.Contains("forestlord")));
	}

	[Fact]
	public void TheForestLordKeepsToRoomE11AndTakesTheAliceArtThatThereIs() {
		Eye(Host.Level("Beltafen_Noel_Friends", room: "e-10"));
		Frames(1);
		Assert.DoesNotContain(Read.Drawn(), d => d.Texture.Contains("forestlord"));

		Eye(Host.Level("Beltafen_Noel_Friends_Alice"));
		// Idle frame 14 is not among the Alice art; the front part is.
		Frames(72);
		Record.Entries.Clear();
		Engine.Scene!.Render();
		Assert.Equal([Lord + "idle14", "danger/templeeye/Beltafen/NoelAlice/forestlord/front"], Read.Drawn().Select(d => d.Texture).Where(t => t.Contains("forestlord")));
	}
}
