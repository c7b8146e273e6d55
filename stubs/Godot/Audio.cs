/* Stand-in for the Godot engine: sound. Streams and players hold what the game sets and play
   silence. A generator's playback takes pushed frames into a buffer that drains in real time at
   the stream's mix rate; the microphone has no frames. AudioServer keeps its buses and effects. */
using System.Collections.Generic;
using System.Diagnostics;

namespace Godot;

public partial class AudioStream : Resource
{
}

public partial class AudioStreamWav : AudioStream
{
    public enum FormatEnum : long { Format16Bits = 1 }
    public enum LoopModeEnum : long { Forward = 1 }

    public byte[] Data { get; set; } = System.Array.Empty<byte>();
    public FormatEnum Format { get; set; } = FormatEnum.Format16Bits;
    public int LoopEnd { get; set; }
    public LoopModeEnum LoopMode { get; set; }
    public int MixRate { get; set; } = 44100;
    public bool Stereo { get; set; }
}

public partial class AudioStreamGenerator : AudioStream
{
    public float BufferLength { get; set; } = 0.5f;
    public float MixRate { get; set; } = 44100;
}

public partial class AudioStreamMicrophone : AudioStream
{
}

public partial class AudioStreamPlayback : RefCounted
{
    internal static AudioStreamPlayback For(AudioStream s) =>
        s is AudioStreamGenerator g ? new AudioStreamGeneratorPlayback { Gen = g } : new AudioStreamPlayback();
}

public partial class AudioStreamPlaybackResampled : AudioStreamPlayback
{
}

public partial class AudioStreamGeneratorPlayback : AudioStreamPlaybackResampled
{
    internal AudioStreamGenerator Gen;

    internal AudioStreamGeneratorPlayback()
    {
    }

    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _queued;

    private int Capacity => (int)(Gen.BufferLength * Gen.MixRate);

    public int GetFramesAvailable()
    {
        _queued = System.Math.Max(0, _queued - _clock.Elapsed.TotalSeconds * Gen.MixRate);
        _clock.Restart();
        return System.Math.Max(0, Capacity - (int)System.Math.Ceiling(_queued));
    }

    public bool PushBuffer(Vector2[] frames)
    {
        if (GetFramesAvailable() < frames.Length) return false;
        _queued += frames.Length;
        return true;
    }
}

public partial class AudioEffect : Resource
{
}

public partial class AudioEffectCapture : AudioEffect
{
    public float BufferLength { get; set; } = 0.1f;

    public void ClearBuffer()
    {
    }

    /// <summary>
    /// This stub always reports zero captured frames, so GetBuffer never has data to return, unlike
    /// Godot, where the capture effect fills a buffer from the bus it sits on.
    /// </summary>
    public int GetFramesAvailable() => 0;

    public Vector2[] GetBuffer(int frames) => System.Array.Empty<Vector2>();
}

public partial class AudioStreamPlayer : Node
{
    public StringName Bus { get; set; } = new("Master");
    public float PitchScale { get; set; } = 1;
    public AudioStream Stream { get; set; }
    public float VolumeDb { get; set; }

    /// <summary>
    /// Play has an empty body here, so nothing sounds and there is no playback state, unlike Godot,
    /// where Play starts the stream from the given position.
    /// </summary>
    public void Play(float fromPosition = 0)
    {
    }

    public void Stop()
    {
    }
}

public partial class AudioStreamPlayer3D : Node3D
{
    public enum AttenuationModelEnum : long { InverseDistance = 0 }

    private AudioStreamPlayback _pb;

    public AttenuationModelEnum AttenuationModel { get; set; }
    public float MaxDistance { get; set; }
    public float PitchScale { get; set; } = 1;
    public AudioStream Stream { get; set; }
    public float UnitSize { get; set; } = 10;

    public void Play(float fromPosition = 0) => _pb = Stream == null ? null : AudioStreamPlayback.For(Stream);

    public AudioStreamPlayback GetStreamPlayback() => _pb;
}

public static partial class AudioServer
{
    private sealed class BusData
    {
        public string Name;
        public bool Mute;
        public List<AudioEffect> Effects = new();
    }

    private static readonly List<BusData> _buses = new() { new BusData { Name = "Master" } };

    public static int BusCount => _buses.Count;

    public static void AddBus(int atPosition = -1)
    {
        var b = new BusData { Name = "New Bus" };
        if (atPosition < 0 || atPosition > _buses.Count) _buses.Add(b);
        else _buses.Insert(atPosition, b);
    }

    public static void SetBusName(int busIdx, string name) => _buses[busIdx].Name = name;
    public static void SetBusMute(int busIdx, bool enable) => _buses[busIdx].Mute = enable;
    public static int GetBusIndex(StringName busName) => _buses.FindIndex(b => b.Name == busName.ToString());
    /// <summary>
    /// This gives a fixed 44100, unlike Godot, which reports the mix rate of the actual audio
    /// output.
    /// </summary>
    public static float GetMixRate() => 44100;

    public static void AddBusEffect(int busIdx, AudioEffect effect, int atPosition = -1)
    {
        var e = _buses[busIdx].Effects;
        if (atPosition < 0 || atPosition > e.Count) e.Add(effect);
        else e.Insert(atPosition, effect);
    }

    public static AudioEffect GetBusEffect(int busIdx, int effectIdx) => _buses[busIdx].Effects[effectIdx];
}
