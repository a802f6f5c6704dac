/*
 * Builds an enclosure's outer shell as a box whose edges are rounded by many flat cuts, and trims
 * single polygons with the same cuts. Cuts derives the cut planes from the external size and
 * ChamferMillimeter: 15 for each of the 12 box edges. It caches them in static fields keyed by
 * those four values. Slice clips one polygon against one plane and can collect the crossing
 * points. Box slices all six faces by every plane, closes each cut with a cap polygon built from
 * those crossings and triangulates with flat normals; SmoothExterior then bends the normals near
 * rounded corners. Clip applies the same planes to one polygon without adding caps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Rounds the edges of the rectangular outer shell by clipping it with planes
    /// whose normals sweep a quarter circle around each edge.
    /// </summary>
    public static class CabinetChamfer
    {
        /// <summary>
        /// A quarter turn is split into 16 steps. Only t = 1..15 become planes, because the 0° and
        /// 90° ends coincide with the box faces themselves.
        /// </summary>
        public const int Segments = 16;

        /// <summary>
        /// The last key and its plane list are shared by all callers; a change in any of the four
        /// key values rebuilds the list.
        /// </summary>
        private static Vector4 _key;
        private static List<Cut> _cached;

        /// <summary>
        /// The plane is N·x = D. A point with N·x − D above 1e-7 lies outside and is cut away.
        /// </summary>
        private struct Cut { public Vector3 N; public float D; }

        private static List<Cut> Cuts(EnclosureInputData e)
        {
            var key = new Vector4(e.ExternalWidthCentimeter, e.ExternalHeightCentimeter,
                                  e.ExternalDepthCentimeter, e.ChamferMillimeter);
            if (_cached != null && key == _key) return _cached;
            var cuts = new List<Cut>();
            // Half extents in metres: centimetres / 200 equals half of centimetres / 100, so 88.8
            // cm gives 0.444.
            float[] outer = { e.ExternalWidthCentimeter / 200f, e.ExternalHeightCentimeter / 200f,
                              e.ExternalDepthCentimeter / 200f };
            float chamfer = e.ChamferMillimeter / 1000f;
            for (int a = 0; a < 3; a++)
                for (int b = a + 1; b < 3; b++)
                    foreach (int d in new[] { -1, 1 })
                        foreach (int sb in new[] { -1, 1 })
                            for (int t = 1; t < Segments; t++)
                            {
                                // The angle runs from 5.625° to 84.375° in 5.625° steps; t = 8
                                // gives 45°.
                                float angle = t * Mathf.PI / (2f * Segments);
                                float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
                                var n = Vector3.zero;
                                n[a] = d * c; n[b] = sb * s;
                                // Each plane touches a circle of radius chamfer whose centre is
                                // inset by chamfer on both axes of the edge. Example: outer[a] =
                                // 0.444, outer[b] = 0.24, chamfer = 0.02 and t = 8 give D = (0.424
                                // + 0.22) · 0.7071 + 0.02 ≈ 0.4754.
                                cuts.Add(new Cut { N = n,
                                                   D = (outer[a] - chamfer) * c + (outer[b] - chamfer) * s + chamfer });
                            }
            _key = key; _cached = cuts;
            return cuts;
        }

        private static List<Vector3> Slice(List<Vector3> polygon, Cut cut, List<Vector3> crossings = null)
        {
            bool outside = false;
            foreach (var v in polygon) if (Vector3.Dot(v, cut.N) - cut.D > 1e-7f) { outside = true; break; }
            // A polygon lying wholly inside is returned as the same list instance.
            if (!outside) return polygon;
            var result = new List<Vector3>();
            for (int i = 0; i < polygon.Count; i++)
            {
                Vector3 p = polygon[i], q = polygon[(i + 1) % polygon.Count];
                float ep = Vector3.Dot(p, cut.N) - cut.D;
                float eq = Vector3.Dot(q, cut.N) - cut.D;
                // A vertex is kept when it is inside within tolerance, and a crossing point is
                // added wherever the edge's signed distance changes sign.
                if (ep <= 1e-7f) result.Add(p);
                if ((ep < 0f) != (eq < 0f))
                {
                    // The signs of ep and eq differ here, so ep / (ep − eq) lies between 0 and 1.
                    Vector3 crossing = p + (q - p) * (ep / (ep - eq));
                    result.Add(crossing);
                    // Neighbouring faces share edges and so produce the same crossing; points
                    // closer than 1e-6 are stored only once.
                    if (crossings != null && !crossings.Exists(v => (v - crossing).sqrMagnitude < 1e-12f))
                        crossings.Add(crossing);
                }
            }
            return result;
        }

        public static List<Vector3> Clip(List<Vector3> polygon, EnclosureInputData e)
        {
            // With a zero or negative chamfer the input list is returned untouched.
            if (e.ChamferMillimeter <= 0f) return polygon;
            foreach (var cut in Cuts(e)) polygon = Slice(polygon, cut, null);
            return polygon;
        }

        /// <summary>
        /// Plane-clipped box. Planar faces of a rectangular cabinet remain flat.
        /// </summary>
        public static Mesh Box(Vector3 center, Vector3 size, EnclosureInputData e,
                               bool omitFrontBack = false)
        {
            // Bit 0 of the corner index picks the x sign, bit 1 picks y and bit 2 picks z, so
            // corner 0 is the (−, −, −) corner.
            var corners = new Vector3[8];
            for (int i = 0; i < 8; i++)
                corners[i] = center + Vector3.Scale(size / 2f,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            var faces = new List<List<Vector3>>();
            // The quads are, in order, the z−, z+, x−, x+, y−, and y+ faces.
            foreach (int[] f in new[] { new[] { 0, 2, 3, 1 }, new[] { 4, 5, 7, 6 },
                new[] { 0, 4, 6, 2 }, new[] { 1, 3, 7, 5 }, new[] { 0, 1, 5, 4 }, new[] { 2, 6, 7, 3 } })
            {
                var polygon = new List<Vector3>();
                foreach (int i in f) polygon.Add(corners[i]);
                faces.Add(polygon);
            }
            foreach (var cut in e.ChamferMillimeter > 0f ? Cuts(e) : new List<Cut>())
            {
                var next = new List<List<Vector3>>();
                var crossings = new List<Vector3>();
                foreach (var face in faces)
                {
                    var sliced = Slice(face, cut, crossings);
                    // Faces cut down to fewer than three vertices are dropped.
                    if (sliced.Count >= 3) next.Add(sliced);
                }
                // The crossings of one cut form its cap polygon. They are sorted by angle around
                // their centroid in the plane basis u, v.
                if (crossings.Count >= 3)
                {
                    var centroid = Vector3.zero;
                    foreach (var p in crossings) centroid += p;
                    centroid /= crossings.Count;
                    // The reference axis switches to right when the normal is almost vertical, so
                    // the cross product does not vanish.
                    var u = Vector3.Cross(cut.N, Mathf.Abs(cut.N.y) > 0.9f && Mathf.Abs(cut.N.x) < 0.1f ? Vector3.right : Vector3.up).normalized;
                    if (u.sqrMagnitude < 0.1f) u = Vector3.right;
                    var v = Vector3.Cross(cut.N.normalized, u);
                    crossings.Sort((p, q) => Mathf.Atan2(Vector3.Dot(p - centroid, v), Vector3.Dot(p - centroid, u))
                                            .CompareTo(Mathf.Atan2(Vector3.Dot(q - centroid, v), Vector3.Dot(q - centroid, u))));
                    next.Add(crossings);
                }
                faces = next;
            }
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var normals = new List<Vector3>();
            foreach (var polygon in faces)
            {
                if (omitFrontBack)
                {
                    // With omitFrontBack set, polygons lying wholly on the front or back z plane
                    // (within 1e-7) are skipped.
                    if (polygon.TrueForAll(p => Mathf.Abs(p.z - (center.z - size.z / 2f)) < 1e-7f)) continue;
                    if (polygon.TrueForAll(p => Mathf.Abs(p.z - (center.z + size.z / 2f)) < 1e-7f)) continue;
                }
                // Each polygon is fan-triangulated from vertex 0. Every triangle gets its own
                // three vertices sharing its face normal, which gives flat shading; near-zero-area
                // triangles are skipped.
                for (int k = 1; k < polygon.Count - 1; k++)
                {
                    Vector3 raw = Vector3.Cross(polygon[k] - polygon[0], polygon[k + 1] - polygon[0]);
                    if (raw.sqrMagnitude < 1e-18f) continue;
                    Vector3 n = raw / Mathf.Sqrt(raw.sqrMagnitude);
                    int b = vertices.Count;
                    vertices.AddRange(new[] { polygon[0], polygon[k], polygon[k + 1] });
                    normals.AddRange(new[] { n, n, n });
                    triangles.Add(b); triangles.Add(b + 1); triangles.Add(b + 2);
                }
            }
            var mesh = new Mesh { name = "Exterior rounded panel" };
            mesh.SetVertices(vertices);
            mesh.SetTriangles(triangles, 0);
            mesh.SetNormals(normals);
            SmoothExterior(mesh, e);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Round only clipped shell regions while keeping planar faces flat.
        /// A corner vertex blends toward the cube corner using its axis offsets.
        /// </summary>
        private static void SmoothExterior(Mesh mesh, EnclosureInputData e)
        {
            // Positions are measured against the half extents of e, taken about the origin.
            float c = e.ChamferMillimeter / 1000f;
            if (c <= 0f) return;
            var half = new Vector3(e.ExternalWidthCentimeter / 200f,
                                   e.ExternalHeightCentimeter / 200f,
                                   e.ExternalDepthCentimeter / 200f);
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 p = vertices[i];
                var blend = Vector3.zero;
                int clipped = 0;
                for (int a = 0; a < 3; a++)
                {
                    // d is positive when the coordinate lies past half − c. For example, half =
                    // 0.24, c = 0.02 and p = 0.235 give d = 0.015.
                    float d = Mathf.Abs(p[a]) - half[a] + c;
                    if (d > 1e-6f) { blend[a] = Mathf.Sign(p[a]) * d; clipped++; }
                }
                // A normal changes only when the vertex is past the inset on at least two axes, the
                // blend direction is within about 37° (cosine 0.8) of the existing normal and that
                // normal is not a planar face's axis normal.
                if (clipped >= 2 && Vector3.Dot(blend.normalized, normals[i]) > 0.8f &&
                    Mathf.Max(Mathf.Abs(normals[i].x), Mathf.Abs(normals[i].y), Mathf.Abs(normals[i].z)) < 1f - 1e-5f)
                    normals[i] = blend.normalized;
            }
            // Only the normals are written back; vertex positions stay as built.
            mesh.normals = normals;
        }
    }
}
