// Stand-in for the mod loader (Celeste.Mod): loads a mod from its folder as the loader does, serves the mods' own
// files, and logs.
using System.Reflection;
using System.Text.RegularExpressions;

namespace Celeste.Mod;

public enum LogLevel { Verbose, Debug, Info, Warn, Error }

public static class Logger {
	public static void Log(LogLevel level, string tag, string message) => Console.WriteLine($"({level}) [{tag}] {message}");
}

public static class Extensions {
	public static string DialogKeyify(this string name) => name.Replace('/', '_').Replace('-', '_').Replace(' ', '_');
}

public class EverestModuleMetadata {
	public string Name = "", DLL = "";
}

public abstract class EverestModule {
	public EverestModuleMetadata Metadata = new();
	public object? _Settings, _Session;
	public abstract void Load();
	public abstract void Unload();
}

public class ModAsset(string root, string path) {
	public readonly string PathVirtual = path;
	public byte[] Data => File.ReadAllBytes(Path.Combine(root, PathVirtual));
}

public static class Everest {
	public static readonly List<EverestModule> Modules = [];
	/// <summary>The loaded mods' folders, in load order.</summary>
	public static readonly List<string> Roots = [];

	/// <summary>
	/// Loads the mod in this folder: its name and DLL from everest.yaml, its module made and listed, its content laid
	/// over the game's, then the module's Load().
	/// </summary>
	public static EverestModule Load(string root) {
		string yaml = File.ReadAllText(Path.Combine(root, "everest.yaml"));
		var metadata = new EverestModuleMetadata { Name = Field("Name"), DLL = Field("DLL") };
		Type type = Assembly.LoadFrom(Path.Combine(root, metadata.DLL)).GetTypes().First(t => t.IsSubclassOf(typeof(EverestModule)));
		var module = (EverestModule) Activator.CreateInstance(type)!;
		module.Metadata = metadata;
		Modules.Add(module);
		Roots.Add(root);
		GFX.Load();
		module.Load();
		return module;

		string Field(string key) => Regex.Match(yaml, key + ":\\s*(\\S+)").Groups[1].Value;
	}

	public static class Content {
		/// <summary>A file of the loaded mods, the last loaded first.</summary>
		public static bool TryGet(string path, out ModAsset asset) {
			string? root = Roots.LastOrDefault(r => File.Exists(Path.Combine(r, path)));
			asset = new ModAsset(root ?? "", path);
			return root != null;
		}
	}
}
