// Stand-in for the hook classes that the mod loader generates (On.*, IL.*): for each hooked method an orig_ and a
// hook_ delegate and an event. The game's method runs the chain: the last hook added is called first, its orig calls
// the one added before, down to the method's own body.
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using C = Celeste;
using M = Monocle;

namespace On {
	internal static class Hooks {
		public static TOrig Chain<TOrig, THook>(THook? hooks, TOrig body, Func<THook, TOrig, TOrig> bind) where TOrig : Delegate where THook : Delegate {
			foreach (THook hook in hooks?.GetInvocationList() ?? []) {
				body = bind(hook, body);
			}

			return body;
		}
	}
}

namespace On.Monocle {
	public static class Entity {
		public delegate void orig_Added(M.Entity self, M.Scene scene);
		public delegate void hook_Added(orig_Added orig, M.Entity self, M.Scene scene);
		public static event hook_Added? Added;
		internal static void RunAdded(M.Entity self, M.Scene scene, orig_Added body) => Hooks.Chain(Added, body, (h, o) => (s, a) => h(o, s, a))(self, scene);
	}
}

namespace On.Celeste {
	public static class ReflectionTentacles {
		public delegate void orig_Create(C.ReflectionTentacles self, float fearDistance, int slideUntilIndex, int layer, List<Vector2> startNodes);
		public delegate void hook_Create(orig_Create orig, C.ReflectionTentacles self, float fearDistance, int slideUntilIndex, int layer, List<Vector2> startNodes);
		public delegate void orig_Render(C.ReflectionTentacles self);
		public delegate void hook_Render(orig_Render orig, C.ReflectionTentacles self);
		public static event hook_Create? Create;
		public static event hook_Render? Render;
		internal static void RunCreate(C.ReflectionTentacles self, float fear, int slide, int layer, List<Vector2> nodes, orig_Create body) => Hooks.Chain(Create, body, (h, o) => (s, f, sl, l, n) => h(o, s, f, sl, l, n))(self, fear, slide, layer, nodes);
		internal static void RunRender(C.ReflectionTentacles self, orig_Render body) => Hooks.Chain(Render, body, (h, o) => s => h(o, s))(self);
	}

	public static class FinalBossShot {
		public delegate void orig_Update(C.FinalBossShot self);
		public delegate void hook_Update(orig_Update orig, C.FinalBossShot self);
		public static event hook_Update? Update;
		internal static void RunUpdate(C.FinalBossShot self, orig_Update body) => Hooks.Chain(Update, body, (h, o) => s => h(o, s))(self);
	}

	public static class BadelineBoost {
		public delegate void orig_Awake(C.BadelineBoost self, M.Scene scene);
		public delegate void hook_Awake(orig_Awake orig, C.BadelineBoost self, M.Scene scene);
		public static event hook_Awake? Awake;
		internal static void RunAwake(C.BadelineBoost self, M.Scene scene, orig_Awake body) => Hooks.Chain(Awake, body, (h, o) => (s, a) => h(o, s, a))(self, scene);
	}

	public static class BadelineDummy {
		public delegate void orig_Update(C.BadelineDummy self);
		public delegate void hook_Update(orig_Update orig, C.BadelineDummy self);
		public static event hook_Update? Update;
		internal static void RunUpdate(C.BadelineDummy self, orig_Update body) => Hooks.Chain(Update, body, (h, o) => s => h(o, s))(self);
	}

	public static class Level {
		public delegate void orig_Update(C.Level self);
		public delegate void hook_Update(orig_Update orig, C.Level self);
		public static event hook_Update? Update;
		internal static void RunUpdate(C.Level self, orig_Update body) => Hooks.Chain(Update, body, (h, o) => s => h(o, s))(self);
	}

	public static class FinalBoss {
		public delegate void orig_OnPlayer(C.FinalBoss self, C.Player player);
		public delegate void hook_OnPlayer(orig_OnPlayer orig, C.FinalBoss self, C.Player player);
		public static event hook_OnPlayer? OnPlayer;
		internal static void RunOnPlayer(C.FinalBoss self, C.Player player, orig_OnPlayer body) => Hooks.Chain(OnPlayer, body, (h, o) => (s, p) => h(o, s, p))(self, player);
	}

	public static class TheoCrystalPedestal {
		public delegate void orig_ctor(C.TheoCrystalPedestal self, C.EntityData data, Vector2 offset);
		public delegate void hook_ctor(orig_ctor orig, C.TheoCrystalPedestal self, C.EntityData data, Vector2 offset);
		public static event hook_ctor? ctor;
		internal static void RunCtor(C.TheoCrystalPedestal self, C.EntityData data, Vector2 offset, orig_ctor body) => Hooks.Chain(ctor, body, (h, o) => (s, d, v) => h(o, s, d, v))(self, data, offset);
	}

	public static class NPC06_Badeline_Crying {
		public delegate void orig_ctor(C.NPC06_Badeline_Crying self, C.EntityData data, Vector2 offset);
		public delegate void hook_ctor(orig_ctor orig, C.NPC06_Badeline_Crying self, C.EntityData data, Vector2 offset);
		public static event hook_ctor? ctor;
		internal static void RunCtor(C.NPC06_Badeline_Crying self, C.EntityData data, Vector2 offset, orig_ctor body) => Hooks.Chain(ctor, body, (h, o) => (s, d, v) => h(o, s, d, v))(self, data, offset);
	}

	public static class TempleBigEyeball {
		public delegate void orig_ctor(C.TempleBigEyeball self, C.EntityData data, Vector2 offset);
		public delegate void hook_ctor(orig_ctor orig, C.TempleBigEyeball self, C.EntityData data, Vector2 offset);
		public delegate void orig_Render(C.TempleBigEyeball self);
		public delegate void hook_Render(orig_Render orig, C.TempleBigEyeball self);
		public static event hook_ctor? ctor;
		public static event hook_Render? Render;
		internal static void RunCtor(C.TempleBigEyeball self, C.EntityData data, Vector2 offset, orig_ctor body) => Hooks.Chain(ctor, body, (h, o) => (s, d, v) => h(o, s, d, v))(self, data, offset);
		internal static void RunRender(C.TempleBigEyeball self, orig_Render body) => Hooks.Chain(Render, body, (h, o) => s => h(o, s))(self);
	}

	public static class Textbox {
		public delegate void orig_Update(C.Textbox self);
		public delegate void hook_Update(orig_Update orig, C.Textbox self);
		public static event hook_Update? Update;
		internal static void RunUpdate(C.Textbox self, orig_Update body) => Hooks.Chain(Update, body, (h, o) => s => h(o, s))(self);
	}

	public static class MiniTextbox {
		public delegate void orig_Update(C.MiniTextbox self);
		public delegate void hook_Update(orig_Update orig, C.MiniTextbox self);
		public static event hook_Update? Update;
		internal static void RunUpdate(C.MiniTextbox self, orig_Update body) => Hooks.Chain(Update, body, (h, o) => s => h(o, s))(self);
	}

	public static class Dialog {
		public delegate string orig_Get(string name, C.Language language);
		public delegate string hook_Get(orig_Get orig, string name, C.Language language);
		public delegate string orig_Clean(string name, C.Language language);
		public delegate string hook_Clean(orig_Clean orig, string name, C.Language language);
		public static event hook_Get? Get;
		public static event hook_Clean? Clean;
		internal static string RunGet(string name, C.Language language, orig_Get body) => Hooks.Chain(Get, body, (h, o) => (n, l) => h(o, n, l))(name, language);
		internal static string RunClean(string name, C.Language language, orig_Clean body) => Hooks.Chain(Clean, body, (h, o) => (n, l) => h(o, n, l))(name, language);
	}

	public static class OuiFileSelectSlot {
		public delegate void orig_Setup(C.OuiFileSelectSlot self);
		public delegate void hook_Setup(orig_Setup orig, C.OuiFileSelectSlot self);
		public static event hook_Setup? Setup;
		internal static void RunSetup(C.OuiFileSelectSlot self, orig_Setup body) => Hooks.Chain(Setup, body, (h, o) => s => h(o, s))(self);
	}
}

namespace IL.Celeste {
	public static class BloomRenderer {
		private static readonly Dictionary<ILContext.Manipulator, ILHook> Hooks = [];

		/// <summary>Adding a manipulator is an ILHook on BloomRenderer.Apply; removing it takes that off.</summary>
		public static event ILContext.Manipulator Apply {
			add => Hooks[value] = new ILHook(typeof(C.BloomRenderer).GetMethod("Apply")!, value);
			remove {
				if (Hooks.Remove(value, out ILHook? hook)) {
					hook.Dispose();
				}
			}
		}
	}
}
