// The start: the host's part and no more. Loads the skin helper and this mod as the mod loader does, wears the skin
// named on the command line, builds a level and runs frames, printing the stand-ins' record, then unloads.
// Usage: dotnet run --project example -- SKIN [AREA_SID] [ROOM]
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using NoelSkin.Example;
using Stubs;

Level level = Host.Level(args.ElementAtOrDefault(0), args.ElementAtOrDefault(1) ?? "Celeste/5-MirrorTemple", args.ElementAtOrDefault(2) ?? "e-11");
Console.WriteLine($"skin {args.ElementAtOrDefault(0) ?? "-"} in {level.Session.Area.SID} {level.Session.Level}");
foreach (string id in new[] { "theo_crystal", "badeline_boss", "badeline_projectile" }) {
	Console.WriteLine($"GetDefaultSkin({id}): {Host.DefaultSkin(id) ?? "null (the map's own)"}");
}

var player = new Player(new Vector2(160, 120));
level.Add(player);
var tentacles = new ReflectionTentacles();
level.Add(tentacles);
tentacles.Create(0, 0, 1, [new Vector2(60, 40), new Vector2(90, 40)]);
var eye = new TempleBigEyeball(new EntityData { Position = new Vector2(200, 60) }, Vector2.Zero);
level.Add(eye);
var boss = new FinalBoss(new Vector2(100, 80));
var spin = new CS06_StarJumpEnd();
foreach (Entity entity in new Entity[] { boss, new FinalBossShot(new Vector2(100, 80), new Vector2(60, 30)), new BadelineBoost(new Vector2(220, 100)), new BadelineDummy(new Vector2(150, 100)), new BadelineDummy(new Vector2(170, 140)), spin, new NPC06_Badeline_Crying(new EntityData { Position = new Vector2(40, 120) }, Vector2.Zero), new TheoCrystalPedestal(new EntityData { Position = new Vector2(260, 140) }, Vector2.Zero) }) {
	level.Add(entity);
}

spin.Spin(true);

for (int frame = 0; frame < 60; frame++) {
	if (frame == 5) {
		boss.OnPlayer(player);
	}

	if (frame == 10) {
		level.Add(new Textbox("CH6_REFLECT_AFTER"));
		level.Add(new MiniTextbox("CH6_REFLECT_MINI"));
	}

	if (frame == 30) {
		spin.Spin(false);
	}

	if (frame == 40) {
		eye.Burst();
	}

	Record.Entries.Clear();
	Engine.Update();
	// Every clip played, and the whole record of three frames
	foreach (object entry in Record.Entries.Where(e => frame is 0 or 12 or 59 || e is FMOD.Channel)) {
		Console.WriteLine($"frame {frame}: {entry}");
	}
}

foreach (string key in new[] { "MADELINE", "BADELINE", "THEO", "CH1_END" }) {
	Console.WriteLine($"Dialog {key}: \"{Dialog.Get(key)}\", clean \"{Dialog.Clean(key)}\"");
}

var slot = new OuiFileSelectSlot();
slot.Setup();
Console.WriteLine($"file select portrait {slot.Portrait!.Texture.AtlasPath} at scale {slot.Portrait.Scale}");
Host.Module.Unload();
Console.WriteLine("unloaded");
