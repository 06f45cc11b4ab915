// Stand-in for the audio engine (FMOD, FMOD.Studio). No device: each clip played is kept in the record as its Channel.
using System.Text;
using Stubs;

namespace FMOD {
	public enum RESULT { OK, ERR_FORMAT }

	[Flags]
	public enum MODE : uint { LOOP_OFF = 1, CREATESAMPLE = 0x100, OPENMEMORY = 0x800 }

	public struct CREATESOUNDEXINFO {
		public int cbsize;
		public uint length;
	}

	public class Sound(byte[] data) {
		public readonly byte[] Data = data;
		public bool Released;
		public RESULT release() { Released = true; return RESULT.OK; }
	}

	public class ChannelGroup(string name) {
		public readonly string Name = name;
	}

	public class Channel(Sound sound, ChannelGroup? group, bool paused) {
		public readonly Sound Sound = sound;
		public readonly string? Bus = group?.Name;
		public float Volume = 1;
		public bool Paused = paused;
		public RESULT setVolume(float volume) { Volume = volume; return RESULT.OK; }
		public RESULT setPaused(bool paused) { Paused = paused; return RESULT.OK; }
		public override string ToString() => $"Played {{ Clip = {Sound.Data.Length} bytes, Bus = {Bus}, Volume = {Volume}, Paused = {Paused} }}";
	}

	public class System {
		/// <summary>A sound for RIFF/WAVE data of info.length bytes in memory; anything else is a format error.</summary>
		public RESULT createSound(byte[] data, MODE mode, ref CREATESOUNDEXINFO info, out Sound? sound) {
			bool wave = info.length >= 12 && info.length <= data.Length && Encoding.ASCII.GetString(data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(data, 8, 4) == "WAVE";
			sound = wave ? new Sound(data[..(int) info.length]) : null;
			return wave ? RESULT.OK : RESULT.ERR_FORMAT;
		}

		public RESULT getMasterChannelGroup(out ChannelGroup group) {
			group = new ChannelGroup("master");
			return RESULT.OK;
		}

		public RESULT playSound(Sound sound, ChannelGroup? group, bool paused, out Channel channel) {
			Record.Entries.Add(channel = new Channel(sound, group, paused));
			return RESULT.OK;
		}
	}
}

namespace FMOD.Studio {
	public class EventInstance(string path) {
		public readonly string Path = path;
		public float Volume = 1;
		public RESULT setVolume(float volume) { Volume = volume; return RESULT.OK; }
	}

	public class Bus(string path) {
		public RESULT lockChannelGroup() => RESULT.OK;
		public RESULT getChannelGroup(out ChannelGroup group) {
			group = new ChannelGroup(path);
			return RESULT.OK;
		}
	}

	public class System {
		private readonly FMOD.System lowLevel = new();
		public RESULT getLowLevelSystem(out FMOD.System system) {
			system = lowLevel;
			return RESULT.OK;
		}

		public RESULT getBus(string path, out Bus bus) {
			bus = new Bus(path);
			return RESULT.OK;
		}
	}
}
