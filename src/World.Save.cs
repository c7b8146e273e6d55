/*
 * Keeps a world between runs and answers chat and the console. save.json in Game.SaveDir holds the
 * building pieces with the chests' contents, the dropped items, the used-up nodes with their
 * regrowth, and each player's place and bag by persistent id; it is written at the save interval,
 * when a player leaves and when the world ends, and read when the world starts. The chat hooks
 * name, find and move players and set the weather; the console runs Chat's commands and `list`.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace ZaltaNia;

public sealed class PlayerSave
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    public List<int[]> Inventory { get; set; }
}

public sealed class WorldSave
{
    public long NextId { get; set; } = 1;
    public List<PieceSave> Pieces { get; set; } = new();
    public Dictionary<long, List<int[]>> Chests { get; set; } = new();
    public List<ItemSave> Items { get; set; } = new();
    public List<NodeSave> Nodes { get; set; } = new();
    public Dictionary<string, PlayerSave> Players { get; set; } = new();
}

public partial class World
{
    WorldSave _save = new();

    string SavePath => Path.Combine(Game.SaveDir, "save.json");

    /// <summary>Restores a returning player's bag and gives the place it left; a newcomer gets a spawn point.</summary>
    Vector3 Returning(long peer)
    {
        var bag = BagOf(peer);
        if (_ids.TryGetValue(peer, out var id) && _save.Players.TryGetValue(id, out var ps))
        {
            bag.FromSave(ps.Inventory);
            return new Vector3(ps.X, ps.Y, ps.Z);
        }
        return Gen.SpawnPoint(SlotOf(peer));
    }

    void KeepPlayer(long peer, Player p)
    {
        if (_ids.TryGetValue(peer, out var id))
            _save.Players[id] = new PlayerSave { X = p.State.Pos.X, Y = p.State.Pos.Y, Z = p.State.Pos.Z, Inventory = BagOf(peer).ToSave() };
    }

    public void Save()
    {
        if (string.IsNullOrEmpty(Game.SaveDir) || Gen == null) return;
        foreach (var (peer, p) in Players) KeepPlayer(peer, p);
        _save.NextId = _nextId;
        _save.Pieces = Pieces.ById.Values.Select(p => new PieceSave
        {
            Id = p.Id, Type = (int)p.Type, X = p.Pos.X, Y = p.Pos.Y, Z = p.Pos.Z, Rot = p.Rot, State = p.State, Owner = p.OwnerKey,
        }).ToList();
        _save.Chests = _chests.ToDictionary(kv => kv.Key, kv => kv.Value.ToSave());
        _save.Items = _drops.Values.Select(d => new ItemSave
        {
            Id = d.Id, Item = (int)d.Item, Count = d.Count, X = d.Pos.X, Y = d.Pos.Y, Z = d.Pos.Z,
        }).ToList();
        _save.Nodes = _nodes.Values.ToList();
        Directory.CreateDirectory(Game.SaveDir);
        File.WriteAllText(SavePath + ".tmp", JsonSerializer.Serialize(_save));
        File.Move(SavePath + ".tmp", SavePath, true);
        Game.Log("Saved " + SavePath);
    }

    void Load()
    {
        if (string.IsNullOrEmpty(Game.SaveDir) || !File.Exists(SavePath)) return;
        _save = JsonSerializer.Deserialize<WorldSave>(File.ReadAllText(SavePath)) ?? new WorldSave();
        _nextId = _save.NextId;
        foreach (var ps in _save.Pieces)
        {
            if (_save.Chests.TryGetValue(ps.Id, out var stored)) (_chests[ps.Id] = new Inventory(12)).FromSave(stored);
            AddPiece(new BuildPiece
            {
                Id = ps.Id, Type = (PieceType)ps.Type, Pos = new Vector3(ps.X, ps.Y, ps.Z), Rot = ps.Rot, State = ps.State, OwnerKey = ps.Owner,
            });
        }
        foreach (var it in _save.Items) AddDrop(it.Id, (ItemId)it.Item, it.Count, new Vector3(it.X, it.Y, it.Z));
        foreach (var n in _save.Nodes)
        {
            _nodes[n.Key] = n;
            if (n.Hp <= 0) Terrain.SetDepleted(NodeKey.Unpack(n.Key), true);
        }
        Game.Log($"Loaded {SavePath}: {Pieces.ById.Count} pieces, {_drops.Count} items, {_save.Players.Count} players");
    }

    // ---- chat hooks -------------------------------------------------------------------------

    public (string name, string persistent) ChatIdent(long peer)
        => Players.TryGetValue(peer, out var p) ? (p.PlayerName, _ids.TryGetValue(peer, out var id) ? id : "") : ("?", "");

    /// <summary>The peer id of an online player by name or peer id; 0 if none.</summary>
    public long ChatFind(string arg)
    {
        foreach (var (id, p) in Players)
            if (string.Equals(p.PlayerName, arg, System.StringComparison.OrdinalIgnoreCase) || id.ToString() == arg) return id;
        return 0;
    }

    /// <summary>Moves a player; a rider keeps the beast only when withMount is set.</summary>
    public void ChatTeleport(long peer, Vector3 pos, bool withMount)
    {
        if (!Players.TryGetValue(peer, out var p)) return;
        if (!withMount) Mounts.Unseat(p);
        MoveTo(p, pos);
    }

    public Vector3 ChatSpawn() => Gen.SpawnPoint(0);

    public void ChatWeather(Weather w)
    {
        Sky.Weather = w;
        Broadcast(Op.SkyNow, WriteSky);
    }

    /// <summary>One line typed on the dedicated server's console.</summary>
    string RunCommand(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return null;
        int sp = line.IndexOf(' ');
        string cmd = (sp < 0 ? line : line[..sp]).ToLowerInvariant(), arg = sp < 0 ? "" : line[(sp + 1)..].Trim();
        if (Chat.Console(this, cmd, arg) is { } reply) return reply;
        if (cmd == "list")
            return Players.Count == 0 ? "No players online."
                : $"{Players.Count} online:" + string.Concat(Players.Select(kv => $"\n  {kv.Value.PlayerName}  (peer {kv.Key})"));
        return $"Unknown command '{cmd}'. Commands: list, ops, op <name>, deop <name>.";
    }
}
