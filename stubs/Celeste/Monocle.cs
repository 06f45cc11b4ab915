// Stand-in for the game's engine (Monocle): scenes of entities and components, atlases read from PNG files, and
// drawing through the recording SpriteBatch.
using System.Buffers.Binary;
using System.Xml;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle;

public static class Engine {
	/// <summary>
	/// A fixed sixtieth of a second in this stub, unlike Monocle, where DeltaTime is a static
	/// property recomputed each frame from the elapsed time and the time rate.
	/// </summary>
	public const float DeltaTime = 1 / 60f;
	public static readonly string ContentDirectory = Path.Combine(AppContext.BaseDirectory, "Content");
	public static readonly GraphicsDeviceManager Graphics = new();
	public static ulong FrameCounter;
	public static Scene? Scene;

	/// <summary>One frame of the game loop: the scene updates, then draws.</summary>
	public static void Update() {
		Scene?.Update();
		Scene?.Render();
		FrameCounter++;
	}
}

public class Scene {
	public readonly EntityList Entities = [];
	public readonly Tracker Tracker;
	public float TimeActive;

	public Scene() => Tracker = new(this);

	/// <summary>
	/// The entity joins the list and gets Added at once in this stub, unlike Monocle, where
	/// additions are queued and applied when the scene next updates its lists.
	/// </summary>
	public void Add(Entity entity) {
		Entities.Add(entity);
		entity.Added(this);
	}

	public void Remove(Entity entity) {
		Entities.Remove(entity);
		entity.Scene = null!;
	}

	/// <summary>Each entity wakes before its first update; one removed during the frame is skipped.</summary>
	public virtual void Update() {
		TimeActive += Engine.DeltaTime;
		foreach (Entity entity in Entities.ToArray()) {
			if (entity.Scene != this) {
				continue;
			}

			if (!entity.Awoken) {
				entity.Awoken = true;
				entity.Awake(this);
			}

			entity.Update();
		}
	}

	/// <summary>Visible entities, the deepest first.</summary>
	public virtual void Render() {
		foreach (Entity entity in Entities.Where(e => e.Visible).OrderByDescending(e => e.Depth).ToArray()) {
			entity.Render();
		}
	}
}

public class EntityList : List<Entity> {
	public T? FindFirst<T>() where T : Entity => this.OfType<T>().FirstOrDefault();
}

public class Tracker(Scene scene) {
	public T? GetEntity<T>() where T : Entity => scene.Entities.FindFirst<T>();
}

public class Entity(Vector2 position) {
	public Scene Scene = null!;
	public Vector2 Position = position;
	public int Depth;
	public bool Visible = true;
	public readonly List<Component> Components = [];
	internal bool Awoken;

	public Entity() : this(default) { }

	public float X => Position.X;
	public float Y => Position.Y;

	public void Add(Component component) {
		Components.Add(component);
		component.Entity = this;
	}

	public virtual void Added(Scene scene) => On.Monocle.Entity.RunAdded(this, scene, (self, s) => self.Scene = s);

	public virtual void Awake(Scene scene) { }

	public virtual void Update() { }

	public virtual void Render() {
		foreach (Component component in Components.Where(c => c.Visible)) {
			component.Render();
		}
	}

	public void RemoveSelf() => Scene?.Remove(this);
}

public class Component {
	public Entity Entity = null!;
	public bool Visible = true;
	public virtual void Render() { }
}

public class Image(MTexture texture) : Component {
	public MTexture Texture = texture;
	public Vector2 Position, Origin;
	public Vector2 Scale = Vector2.One;
	public Color Color = Color.White;
	public float Rotation;

	public Image CenterOrigin() {
		Origin = new(Texture.Width / 2f, Texture.Height / 2f);
		return this;
	}

	public override void Render() => Texture.Draw(Entity.Position + Position, Origin, Color, Scale, Rotation);
}

public class Sprite(MTexture texture) : Image(texture);

public class Camera {
	public Matrix Matrix;
}

public class VirtualTexture(Texture2D texture) {
	public readonly Texture2D Texture_Safe = texture;
}

public class MTexture(VirtualTexture texture, string atlasPath, Rectangle clip) {
	public readonly VirtualTexture Texture = texture;
	public readonly string AtlasPath = atlasPath;
	public readonly Rectangle ClipRect = clip;
	public int Width => ClipRect.Width;
	public int Height => ClipRect.Height;

	public MTexture GetSubtexture(int x, int y, int width, int height) => new(Texture, AtlasPath, new(ClipRect.X + x, ClipRect.Y + y, width, height));

	public void Draw(Vector2 position, Vector2 origin = default, Color? color = null, Vector2? scale = null, float rotation = 0) => Monocle.Draw.SpriteBatch.Draw(Texture.Texture_Safe, ClipRect, position, origin, color ?? Color.White, scale ?? Vector2.One, rotation);

	public void DrawCentered(Vector2 position, Color? color = null, Vector2? scale = null, float rotation = 0) => Draw(position, new(Width / 2f, Height / 2f), color, scale, rotation);
}

/// <summary>Every PNG under the root folders, keyed by its path without the extension; a later root's file wins.</summary>
public class Atlas : Dictionary<string, MTexture> {
	public Atlas(IEnumerable<string> roots) : base(StringComparer.OrdinalIgnoreCase) {
		foreach (string root in roots.Where(Directory.Exists)) {
			// Each PNG file here becomes one whole-image texture, read only for its size, unlike
			// Monocle, which loads packed atlases with per-image metadata.
			foreach (string file in Directory.EnumerateFiles(root, "*.png", SearchOption.AllDirectories)) {
				// The PNG header holds the width and height, big-endian, at bytes 16 and 20.
				byte[] head = new byte[24];
				using (FileStream stream = File.OpenRead(file)) {
					stream.ReadExactly(head);
				}

				string path = Path.ChangeExtension(Path.GetRelativePath(root, file), null).Replace('\\', '/');
				int width = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(16)), height = BinaryPrimitives.ReadInt32BigEndian(head.AsSpan(20));
				this[path] = new MTexture(new VirtualTexture(new Texture2D(path, width, height)), path, new(0, 0, width, height));
			}
		}
	}

	public bool Has(string path) => ContainsKey(path);

	/// <summary>The key followed by digits, in order.</summary>
	public List<MTexture> GetAtlasSubtextures(string key) => Keys.Where(k => k.Length > key.Length && k.StartsWith(key, StringComparison.OrdinalIgnoreCase) && k[key.Length..].All(char.IsAsciiDigit)).Order(StringComparer.Ordinal).Select(k => this[k]).ToList();
}

public class SpriteData {
	public readonly List<SpriteDataSource> Sources = [];
}

public class SpriteDataSource(XmlElement xml) {
	public readonly XmlElement XML = xml;
	public readonly string Path = xml.GetAttribute("path");
}

/// <summary>Sprites from XML files in turn: each file's entry adds a source to the sprite of its id.</summary>
public class SpriteBank {
	public readonly Atlas Atlas;
	public readonly Dictionary<string, SpriteData> SpriteData = new(StringComparer.OrdinalIgnoreCase);

	public SpriteBank(Atlas atlas, params string?[] files) {
		Atlas = atlas;
		foreach (string file in files.OfType<string>()) {
			foreach (XmlElement xml in Calc.LoadContentXML(file)["Sprites"]!.ChildNodes.OfType<XmlElement>()) {
				if (!SpriteData.TryGetValue(xml.Name, out SpriteData? data)) {
					SpriteData[xml.Name] = data = new SpriteData();
				}

				data.Sources.Add(new SpriteDataSource(xml));
			}
		}
	}

	/// <summary>The frames come from the last source that declares the sprite.</summary>
	public Sprite Create(string id) => new(Atlas.GetAtlasSubtextures(SpriteData[id].Sources[^1].Path)[0]);
}

public class ParticleType {
	public enum ColorModes { Static, Choose, Blink, Fade }

	public Color Color, Color2;
	public ColorModes ColorMode;
}

public static class Draw {
	public static readonly SpriteBatch SpriteBatch = new();
}

public static class Calc {
	/// <summary>
	/// A leading '#' is not skipped in this stub, unlike Monocle's HexToColor, which accepts one.
	/// </summary>
	public static Color HexToColor(string hex) => new(Convert.ToInt32(hex[..2], 16), Convert.ToInt32(hex[2..4], 16), Convert.ToInt32(hex[4..6], 16));
	public static Vector2 Round(Vector2 v) => new(MathF.Round(v.X), MathF.Round(v.Y));
	public static float Angle(Vector2 v) => MathF.Atan2(v.Y, v.X);
	public static string Attr(XmlElement xml, string name, string defaultValue) => xml.HasAttribute(name) ? xml.GetAttribute(name) : defaultValue;
	public static int AttrInt(XmlElement xml, string name, int defaultValue) => xml.HasAttribute(name) ? int.Parse(xml.GetAttribute(name)) : defaultValue;

	/// <summary>A path under the game's content folder, or a full path.</summary>
	public static XmlDocument LoadContentXML(string path) {
		var xml = new XmlDocument();
		xml.Load(Path.Combine(Engine.ContentDirectory, path));
		return xml;
	}
}
