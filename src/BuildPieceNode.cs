/*
 * Builds the scene node for a placed building piece: Create makes a static body from piece data,
 * and Build adds one box mesh per part of the piece type, usually with a matching collision box. A
 * door hangs its parts on a pivot; SetState changes the pivot's target angle and _Process eases
 * the pivot toward it every frame. CreateGhost reuses Create to get the same geometry, copies only
 * the meshes under one shared translucent material, and SetGhostValid recolours that material.
 */
using Godot;

namespace ZaltaNia;

/// Visual + collision node for a built piece. Meshes are composed from
/// colour-per-surface boxes. The door has a pivot node that swings open with
/// the piece state and animates toward it.
public partial class BuildPieceNode : StaticBody3D
{
	public BuildPiece Piece;

	private static readonly Color Wood = new(0.56f, 0.41f, 0.25f);
	private static readonly Color WoodDark = new(0.45f, 0.32f, 0.19f);
	private static readonly Color ChestColor = new(0.42f, 0.28f, 0.16f);
	private static readonly Color Metal = new(0.55f, 0.55f, 0.58f);

	/// <summary>
	/// The Piece.State value that means open; every other value is treated as closed.
	/// </summary>
	private const int StateOpen = 1;
	/// <summary>
	/// A quarter turn in radians. It is applied negated, so an open door sits at -π/2 about Y.
	/// </summary>
	private const float DoorOpenAngle = 1.5707964f;
	/// <summary>
	/// Radians per second, so a full swing of about 1.57 rad takes roughly 0.31 s.
	/// </summary>
	private const float DoorSpeed = 5f;

	private Node3D _hinge;            // door pivot
	private float _hingeTarget;       // radians about Y
	private CollisionShape3D _slab;   // the door's shape: a body's own child, moved with the hinge
	private Transform3D _slabAt;

	public static BuildPieceNode Create(BuildPiece piece)
	{
		var n = new BuildPieceNode
		{
			Piece = piece,
			Name = $"Piece{piece.Id}",
			CollisionLayer = Layers.Buildings,
			CollisionMask = 0,
			Transform = piece.Transform,
		};
		n.Build();
		return n;
	}

	private void Build()
	{
		switch (Piece.Type)
		{
			case PieceType.Foundation:
				AddBox(this, new Vector3(3f, 0.5f, 3f), new Vector3(0, -0.25f, 0), Wood);
				break;
			case PieceType.Floor:
				AddBox(this, new Vector3(3f, 0.2f, 3f), new Vector3(0, -0.1f, 0), Wood);
				break;
			case PieceType.Wall:
				AddBox(this, new Vector3(3f, 3f, 0.2f),
					new Vector3(0, 1.5f, 0), Wood);
				break;
			case PieceType.Doorway:
				// The jambs span x 0.6 to 1.5 on each side, leaving a 1.2-wide gap. The lintel
				// fills that gap from y 2.2 to 3.0, so the opening is 1.2 wide and 2.2 high.
				AddBox(this, new Vector3(0.9f, 3f, 0.2f), new Vector3(-1.05f, 1.5f, 0), Wood);
				AddBox(this, new Vector3(0.9f, 3f, 0.2f), new Vector3(1.05f, 1.5f, 0), Wood);
				AddBox(this, new Vector3(1.2f, 0.8f, 0.2f), new Vector3(0, 2.6f, 0), Wood);   // lintel
				break;
			case PieceType.Door:
			{
				// Pivot at the left jamb; the slab hangs off it so rotation swings it open.
				_hinge = new Node3D { Position = new Vector3(-0.6f, 0, 0) };
				AddChild(_hinge);
				// The slab is centred 0.55 from the pivot. With the pivot at -0.6 it covers x -0.6
				// to 0.5, so it rotates about its own edge.
				AddBox(_hinge, new Vector3(1.1f, 2.15f, 0.1f),
					new Vector3(0.55f, 1.1f, 0), WoodDark);
				AddBox(_hinge, new Vector3(0.12f, 0.12f, 0.2f), new Vector3(0.95f, 1.05f, 0), Metal, false);
				// A shape collides only as the body's direct child, so the slab's moves there.
				_slab = _hinge.GetChild<CollisionShape3D>(1); _slabAt = _slab.Transform;
				_hinge.RemoveChild(_slab); AddChild(_slab);
				// A door built in the open state snaps straight to that angle instead of animating
				// from closed.
				_hingeTarget = Piece.State == StateOpen ? -DoorOpenAngle : 0f;
				_hinge.Rotation = new Vector3(0, _hingeTarget, 0);
				break;
			}
			case PieceType.Roof:
			{
				// A gable approximated by a flat tilted slab — enough to read as a roof.
				const float overhang = 0.36f;
				const float pitch = 1.5f;
				var c = new Node3D
				{
					Position = new Vector3(0, pitch / 2f, 0),
					Rotation = new Vector3(Mathf.Atan2(pitch, 3f), 0, 0),
				};
				AddChild(c);
				// The slope is about 3.35 long, so a depth of 3.36 just covers it.
				AddBox(c, new Vector3(3f, 0.2f, 3f + overhang), Vector3.Zero, WoodDark);
				// A shape collides only as the body's direct child, so the slab's moves there, tilted
				// as the pivot tilts it.
				var roof = c.GetChild<CollisionShape3D>(1);
				c.RemoveChild(roof); roof.Transform = c.Transform * roof.Transform; AddChild(roof);
				break;
			}
			case PieceType.Chest:
				AddBox(this, new Vector3(1.2f, 0.8f, 0.8f), new Vector3(0, 0.4f, 0), ChestColor);
				AddBox(this, new Vector3(1.24f, 0.08f, 0.84f), new Vector3(0, 0.56f, 0), Metal, false); // strap
				// The catch sits at z 0.42, just past the body's front face at 0.4, so it stays
				// visible.
				AddBox(this, new Vector3(0.16f, 0.2f, 0.06f), new Vector3(0, 0.5f, 0.42f), Metal, false); // catch
				break;
		}
	}

	/// <summary>
	/// Adds the mesh, and when collide is true a box shape with the same size and offset, as
	/// siblings under parent, so visuals and collision line up.
	/// </summary>
	private static void AddBox(Node3D parent, Vector3 size, Vector3 offset, Color color, bool collide = true)
	{
		var mi = new MeshInstance3D
		{
			Mesh = PropMeshes.Box(size, color),
			Position = offset
		};
		parent.AddChild(mi);
		if (collide)
		{
			var cs = new CollisionShape3D
			{
				Shape = new BoxShape3D { Size = size },
				Position = offset
			};
			parent.AddChild(cs);
		}
	}

	/// Called when the piece's state changes (door open/close).
	public void SetState(int state)
	{
		// Only the target changes here, and _Process does the swing. Pieces that are not doors
		// just record the state.
		Piece.State = state;
		if (_hinge != null)
		{
			_hingeTarget = state == StateOpen ? -DoorOpenAngle : 0f;
		}
	}

	public override void _Process(double delta)
	{
		// Animate the door toward its target.
		if (_hinge != null)
		{
			float cur = _hinge.Rotation.Y;
			// Stops rewriting the rotation once it is within 0.001 rad of the target.
			if (Mathf.Abs(cur - _hingeTarget) > 0.001f)
				_hinge.Rotation = new Vector3(0, Mathf.MoveToward(cur, _hingeTarget, (float)delta * DoorSpeed), 0);
			_slab.Transform = _hinge.Transform * _slabAt;
		}
	}

	/// Builds a translucent, collision-free placement preview of a piece type.
	public static Node3D CreateGhost(PieceType type)
	{
		// The throwaway piece is never added to the tree, so it can be freed as soon as its meshes
		// are copied. The copies share its mesh resources.
		var source = Create(new BuildPiece { Type = type });
		var ghost = new Node3D { Name = "Ghost" };
		var mat = new StandardMaterial3D
		{
			AlbedoColor = new Color(0.5f, 1f, 0.5f, 0.45f),
			Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
			ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
			CullMode = BaseMaterial3D.CullModeEnum.Disabled,
			NoDepthTest = false,
		};
		CopyMeshes(source, ghost, mat);
		source.Free();
		// One material serves every copy, so keeping it as metadata lets SetGhostValid recolour
		// the whole preview with one assignment.
		ghost.SetMeta("ghost_mat", mat);
		return ghost;
	}

	private static void CopyMeshes(Node src, Node3D dst, Material mat)
	{
		foreach (Node child in src.GetChildren())
		{
			if (child is MeshInstance3D mi)
			{
				var copy = new MeshInstance3D
				{
					Mesh = mi.Mesh,
					Transform = mi.Transform,
					MaterialOverride = mat,
					CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
				};
				dst.AddChild(copy);
			}
			else if (child is Node3D n && child is not CollisionShape3D)
			{
				// Plain pivot nodes, such as the door hinge or the roof tilt, are rebuilt as empty
				// groups with the same transform, so nested meshes keep their placement. Collision
				// shapes are skipped.
				var group = new Node3D { Transform = n.Transform };
				dst.AddChild(group);
				CopyMeshes(n, group, mat);
			}
		}
	}

	/// Tints the preview green when placement is allowed, red otherwise.
	public static void SetGhostValid(Node3D ghost, bool ok)
	{
		// If the node has no such metadata, the default Variant gives null and the call does
		// nothing.
		var mat = ghost.GetMeta("ghost_mat", default(Variant)).Obj as StandardMaterial3D;
		if (mat != null)
		{
			mat.AlbedoColor = ok ? new Color(0.5f, 1f, 0.5f, 0.45f) : new Color(1f, 0.35f, 0.3f, 0.45f);
		}
	}
}
