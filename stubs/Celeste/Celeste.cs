// Stand-in for the game (Celeste): the scenes, entities and data that the module hooks or reads, each doing plainly
// what the game does at that spot. Hooked methods run their On.* hooks around their own bodies.
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Celeste.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Stubs;

namespace Celeste;

public enum AreaMode { Normal, BSide, CSide }

public record struct AreaKey(string SID, AreaMode Mode);

public class Session(string sid, string level, AreaMode mode = AreaMode.Normal) {
	public AreaKey Area = new(sid, mode);
	public string Level = level;
}

public class MapMeta {
	public string? Sprites;
}

public class AreaData {
	public readonly MapMeta Meta = new();

	/// <summary>A map brings its own sprites when the game's content holds Maps/SID.sprites.xml.</summary>
	public static AreaData Get(AreaKey area) {
		string sprites = $"Maps/{area.SID}.sprites.xml";
		return new AreaData { Meta = { Sprites = File.Exists(Path.Combine(Engine.ContentDirectory, sprites)) ? sprites : null } };
	}
}

public class EntityData {
	public Vector2 Position;
}

public static class GFX {
	public static readonly Effect FxTexture = new();
	public static Atlas Game = null!, Portraits = null!;
	public static SpriteBank SpriteBank = null!, PortraitsSpriteBank = null!;

	/// <summary>The game's atlases and sprite banks, with each loaded mod's files over them.</summary>
	public static void Load() {
		Game = new(Roots("Gameplay"));
		Portraits = new(Roots("Portraits"));
		SpriteBank = new(Game, "Graphics/Sprites.xml");
		PortraitsSpriteBank = new(Portraits, Everest.Roots.Select(root => Path.Combine(root, "Graphics/Portraits.xml")).Where(File.Exists).Prepend("Graphics/Portraits.xml").ToArray());
	}

	private static IEnumerable<string> Roots(string atlas) => Everest.Roots.Prepend(Engine.ContentDirectory).Select(root => Path.Combine(root, "Graphics/Atlases", atlas));

	public static void DrawVertices(Matrix matrix, VertexPositionColorTexture[] vertices, int count, Effect effect) => Record.Entries.Add(new Strip(Engine.Graphics.GraphicsDevice.Textures[0]?.Name, vertices[..count]));
}

public static class GameplayRenderer {
	public static void Begin() => Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
	public static void End() => Draw.SpriteBatch.End();
}

public class BloomRenderer {
	public static readonly BlendState BlurredScreenToMask = new() { ColorWriteChannels = ColorWriteChannels.Alpha, AlphaDestinationBlend = Blend.InverseSourceAlpha };

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Apply(object target, Scene scene) {
		Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlurredScreenToMask);
		Draw.SpriteBatch.End();
	}
}

public class Level(Session session) : Scene {
	public readonly Session Session = session;
	public readonly Camera Camera = new();
	public readonly BloomRenderer Bloom = new();

	public override void Update() => On.Celeste.Level.RunUpdate(this, _ => base.Update());

	/// <summary>The entities, then the bloom over them.</summary>
	public override void Render() {
		GameplayRenderer.Begin();
		base.Render();
		GameplayRenderer.End();
		Bloom.Apply(null!, this);
	}
}

/// <summary>As the game loads a level, the sprite bank is made anew, the map's own sprites over the game's.</summary>
public class LevelLoader : Scene {
	public readonly Level Level;

	public LevelLoader(Session session) {
		Level = new Level(session);
		GFX.SpriteBank = new SpriteBank(GFX.Game, "Graphics/Sprites.xml", AreaData.Get(session.Area).Meta.Sprites);
	}
}

public class Settings {
	public static Settings Instance = new();
	public int SFXVolume = 10;
}

public class SaveData {
	public static SaveData Instance = new();
	public string Name = "Madeline";
}

public static class Audio {
	public static readonly FMOD.Studio.System System = new();
}

public class SoundSource(string path) {
	private readonly EventInstance instance = new(path);
}

public class Language {
	public string Id = "";
	public readonly Dictionary<string, string> Dialog = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>The game's dialog, one KEY=text a line in Content/Dialog/LANGUAGE.txt.</summary>
public static class Dialog {
	public static readonly Dictionary<string, Language> Languages = Directory.GetFiles(Path.Combine(Engine.ContentDirectory, "Dialog")).Select(Read).ToDictionary(l => l.Id);
	public static Language Language = Languages["english"];

	private static Language Read(string file) {
		var language = new Language { Id = Path.GetFileNameWithoutExtension(file).ToLowerInvariant() };
		foreach (string line in File.ReadLines(file).Where(l => l.Contains('='))) {
			language.Dialog[line[..line.IndexOf('=')]] = line[(line.IndexOf('=') + 1)..];
		}

		return language;
	}

	private static string Own(string name, Language? language) => (language ?? Language).Dialog.GetValueOrDefault(name.DialogKeyify(), $"[{name}]");

	public static string Get(string name, Language? language = null) => On.Celeste.Dialog.RunGet(name, language!, Own);

	/// <summary>The text without its {...} commands.</summary>
	public static string Clean(string name, Language? language = null) => On.Celeste.Dialog.RunClean(name, language!, (n, l) => Regex.Replace(Own(n, l), "\\{.*?\\}", ""));
}

public static class FancyText {
	public class Node;

	public class Char : Node {
		public int Character;
	}

	public class Portrait : Node {
		public string Sprite = "";
	}

	public class Text {
		public readonly List<Node> Nodes = [];
	}

	/// <summary>A {portrait NAME} command becomes a Portrait node, other commands are dropped, and each other character is a Char.</summary>
	public static Text Parse(string text) {
		var parsed = new Text();
		foreach (Match m in Regex.Matches(text, "\\{portrait (.+?)\\}|\\{.*?\\}|.", RegexOptions.Singleline)) {
			if (m.Groups[1].Success) {
				parsed.Nodes.Add(new Portrait { Sprite = m.Groups[1].Value });
			} else if (m.Length == 1) {
				parsed.Nodes.Add(new Char { Character = m.Value[0] });
			}
		}

		return parsed;
	}

	/// <summary>One more node shows each frame; a portrait shown becomes the box's, and its talk sound plays.</summary>
	internal static void Reveal(Text text, ref int index, ref Portrait? portrait, ref SoundSource? talker) {
		if (index < text.Nodes.Count && text.Nodes[index++] is Portrait shown) {
			portrait = shown;
			talker = new SoundSource($"event:/char/{shown.Sprite}/talk");
		}
	}
}

public class Textbox(string dialog) : Entity {
	private readonly FancyText.Text text = FancyText.Parse(Dialog.Get(dialog));
	private int index;
	private FancyText.Portrait? portrait;
	private SoundSource? activeTalker;

	public override void Update() => On.Celeste.Textbox.RunUpdate(this, self => FancyText.Reveal(self.text, ref self.index, ref self.portrait, ref self.activeTalker));
}

public class MiniTextbox(string dialog) : Entity {
	private readonly FancyText.Text text = FancyText.Parse(Dialog.Get(dialog));
	private int index;
	private FancyText.Portrait? portraitData;
	private SoundSource? talkerSfx;

	public override void Update() => On.Celeste.MiniTextbox.RunUpdate(this, self => FancyText.Reveal(self.text, ref self.index, ref self.portraitData, ref self.talkerSfx));
}

public class OuiFileSelectSlot : Entity {
	public Sprite? Portrait;

	public void Setup() => On.Celeste.OuiFileSelectSlot.RunSetup(this, self => self.Portrait = GFX.PortraitsSpriteBank.Create("file"));
}
