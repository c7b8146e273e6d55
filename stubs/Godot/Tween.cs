// Stand-in for the Godot engine: tweens. A tween runs its steps one after another on the scene
// tree's process frames: waits, a property eased linearly to a value ("name:sub" reaches a part of
// a colour or vector), and calls. It ends with its node when the node leaves the tree.
using System;
using System.Collections.Generic;

namespace Godot
{
    public partial class Node
    {
        public Tween CreateTween() => new Tween(this);
    }

    public partial class Tweener : RefCounted { }
    public partial class IntervalTweener : Tweener { }
    public partial class CallbackTweener : Tweener { }
    public partial class PropertyTweener : Tweener { }

    public partial class Tween : RefCounted
    {
        readonly Node _bound;
        readonly List<(double Time, Action<double> Step)> _steps = new();
        double _t;
        SceneTree _tree;

        internal Tween(Node bound)
        {
            _bound = bound;
            _tree = SceneTree.Current;
            if (_tree != null) _tree.ProcessFrame += Advance;
        }

        public IntervalTweener TweenInterval(double time)
        {
            _steps.Add((time, null));
            return new IntervalTweener();
        }

        public CallbackTweener TweenCallback(Callable callback)
        {
            _steps.Add((0, _ => callback.Call()));
            return new CallbackTweener();
        }

        public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
        {
            string[] parts = ((string)property).Split(':');
            // The first part of the path is turned from snake_case into a PascalCase C# property
            // that is set by reflection, so a name with no such property is skipped silently;
            // Godot sets the engine property by its path.
            string name = string.Concat(Array.ConvertAll(parts[0].Split('_'), w => w.Length == 0 ? w : char.ToUpperInvariant(w[0]) + w[1..]));
            var prop = @object.GetType().GetProperty(name);
            object from = null;
            _steps.Add((duration, f =>
            {
                if (prop == null || !GodotObject.IsInstanceValid(@object)) return;
                from ??= prop.GetValue(@object);
                prop.SetValue(@object, Lerp(from, parts.Length > 1 ? parts[1] : null, finalVal, f));
            }));
            return new PropertyTweener();
        }

        static object Lerp(object from, string sub, Variant to, double f)
        {
            float k = (float)f;
            switch (from)
            {
                case Color c when sub != null:
                    float target = to.AsSingle();
                    switch (sub) { case "r": c.R = Mathf.Lerp(c.R, target, k); break; case "g": c.G = Mathf.Lerp(c.G, target, k); break;
                        case "b": c.B = Mathf.Lerp(c.B, target, k); break; default: c.A = Mathf.Lerp(c.A, target, k); break; }
                    return c;
                case Color c: return c.Lerp(to.AsColor(), k);
                case Vector3 v: return v.Lerp(to.AsVector3(), k);
                case Vector2 v: return v.Lerp(to.AsVector2(), k);
                case float x: return Mathf.Lerp(x, to.AsSingle(), k);
                case double x: return Mathf.Lerp(x, to.AsDouble(), f);
                // Other types jump to the final value at the end of the step; Godot also
                // interpolates types such as int.
                default: return f >= 1 ? to.Obj : from;
            }
        }

        void Advance()
        {
            if (!GodotObject.IsInstanceValid(_bound) || !_bound.IsInsideTree() || _steps.Count == 0) { Kill(); return; }
            _t += _tree.StubDelta;
            while (_steps.Count > 0)
            {
                var (time, step) = _steps[0];
                step?.Invoke(time <= 0 ? 1 : Math.Min(1, _t / time));
                if (_t < time) return;
                _t -= time;
                _steps.RemoveAt(0);
            }
            Kill();
        }

        public void Kill()
        {
            if (_tree != null) _tree.ProcessFrame -= Advance;
            _tree = null;
        }
    }
}
