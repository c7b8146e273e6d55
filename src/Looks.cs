/*
 * Keeps a table of per-peer looks and moves it over raw peer packets that start with a marker
 * byte. After attaching, a client sends its own look to peer 1 on three timers. The dedicated
 * server stores that look, drops entries for peers no longer in the roster, and relays the look to
 * every other player. On a peer's first packet, the server also sends that peer every look it
 * already knows. Clients accept only server-sent packets carrying a peer id and a look, store
 * them, and re-apply the look to the matching remote player when it changed. Attach must run
 * before packets arrive, and any peer not in the table reads as the default look.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace ZaltaNia;

/// <summary>Per-player wizard look. Each client sends its look home after connecting;
/// the dedicated host collects the table and mirrors it to every client. Invalid/unknown peer = Default.</summary>
public static class Looks
{
    private const byte Magic = 0xA8;
    /// <summary>
    /// Must match the length produced by ToBytes, since incoming looks are 1 + LookSize bytes and
    /// relayed looks are 1 + 8 + LookSize bytes.
    /// </summary>
    private const int LookSize = 14;
    private static World _w;
    private static SceneMultiplayer _mp;
    private static readonly Dictionary<long, Appearance> _known = new();

    /// <summary>Look of any peer (=Default for unknown/ended/host).</summary>
    public static Appearance Get(long peer) => _known.TryGetValue(peer, out Appearance a) ? a : Appearance.Default;

    /// <summary>Hooks the world's multiplayer. Clears state from any previous hosted world.</summary>
    public static void Attach(World w)
    {
        if (Game.Mode != SessionMode.DedicatedServer && Game.Mode != SessionMode.Client) return;
        _known.Clear();
        _w = w;
        _mp = w.Multiplayer as SceneMultiplayer;
        if (_mp == null) return;
        SceneMultiplayer mp = _mp;
        mp.PeerPacket += OnPacket;
        // Clears the fields only if no newer world has attached since, so a later Attach is not
        // wiped out when an old world exits.
        w.TreeExiting += () => { mp.PeerPacket -= OnPacket; if (ReferenceEquals(_w, w)) { _w = null; _mp = null; } };
        // Resends at 1, 4 and 10 seconds. Repeats do no harm, since the server only treats the
        // first as new and clients skip looks that did not change.
        if (Game.Mode == SessionMode.Client)
            foreach (double t in new[] { 1.0, 4.0, 10.0 }) w.GetTree().CreateTimer(t, processAlways: true).Timeout += SendMine;
    }

    private static void SendMine()
    {
        if (_w == null || _mp == null || Game.Mode != SessionMode.Client || !GodotObject.IsInstanceValid(_w)) return;   // stale timer after a world reload
        byte[] me = ClientSettings.Character.ToBytes(), m = new byte[1 + me.Length]; m[0] = Magic; me.CopyTo(m, 1);
        // Peer 1 is the server.
        _mp.SendBytes(m, 1, MultiplayerPeer.TransferModeEnum.Reliable);
    }

    private static void OnPacket(long from, byte[] data)
    {
        if (data.Length < 2 || data[0] != Magic || _w == null || _mp == null) return;
        if (Game.Mode == SessionMode.DedicatedServer)
        {
            // The server accepts only the marker plus exactly LookSize bytes, and only from a peer
            // in the roster.
            if (data.Length != 1 + LookSize || !_w.Players.ContainsKey(from)) return;
            bool firstTime = !_known.ContainsKey(from);     // first packet = fresh connect -> bring them up to date
            _known[from] = Appearance.FromBytes(new ReadOnlySpan<byte>(data, 1, LookSize));
            byte[] p = Pack(from, _known[from]);
            List<long> stale = new();                       // drop entries of peers no longer in the roster
            foreach (long k in _known.Keys) if (!_w.Players.ContainsKey(k)) stale.Add(k);
            foreach (long k in stale) _known.Remove(k);
            foreach (long p2 in _w.Players.Keys) if (p2 != from) _mp.SendBytes(p, (int)p2, MultiplayerPeer.TransferModeEnum.Reliable);
            if (firstTime) foreach (KeyValuePair<long, Appearance> e in _known)
                if (e.Key != from) _mp.SendBytes(Pack(e.Key, e.Value), (int)from, MultiplayerPeer.TransferModeEnum.Reliable);
        }
        else if (from == 1 && data.Length == 1 + 8 + LookSize)
        {
            // Layout is marker at byte 0, peer id in bytes 1–8, look from byte 9, so 1 + 8 + 14 =
            // 23 bytes.
            long who = BitConverter.ToInt64(data, 1);
            Appearance a = Appearance.FromBytes(new ReadOnlySpan<byte>(data, 9, LookSize));
            bool changed = !_known.TryGetValue(who, out Appearance old) || old.ToString() != a.ToString();   // only re-look actual changes
            _known[who] = a;
            if (changed && _w.Players.TryGetValue(who, out Player pl) && GodotObject.IsInstanceValid(pl) && pl.Role == PlayerRole.Remote)
            {
                pl.SetLook(a);
                if (System.Environment.GetEnvironmentVariable("ZALTANIA_VOICE_TEST") != null)
                    Game.Log("LOOKS got " + who + ": " + a + " (chin " + Wizard.ChinNames[Wizard.ChinOf(a)] + ", robe " + Wizard.RobeNames[Wizard.RobeOf(a)] + ")");
            }
        }
    }

    /// <summary>
    /// Builds the 23-byte relay packet in the layout that the client branch of OnPacket reads.
    /// </summary>
    private static byte[] Pack(long who, Appearance a) { byte[] m = new byte[1 + 8 + LookSize]; m[0] = Magic; BitConverter.TryWriteBytes(new Span<byte>(m, 1, 8), who); a.ToBytes().CopyTo(m, 9); return m; }
}
