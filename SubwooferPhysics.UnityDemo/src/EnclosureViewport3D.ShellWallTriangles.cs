/*
 * Builds the triangle lists for enclosure wall meshes. AppendWall clips a wall polygon against
 * each hole region and passes the remaining pieces to AppendTriangles, while AppendTriangle writes
 * one triangle into shared vertex, index and normal lists. AppendTriangle subdivides a triangle
 * recursively when the plane's normal function bends too much across it. It then picks each vertex
 * normal in order: the plane normal, a rounded-box normal for oblique faces, a slot normal, then a
 * surface normal. All callers share the same lists through ref parameters, so output accumulates
 * in call order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;
using System;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        private sealed class Handle { public int Id; public string Name; public Vector3 A, B; }

        void AppendTriangle(SpatialPoint[] tri, int depth,
                            ref Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> surfaceNormals,
                            ref bool separate, ref Bounds solid,
                            ref bool inspectionCap, ref CabinetEdges.Plane plane, ref bool reverse,
                            ref List<CabinetEdges.Plane> region, ref List<Vector3> vertices,
                            ref List<int> triangles, ref List<Vector3> normals)
        {
            // The cross product's squared length drops zero-area triangles (collinear or repeated
            // points) before any subdivision or output; the variable is reused later for the
            // rounded-edge offset.
            var area = Vector3.Cross(Vector(tri[1]) - Vector(tri[0]), Vector(tri[2]) - Vector(tri[0]));
            if (area.sqrMagnitude < 1e-20f) return;
            // Subdivision runs only on planes with BlendCore set that also have a normal function,
            // never on inspection caps, and stops at depth 3, so one input triangle yields at most
            // 64 output triangles.
            if (!inspectionCap && plane.BlendCore != null && depth < 3 &&
                surfaceNormals.TryGetValue(plane, out var vNormal))
            {
                var edgePoints = new[] { (Mid: (tri[0] + tri[1]) * 0.5,
                                          Source: new[] { 0, 1 }),
                                         (Mid: (tri[1] + tri[2]) * 0.5,
                                          Source: new[] { 1, 2 }),
                                         (Mid: (tri[2] + tri[0]) * 0.5,
                                          Source: new[] { 2, 0 }) };
                // split is the largest gap, over the three edges, between the normal sampled at
                // the edge midpoint and the normalised sum of the two endpoint normals; where the
                // normal function is constant both match and split stays at zero.
                double split = 0.0;
                foreach (var edgePoint in edgePoints)
                {
                    var expected = CabinetEdges.Unit(
                        vNormal(tri[edgePoint.Source[0]]) + vNormal(tri[edgePoint.Source[1]]));
                    split = Math.Max(split, CabinetEdges.Length(
                        vNormal(edgePoint.Mid) + expected * -1.0));
                }
                if (split > 0.002)
                {
                    // The four children are the three corner triangles plus the middle one, each
                    // keeping the parent's winding; the parent itself is not emitted.
                    AppendTriangle(new[] { tri[0], edgePoints[0].Mid, edgePoints[2].Mid }, depth + 1, ref surfaceNormals, ref separate, ref solid, ref inspectionCap, ref plane, ref reverse, ref region, ref vertices, ref triangles, ref normals);
                    AppendTriangle(new[] { edgePoints[0].Mid, tri[1], edgePoints[1].Mid }, depth + 1, ref surfaceNormals, ref separate, ref solid, ref inspectionCap, ref plane, ref reverse, ref region, ref vertices, ref triangles, ref normals);
                    AppendTriangle(new[] { edgePoints[2].Mid, edgePoints[1].Mid, tri[2] }, depth + 1, ref surfaceNormals, ref separate, ref solid, ref inspectionCap, ref plane, ref reverse, ref region, ref vertices, ref triangles, ref normals);
                    AppendTriangle(new[] { edgePoints[0].Mid, edgePoints[1].Mid, edgePoints[2].Mid }, depth + 1, ref surfaceNormals, ref separate, ref solid, ref inspectionCap, ref plane, ref reverse, ref region, ref vertices, ref triangles, ref normals);
                    return;
                }
            }
            // start marks the first of the three vertices written below; each triangle gets its
            // own vertices, and none are shared with other triangles.
            int start = vertices.Count;
            foreach (var p in tri)
            {
                var n = plane.N;
                // The rounded-box normal applies only to oblique planes: a unit normal along an
                // axis has absolute components summing to 1, while (0.707, 0.707, 0) sums to about
                // 1.414, above 1.001.
                if (separate && region.Contains(plane) &&
                    (Math.Abs(plane.N.X) + Math.Abs(plane.N.Y) + Math.Abs(plane.N.Z)) > 1.001)
                {
                    var delta = Vector(p) - solid.center;
                    var half = solid.size * 0.5f;
                    // Round only the edge used to orient the face; collisions,
                    // limits, and all positions remain the sharp solid.
                    const float moldingRadius = 0.002f;
                    // r is capped at 45% of the smallest side so the shrunk box keeps a positive
                    // size; for a 0.4 by 0.3 by 0.2 solid r is 0.002, and for a smallest side of
                    // 0.001 it is 0.00045.
                    float r = Mathf.Min(moldingRadius, 0.45f * Mathf.Min(solid.size.x,
                        Mathf.Min(solid.size.y, solid.size.z)));
                    var lineHalf = half - Vector3.one * r;
                    // Clamping the offset into the box shrunk by r gives the closest point on that
                    // box, and the direction from there to the vertex is the normal of a box whose
                    // edges are rounded by r.
                    var line = new Vector3(Mathf.Clamp(delta.x, -lineHalf.x, lineHalf.x),
                                           Mathf.Clamp(delta.y, -lineHalf.y, lineHalf.y), Mathf.Clamp(delta.z, -lineHalf.z, lineHalf.z));
                    area = delta - line;
                    var smooth = area.normalized; n = new SpatialPoint(smooth.x, smooth.y, smooth.z);
                }
                // Later overrides win: a slot normal replaces the plane or rounded normal, and a
                // surface normal, skipped on inspection caps, replaces both.
                if (_slotSurfaceNormals.TryGetValue(plane, out var slotNormal))
                    n = slotNormal(p);
                if (!inspectionCap && surfaceNormals.TryGetValue(plane, out var normal))
                    n = normal(p);
                triangles.Add(vertices.Count); vertices.Add(Vector(p));
                // reverse negates the stored normal but does not change the vertex order.
                normals.Add(Vector(n) * (reverse ? -1 : 1));
            }
            // For reversed slot faces the winding is checked against the summed vertex normals; if
            // they point opposite ways, swapping the last two indices flips the triangle to face
            // the same way as its normals.
            if (reverse && _slotSurfaceNormals.ContainsKey(plane))
            {
                var geometricNormal = Vector3.Cross(vertices[start + 1] - vertices[start],
                                                   vertices[start + 2] - vertices[start]);
                if (Vector3.Dot(geometricNormal,
                        normals[start] + normals[start + 1] + normals[start + 2]) < 0f)
                {
                    int last = triangles.Count - 1;
                    (triangles[last], triangles[last - 1]) = (triangles[last - 1], triangles[last]);
                }
            }
        }

        void AppendWall(List<SpatialPoint> polygon, CabinetEdges.Plane plane, bool reverse,
                        ref Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> surfaceNormals,
                        ref bool separate, ref Bounds solid, ref EnclosureInputData e, ref float radius,
                        ref bool inspectionCap, ref bool uniform,
                        ref List<CabinetEdges.Plane> region,
                        ref List<EdgeHole> holes, ref CabinetEdges.Shape shape,
                        ref List<Vector3> vertices, ref List<int> triangles,
                        ref List<Vector3> normals, int skip = -1)
        {
            // A hole may split a polygon into several pieces, so the working list is rebuilt for
            // each hole and the next hole clips every piece.
            var polygons = new List<List<SpatialPoint>> { polygon };
            for (int o = 0; o < holes.Count; o++)
            {
                // skip leaves out one hole by its index; the default of -1 matches none.
                if (o == skip) continue;
                var nextPolygons = new List<List<SpatialPoint>>();
                foreach (var current in polygons)
                {
                    bool outside = false;
                    // A polygon is outside the hole if all its points lie in front of any single
                    // boundary plane; it is then kept whole and Subtract is not called. Inner
                    // planes use -1e-10 instead of 1e-10, so points slightly behind a boundary
                    // still count as outside.
                    foreach (var boundary in holes[o].Planes)
                    {
                        bool inner = shape.Inner.Contains(plane);
                        bool keeps = true;
                        foreach (var point in current)
                        {
                            if (boundary.Distance(point) < (inner ? -1e-10 : 1e-10)) { keeps = false; break; }
                        }
                        if (keeps) { outside = true; break; }
                    }
                    if (outside) { nextPolygons.Add(current); continue; }
                    nextPolygons.AddRange(CabinetEdges.Subtract(current, holes[o].Planes));
                }
                polygons = nextPolygons;
            }
            foreach (var current in polygons)
                AppendTriangles(current, plane, reverse, ref surfaceNormals, ref separate,
                                ref solid, ref e, ref radius, ref inspectionCap,
                                ref uniform, ref region, ref holes, ref shape,
                                ref vertices, ref triangles, ref normals);
        }

        /// <summary>
        /// AppendWall treats a polygon as clear of the hole once it lies wholly in front of any one
        /// of Planes, so the hole is the region behind all of them.
        /// </summary>
        private sealed class EdgeHole { public List<CabinetEdges.Plane> Planes; public List<CabinetEdges.Face> Faces; }
        private sealed class VisualPanelShape { public List<CabinetEdges.Plane> Planes; public List<CabinetEdges.Face> Faces; }

        private sealed class Motion { public Transform Cone; public Vector3 Rest; public bool Passive, Inverted; public Mesh Surround; public Vector3[] Vertices; public float Inner, Outer; }
    }
}
