// Stand-in for FMOD (core + Studio API) and FMODUnity.RuntimeManager: own code; nothing reaches a device, it prints what would be heard.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace FMOD
{
    public enum RESULT { OK, ERR_FILE_NOTFOUND, ERR_FORMAT, ERR_INVALID_HANDLE }

    [Flags]
    public enum MODE : uint { LOOP_OFF = 0x1, _3D = 0x10, CREATESAMPLE = 0x100, _3D_LINEARSQUAREROLLOFF = 0x00200000 }

    public enum TIMEUNIT { MS = 1 }

    public struct VECTOR { public float x, y, z; }

    public struct ChannelGroup { }

    internal sealed class SoundData { internal string Path; internal uint LengthMs; internal bool Released; }

    internal sealed class ChannelData
    {
        internal SoundData Sound;
        internal VECTOR Position;
        internal float Volume = 1f, MinDistance = 1f, MaxDistance = 10000f;
        internal bool Paused = true;
    }

    public struct Sound
    {
        internal readonly SoundData Data;
        internal Sound(SoundData data) { Data = data; }
        internal bool Valid => Data != null && !Data.Released;
        public RESULT release()
        {
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            Data.Released = true;
            return RESULT.OK;
        }
        /// <summary>
        /// Only WAV files get a length from createSound, so other formats report 0 here, where FMOD
        /// gives their real length; the unit is ignored.
        /// </summary>
        public RESULT getLength(out uint length, TIMEUNIT unit)
        {
            length = 0;
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            length = Data.LengthMs;
            return RESULT.OK;
        }
    }

    public struct Channel
    {
        internal readonly ChannelData Data;
        internal Channel(ChannelData data) { Data = data; }
        private bool Valid => Data != null && Data.Sound != null && !Data.Sound.Released;
        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            Data.Position = pos;
            return RESULT.OK;
        }
        public RESULT set3DMinMaxDistance(float mindistance, float maxdistance)
        {
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            Data.MinDistance = mindistance;
            Data.MaxDistance = maxdistance;
            return RESULT.OK;
        }
        public RESULT setVolume(float volume)
        {
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            Data.Volume = volume;
            return RESULT.OK;
        }
        public RESULT setPaused(bool paused)
        {
            if (!Valid) return RESULT.ERR_INVALID_HANDLE;
            bool starts = Data.Paused && !paused;
            Data.Paused = paused;
            if (starts)
            {
                VECTOR p = Data.Position;
                Console.Out.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "[FMOD] playing {0} at ({1:0.00}, {2:0.00}, {3:0.00}), volume {4:0.00}, distance {5:0.##}-{6:0.##} m",
                    global::System.IO.Path.GetFileName(Data.Sound.Path), p.x, p.y, p.z, Data.Volume, Data.MinDistance, Data.MaxDistance));
                Console.Out.Flush();
            }
            return RESULT.OK;
        }
    }

    public struct System
    {
        /// <summary>
        /// This needs no initialised system, ignores the mode and reads only the file's header,
        /// whereas FMOD loads the audio itself and accepts many more formats.
        /// </summary>
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default;
            byte[] b;
            try { b = File.ReadAllBytes(name); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return RESULT.ERR_FILE_NOTFOUND; }
            uint length = 0;
            if (Tag(b, 0, "RIFF") && Tag(b, 8, "WAVE"))
            {
                if (!TryWavLength(b, out length)) return RESULT.ERR_FORMAT;
            }
            else if (!Tag(b, 0, "OggS") && !Tag(b, 0, "ID3") && !(b.Length > 1 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0))
                return RESULT.ERR_FORMAT;
            sound = new Sound(new SoundData { Path = global::System.IO.Path.GetFullPath(name), LengthMs = length });
            return RESULT.OK;
        }
        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default;
            if (!sound.Valid) return RESULT.ERR_INVALID_HANDLE;
            channel = new Channel(new ChannelData { Sound = sound.Data });
            return channel.setPaused(paused);
        }
        private static bool Tag(byte[] b, int at, string tag) =>
            b.Length >= at + tag.Length && Encoding.ASCII.GetString(b, at, tag.Length) == tag;
        private static bool TryWavLength(byte[] b, out uint length)
        {
            length = 0;
            long byteRate = 0, dataSize = -1, pos = 12;
            while (pos + 8 <= b.Length)
            {
                long size = BitConverter.ToUInt32(b, (int)pos + 4), start = pos + 8;
                if (Tag(b, (int)pos, "fmt ") && size >= 16 && start + 16 <= b.Length) byteRate = BitConverter.ToUInt32(b, (int)start + 8);
                else if (Tag(b, (int)pos, "data")) dataSize = Math.Min(size, b.Length - start);
                pos = start + size + (size & 1);
            }
            if (byteRate <= 0 || dataSize < 0) return false;
            length = (uint)(dataSize * 1000 / byteRate);
            return true;
        }
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE { ALLOWFADEOUT }

    internal sealed class EventData { internal string Path; internal bool Playing, Released; }

    public struct EventInstance
    {
        internal readonly EventData Data;
        internal EventInstance(EventData data) { Data = data; }

        public bool isValid() => Data != null && !Data.Released;
        public RESULT start()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            Print($"[FMOD Studio] {Data.Path} started");
            Data.Playing = true;
            return RESULT.OK;
        }
        /// <summary>
        /// The mode is ignored and the event stops at once, whereas FMOD Studio lets its fade-out
        /// play.
        /// </summary>
        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            if (Data.Playing) Print($"[FMOD Studio] {Data.Path} stopped");
            Data.Playing = false;
            return RESULT.OK;
        }
        public RESULT release()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            Data.Released = true;
            return RESULT.OK;
        }
        private static void Print(string line) { Console.Out.WriteLine(line); Console.Out.Flush(); }
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>
        /// This is a default struct, not an initialised core system.
        /// </summary>
        public static FMOD.System CoreSystem { get; } = default;

        /// <summary>
        /// Any path gives an instance here, whereas FMODUnity throws EventNotFoundException for a
        /// path not found in the loaded banks.
        /// </summary>
        public static FMOD.Studio.EventInstance CreateInstance(string path) => new FMOD.Studio.EventInstance(new FMOD.Studio.EventData { Path = path });
    }
}
