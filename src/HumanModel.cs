/*
 * Loads a character FBX from the characters folder into a Godot scene, collects its skeleton and
 * skinned meshes by walking the generated node tree, and gives each surface a material built from
 * that character's texture atlases. After the walk, Rework adds twist bones under each forearm and
 * moves forearm skin weights onto them, and with armsOnly it also drops triangles that are not on
 * the arms. KeepOnly can later trim the meshes again with a bone-name test. Both mesh passes
 * depend on the Skeleton and Meshes that Walk fills, and textures are cached in one static
 * dictionary shared by every loaded model.
 */
using System.Collections.Generic;
using System.IO;
using Godot;

namespace ZaltaNia;

/// <summary>
/// A character model read from its own FBX: one skeleton with skinned meshes, textured from the
/// character's own atlases. Each bone of the skeleton can be read as an attachment point.
/// </summary>
public sealed class HumanModel
{
    /// <summary>
    /// Texture cache keyed by full file path and shared by all models and materials, so each atlas
    /// is read from disk once per process.
    /// </summary>
    static readonly Dictionary<string, Texture2D> _tex = new();

    /// <summary>
    /// Root node of the scene generated from the FBX; the caller owns it and adds it to the tree.
    /// </summary>
    public Node3D Root;
    /// <summary>
    /// The last Skeleton3D found by Walk, or null when the FBX has none, in which case Rework and
    /// KeepOnly do nothing.
    /// </summary>
    public Skeleton3D Skeleton;

    /// <summary>The character assets sit in a characters folder beside the executable.</summary>
    public static string Folder
    {
        get
        {
            // When the executable path has no directory part, the empty fallback leaves a relative
            // "characters" path.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(OS.GetExecutablePath()) ?? "", "characters");
        }
    }

    /// <summary>True when the model bundle is there (checked by the first character's model).</summary>
    public static bool Available => File.Exists(System.IO.Path.Combine(Folder, "p01", "model.fbx"));

    /// <summary>
    /// Returns the cached texture for a path, otherwise loads the image, builds mipmaps and wraps
    /// it in an ImageTexture.
    /// </summary>
    static Texture2D Tex(string path)
    {
        if (_tex.TryGetValue(path, out var cached)) return cached;
        Texture2D t = null;
        if (File.Exists(path))
        {
            var img = new Image();
            if (img.Load(path) == Error.Ok) { img.GenerateMipmaps(); t = ImageTexture.CreateFromImage(img); }
        }
        // A missing or unreadable file is cached as null too, so later calls return null at once
        // without touching the disk again.
        _tex[path] = t;
        return t;
    }

    /// <summary>Load a character from its folder (e.g. p39), with its skeleton, meshes and textures.</summary>
    public static HumanModel Load(string id, bool log = false, bool armsOnly = false)
    {
        string dir = System.IO.Path.Combine(Folder, id);
        string path = System.IO.Path.Combine(dir, "model.fbx");
        // Returns null without logging when the character folder has no model.fbx; a read failure
        // is logged and also gives null.
        if (!File.Exists(path)) return null;
        var doc = new FbxDocument();
        var state = new FbxState();
        var err = doc.AppendFromFile(path, state);
        if (err != Error.Ok) { Game.Log($"HumanModel: could not read {path}: {err}"); return null; }
        if (doc.GenerateScene(state) is not Node3D root) return null;
        var model = new HumanModel { Root = root };
        // Walk has to run first: it fills Skeleton and Meshes and assigns the override materials
        // that Rework copies onto the rebuilt meshes.
        Walk(root, model, dir, log, 0);
        // A failure while reworking is logged and the model is still returned, so a character with
        // an unusual skeleton still loads.
        try { Rework(model, armsOnly); }
        catch (System.Exception e) { Game.Log($"HumanModel: could not rework the arms of {id}: {e.Message}"); }
        return model;
    }

    /// <summary>Adds three twist bones to each forearm and spreads the forearm's skin weights over them by how
    /// far a vertex lies towards the hand, so the forearm twists smoothly. With armsOnly only the triangles
    /// that belong to the arms are kept.</summary>
    private static void Rework(HumanModel m, bool armsOnly)
    {
        var sk = m.Skeleton;
        if (sk == null) return;
        foreach (var mesh in m.Meshes)
        {
            if (mesh.Mesh is not ArrayMesh src || mesh.Skin == null) continue;
            // Binds are added to this duplicate, which replaces the mesh's skin only once the new
            // mesh is built.
            var skin = (Skin)mesh.Skin.Duplicate();
            // Maps skeleton bone index to skin bind index; a bind without a bone index is resolved
            // by its name, and if two binds name the same bone the later one wins.
            var bindOf = new Dictionary<int, int>();
            for (int i = 0; i < skin.GetBindCount(); i++)
            {
                int bone = skin.GetBindBone(i);
                if (bone < 0) bone = sk.FindBone((string)skin.GetBindName(i));
                if (bone >= 0) bindOf[bone] = i;
            }
            // One entry per forearm found: its bind, its bind pose, the hand's rest origin and the
            // bind indices of its twist chain.
            var arms = new List<(int Bind, Transform3D Pose, Vector3 Hand, int[] Twist)>();
            foreach (string side in new[] { "L", "R" })
            {
                int forearm = sk.FindBone("Bip01 " + side + " Forearm");
                int hand = sk.FindBone("Bip01 " + side + " Hand");
                // A side is skipped when either bone is missing or the forearm has no bind in this
                // skin, so its weights stay as they were.
                if (forearm < 0 || hand < 0 || !bindOf.TryGetValue(forearm, out int bind)) continue;
                var pose = skin.GetBindPose(bind);
                // Index 0 is the forearm's own bind and indices 1 to TwistParts are the twist
                // bones, so twist[seg] and twist[seg + 1] are the two ends of a segment.
                var twist = new int[TwistParts + 1];
                twist[0] = bind;
                for (int t = 1; t <= TwistParts; t++)
                {
                    string name = $"Bip01 {side} ForeTwist{t}";
                    int bone = sk.FindBone(name);
                    // A twist bone is only added when the skeleton lacks it, so a second mesh
                    // sharing this skeleton reuses the bones made for the first.
                    if (bone < 0)
                    {
                        bone = sk.AddBone(name);
                        sk.SetBoneParent(bone, forearm);
                        // An identity rest and pose under the forearm means a twist bone follows
                        // the forearm exactly until something rotates it.
                        sk.SetBoneRest(bone, Transform3D.Identity);
                        sk.SetBonePosePosition(bone, Vector3.Zero);
                        sk.SetBonePoseRotation(bone, Quaternion.Identity);
                        sk.SetBonePoseScale(bone, Vector3.One);
                    }
                    // Each twist bind reuses the forearm's bind pose, so moving weight onto a
                    // twist bone leaves the mesh in its rest shape unchanged.
                    skin.AddBind(bone, pose);
                    twist[t] = skin.GetBindCount() - 1;
                    bindOf[bone] = twist[t];
                }
                arms.Add((bind, pose, sk.GetBoneRest(hand).Origin, twist));
            }
            // Sized after the twist binds were added, so those binds are covered; a bind is marked
            // when its bone name contains one of the arm substrings.
            var armBind = new bool[skin.GetBindCount()];
            foreach (var (bone, bind) in bindOf)
            {
                string name = sk.GetBoneName(bone);
                armBind[bind] = name.Contains("UpperArm") || name.Contains("Forearm") || name.Contains("ForeTwist")
                    || name.Contains(" Hand") || name.Contains("Finger");
            }
            var rebuilt = new ArrayMesh();
            var overrides = new List<Material>();
            for (int si = 0; si < src.GetSurfaceCount(); si++)
            {
                var arrays = src.SurfaceGetArrays(si);
                var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                // Surfaces without bone or index arrays, or without vertices, are not copied into
                // the rebuilt mesh.
                if (arrays[(int)Mesh.ArrayType.Bones].VariantType == Variant.Type.Nil
                || arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil || verts.Length == 0) continue;
                var bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
                var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
                var tris = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
                // Number of bone/weight slots per vertex, taken from the array sizes.
                int influences = bones.Length / verts.Length;
                for (int v = 0; v < verts.Length; v++)
                {
                    for (int k = 0; k < influences; k++)
                    {
                        int slot = v * influences + k;
                        // Empty slots are skipped, so a zero weight is never moved onto a twist
                        // bone.
                        if (weights[slot] <= 0f) continue;
                        foreach (var (bind, pose, handAt, twist) in arms)
                        {
                            // Twist binds are always new indices, never the forearm bind, so a
                            // slot filled by a split just above is not reworked again.
                            if (bones[slot] != bind) continue;
                            // The vertex is taken through the forearm bind pose and projected onto
                            // the hand's rest origin, giving 0 at the forearm origin and 1 at the
                            // hand, then scaled to 0 to 3. A projection of 0.5 gives along 1.5,
                            // segment 1 and fraction 0.5; a vertex at the hand gives along 3,
                            // which the Min below keeps in segment 2 with fraction 1.
                            float along = Mathf.Clamp((pose * verts[v]).Dot(handAt) / handAt.LengthSquared(), 0f, 1f) * TwistParts;
                            int seg = Mathf.Min((int)along, TwistParts - 1);
                            float frac = along - seg;
                            // Looks for another slot of this vertex with no weight, which can
                            // carry the second end of the segment.
                            int free = -1;
                            for (int f = 0; f < influences; f++)
                                if (f != k && weights[v * influences + f] <= 0f) { free = f; break; }
                            // With a free slot and a fraction away from the ends, the weight is
                            // shared linearly: w = 0.8 at fraction 0.25 puts 0.6 on twist[seg] and
                            // 0.2 on twist[seg + 1].
                            if (free >= 0 && frac > 0.02f && frac < 0.98f)
                            {
                                float w = weights[slot];
                                bones[slot] = twist[seg];
                                weights[slot] = w * (1f - frac);
                                bones[v * influences + free] = twist[seg + 1];
                                weights[v * influences + free] = w * frac;
                                break;
                            }
                            // Without a free slot, or very close to an end, the whole weight goes
                            // to the nearer end of the segment.
                            bones[slot] = twist[frac < 0.5f ? seg : seg + 1];
                            break;
                        }
                    }
                }
                // A vertex counts as arm when at least half of its weight is on arm binds, and a
                // triangle is kept only when all three of its vertices are arm vertices.
                if (armsOnly)
                {
                    var inArm = new bool[verts.Length];
                    for (int v = 0; v < verts.Length; v++)
                    {
                        float w = 0;
                        for (int k = 0; k < influences; k++)
                        {
                            int b = bones[v * influences + k];
                            if (b >= 0 && b < armBind.Length && armBind[b]) w += weights[v * influences + k];
                        }
                        inArm[v] = w >= 0.5f;
                    }
                    var kept = new List<int>(tris.Length);
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                        if (inArm[tris[i]] && inArm[tris[i + 1]] && inArm[tris[i + 2]])
                        { kept.Add(tris[i]); kept.Add(tris[i + 1]); kept.Add(tris[i + 2]); }
                    // A surface left with no arm triangles is dropped from the rebuilt mesh.
                    if (kept.Count == 0) continue;
                    tris = kept.ToArray();
                }
                arrays[(int)Mesh.ArrayType.Bones] = bones;
                arrays[(int)Mesh.ArrayType.Weights] = weights;
                arrays[(int)Mesh.ArrayType.Index] = tris;
                // The source format is passed with its lowest thirteen bits cleared, so only the
                // higher bits are used as the flags argument.
                var format = (long)src.SurfaceGetFormat(si);
                rebuilt.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null,
                    (Mesh.ArrayFormat)(format & ~0x1FFFL));
                // Rebuilt surfaces are numbered by overrides.Count rather than si, because dropped
                // surfaces shift the indices; the override list stays in step with them.
                rebuilt.SurfaceSetMaterial(overrides.Count, src.SurfaceGetMaterial(si));
                overrides.Add(mesh.GetSurfaceOverrideMaterial(si));
            }
            mesh.Mesh = rebuilt;
            mesh.Skin = skin;
            // Override materials are set again after the mesh is swapped, matched to the new
            // surface indices.
            for (int si = 0; si < overrides.Count; si++) mesh.SetSurfaceOverrideMaterial(si, overrides[si]);
        }
    }

    /// <summary>Keep in only the body parts whose bones match, and paint what is left in one material.</summary>
    public void KeepOnly(System.Func<string, bool> keep, Material paint)
    {
        // Call after Load; the twist bone names added by Rework are passed to keep like any other
        // bone name.
        if (Skeleton == null) return;
        foreach (var mesh in Meshes)
        {
            // Meshes that cannot be cut by bone are hidden rather than kept whole.
            if (mesh.Mesh is not ArrayMesh src || mesh.Skin == null) { mesh.Visible = false; continue; }
            var skin = mesh.Skin;
            // The keep decision is made once per skin bind, keyed by bind index, which is the
            // value stored in the bones array.
            var decides = new bool[skin.GetBindCount()];
            for (int i = 0; i < decides.Length; i++)
            {
                int bone = skin.GetBindBone(i);
                if (bone < 0) bone = Skeleton.FindBone((string)skin.GetBindName(i));
                // A bind whose bone cannot be found is never kept.
                decides[i] = bone >= 0 && keep(Skeleton.GetBoneName(bone));
            }
            var cut = new ArrayMesh();
            for (int si = 0; si < src.GetSurfaceCount(); si++)
            {
                var arrays = src.SurfaceGetArrays(si);
                var verts = arrays[(int)Mesh.ArrayType.Vertex].AsVector3Array();
                if (arrays[(int)Mesh.ArrayType.Bones].VariantType == Variant.Type.Nil
                || arrays[(int)Mesh.ArrayType.Index].VariantType == Variant.Type.Nil || verts.Length == 0) continue;
                var bones = arrays[(int)Mesh.ArrayType.Bones].AsInt32Array();
                var weights = arrays[(int)Mesh.ArrayType.Weights].AsFloat32Array();
                var tris = arrays[(int)Mesh.ArrayType.Index].AsInt32Array();
                int influences = bones.Length / verts.Length;
                // Same half-weight rule as the arms pass: weights 0.6 on a kept bone and 0.4
                // elsewhere keep the vertex; 0.4 and 0.6 drop it.
                var inPart = new bool[verts.Length];
                for (int v = 0; v < verts.Length; v++)
                {
                    float w = 0;
                    for (int k = 0; k < influences; k++)
                    {
                        int b = bones[v * influences + k];
                        if (b >= 0 && b < decides.Length && decides[b]) w += weights[v * influences + k];
                    }
                    inPart[v] = w >= 0.5f;
                }
                var kept = new List<int>(tris.Length / 4);
                for (int i = 0; i + 2 < tris.Length; i += 3)
                    if (inPart[tris[i]] && inPart[tris[i + 1]] && inPart[tris[i + 2]])
                    { kept.Add(tris[i]); kept.Add(tris[i + 1]); kept.Add(tris[i + 2]); }
                // Only the index buffer is trimmed; vertex, bone and weight arrays and the skin
                // stay as they were.
                if (kept.Count == 0) continue;
                arrays[(int)Mesh.ArrayType.Index] = kept.ToArray();
                var format = (long)src.SurfaceGetFormat(si);
                cut.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays, null, null,
                    (Mesh.ArrayFormat)(format & ~0x1FFFL));
            }
            mesh.Mesh = cut;
            // A mesh with no surfaces left is hidden, and every remaining surface is drawn in the
            // single paint material.
            mesh.Visible = cut.GetSurfaceCount() > 0;
            for (int si = 0; si < cut.GetSurfaceCount(); si++) mesh.SetSurfaceOverrideMaterial(si, paint);
        }
    }

    /// <summary>
    /// Every MeshInstance3D with a mesh in the FBX scene, in depth-first order from Walk.
    /// </summary>
    public readonly List<MeshInstance3D> Meshes = new();
    /// <summary>Twist bones added to each forearm.</summary>
    public const int TwistParts = 3;

    /// <summary>
    /// Depth-first walk over the generated scene; with log set, nodes up to depth 3 are written out
    /// with their class and transform.
    /// </summary>
    private static void Walk(Node n, HumanModel m, string dir, bool log, int depth)
    {
        if (log && depth < 4)
        {
            string line = $"FBX {new string(' ', depth * 2)}{n.Name} [{n.GetClass()}]";
            if (n is Node3D n3) line += $" pos={n3.Position} scale={n3.Scale}";
            Game.Log(line);
        }
        // If the scene holds more than one skeleton, the last one visited is kept.
        if (n is Skeleton3D sk) { m.Skeleton = sk; if (log) Game.Log($"FBX skeleton bones={sk.GetBoneCount()}"); }
        if (n is MeshInstance3D mi && mi.Mesh != null)
        {
            m.Meshes.Add(mi);
            if (log)
            {
                var b = mi.Mesh.GetAabb();
                Game.Log($"FBX mesh {mi.Name} surfaces={mi.Mesh.GetSurfaceCount()} aabb={b.Position}..{b.End}");
            }
            for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
            {
                // Material names are lower-cased so that MaterialFor can match "opacity" and
                // "head" in any case.
                string mat = (mi.Mesh.SurfaceGetMaterial(s)?.ResourceName ?? "").ToLowerInvariant();
                if (log) Game.Log($"FBX   surface {s} material '{mat}'");
                // Every surface gets its own new override material, while its textures come from
                // the shared cache.
                mi.SetSurfaceOverrideMaterial(s, MaterialFor(mat, dir));
            }
        }
        // Children are walked after the node itself, one level deeper for the log indent.
        foreach (Node c in n.GetChildren()) Walk(c, m, dir, log, depth + 1);
    }

    /// <summary>Each character's own atlas with mipmaps, plus its normal map where there is one
    /// (hair uses the alpha cut-out atlas instead).</summary>
    private static StandardMaterial3D MaterialFor(string name, string dir)
    {
        // The hair test comes first, so a name holding both "opacity" and "head" is treated as
        // hair.
        bool hair = name.Contains("opacity");
        bool head = name.Contains("head");
        string atlas = hair ? "opacity.png" : head ? "head.jpg" : "body.jpg";
        var m = new StandardMaterial3D
        {
            AlbedoTexture = Tex(System.IO.Path.Combine(dir, atlas)),
            Roughness = 0.85f,
            SpecularMode = BaseMaterial3D.SpecularModeEnum.SchlickGgx,
            MetallicSpecular = 0.25f,
            TextureFilter = BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps,
        };
        if (hair)
        {
            // Alpha-scissor cut-out at 0.35 with culling off, so both sides of hair cards are
            // drawn without sorting transparency.
            m.Transparency = BaseMaterial3D.TransparencyEnum.AlphaScissor;
            m.AlphaScissorThreshold = 0.35f;
            m.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
        }
        else
        {
            var normal = Tex(System.IO.Path.Combine(dir, head ? "head_n.jpg" : "body_n.jpg"));
            // The normal map is used only when it loaded and ZALTANIA_TEX is not set to
            // "albedo".
            if (normal != null && System.Environment.GetEnvironmentVariable("ZALTANIA_TEX") != "albedo")
            {
                m.NormalEnabled = true;
                m.NormalTexture = normal;
            }
        }
        return m;
    }
}
