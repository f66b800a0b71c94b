using System.Collections.Generic;
using UnityEngine;

namespace KerbalFrost
{
    // The tank's own UVs are wherever the artist laid them, so the shell gets its
    // own mesh: the tank's vertices, projected round the stack axis, with the
    // vertices on the wrap seam duplicated so the pattern tiles cleanly.
    //
    // A mesh that would grow too large keeps its original UVs and warns.
    internal static class FrostUv
    {
        private const string LogTag = "[KerbalFrost] ";
        private const string Suffix = "_frostUv";

        // The same tank shape at the same scale and axis gets the same UVs, so the
        // mesh is built once per shape.
        private static readonly Dictionary<long, Mesh> Cache =
            new Dictionary<long, Mesh>();

        /// <summary>
        /// Returns null for a null source, and the source itself whenever Build declines to project
        /// it. Only meshes whose name ends in the suffix are built here.
        /// </summary>
        public static Mesh Project(Mesh source, Vector3 scale, Vector3 stackAxis)
        {
            if (source == null) return null;

            int axis = DominantAxis(stackAxis);

            // The axis goes in the key too: a tank on another axis has different
            // UVs, and would otherwise reuse the old mesh.
            long key = ((((long)source.GetInstanceID() << 2) | (uint)axis) << 24)
                ^ ScaleKey(scale);

            // Unity's overloaded equality makes a destroyed mesh read as null, so an entry
            // destroyed elsewhere is rebuilt rather than handed back.
            if (Cache.TryGetValue(key, out Mesh cached) && cached != null) return cached;

            Mesh built = Build(source, scale, stackAxis);
            // The cache also keeps the source itself when Build declines, so a mesh that cannot be
            // projected is not retried on every call.
            Cache[key] = built;
            return built;
        }

        // The only lifecycle these meshes have.
        public static void ClearCache()
        {
            foreach (Mesh m in Cache.Values)
                if (IsProjected(m)) Object.Destroy(m);
            Cache.Clear();
        }

        public static bool IsProjected(Mesh m)
        {
            return m != null && m.name.EndsWith(Suffix);
        }

        // Grows the tank about its centre. An offset of 1 puts the shell exactly on
        // the metal.
        //
        // Along the stack axis the shell grows by the same distance as it does
        // radially.
        private static Vector3[] Inflate(Vector3[] src, Vector3[] scaled,
                                         Vector3 scale, Vector3 centre,
                                         Vector3 size, int axis, float radius)
        {
            // A negative offset stops at zero. Zero collapses the shell onto the stack axis.
            float offset = Mathf.Max(0f, FrostSettings.ShellOffset);

            float extent = size[axis] * 0.5f;
            // Offset 1.02, radius 1.25 m and half-height 5 m give grow 1.005. The ends then move
            // out 0.025 m, as do the sides (1.25 × 0.02). A mesh flat along the axis keeps grow at
            // 1 instead of dividing by zero.
            float grow = extent > 0.0001f
                ? (1f + (offset - 1f) * radius / extent)
                : 1f;

            Vector3[] result = new Vector3[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                Vector3 a = scaled[i] - centre;
                // The cross axes scale by the offset itself and the stack axis by grow, both in
                // scaled space about the bounds centre.
                for (int n = 0; n < 3; n++) a[n] *= (n == axis) ? grow : offset;

                Vector3 d = centre + a;
                Vector3 v = src[i];
                // This undoes the scale applied above. An axis scaled to about zero keeps its
                // original coordinate rather than being divided by it.
                for (int n = 0; n < 3; n++)
                    if (Mathf.Abs(scale[n]) > 1e-6f) v[n] = d[n] / scale[n];

                result[i] = v;
            }
            return result;
        }

        // Scale in thousandths per axis, folded into 24 bits.
        private static long ScaleKey(Vector3 s)
        {
            long a = Mathf.RoundToInt(Mathf.Abs(s.x) * 1000f);
            long b = Mathf.RoundToInt(Mathf.Abs(s.y) * 1000f);
            long c = Mathf.RoundToInt(Mathf.Abs(s.z) * 1000f);
            return ((a * 8191L + b) * 8191L + c) & 0xFFFFFFL;
        }

        // The largest component wins; a zero direction counts as Y.
        private static int DominantAxis(Vector3 dir)
        {
            float x = Mathf.Abs(dir.x);
            float y = Mathf.Abs(dir.y);
            float z = Mathf.Abs(dir.z);
            if (x + y + z < 1e-4f) return 1;
            // On a tie Y wins first, then X over Z.
            if (y >= x && y >= z) return 1;
            return (x >= z) ? 0 : 2;
        }

        private static Mesh Build(Mesh source, Vector3 scale, Vector3 stackAxis)
        {
            Vector3[] src = source.vertices;
            if (src == null || src.Length == 0) return source;

            Vector3[] scaled = new Vector3[src.Length];
            Vector3 bMin = Vector3.zero, bMax = Vector3.zero;
            for (int i = 0; i < src.Length; i++)
            {
                Vector3 s = Vector3.Scale(src[i], scale);
                scaled[i] = s;
                // The box is seeded from the first vertex. Seeding from zero would stretch it to
                // take in the origin and shift the centre.
                if (i == 0) { bMin = bMax = s; }
                else
                {
                    bMin = Vector3.Min(bMin, s);
                    bMax = Vector3.Max(bMax, s);
                }
            }

            // Bounds are centred and per-axis: the tank's UVs are wherever the
            // artist laid them, so nothing here depends on them.
            Vector3 size   = bMax - bMin;
            Vector3 centre = (bMax + bMin) * 0.5f;

            int axis = DominantAxis(stackAxis);
            // These are the two axes across the stack, in cyclic order: for Y they are Z then X.
            int a    = (axis + 1) % 3;
            int b    = (axis + 2) % 3;

            // This is the mean of the two half-widths: a 2.5 m by 2.5 m tank gives 1.25 m. A mesh
            // with no width across the axis has no longitude to project, so the source is kept.
            float radius = 0.25f * (size[a] + size[b]);
            if (radius < 1e-4f) return source;

            // Pattern length is fixed in metres and the repeat count follows the
            // circumference, so tanks of different sizes show the same cell pitch.
            float tile = Mathf.Max(0.2f, FrostSettings.FrostScale);
            float circumference = 2f * Mathf.PI * radius;
            // With a 1 m tile and a 1.25 m radius, the 7.85 m circumference rounds to 8 repeats; a
            // thin tank still gets one. A whole count lets the pattern meet itself at the seam.
            int repeats = Mathf.Max(1, Mathf.RoundToInt(circumference / tile));

            // V is in metres, so this repeats the pattern every tile metres up the axis, the same
            // pitch as round it.
            float heightTile = 1f / tile;

            // Every vertex gets its longitude and height along the axis.
            int count = scaled.Length;
            List<float> u = new List<float>(count);
            List<float> v = new List<float>(count);

            for (int i = 0; i < count; i++)
            {
                Vector3 d = scaled[i] - centre;
                // Atan2 spans -π to π, so U runs 0 to 1. The seam lies where the angle jumps,
                // along the negative first cross axis.
                u.Add(Mathf.Atan2(d[b], d[a]) / (2f * Mathf.PI) + 0.5f);
                // V is signed metres from the centre, so the middle of the tank sits at V zero.
                v.Add(d[axis]);
            }

            // Normals and tangents are copied from the tank where it has a full set.
            List<Vector3> verts = new List<Vector3>(Inflate(src, scaled, scale, centre, size, axis, radius));
            List<Vector3> normals = new List<Vector3>(source.normals ?? new Vector3[0]);
            List<Vector4> tangents = new List<Vector4>(source.tangents ?? new Vector4[0]);
            // Unity rejects per-vertex data whose count differs from the vertex count, so a tank
            // without a full set gets none.
            bool hasN = normals.Count == count;
            bool hasT = tangents.Count == count;

            // Dictionary, not IndexOf: this runs once per part per vessel.
            Dictionary<int, int> duplicate = new Dictionary<int, int>();
            int sub = source.subMeshCount;
            int[][] tris = new int[sub][];
            for (int m = 0; m < sub; m++)
                tris[m] = source.GetTriangles(m);

            for (int m = 0; m < sub; m++)
            {
                int[] t = tris[m];

                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    // A face that straddles the seam has corners more than half a
                    // turn below its highest one; those get a copy one turn on.
                    float spanMax = Mathf.Max(u[t[k]],
                                    Mathf.Max(u[t[k + 1]], u[t[k + 2]]));
                    for (int j = 0; j < 3; j++)
                    {
                        int idx = t[k + j];
                        // For corners at U 0.97, 0.98 and 0.02, only the 0.02 corner is more than
                        // half a turn below 0.98, so it is replaced by a copy at 1.02.
                        if (spanMax - u[idx] <= 0.5f) continue;

                        // Each seam vertex gets one copy, shared by every face and submesh that
                        // needs it.
                        if (!duplicate.TryGetValue(idx, out int wrapped))
                        {
                            wrapped = verts.Count;
                            // Normals and tangents grow with the vertices so their counts still
                            // match.
                            verts.Add(verts[idx]);
                            if (hasN) normals.Add(normals[idx]);
                            if (hasT) tangents.Add(tangents[idx]);
                            u.Add(u[idx] + 1f);
                            v.Add(v[idx]);
                            duplicate[idx] = wrapped;
                        }
                        t[k + j] = wrapped;
                    }
                }
            }

            // Unity reports an over-large mesh far from where it was made.
            if (verts.Count > 65000)
            {
                // The count includes seam copies, so a mesh under the limit can cross it here. A
                // new Mesh uses 16-bit indices by default, which stop at 65535.
                Debug.LogWarning(LogTag + "mesh '" + source.name + "' too dense to re-project ("
                    + verts.Count + " verts) — keeping its original UVs");
                return source;
            }

            Vector2[] uv = new Vector2[u.Count];
            for (int i = 0; i < u.Count; i++)
                uv[i] = new Vector2(u[i] * repeats, v[i] * heightTile);

            Mesh projected = new Mesh();
            projected.name = source.name + Suffix;
            projected.SetVertices(verts);
            if (hasN) projected.SetNormals(normals);
            if (hasT) projected.SetTangents(tangents);
            projected.uv = uv;

            // Vertices go in before any triangles, and the submesh count before each SetTriangles,
            // since Unity checks indices against both.
            projected.subMeshCount = sub;
            for (int m = 0; m < sub; m++)
                projected.SetTriangles(tris[m], m);

            projected.RecalculateBounds();

            if (FrostSettings.Debug)
                Debug.Log(LogTag + "projected '" + source.name + "': axis " + axis
                    + ", r=" + radius.ToString("0.00") + "m, " + repeats + " repeats, "
                    + (verts.Count - src.Length) + " seam verts added");

            return projected;
        }
    }
}
