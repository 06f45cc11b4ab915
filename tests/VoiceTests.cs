using Celeste.Mod;
using FMOD.Studio;

namespace NoelSkin.Tests;

public class VoiceTests {
	private static List<FMOD.Channel> Plays() => Record.Entries.OfType<FMOD.Channel>().ToList();

	private static float Talker(Entity box, string field) => Read.Field<EventInstance>(Read.Field<SoundSource>(box, field), "instance").Volume;

	private static Textbox Box(string text) {
		Dialog.Language.Dialog["VOICE_TEST"] = text;
		return new Textbox("VOICE_TEST");
	}

	/// <summary>The frames, of the first 8, on which the box plays a clip.</summary>
	private static List<int> Spoken(string skin, Entity box) {
		Host.Level(skin).Add(box);
		// The game has run a while before a text box shows.
		Engine.FrameCounter += 60;
		var frames = new List<int>();
		for (int frame = 0; frame < 8; frame++) {
			int before = Plays().Count;
			Engine.Update();
			if (Plays().Count > before) {
				frames.Add(frame);
			}
		}

		return frames;
	}

	private static void Reloaded(Action change) {
		Host.Module.Unload();
		change();
		Host.Module.Load();
	}

	[Fact]
	public void TextBoxesSpeakWithTheSkinsVoice() {
		byte[] noel = File.ReadAllBytes(Path.Combine(Host.Root, "Beltafen/NoelVoice/noel.wav"));
		foreach ((Entity box, string talker) in new (Entity, string)[] { (new Textbox("CH6_REFLECT_MINI"), "activeTalker"), (new MiniTextbox("CH6_REFLECT_MINI"), "talkerSfx") }) {
			// "Hi.. there", a node a frame after the portrait: H plays; the dots and the space after the 3 frames are
			// silent; t plays.
			Assert.Equal([1, 6], Spoken("Beltafen_Noel", box));
			Assert.All(Plays(), play => Assert.Equal(noel, play.Sound.Data));
			Assert.All(Plays(), play => Assert.Equal(("bus:/gameplay_sfx/char", false), (play.Bus, play.Paused)));
			Assert.Equal(0, Talker(box, talker));
		}

		Reloaded(() => Assert.All(Plays(), play => Assert.True(play.Sound.Released)));
	}

	[Fact]
	public void APortraitIsVoicedByItsNameOrItsPrefixEndingInUnderscorePlus() {
		Assert.NotEmpty(Spoken("Beltafen_Noel", Box("{portrait MADELINE}Hi")));
		Assert.NotEmpty(Spoken("Beltafen_Noel", Box("{portrait madeline_sad_+}Hi")));
		Assert.Empty(Spoken("Beltafen_Noel", Box("{portrait madeline_sad}Hi")));
	}

	[Fact]
	public void WithoutAWornVariantOrAReadableClipThePortraitKeepsItsOwnSound() {
		Textbox box = Box("{portrait badeline}Hi");
		Assert.Empty(Spoken("Beltafen_Noel_Friends", box));
		Assert.Equal(1, Talker(box, "activeTalker"));
		string bogus = Directory.CreateTempSubdirectory().FullName;
		Directory.CreateDirectory(Path.Combine(bogus, "Beltafen/NoelVoice"));
		File.WriteAllText(Path.Combine(bogus, "Beltafen/NoelVoice/noel.wav"), "not a wave");
		try {
			// Clips are read anew after a reload: first one that FMOD can't read, then none at all.
			Reloaded(() => Everest.Roots.Add(bogus));
			Assert.Empty(Spoken("Beltafen_Noel", Box("{portrait madeline}Hi")));
			Reloaded(() => Everest.Roots.RemoveAll(root => root == bogus || root == Host.Root));
			Assert.Empty(Spoken("Beltafen_Noel", Box("{portrait madeline}Hi")));
		} finally {
			Reloaded(() => {
				Everest.Roots.Remove(bogus);
				Everest.Roots.Remove(Host.Root);
				Everest.Roots.Add(Host.Root);
			});
		}
	}
}
