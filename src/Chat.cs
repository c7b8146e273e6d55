/*
 * Chat lines and slash commands run from the box through Submit. A client packs them into a raw
 * byte packet for the server, while a hosting player's line goes straight to ServerLine.
 * ServerLine limits each peer's rate, runs commands through Command and sends the reply with Note
 * to that peer alone, or packs the line with a shown name for every other peer and shows it
 * locally. Clients unpack OpLine and OpNote in OnPacket into the shared _lines list, and the HUD
 * tick redraws whenever _version changes. Attach must run for each world first, since every path
 * stops while _w is null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Godot;

namespace ZaltaNia;

/// <summary>
/// Chat and the operator commands.
///
/// Lines travel as their own raw packets over the scene multiplayer. The server passes chat lines on
/// to every player and answers commands only to the player who typed them.
///
/// Commands: the creator and anyone who typed the operator code into the chat box.
/// </summary>
public static class Chat
{
    public const string Action = "chat";
    /// <summary>
    /// Limit in characters after Clean. The box enforces it too, and the server checks raw packets
    /// against four UTF-8 bytes per character.
    /// </summary>
    public const int MaxLength = 160;
    /// <summary>
    /// Every packet of this class starts with this byte, so OnPacket can drop raw packets that
    /// belong to other code.
    /// </summary>
    private const byte Magic = 0xAB;
    /// <summary>
    /// Second byte of a packet: OpSay goes from client to server, OpLine and OpNote go from server
    /// to client.
    /// </summary>
    private const byte OpSay = 1, OpLine = 2, OpNote = 3;

    /// <summary>True while this player is typing in the chat box.</summary>
    public static bool Open { get; private set; }

    /// <summary>
    /// Chat lines show the word "Anon" instead of the sender's name. On by default.
    /// </summary>
    public static bool Anonymous = true;

    private static World _w;
    private static SceneMultiplayer _mp;
    /// <summary>
    /// Keyed by persistent id so operator rights outlast reconnects under a new peer id. IsOp and
    /// IsRealOp look here, and SaveOps writes it out after each change.
    /// </summary>
    private static readonly Dictionary<string, string> _ops = new();     // persistent player id -> name when added
    /// <summary>
    /// Per peer: the start of the current 4-second window in seconds, and the lines counted in it.
    /// </summary>
    private static readonly Dictionary<long, (double, int)> _rate = new();
    /// <summary>
    /// Text, colour and the time it was added in seconds, oldest first. Add caps it at 60 entries.
    /// </summary>
    private static readonly List<(string, Color, double)> _lines = new();
    private static readonly bool _testLog = System.Environment.GetEnvironmentVariable("ZALTANIA_CHAT_TEST") != null;
    /// <summary>
    /// Wrong operator-code attempts per peer id. At five, Command refuses further codes from that
    /// peer, and Attach does not clear it.
    /// </summary>
    private static readonly Dictionary<long, int> _opTries = new();
    /// <summary>
    /// Bumped on every change to the lines or the box. The HUD tick compares it with the value it
    /// last drew to know when to rewrite label texts.
    /// </summary>
    private static int _version;
    private static LineEdit _box;

    /// <summary>
    /// Binds chat to a newly created world: clears the log and rate counts, loads operators where
    /// server logic runs, and hooks packet reception. The TreeExiting handler unhooks it and clears
    /// the statics only if no later world has attached meanwhile.
    /// </summary>
    public static void Attach(World w)
    {
        _w = w;
        _mp = w.Multiplayer as SceneMultiplayer;
        _lines.Clear();
        _rate.Clear();
        // Makes the HUD rewrite its labels now that the log is empty.
        _version++;
        Open = false;
        if (Game.RunsServerLogic) LoadOps();
        // Local copy, so the exit handler unhooks from this world's multiplayer even after _mp
        // points at another.
        SceneMultiplayer mp = _mp;
        if (mp != null) mp.PeerPacket += OnPacket;
        w.TreeExiting += () => {

            if (mp != null) mp.PeerPacket -= OnPacket;
            // A newer world may have attached before this one left the tree, so only state that
            // still belongs to this world is cleared.
            if (ReferenceEquals(_w, w))
            {
                _w = null; _mp = null; Open = false;
            }
        };

        // ZALTANIA_CHAT_TEST: lines separated by '|' are sent one by one, 2.5 seconds apart, after
        // a delay (ZALTANIA_CHAT_TEST_DELAY, 5 seconds by default).
        string test = System.Environment.GetEnvironmentVariable("ZALTANIA_CHAT_TEST");
        // Without a local player the test driver would never get past its w.Local check.
        if (test != null && !Game.IsHeadless)
        {
            string[] parts = test.Split('|');
            // A missing or unparseable delay falls back to 5 seconds.
            double first = double.TryParse(System.Environment.GetEnvironmentVariable("ZALTANIA_CHAT_TEST_DELAY"), out double d) ? d : 5;
            double start = -1, report = -1;
            int next = 0;
            SceneTree tree = w.GetTree();
            System.Action step = null;
            // Runs every frame. Start is fixed on the first frame with a local player, and line k
            // is sent at start + 2.5·k; with the default delay, lines go out 5, 7.5 and 10 seconds
            // after that frame.
            step = () => {
                // Unhooks itself once another world attaches or this one is freed.
                if (_w != w || !GodotObject.IsInstanceValid(w)) { tree.ProcessFrame -= step; return; }
                if (w.Local == null) return;
                double now = Time.GetTicksMsec() / 1000.0;
                if (start < 0) start = now + first;

                // Two seconds after each send, the position and weather are logged to show what
                // the line did.
                if (report > 0 && now >= report)
                {
                    report = -1;
                    var at = w.Local.State.Pos;
                    Game.Log($"CHATTEST at {at.X:0},{at.Y:0},{at.Z:0} weather {w.Sky.Weather}");
                }
                if (next < parts.Length && now >= start + next * 2.5)
                {
                    Game.Log("CHATTEST send: " + parts[next]);
                    Submit(parts[next++]);
                    report = now + 2.0;
                }
            };
            tree.ProcessFrame += step;
        }
    }

    // ---------------------------- sending and receiving ----------------------------

    /// <summary>Send what the player typed; a leading '/' makes it a command.</summary>
    public static void Submit(string text)
    {
        // Cleaning first means a blank or control-only line is dropped here and no packet is sent.
        text = Clean(text);
        if (text.Length == 0 || _w == null) return;
        // A host handles its own line directly as peer LocalId, with no round trip.
        if (Game.RunsServerLogic)
        {

            ServerLine(Net.I.LocalId, text);
            return;
        }
        // Clients send to peer 1, the server, reliably. Without a multiplayer there is nowhere to
        // send.
        if (_mp != null)
            _mp.SendBytes(Pack(OpSay, text), 1, MultiplayerPeer.TransferModeEnum.Reliable);
    }

    /// <summary>
    /// Removes control characters such as newlines and tabs, trims, then cuts to MaxLength. The cut
    /// comes after trimming, so a 200-character line keeps its first 160.
    /// </summary>
    private static string Clean(string text)
    {
        var sb = new StringBuilder(text.Length);

        foreach (char c in text) if (!char.IsControl(c)) sb.Append(c);
        text = sb.ToString().Trim();
        return text.Length > MaxLength ? text.Substring(0, MaxLength) : text;
    }

    /// <summary>
    /// One line, ready to send. A name goes only with a line the server passes on to the players.
    /// </summary>
    private static byte[] Pack(byte op, string text, string name = null)
    {
        // Layout is [Magic][op][name length][name bytes][text bytes], with the name part only when
        // a name is given. For example, name "Anon" and text "hi" give 2+1+4+2 = 9 bytes.
        byte[] nb = name != null ? Encoding.UTF8.GetBytes(name) : Array.Empty<byte>();

        // Keeps the name length within the single length byte.
        if (nb.Length > 60) Array.Resize(ref nb, 60); // bytes of UTF-8, not characters
        byte[] tb = Encoding.UTF8.GetBytes(text);
        byte[] bytes = new byte[2 + (name != null ? 1 + nb.Length : 0) + tb.Length];

        bytes[0] = Magic;
        bytes[1] = op;
        int at = 2;
        if (name != null)
        {
            bytes[at++] = (byte)nb.Length;
            nb.CopyTo(bytes, at); at += nb.Length;
        }
        // The text has no length prefix: it runs to the end of the packet.
        tb.CopyTo(bytes, at);
        return bytes;
    }

    /// <summary>
    /// A raw packet from a peer: on the server a line a player typed, on a client a chat line or a
    /// note from the server. Anything else is ignored.
    /// </summary>
    private static void OnPacket(long from, byte[] data)
    {
        // Three bytes is the shortest packet worth reading: magic, op, and at least one byte of
        // text or a name length.
        if (data.Length < 3 || data[0] != Magic || _w == null) return;
        try {
            if (Game.RunsServerLogic)
            {
                // The server accepts only OpSay with at most MaxLength*4 = 640 bytes of text.
                // Longer packets, and any other op, are dropped without a reply.
                if (data[1] == OpSay && data.Length <= 2 + MaxLength * 4)
                    ServerLine(from, Clean(Encoding.UTF8.GetString(data, 2, data.Length - 2)));
                return;
            }
            // In Godot's scene multiplayer, peer 1 is the server.
            if (from != 1) return; // chat only ever comes from the server
            switch (data[1])

            {
                case OpLine:
                    // Name length byte. The name follows it, and the text fills the rest.
                    int name = data[2];

                    // A packet too short for its stated name length is ignored.
                    if (data.Length >= 3 + name)
                        ShowLine(Encoding.UTF8.GetString(data, 3, name), Encoding.UTF8.GetString(data, 3 + name, data.Length - 3 - name));
                    break;
                case OpNote:
                    ShowNote(Encoding.UTF8.GetString(data, 2, data.Length - 2));
                    break;
            }
        } catch (Exception) { /* garbled: drop it rather than take the process down */ }
    }

    private static void ShowLine(string name, string text)
    {
        Add(name + ": " + text, Ui.Text);
        if (_testLog) {
        Game.Log("CHATTEST line: " + name + ": " + text);
        }
    }

    private static void ShowNote(string text)
    {
        // A command reply may hold several lines, and each becomes its own row in the accent
        // colour.
        foreach (string line in text.Split('\n'))
            Add(line, Ui.Accent);
        if (_testLog) {
        Game.Log("CHATTEST note: " + text.Replace("\n", " / "));
        }
    }

    /// <summary>
    /// Keeps only the newest 60 lines. The HUD shows at most the last 9 of them.
    /// </summary>
    private static void Add(string text, Color color)
    {
        _lines.Add((text, color, Time.GetTicksMsec() / 1000.0));
        if (_lines.Count > 60) _lines.RemoveAt(0);
        _version++;
    }

    /// <summary>On the server: a line a player typed, run as a command or passed on to every player.</summary>
    private static void ServerLine(long peer, string text)
    {
        // Copied once so the whole handler works on one world.
        World w = _w;

        // Lines from peers missing from the world's player table are dropped.
        if (w == null || text.Length == 0 || !w.Players.ContainsKey(peer)) return;
        double now = Time.GetTicksMsec() / 1000.0;

        // A peer with no entry gets (0, 0), a time long past, so it starts a fresh window.
        _rate.TryGetValue(peer, out var rate);
        // The window starts at the first line and lasts 4 seconds. Lines at 0, 1, 1, 2, 2, 3 and 3
        // s: the seventh counts 7 and is dropped, while a line at 4.5 s opens a new window with
        // count 1.
        if (now - rate.Item1 > 4) rate = (now, 0);
        rate.Item2++;
        _rate[peer] = rate;
        // The check comes before the command split, so commands count against the limit too.
        if (rate.Item2 > 6) return; // at most 6 lines in 4 seconds

        // A guarded switch on true: lines starting with a slash go to Command, everything else is
        // chat.
        switch (true)
        {
            case var _ when text[0] == '/':
                (string name, string persistent) who = w.ChatIdent(peer);
                Game.Log($"COMMAND {who.name} ({peer}): {text}");
                // The reply goes only to the sender, and Note ignores an empty one.
                Note(peer, Command(w, peer, text));
                break;
            default:
                (string name, string persistent) sender = w.ChatIdent(peer);
                Game.Log($"CHAT {sender.name} ({peer}): {text}");
                string shown = Anonymous ? "Anon" : sender.name;
                // Packed once and reused for every recipient.
                byte[] bytes = Pack(OpLine, text, shown);

                // Iterates over a snapshot of the player keys rather than the live table.
                foreach (long to in new List<long>(w.Players.Keys))
                    if (to == Net.I.LocalId)
                    {
                        // On a host the local player sees the line directly, while a server
                        // without a local player shows nothing.
                        if (Game.HasLocalPlayer) ShowLine(shown, text);
                    }
                    else _mp?.SendBytes(bytes, (int)to, MultiplayerPeer.TransferModeEnum.Reliable);
                break;
        }

    }

    /// <summary>A line only one player is going to see: a joining notice, a command reply.</summary>
    public static void Note(long peer, string text)
    {
        // An empty reply means there is nothing to show.
        if (string.IsNullOrEmpty(text)) return;
        if (peer == Net.I.LocalId)
        {
            if (Game.HasLocalPlayer) ShowNote(text);
        }
        else 
        { 
            _mp?.SendBytes(Pack(OpNote, text), (int)peer, MultiplayerPeer.TransferModeEnum.Reliable);
        }

    }

    // ---------------------------- operators and commands ----------------------------

    /// <summary>Whether this player may use commands: the creator, or anyone wearing the code.</summary>
    public static bool IsOp(long peer)
    {
        // With no world attached, nobody is an operator.
        if (_w == null) return false;
        // The player on the hosting machine is always an operator.
        if (peer == Net.I.LocalId && Game.HasLocalPlayer) return true;
        if (Game.ServerCfg?.EveryoneOperator == true) return true; // every player is an operator
        string persistent = _w.ChatIdent(peer).Item2;
        // A peer without a persistent id can never match the list.
        return persistent.Length > 0 && _ops.ContainsKey(persistent);
    }


    /// <summary>Only these may change permissions: the creator and earned operators, not a game everyone is an operator of.</summary>
    public static bool IsRealOp(long peer)
    {
        // Like IsOp but ignores EveryoneOperator, so in such a game /op still asks for the code.
        if (_w == null) return false;
        if (peer == Net.I.LocalId && Game.HasLocalPlayer) return true;
        string persistent = _w.ChatIdent(peer).Item2;
        return persistent.Length > 0 && _ops.ContainsKey(persistent);
    }

    /// <summary>Run a command a player typed (leading slash included). The result comes straight back to them.</summary>
    private static string Command(World w, long peer, string line)
    {
        // Splits into the command word and the rest. "/Tp New Harbor" gives cmd "tp" and arg "New
        // Harbor", and a bare "/" gives an empty cmd.
        string[] args = line.Substring(1).Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string cmd = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        string arg = args.Length > 1 ? args[1].Trim() : "";

        // Real operators skip this branch and reach the switch below, where "op" is an unknown
        // command.
        if (cmd == "op" && !IsRealOp(peer))
        {
            string code = Game.ServerCfg?.OperatorCode ?? "";
            // A configured code shorter than six characters, or none at all, turns off op by code.
            // Five wrong tries shut that peer out.
            if (code.Length < 6 || (_opTries.TryGetValue(peer, out int tried) && tried >= 5))
                return "You do not have permission to use commands.";
            if (arg != code)
            {
                _opTries[peer] = (_opTries.TryGetValue(peer, out int t) ? t : 0) + 1;
                return "Wrong code.";
            }
            (string name, string persistent) who = w.ChatIdent(peer);
            // The list is keyed by persistent id, so a player without one cannot be added.
            if (who.persistent.Length == 0) return "No persistent id; cannot be made an operator.";
            // Stored with the player's current name and written to disk at once. Saved is empty on
            // success or an error note appended to the reply.
            _ops[who.persistent] = who.name;
            string saved = SaveOps();
            Game.Log("CHAT " + who.name + " became an operator with the code");
            return "You are now an operator. Type /help." + saved;
        }
        // Every other command needs IsOp, which also passes everyone when EveryoneOperator is set.
        if (!IsOp(peer)) return "You do not have permission to use commands.";

        switch (cmd)
        {
            case "help": case "?":

                return "Commands: /spawn   /goblins   /witch   /scorpions   /snake   /weather stop | start   /fire  /ice  /electric  /magic  /plain (the bow in your hand)   /help";
            // The bow commands reply with whatever SrvElement returns.
            case "fire": return Bows.SrvElement(w, peer, BowElement.Fire);
            case "ice": return Bows.SrvElement(w, peer, BowElement.Ice);
            case "electric": case "lightning": return Bows.SrvElement(w, peer, BowElement.Electric);
            case "magic": return Bows.SrvElement(w, peer, BowElement.Magic);
            case "plain": return Bows.SrvElement(w, peer, BowElement.None);
            case "spawn":

                w.ChatTeleport(peer, w.ChatSpawn(), false);
                return "Back at spawn.";
            case "snake": case "snakes": case "rattlesnake":
                Vector3? spot = Snakes.VisitSpot(w);
                if (spot == null) return "There are no rattlesnakes about just now.";
                w.ChatTeleport(peer, spot.Value, false);
                return "The desert. Listen for the rattle.";
            case "scorpion": case "scorpions": case "colony":
                Vector3? where = ScorpionCity.Arrival(w.Gen);
                if (where == null) return "This world has no scorpion colony.";
                // A mounted player arrives two units higher, as in the witch and goblin cases
                // below.
                bool astride = w.Players.TryGetValue(peer, out Player rider) && rider.Mounted;

                w.ChatTeleport(peer, where.Value + (astride ? Vector3.Up * 2f : Vector3.Zero), true); // a rider arrives two yards above the ground
                return "The colony. The way down is in front of you.";
            case "witch": case "whitewitch":
                bool mounted = w.Players.TryGetValue(peer, out Player rid) && rid.Mounted;

                w.ChatTeleport(peer, WitchCity.Arrival(w.Gen) + (mounted ? Vector3.Up * 2f : Vector3.Zero), true);
                return "The air bites. Her gate stands open.";
            case "goblin": case "goblincity": case "goblins":
                bool riding = w.Players.TryGetValue(peer, out Player rd) && rd.Mounted;

                w.ChatTeleport(peer, GoblinCity.Arrival(w.Gen) + (riding ? Vector3.Up * 2f : Vector3.Zero), true);
                return riding ? "You and your dragon can smell it from here." : "You can smell it from here.";
            case "tp":
                // Towns come from the atlas, so a world without one or with no towns refuses /tp.
                if (w.Gen.Atlas == null || w.Gen.Atlas.Towns.Length == 0) return "This world has no towns.";
                if (arg.Length == 0) return "Usage: /tp <town>. Towns: " + TownNames(w);
                // FindTown ignores case, spaces and punctuation and accepts part of a name.
                Town town = FindTown(w.Gen.Atlas, arg);
                if (town == null) return "No town called '" + arg + "'. Towns: " + TownNames(w);
                w.ChatTeleport(peer, TownArrival(w.Gen, town), false);
                return "Welcome to " + town.Name + ".";
            case "weather":
                // The argument is matched without regard to case.
                switch (arg.ToLowerInvariant())
                {
                    case "stop": case "off":
                        // Frozen first, then set to clear, so the sky stays clear until /weather
                        // start.
                        w.WeatherFrozen = true; 
                        w.ChatWeather(Weather.Clear);
                        return "Weather stopped: clear skies until /weather start.";
                    case "start": case "on":
                        // Leaves the current weather as it is and only lets it change again.
                        w.WeatherFrozen = false;
                        return "Weather started: it will change by itself again.";
                    default:
                        return "Usage: /weather stop | start   (now: " + w.Sky.Weather + (w.WeatherFrozen ? ", stopped)" : ", running)");
                }
            default:
                return "Unknown command '/" + cmd + "'. Try /help.";
        }
    }

    private static string TownNames(World w)
    {
        // Without an atlas the list reads "none".
        return w.Gen.Atlas == null ? "none" : string.Join(", ", w.Gen.Atlas.Towns.Select(t => t.Name));
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased. "Old-Mill 2" becomes "oldmill2".
    /// </summary>
    private static string Squash(string s)
    {
        var sb = new StringBuilder();

        foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>One town matched from what the player typed: exact, then a beginning of a name, then anywhere in it. Exactly one must match.</summary>
    public static Town FindTown(Atlas atlas, string text)
    {
        string wanted = Squash(text);
        // Input of only spaces or punctuation matches nothing.
        if (wanted.Length == 0) return null;
        Town began = null; int beginning = 0;

        foreach (Town town in atlas.Towns)
        {
            string shown = Squash(town.Name);
            // An exact match wins at once, even if other names begin with the same letters.
            if (shown == wanted) return town;
            // Counts prefix matches, and began keeps the last one.
            if (shown.StartsWith(wanted)) { began = town; beginning++; }
        }
        // Substrings are tried only when no name begins with the input. With towns Ashford, Ashby
        // and Redash, "ash" matches two prefixes and returns null, while "ford" matches only
        // Ashford as a substring.
        if (beginning == 0)
            foreach (Town town in atlas.Towns)
                if (Squash(town.Name).Contains(wanted)) { began = town; beginning++; }
        return beginning == 1 ? began : null; // "/tp n" is several places: no guessing
    }

    /// <summary>Where a player arrives in a town: dry, level ground out from the centre, off the lots.</summary>
    public static Vector3 TownArrival(TerrainGen gen, Town t)
    {
        // The first pass keeps to the town's axis and off its streets within the flat part; the
        // second also looks to either side.
        Vector2 outV = t.Dir.LengthSquared() > 0.01f ? t.Dir.Normalized() : new Vector2(1, 0);
        // Perpendicular to the outward direction, for the sideways offsets of the second pass.
        Vector2 side = new Vector2(-outV.Y, outV.X);
        Vector2 at = t.C;
        bool found = false;

        // Walks outward from the centre in steps of 4 up to t.Reach, trying the forward then the
        // backward side at each distance. The first accepted point ends every loop through the
        // found flag.
        for (int pass = 0; pass < 2 && !found; pass++)
            for (float reach = 0; reach <= t.Reach && !found; reach += 4)
                for (int sign = 1; sign >= -1 && !found; sign -= 2)
                    for (int step = 0; step <= (pass == 0 ? 0 : 6); step++)
                    {
                        // Step gives the sideways offset: steps 0 to 6 give 0, −6, +6, −12, +12,
                        // −18, +18. Pass 0 tries only step 0, on the axis.
                        Vector2 q = t.C + outV * (reach * sign) + side * ((step % 2 == 0 ? 1 : -1) * ((step + 1) / 2) * 6f);
                        // Needs height at least 0.6, a normal whose Y is at least 0.85 (slopes up
                        // to about 32 degrees), and 2.5 units of clearance from lots. In pass 0
                        // only, points within t.Flat are accepted only where StreetDistance is not
                        // above zero.
                        if (gen.Height(q.X, q.Y) >= 0.6f && gen.Normal(q.X, q.Y, 1).Y >= 0.85f
                            && !Atlas.OnLot(t, q.X, q.Y, 2.5f)
                            && (pass != 0 || !(reach <= t.Flat && Atlas.StreetDistance(t, q.X, q.Y) > 0)))
                        { at = q; found = true; break; }
                    }
        // If no point passes, the town centre is used. The player is placed 0.8 above the ground.
        return new Vector3(at.X, gen.Height(at.X, at.Y) + 0.8f, at.Y);
    }
    

    /// <summary>
    /// A dedicated server with a configured save directory keeps the file there; otherwise it goes
    /// in Game.SaveDir.
    /// </summary>
    private static string OpsPath => System.IO.Path.Combine(Game.Mode == SessionMode.DedicatedServer && !string.IsNullOrEmpty(Game.ServerCfg.SaveDir) ? Game.ServerCfg.SaveDir : Game.SaveDir, "operators.txt");

    private static void LoadOps()
    {
        // Cleared first so a reload keeps no stale entries. A missing file leaves the list empty.
        _ops.Clear();

        try
        {
            if (!System.IO.File.Exists(OpsPath)) return;
            foreach (string raw in System.IO.File.ReadAllLines(OpsPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // The first word is the id, and the rest, spaces included, is the name: "abc123
                // Sir Rowan" gives id "abc123" and name "Sir Rowan".
                string[] bits = line.Split(new[]{ ' ', '\t' }, 2, StringSplitOptions.RemoveEmptyEntries);
                _ops[bits[0]] = bits.Length > 1 ? bits[1].Trim() : "";
            }
        }
        catch (Exception e)
        { GD.PrintErr("operators.txt: " + e.Message); }
    }

    private static string SaveOps()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(OpsPath) ?? ".");
            var text = new StringBuilder("# ZaltaNia operators: one per line, <persistent id> <name when added>. Edit with the console: op <name>, deop <name>.\n");
            // The whole file is rewritten from memory, so lines other than the header and entries
            // are not kept.
            foreach (var kv in _ops) text.Append(kv.Key).Append(' ').Append(kv.Value).Append('\n');
            System.IO.File.WriteAllText(OpsPath, text.ToString());
            // An empty string appended to a reply means the save worked.
            return "";
        }
        catch (Exception e)
        { return " (could not save " + OpsPath + ": " + e.Message + ")"; }
    }

    /// <summary>The dedicated server's console: op, deop, ops. Null if the command is not one of theirs.</summary>
    public static string Console(World w, string cmd, string arg)
    {
        // Returns null for any other command, so the caller can treat it as not a chat command.
        switch (cmd)
        {
            case "ops":
                if (_ops.Count == 0) return "No operators. Use: op <name of a player who is online>";

                var t = new StringBuilder("Operators (" + OpsPath + "):");
                // Entries with no stored name show "?".
                foreach (var kv in _ops) t.Append("\n  ").Append(kv.Value.Length > 0 ? kv.Value : "?").Append("  ").Append(kv.Key);
                return t.ToString();
            case "op":
                if (arg.Length == 0) return "Usage: op <name or peer id of a player who is online>";
                // ChatFind returns 0 when no online player matches.
                long who = w.ChatFind(arg);
                if (who == 0) return "No player called '" + arg + "' is online. They must be in the game when you op them (see: list).";
                (string name, string persistent) target = w.ChatIdent(who);
                if (target.persistent.Length == 0) return target.name + " has no persistent id; cannot be made an operator.";
                _ops[target.persistent] = target.name;
                string saved = SaveOps();
                Note(who, "You are now an operator. Type /help in chat.");
                return target.name + " is now an operator." + saved;
            case "deop":
                if (arg.Length == 0) return "Usage: deop <name, peer id or persistent id>";
                string persistent = null;
                // Tries an online player first. If that fails or the player is not listed, it
                // falls back to a stored id or a stored name compared without regard to case, so
                // offline operators can be removed.
                long lives = w.ChatFind(arg);
                if (lives != 0) persistent = w.ChatIdent(lives).Item2;
                if (persistent == null || !_ops.ContainsKey(persistent))
                {
                    // Not an online operator: look it up by persistent id or by the stored name.
                    persistent = null;

                    foreach (var kv in _ops)
                        if (kv.Key == arg || string.Equals(kv.Value, arg, StringComparison.OrdinalIgnoreCase)) { persistent = kv.Key; break; }
                }
                if (persistent == null) return "'" + arg + "' is not an operator.";
                string was = _ops[persistent];

                _ops.Remove(persistent);
                // The reply uses the stored name, or the id when the name is empty.
                return (was.Length > 0 ? was : persistent) + " is no longer an operator." + SaveOps();
        }
        return null;
    }

    // ---------------------------- the box ----------------------------

    /// <summary>"/" opens the box already holding the slash; the chat action opens it empty.</summary>
    public static bool HandleKey(InputEvent e)
    {
        // Returns false to leave the event to other handlers; while the box is open, it handles
        // its own keys.
        if (Open || _box == null || !GodotObject.IsInstanceValid(_box)) return false;
        // Slash or keypad divide, on the first press and not on key repeat, without Ctrl or Alt.
        bool slash = e is InputEventKey k && k.Pressed && !k.Echo && (k.Keycode == Key.Slash || k.Keycode == Key.KpDivide) && !k.CtrlPressed && !k.AltPressed;
        // The chat action counts only if the input map defines it.
        if (!slash && !(InputMap.HasAction(Action) && e.IsActionPressed(Action))) return false;
        OpenBox(slash ? "/" : "");
        return true;
    }

    private static void OpenBox(string text)
    {
        if (_box == null || !GodotObject.IsInstanceValid(_box)) return;

        Open = true;
        _box.Text = text;
        _box.Visible = true;
        _box.GrabFocus();
        // Puts the caret after the prefilled slash so typing continues the command.
        _box.CaretColumn = text.Length;
        _version++;
        _w?.Hud?.RefreshInput();
    }

    private static void CloseBox()
    {
        // Open is cleared before ReleaseFocus, so the FocusExited handler does not close the box a
        // second time.
        Open = false;

        if (_box != null && GodotObject.IsInstanceValid(_box)) { _box.ReleaseFocus(); _box.Visible = false; _box.Text = ""; }
        _version++;
        _w?.Hud?.RefreshInput();
    }

    // ---------------------------- what is on screen ----------------------------


    /// <summary>The log, last lines at the bottom. Lines fade out while the box is closed.</summary>
    public static Control BuildHud()
    {
        // Anchored bottom left and growing upward, so new rows push older ones up.
        var root = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };

        root.Alignment = BoxContainer.AlignmentMode.End;
        root.SetAnchorsPreset(Control.LayoutPreset.BottomLeft);
        // 520 wide, 24 from the left edge, bottom edge 200 above the screen bottom.
        root.OffsetLeft = 24; root.OffsetRight = 544; root.OffsetTop = -500; root.OffsetBottom = -200;
        root.GrowVertical = Control.GrowDirection.Begin;
        root.AddThemeConstantOverride("separation", 2);
        var log = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        log.AddThemeConstantOverride("separation", 1);
        root.AddChild(log);
        // Nine labels are reused, and the tick fills them from the last nine lines.
        var shown = new Label[9];
        for (int i = 0; i < 9; i++)
        {
            var row = Ui.Lbl("", 15, Ui.Text);

            row.MouseFilter = Control.MouseFilterEnum.Ignore;
            row.AutowrapMode = TextServer.AutowrapMode.WordSmart;
            row.CustomMinimumSize = new Vector2(520, 0);
            row.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
            row.AddThemeConstantOverride("outline_size", 5);
            row.Visible = false;
            shown[i] = row;
            log.AddChild(row);
            
        }
        var box = Ui.Edit("Say something, or /help", "", 520);

        box.MaxLength = MaxLength;
        box.Visible = false;
        box.ContextMenuEnabled = false;
        box.AddThemeFontSizeOverride("font_size", 15);
        root.AddChild(box);
        _box = box;

        // The box closes before Submit, so it closes even when the text is dropped.
        box.TextSubmitted += text => { CloseBox(); Submit(text); };
        // Escape closes without sending, and AcceptEvent keeps it from reaching other handlers.
        box.GuiInput += e => { if (e is InputEventKey k && k.Pressed && k.Keycode == Key.Escape) { CloseBox(); box.AcceptEvent(); } };
        // Clicking away closes the box. The Open check skips the call that CloseBox's own
        // ReleaseFocus triggers.
        box.FocusExited += () => { if (Open) CloseBox(); };

        var scene = Engine.GetMainLoop() as SceneTree;
        // Starts below any version, so the first tick writes every row.
        int drawn = -1;
        Action tick = () => {

            if (!GodotObject.IsInstanceValid(root) || !root.IsInsideTree()) return;
            double now = Time.GetTicksMsec() / 1000.0;
            // Text and colour are rewritten only when the version changed, while the fade updates
            // every frame.
            bool changed = drawn != _version;
            drawn = _version;
            for (int i = 0; i < 9; i++)
            {
                int at = _lines.Count - 9 + i;
                Label row = shown[i];
                if (at < 0) { row.Visible = false; continue; }
                var (t, c, when) = _lines[at];
                float fade = Open ? 1 : (float)Mathf.Clamp((13.5 - (now - when)) / 1.5, 0, 1);
                row.Visible = fade > 0.01f;
                if (changed) { row.Text = t; row.AddThemeColorOverride("font_color", c); }
                row.Modulate = new Color(1, 1, 1, fade);
            }
        };
        if (scene != null)
        {
            scene.ProcessFrame += tick;
            // Unhooks the tick, and clears _box only if it still holds this HUD's box.
            root.TreeExiting += () => { scene.ProcessFrame -= tick; if (_box == box) { _box = null; Open = false; } };
        }
        return root;
    }
}
