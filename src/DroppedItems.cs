/*
 * Gives each ground item a data record and a scene node that point at each other. Create builds
 * the node from the record, and the node then spins its box and bobs it 0.05 units up and down
 * every frame.
 */
using Godot;

namespace ZaltaNia;

/// One item lying on the ground. Client-side visual node, server-side authoritative record.
public sealed class DroppedItem
{
    public long Id;
    public ItemId Item;
    public int Count;
    public Vector3 Pos;

    public DroppedItemNode Node;
}

public partial class DroppedItemNode : StaticBody3D
{
    public DroppedItem Item;
    private MeshInstance3D _mesh;
    private float _t;

    public static DroppedItemNode Create(DroppedItem item)
    {
        var def = Items.Get(item.Item);
        var color = def?.Color ?? Colors.White;
        // A collision mask of 0 means this body detects nothing itself; it only sits on layer 16
        // for other bodies to find.
        var n = new DroppedItemNode { Item = item, Name = $"Item{item.Id}", CollisionLayer = Layers.Items, CollisionMask = 0, Position = item.Pos };
        n._mesh = new MeshInstance3D { Mesh = PropMeshes.Box(new Vector3(0.35f, 0.35f, 0.35f), color), Position = new Vector3(0f, 0.25f, 0f) };
        n.AddChild(n._mesh);
        n.AddChild(new CollisionShape3D { Shape = new BoxShape3D { Size = new Vector3(0.6f, 0.6f, 0.6f) }, Position = new Vector3(0f, 0.3f, 0f) });
        return n;
    }

    public override void _Process(double delta)
    {
        _t += (float)delta;
        _mesh.Rotation = new Vector3(0f, _t * 1.2f, 0f);
        _mesh.Position = new Vector3(0f, 0.25f + Mathf.Sin(_t * 2f) * 0.05f, 0f);
    }
}
