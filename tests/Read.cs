using System.Reflection;

namespace NoelSkin.Tests;

public static class Read {
	public static T Field<T>(object o, string name) => (T) o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;

	public static List<Drawn> Drawn() => Record.Entries.OfType<Drawn>().ToList();
}
