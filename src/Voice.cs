/*
 * Runs push-to-talk proximity voice over the game's multiplayer connection. On a client, Tick runs
 * every frame: it captures the microphone (or a test tone), downsamples it to 16 kHz, mu-law
 * encodes one byte per sample and sends 640-byte packets to the server. On the server, OnPacket
 * hands each packet to Relay, which rate-limits every sender, prefixes the sender's id and
 * forwards the packet to players within HearRange. Clients decode relayed packets into a
 * positional speaker attached to the talker's player node. Attach wires the packet and frame
 * handlers and undoes them when the world leaves the tree, and BuildHud reads Talking, MicFailed
 * and Heard to draw the indicator.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>
/// Proximity voice chat. Push to talk, mu-law at 16 kHz, 40 ms packets, relayed through
/// the host to players within <see cref="HearRange"/> — not everyone hears everyone
/// else, which would stop scaling with the cap.
/// </summary>
public static class Voice
{
    public const string Action = "push_to_talk";
    /// <summary>
    /// The first byte of every voice packet; other payloads arriving on the shared packet signal
    /// are ignored.
    /// </summary>
    const byte Magic = 0xA7;
    /// <summary>
    /// 640 samples at 16000 Hz is 40 ms of audio, and with one byte per sample a client packet is
    /// 641 bytes.
    /// </summary>
    const int Rate = 16000, PacketSamples = 640;
    /// <summary>
    /// Voice travels unreliably on its own channel, so a lost packet is a short gap rather than a
    /// stall.
    /// </summary>
    const int Channel = 3;
    public const float HearRange = 45f;

    /// <summary>
    /// Encoded samples waiting to be packed; Tick sends whole 640-byte packets and keeps the
    /// remainder for the next frame.
    /// </summary>
    static readonly List<byte> _out = new(1280);
    /// <summary>
    /// Keyed by talker id, holding each talker's positional player and generator playback, which
    /// are created on the first packet from that talker.
    /// </summary>
    static readonly Dictionary<long, Speaker> _speakers = new();
    public static bool Talking { get; private set; }
    public static bool MicFailed { get; private set; }

    static World _w;
    static SceneMultiplayer _mp;
    static bool _test, _log;
    static int _sent, _got, _relayed;
    static AudioEffectCapture _capture;
    static AudioStreamPlayer _micPlayer;
    /// <summary>
    /// The downsampler's fractional position and running sum, kept across calls so capture chunks
    /// of any length join without a seam.
    /// </summary>
    static double _resampleAcc;
    static float _resampleSum; static int _resampleN;
    static double _tonePhase;

    // Per sender: roughly 2x the legitimate packet budget and a comfortable talking
    // speed, so a sender that never stops being audible (or is flooding instead) cannot
    // monopolise the host's send queue and squeeze out the game's own traffic.
    static readonly Dictionary<long, (double Window, int Count)> _rate = new();
    /// <summary>
    /// Names of talkers heard within the last half second, rebuilt every client frame for the HUD.
    /// </summary>
    public static readonly List<string> Heard = new();

    sealed class Speaker
    {
        public AudioStreamPlayer3D Player;
        public AudioStreamGeneratorPlayback Playback;
        public double LastHeard;
    }

    public static void Attach(World w)
    {
        // Only a dedicated server or a client takes part; other session modes get no voice.
        if (Game.Mode != SessionMode.DedicatedServer && Game.Mode != SessionMode.Client) return;
        _w = w;
        _mp = w.Multiplayer as SceneMultiplayer;
        if (_mp == null) return;
        var mp = _mp;

        string t = System.Environment.GetEnvironmentVariable("ZALTANIA_VOICE_TEST");
        // Any value of the test variable enables logging, and "tone" also replaces the microphone
        // with a constant 440 Hz tone that is sent as if talking.
        _test = t == "tone";
        _log = t != null;

        _relayed = _got = _sent = 0;
        mp.PeerPacket += OnPacket;
        var tree = w.GetTree();
        // Only clients capture and send, so only they tick; the server works purely from incoming
        // packets.
        if (Game.Mode == SessionMode.Client) { tree.ProcessFrame -= Tick; tree.ProcessFrame += Tick; }
        // Leaving always means reconnecting, so there is no later arrangement to
        // preserve — always unwind. If the game has already moved on, _w no longer
        // points at this world and a late exit of it must not clear what came next.
        w.TreeExiting += () =>
        {
            mp.PeerPacket -= OnPacket;
            if (_w != w) return;
            tree.ProcessFrame -= Tick;
            StopMic();
            _speakers.Clear(); _rate.Clear(); Heard.Clear();
            Talking = false;
            _w = null; _mp = null;
        };
    }

    static void OnPacket(long from, byte[] data)
    {
        // A packet needs at least the magic byte plus one payload byte, and a world that is still
        // attached.
        if (data.Length < 2 || data[0] != Magic || _w == null || _mp == null) return;

        if (Game.Mode == SessionMode.DedicatedServer)
        { Relay(from, data); return; }

        // A client only needs packets forwarded to it, and only from its own server —
        // anything else would let any client inject audio into this one's speakers.
        if (from != 1 || data.Length <= 9) return;
        // The relayed layout is the magic byte, an 8-byte sender id, then mu-law samples from
        // offset 9, so a 9-byte packet carries no audio and is dropped above.
        Play(BitConverter.ToInt64(data, 1), data, 9);
    }

    static void Relay(long from, byte[] data)
    {
        var w = _w;
        // Rejects payloads longer than 1280 bytes, twice a normal packet.
        if (data.Length > 1 + PacketSamples * 2) return;
        // Senders without a player in the world are ignored, because range needs their position.
        if (!w.Players.TryGetValue(from, out var me)) return;

        double now = Time.GetTicksMsec() / 1000.0;
        // Each sender gets a fixed one-second window, and the first packet after it expires starts
        // a new one at count 0. Packets beyond 40 in a window are dropped, while a steady talker
        // sends 25 per second.
        var (window, count) = _rate.TryGetValue(from, out var r) ? r : (now, 0);
        if (now - window >= 1) (window, count) = (now, 0);
        _rate[from] = (window, count + 1);
        if (count + 1 > 40) return;

        // The relayed form is built once for all listeners: the payload after the client's magic
        // byte is copied behind the sender id at offset 9, so a 641-byte client packet becomes 649
        // bytes.
        var buf = new byte[data.Length + 8];
        buf[0] = Magic;
        BitConverter.TryWriteBytes(new Span<byte>(buf, 1, 8), from);
        Buffer.BlockCopy(data, 1, buf, 9, data.Length - 1);

        var pos = me.State.Pos;
        foreach (var (id, other) in w.Players)
        {
            // The sender never receives its own voice, and distance is measured from the sender's
            // position at relay time.
            if (id == from || other.State.Pos.DistanceTo(pos) > HearRange) continue;
            _mp.SendBytes(buf, (int)id, MultiplayerPeer.TransferModeEnum.Unreliable, Channel);
            _relayed++;
        }
        if (_relayed > 0 && _relayed % 50 == 0 && _log) Game.Log($"VOICE server relayed {_relayed} packets");
    }

    static void Play(long talker, byte[] data, int offset)
    {
        // Audio from a talker with no live player node is discarded, because the speaker must hang
        // under that node.
        if (!_w.Players.TryGetValue(talker, out var p) || !GodotObject.IsInstanceValid(p)) return;
        if (!_speakers.TryGetValue(talker, out var s) || !GodotObject.IsInstanceValid(s.Player))
        {
            // Inverse-distance attenuation with a maximum distance 10 beyond HearRange, so voice
            // fades out just past the range the server sends it over; the speaker sits 1.6 units
            // above the talker's origin.
            var spk = new AudioStreamPlayer3D
            {
                Stream = new AudioStreamGenerator { MixRate = Rate, BufferLength = 0.6f },
                MaxDistance = HearRange + 10, UnitSize = HearRange * 0.2f,
                AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
                Position = new Vector3(0, 1.6f, 0)
            };
            // Added synchronously: the speaker lives under the talker and is freed with it.
            p.AddChild(spk);
            spk.Play();
            // Only a generator playback can take pushed samples; otherwise the new speaker is
            // freed and nothing is stored, so the next packet tries again.
            if (spk.GetStreamPlayback() is not AudioStreamGeneratorPlayback pb) { spk.QueueFree(); return; }
            s = new Speaker { Player = spk, Playback = pb };
            _speakers[talker] = s;
        }
        int n = data.Length - offset;
        var buf = new Vector2[n];
        // Each mu-law byte becomes one mono sample copied to both stereo channels.
        for (int i = 0; i < n; i++) { float v = MuLawDecode(data[offset + i]); buf[i] = new Vector2(v, v); }
        // Drop rather than overflow: a push overflows the ring silently while LastHeard
        // keeps being refreshed, so back-to-back packets can drown out a short tail.
        if (s.Playback.GetFramesAvailable() >= n) s.Playback.PushBuffer(buf);
        s.LastHeard = Time.GetTicksMsec() / 1000.0;

        _got++;
        if (_log && _got % 50 == 0) Game.Log($"VOICE heard {_got} packets, latest from {talker} ({n} samples)");
    }

    static void Tick()
    {
        if (_w == null || _mp == null || Game.Mode != SessionMode.Client) return;
        double now = Time.GetTicksMsec() / 1000.0;

        Heard.Clear();
        // A talker counts as heard for 0.5 s after their last packet, which covers many 40 ms
        // packets of jitter.
        foreach (var (id, s) in _speakers)
            if (now - s.LastHeard < 0.5 && _w.Players.TryGetValue(id, out var p) && GodotObject.IsInstanceValid(p))
                Heard.Add(p.PlayerName);

        // An open chat suppresses push-to-talk so that typing the bound key doesn't transmit; test
        // mode always talks.
        bool want = _test || (!Chat.Open && InputMap.HasAction(Action) && Input.IsActionPressed(Action));
        // The microphone opens on the first press and is never retried after a failure.
        if (want && _capture == null && !_test && !MicFailed) StartMic();
        Talking = want && (_test || _capture != null);

        if (_test)
        {
            // Tone samples match the frame time: at 60 frames per second about 266 are added, so a
            // packet leaves roughly every third frame.
            int count = (int)(Rate * _w.GetProcessDeltaTime());
            for (int i = 0; i < count; i++)
            {
                _tonePhase += 2 * Math.PI * 440 * 1.0 / Rate;
                _out.Add(MuLawEncode((float)Math.Sin(_tonePhase) * 0.4f));
            }
        }
        else if (_capture != null)
        {
            int avail = _capture.GetFramesAvailable();
            if (avail > 0)
            {
                var buf = _capture.GetBuffer(avail);
                // The capture buffer is drained every frame even while silent, so stale audio is
                // not sent when the key is next pressed.
                if (Talking) Resample(buf);
            }
        }
        // Releasing the key discards a partial packet instead of sending it later.
        if (!Talking) _out.Clear();

        while (_out.Count >= PacketSamples)
        {
            var buf = new byte[1 + PacketSamples];
            buf[0] = Magic;
            _out.CopyTo(0, buf, 1, PacketSamples);
            _out.RemoveRange(0, PacketSamples);
            // Client packets always go to peer 1, the server, which relays them.
            _mp.SendBytes(buf, 1, MultiplayerPeer.TransferModeEnum.Unreliable, Channel);
            _sent++;
            if (_log && _sent % 50 == 0) Game.Log($"VOICE sent {_sent} packets");
        }
    }

    /// <summary>Decimates the capture stream to the link's 16 kHz by averaging —
    /// no extra allocations in the hot path, guarded against capture's variable
    /// frame counts.</summary>
    static void Resample(Vector2[] buf)
    {
        // Step is output samples per input frame. At a 48000 Hz mix it is 1/3, so every third
        // input frame emits the average of the three mono samples summed since the last emit; at
        // 44100 Hz it averages two or three frames in turn.
        double step = (double)Rate / AudioServer.GetMixRate();
        for (int i = 0; i < buf.Length; i++)
        {
            _resampleSum += (buf[i].X + buf[i].Y) * 0.5f;
            _resampleN++;
            _resampleAcc += step;
            if (_resampleAcc >= 1)
            {
                _resampleAcc -= 1;
                _out.Add(MuLawEncode(_resampleSum / _resampleN));
                _resampleSum = 0; _resampleN = 0;
            }
        }
    }

    static void StartMic()
    {
        try
        {
            // Audio input must be enabled before the microphone stream plays.
            ProjectSettings.SetSetting("audio/driver/enable_input", true);
            int bus = AudioServer.GetBusIndex("Mic");
            // A muted Mic bus carries the microphone into a capture effect without playing it back
            // locally; an existing bus is reused, and its first effect is taken as the capture.
            if (bus < 0)
            {
                bus = AudioServer.BusCount;
                AudioServer.AddBus(bus);
                AudioServer.SetBusName(bus, "Mic");
                AudioServer.SetBusMute(bus, true);
                AudioServer.AddBusEffect(bus, new AudioEffectCapture { BufferLength = 0.5f });
            }
            _capture = AudioServer.GetBusEffect(bus, 0) as AudioEffectCapture;

            _micPlayer = new AudioStreamPlayer { Stream = new AudioStreamMicrophone(), Bus = "Mic" };
            _w.AddChild(_micPlayer);
            _micPlayer.Play();
            // Drops any audio captured before this point.
            _capture?.ClearBuffer();
            // A missing capture effect marks the microphone failed, so Tick stops trying and the
            // HUD shows no microphone.
            if (_capture == null) MicFailed = true;
        }
        catch (Exception e)
        {
            MicFailed = true;
            Game.Log("Voice: the microphone could not be opened: " + e.Message);
        }
    }

    static void StopMic()
    {
        if (_micPlayer != null && GodotObject.IsInstanceValid(_micPlayer))
        { _micPlayer.Stop(); _micPlayer.QueueFree(); }
        // Also clears pending output, so nothing captured in this world is sent after leaving it.
        _micPlayer = null; _capture = null;
        _out.Clear();
    }

    public static byte MuLawEncode(float v)
    {
        const int Bias = 132;
        // Mu-law encoding: the sample is scaled to 32635 and biased by 132, and the exponent is
        // the position of the highest set bit from bit 14 down to bit 7. For silence, 0 becomes
        // 132, with exponent 0 and mantissa (132 >> 3) & 15 = 0, and inverting all bits gives
        // 0xFF.
        int s = (int)(Mathf.Clamp(v, -1f, 1f) * 32635);
        int sign = s < 0 ? 0x80 : 0;
        if (s < 0) s = -s;
        s += Bias;
        int exp = 7;
        for (int mask = 0x4000; (s & mask) == 0 && exp > 0; exp--, mask >>= 1) { }
        int mant = (s >> (exp + 3)) & 0x0F;
        return (byte)~(sign | (exp << 4) | mant);
    }

    public static float MuLawDecode(byte b)
    {
        const int Bias = 132;
        // Reverses the encoding: 0xFF gives u = 0 and m = 132 - 132 = 0, so silence decodes to
        // exactly 0, and the sign bit 0x80 makes the sample negative.
        int u = ~b & 0xFF;
        int exp = (u >> 4) & 7;
        int m = ((u & 15) << 3) + Bias;
        m <<= exp;
        m -= Bias;
        return (u & 0x80) != 0 ? -m / 32768f : m / 32768f;
    }

    /// <summary>A corner indicator: a speaker icon that lights up while you are talking,
    /// and who is within range.</summary>
    public static Control BuildHud()
    {
        var root = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore, Position = new Vector2(16, 14)
        };
        root.AddThemeConstantOverride("separation", 8);
        var icon = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(26, 26),
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // If the embedded PNG fails to load, the indicator shows without an icon.
        try
        {
            var img = new Image();
            if (img.LoadPngFromBuffer(Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAE90lEQVR42u2bS4hcRRSG/3O7k4mYzCNOdBONoyKCxAcuhIgEGcSNGxcKgrsRVFy5FpEIiq5cJEs1CMalYBAJihjcGBGNUSIhRiUQMVE02nGcyfTjczGnTKW8Pc509+3HcA9cqvt23Vvn/OdRVedUSyWVVNKgCDDABsmDDUDoTFImqWlmRPcrkmRmzfWs7UpybwKYSgHqp1VYv4QP2gbulPSYpHslzbg1/CTpM0kHzOxwAMLMWuvGz4EK8DLQZGV6C5gIz64Ls/froAvYBOretvwK9xre5yiwdRiCZLcAVLx9xQW7yP9T6POuA5CNqvCZtztdoLprezW05O1DMZBFUJHohnfPdRB0M0lIeirgOYoANN1/d3cwVuZg3QVMmlmrqFiQFRX8fNqbkHRtB1OuudanJF1X5JRddICxLsewotcqoxlhSwBKAEoASgBKAEoASgBKAEoASgBKALqlare7vst2LlGau0jq5bhdAdAnga3IcatdamE8ciMk1cysZWb47zVJZ31fzxq2tqFvTcsp83AvjD0uKU6T1TotqGRdmN+kpGOSvvfrC0mboz6ZM3XEmV9Ljr/l13Ez+zXKL4axD/qYJyX9IOlW/z0rHICI6pKucO2GzM1kTr/9HSQ1Ws7b/sBnVFgZ03JBZUrStJazTot9jZxBE8ARz/SGVPZ9cQks0tzba0iLh4zw58BY9I7Q7gAWo7rCWWBzXnAs0gLCc8cjjUnSrGvKLmFFJulJSV9L2iipIampyzO9+L26pA2SfpH0qJldjMd0AXdJGvP3mKRTZvaXl9LolwVUvX0k0dqPwKa4wBm1VwHvrMICPgVuTn06sqqPvN+Ct3tinvrtAtPA726KdWdoLmUoNk3gYeA94Fwk9HngE+AJYMMKwu+KSmnhuqPTANgtCIGpfZF/N12w6bSsldb5vDS+E7gd2Ja8O32u6u2XSSz5eCDCh0GdqR3A317YDFZwKGI+PRNQyWM4FjS955/3+rvjcXbHyhgECMEKnoliQajwvhkxX00jdLCQvAMRseD+fU8kfIg3rw1U+ESjBrwfFUGDhj4EboiDZ7CAHE1n/lss+BTwRo7mvwXG+32aZCVXyJzZYzkg/AY8D1yzhndeCTzts0oq/DngloH5fjsQvL3aDzekIOALln3Ag8CMr+hiy9gOzAIvAt9Fz8Xv+Rm4bShMfwUQJoADycpuKZnrF127X/l1EpjPWRHGzx0GZoZS+DbT1+PAmUSTCzlgkPRZTPrUgGejgDucwqcBzT9vA54DTuQImy5oUjoDvArcmAdwYcmGXs4OYY/u/j4r6QFJd0u63ndysTbPSzot6aikQ5I+MLM/Iq23+rbW77E1VHPubwG+iSI8wD15e46iI32hGwjXWCMkSNziWmZ2AWgk3f90oTf67rJpZo2hToquEYhmsiewNrw0+nlCdCALiTa+PBD/LusC/cgbpAYAucr+1zX6WW+oFih8u9PeIbmZClWPY0W7KXUkAPBzgi2fArfkrD3IGXur/3cgS1Loi2a2EB+5H+qFUNA8cL+kvb7gyYv6/yluJNrHr3lJL5jZ60X8h8AK8vlNkk7o0inPbqkh6SYzO91rS+i5C3hZrCKvErlWbZXg06Zf1UGNXWhol79h1zYHXKB7WgJeGqnNUDBTYLvHgG40Nm9mp0ZugdFLbRW5IbJRAGFd/HuspJKGk/4B2AbxJYHRPTQAAAAASUVORK5CYII=")) == Error.Ok)
                icon.Texture = ImageTexture.CreateFromImage(img);
        }
        catch (Exception) { }
        root.AddChild(icon);
        var text = Ui.Lbl("", 13, Ui.Muted, HorizontalAlignment.Left);
        text.MouseFilter = Control.MouseFilterEnum.Ignore;
        text.VerticalAlignment = VerticalAlignment.Center;
        root.AddChild(text);

        // The HUD refreshes itself every frame from the shared voice state, and the handler is
        // removed when the indicator leaves the tree.
        var tree = Engine.GetMainLoop() as SceneTree;
        System.Action tick = () =>
        {
            if (!GodotObject.IsInstanceValid(root) || !root.IsInsideTree()) return;
            bool online = Game.Mode == SessionMode.Client;
            // Red when the microphone failed, green while talking, and otherwise white, dimmer
            // when not connected as a client.
            icon.Modulate = MicFailed ? new Color(0.9f, 0.3f, 0.3f, 0.9f)
                : Talking ? new Color(0.45f, 1f, 0.4f, 1f) : new Color(1, 1, 1, online ? 0.55f : 0.25f);
            string key = InputMap.HasAction(Action) ? InputSetup.KeyName(InputSetup.KeyOf(Action)) : "V";
            // Text priority is microphone failure, then talking, then names heard, then the
            // push-to-talk key when online, else empty; "V" stands in when the action isn't
            // mapped.
            text.Text = MicFailed ? "no microphone" : Talking ? "talking"
                : Heard.Count > 0 ? string.Join(", ", Heard)
                : online ? key : "";
            text.AddThemeColorOverride("font_color", Talking ? Ui.Good : Heard.Count > 0 ? Ui.Text : Ui.Muted);
        };
        if (tree != null)
        {
            tree.ProcessFrame += tick;
            root.TreeExiting += () => tree.ProcessFrame -= tick;
        }
        return root;
    }
}
