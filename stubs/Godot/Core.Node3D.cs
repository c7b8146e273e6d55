/*
 * Stand-in for the Godot engine: Node3D, a node with a 3D transform. The local transform is kept with its
 * Euler rotation (order YXZ) and scale; the global one is computed through the chain of Node3D parents
 * (a non-Node3D parent or TopLevel ends the chain, as in the engine).
 */
namespace Godot
{
    public partial class Node3D : Node
    {
        Transform3D _local = Transform3D.Identity;
        Vector3 _rot, _scale = Vector3.One;
        bool _partsValid = true;
        internal uint StubMoves; // counts changes of the local transform
        internal virtual void StubMoved() => StubMoves++;

        public Transform3D Transform { get => _local; set { _local = value; _partsValid = false; StubMoved(); } }
        public Vector3 Position { get => _local.Origin; set { _local.Origin = value; StubMoved(); } }
        public Basis Basis { get => _local.Basis; set { _local.Basis = value; _partsValid = false; StubMoved(); } }
        public Quaternion Quaternion { get => _local.Basis.GetRotationQuaternion(); set => Basis = new Basis(value) * Basis.FromScale(Scale); }
        /// <summary>
        /// Euler angles always use YXZ order here; the engine's RotationOrder setting, which
        /// chooses the order, is not offered.
        /// </summary>
        public Vector3 Rotation { get { Parts(); return _rot; } set { Parts(); _rot = value; Compose(); } }
        public Vector3 Scale { get { Parts(); return _scale; } set { Parts(); _scale = value; Compose(); } }
        public Vector3 RotationDegrees
        {
            get => Rotation * (180f / Mathf.Pi);
            set => Rotation = value * (Mathf.Pi / 180f);
        }
        public bool TopLevel { get; set; }
        public bool Visible { get; set; } = true;

        void Parts()
        {
            if (_partsValid) return;
            _scale = _local.Basis.Scale;
            _rot = _local.Basis.Orthonormalized().GetEuler();
            _partsValid = true;
        }

        void Compose() { _local.Basis = Basis.FromEuler(_rot) * Basis.FromScale(_scale); StubMoved(); }

        public Node3D GetParentNode3D() => TopLevel ? null : GetParent() as Node3D;

        public Transform3D GlobalTransform
        {
            // Here the global transform is computed outside the tree as well; the engine prints an
            // error there and returns the identity.
            get => GetParentNode3D() is { } p ? p.GlobalTransform * _local : _local;
            set => Transform = GetParentNode3D() is { } p ? p.GlobalTransform.AffineInverse() * value : value;
        }
        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
        }
        public Basis GlobalBasis
        {
            get => GlobalTransform.Basis;
            set { var g = GlobalTransform; g.Basis = value; GlobalTransform = g; }
        }
        public Vector3 GlobalRotation
        {
            get => GlobalBasis.Orthonormalized().GetEuler();
            set => GlobalBasis = Basis.FromEuler(value) * Basis.FromScale(GlobalBasis.Scale);
        }

        public bool IsVisibleInTree()
        {
            for (Node n = this; n is Node3D d; n = n.GetParent()) if (!d.Visible) return false;
            return IsInsideTree();
        }

        public World3D GetWorld3D() => GetViewport()?.FindWorld3D();

        public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
            => LookAtFromPosition(GlobalPosition, target, up, useModelFront);

        public void LookAtFromPosition(Vector3 position, Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            var d = target - position;
            var s = GlobalBasis.Scale;
            GlobalTransform = new Transform3D(Basis.LookingAt(useModelFront ? -d : d, up ?? Vector3.Up) * Basis.FromScale(s), position);
        }

        public void Rotate(Vector3 axis, float angle) => Basis = new Basis(axis, angle) * Basis;
        public void RotateX(float angle) => Rotate(Vector3.Right, angle);
        public void RotateY(float angle) => Rotate(Vector3.Up, angle);
        public void RotateZ(float angle) => Rotate(Vector3.Back, angle);
        public void RotateObjectLocal(Vector3 axis, float angle) => Basis = Basis * new Basis(axis, angle);
        public void Translate(Vector3 offset) => Position += Basis * offset;
        public void GlobalTranslate(Vector3 offset) => GlobalPosition += offset;
        public Vector3 ToLocal(Vector3 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;
        public Vector3 ToGlobal(Vector3 localPoint) => GlobalTransform * localPoint;
    }
}
