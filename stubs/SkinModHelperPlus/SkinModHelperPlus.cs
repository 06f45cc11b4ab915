// Stand-in for the skin-helper mod (SkinModHelperPlus): the player's skin chosen in its settings or session, and the
// default skin it gives a sprite. The module finds it by name and reads it only through reflection.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Celeste.Mod.SkinModHelper;

public class SkinModHelperPlusModule : EverestModule {
	public static SkinModHelperPlusModule Instance = null!;

	public SkinModHelperPlusModule() {
		Instance = this;
		_Settings = new SkinModHelperSettings();
		_Session = new SkinModHelperSession();
	}

	public override void Load() { }

	public override void Unload() { }
}

public class SkinModHelperSettings {
	public string? SelectedPlayerSkin { get; set; }
	public bool FreeCollocations_OffOn { get; set; }
	public Dictionary<string, string> FreeCollocations_Sprites { get; set; } = [];
}

public class SkinModHelperSession {
	public string? SelectedPlayerSkin { get; set; }
}

public class RespriteBankModule {
	/// <summary>The skin that the player wears for a sprite: the session's before the settings', or null.</summary>
	[MethodImpl(MethodImplOptions.NoInlining)]
	public string? GetDefaultSkin(string id, string choice) => ((SkinModHelperSession) SkinModHelperPlusModule.Instance._Session!).SelectedPlayerSkin ?? ((SkinModHelperSettings) SkinModHelperPlusModule.Instance._Settings!).SelectedPlayerSkin;
}
