using Celeste;
using Celeste.Mod;
using Monocle;
using Stubs;

namespace NoelSkin.Example;

/// <summary>The host's part: the skin helper, then this mod, loaded once from their folders as the mod loader does.</summary>
public static class Host {
	public static readonly string Root = ModRoot(AppContext.BaseDirectory);
	public static readonly EverestModule Helper = Everest.Load(Path.Combine(Root, "stubs/SkinModHelperPlus"));
	public static readonly EverestModule Module = Everest.Load(Root);

	private static string ModRoot(string dir) => File.Exists(Path.Combine(dir, "everest.yaml")) ? dir : ModRoot(Path.GetDirectoryName(dir)!);

	/// <summary>The skin chosen in the skin helper's settings.</summary>
	public static void Wear(string? skin) => ((dynamic) Helper._Settings!).SelectedPlayerSkin = skin;

	/// <summary>Wears the skin, loads the level and makes it the scene, with the record cleared.</summary>
	public static Level Level(string? skin, string sid = "Celeste/5-MirrorTemple", string room = "e-11") {
		Wear(skin);
		Level level = new LevelLoader(new Session(sid, room)).Level;
		Engine.Scene = level;
		Record.Entries.Clear();
		return level;
	}

	/// <summary>As the skin helper asks when a level's sprites are made.</summary>
	public static string? DefaultSkin(string id, string choice = "") {
		dynamic bank = Activator.CreateInstance(Helper.GetType().Assembly.GetType("Celeste.Mod.SkinModHelper.RespriteBankModule")!)!;
		return bank.GetDefaultSkin(id, choice);
	}
}
