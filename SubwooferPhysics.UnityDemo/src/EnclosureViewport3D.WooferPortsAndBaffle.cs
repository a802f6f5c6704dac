/*
 * Builds procedural meshes for the 3D enclosure view: driver assemblies, round and folded slot
 * ports, shared-slot partitions and a front baffle cut with openings. Inputs in centimetres or
 * millimetres are converted to metres. Profiles in (radius, z) go to Lathe or Revolve, while ducts
 * are swept ring by ring along paths from RoundPortPath or the port segment list. Woofer adds a
 * Motion entry to the shared _motion collection holding the cone transform, its rest position and
 * the surround mesh with its rest vertices. Baffle subtracts each opening's half-plane region from
 * the panel's front and back faces, then lines the openings with separate edge meshes built by
 * AddOrientedQuad and AddQuad.
 */
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using UnityEngine;
namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        /// <summary>
        /// Returns a closed (radius, z) outline of a ring cross-section with rounded corners, ready
        /// for revolving. The corner radius is capped at 49% of both the radial width and the
        /// height so opposite arcs never meet; e.g. inner 0.1, outer 0.12, z 0 to 0.005 with 0.001
        /// requested keeps 0.001, since the caps are 0.0098 and 0.00245.
        /// </summary>
        static Vector2[] RoundedRingProfile(float inner, float outer, float zMin, float zMax, float requested)
        {
            var radius = Mathf.Min(requested, (outer - inner) * 0.49f, (zMax - zMin) * 0.49f);
            // A radius this small, including zero or negative when outer ≤ inner or zMax ≤ zMin,
            // falls back to a square-cornered five-point loop that repeats its first point.
            if (radius <= 0.00001f)
            {
                return new[] { new Vector2(inner, zMax), new Vector2(outer, zMax), new Vector2(outer, zMin), new Vector2(inner, zMin), new Vector2(inner, zMax) };
            }
            var result = new List<Vector2>();
            // Each arc call appends six points around one corner centre, both endpoints included,
            // so the rounded outline holds 24 points before closing.
            System.Action<float, float, float, float> arc = (cx, cz, from, to) =>
            {
                for (var i = 0; i <= 5; i++)
                {
                    var angle = Mathf.Lerp(from, to, i / 5f);
                    result.Add(new Vector2(cx + radius * Mathf.Cos(angle), cz + radius * Mathf.Sin(angle)));
                }
            };
            // Corners are visited top-inner, top-outer, bottom-outer, bottom-inner, so the points
            // run one way around the section and each arc ends where the straight edge to the next
            // corner begins.
            arc(inner + radius, zMax - radius, Mathf.PI, Mathf.PI * 0.5f);
            arc(outer - radius, zMax - radius, Mathf.PI * 0.5f, 0f);
            arc(outer - radius, zMin + radius, 0f, -Mathf.PI * 0.5f);
            arc(inner + radius, zMin + radius, -Mathf.PI * 0.5f, -Mathf.PI);
            // Repeating the first point closes the loop, matching the square-cornered case.
            result.Add(result[0]);
            return result.ToArray();
        }
        /// <summary>
        /// Builds one driver under parent: a fixed flange, screws, an optional motor and basket, a
        /// moving cone assembly and a flexible roll surround, then registers the moving parts in
        /// _motion. Passive radiators use a fixed 7 mm flange, no motor or voice coil, the generic
        /// style and a wider cone. The flange occupies z from -flange to 0 in parent's local space.
        /// </summary>
        void Woofer(Transform parent, float r, float depth, bool passive, bool inverted = false)
        {
            var flange = passive ? 0.007f : _project.Driver.FlangeHeightMillimeter / 1000f;
            var z = -flange;
            // The flange ring spans 86% to 100% of r and -flange to 0 in z; the lathed mesh is
            // then renamed.
            Lathe("Fixed mounting flange", RoundedRingProfile(r * 0.86f, r, z, z + flange, 0.001f), _matteHardware, parent).GetComponent<MeshFilter>().sharedMesh.name = "Default 1 mm round-component radius";
            var chassisStyle = passive ? "generic" : DriverPresets.VisualStyle(_project.Driver.VisualModel);
            // Eight screws sit every 45° on a circle at 94% of r, sized 0.029 r but at most 4.5
            // mm. Inverted drivers seat them at z 0 and turn them half a turn about X so their
            // heads face the other way.
            for (var screw = 0; screw < 8; screw++)
            {
                var angle = Mathf.PI * 2f * screw / 8f;
                var part = SocketScrew(parent, Mathf.Min(0.0045f, r * 0.029f));
                part.localPosition = new Vector3(r * 0.94f * Mathf.Cos(angle), r * 0.94f * Mathf.Sin(angle), inverted ? 0f : z);
                if (inverted) part.localRotation = Quaternion.Euler(180f, 0f, 0f);
            }
            // The motor and basket receive the driver's own style, before a reference-basket style
            // is replaced by mx12 below.
            if (!passive) DetailedMotorAndBasket(parent, r, depth, chassisStyle);
            var isMaxWoofer = DriverPresets.IsReferenceBasket(chassisStyle);
            var isMtxWoofer = chassisStyle == "wide-cast-vented";
            // From here on, reference-basket drivers follow the mx12 branches: a continuous dish
            // with no dust cap.
            if (isMaxWoofer) chassisStyle = "mx12";
            // Everything parented to coneRoot moves with the cone; its rest offset of -flange is
            // recorded in the Motion entry.
            var coneRoot = new GameObject("Moving cone and dustcap");
            coneRoot.transform.SetParent(parent, false);
            coneRoot.transform.localPosition = new Vector3(0f, 0f, -flange);
            // Only active drivers get a voice coil: the wide-cast-vented style uses MtxVoiceCoil,
            // the others a copper ring.
            if (!passive && isMtxWoofer)
                MtxVoiceCoil(coneRoot.transform, r, depth);
            else if (!passive)
                Ring("Moving voice coil former", coneRoot.transform, r * 0.205f, r * 0.222f, r * 0.27f, depth * 0.65f, _copper);
            var isContinuousDish = chassisStyle == "mx12" || chassisStyle == "studio-dish" || chassisStyle == "woven-wide-roll";
            // surround is the cone's outer edge as a fraction of r, where the roll surround
            // starts; the roll always ends at 0.89 r.
            var surround = passive ? 0.78f : chassisStyle == "rss315hf" ? 0.76f : 0.68f;
            var profile = new List<Vector2>();
            // Samples 49 profile points by s from 0 to 1. A continuous dish starts at the axis,
            // other cones at 0.2 r to leave room for the dust cap. Height falls as 1 − s², highest
            // at the centre and 0 at the edge; e.g. with surround 0.68, s 0.5 lies at radius 0.44
            // r and height 0.2025 r.
            for (var i = 0; i <= 48; i++)
            {
                var s = i / 48f;
                var radiusProfile = r * (isContinuousDish ? s * surround : 0.2f + s * (surround - 0.2f));
                var zProfile = r * (chassisStyle == "studio-dish" ? 0.17f : chassisStyle == "woven-wide-roll" ? 0.12f : 0.27f) * (1f - s * s);
                // Ribbed paper gets six full ripples of 0.008 r amplitude, faded to zero at both
                // ends by sin(s π).
                if (chassisStyle == "ribbed-paper") zProfile += r * 0.008f * Mathf.Sin(s * 12f * Mathf.PI) * Mathf.Sin(s * Mathf.PI);
                profile.Add(new Vector2(radiusProfile, zProfile));
            }
            // Reference-basket drivers take their cone from MaxWovenCone; the others lathe the
            // sampled profile.
            if (isMaxWoofer) MaxWovenCone(coneRoot.transform, r);
            else Lathe(isContinuousDish ? "Continuous dish diaphragm" : "Anodized aluminum cone", profile.ToArray(),
                chassisStyle == "umii12" ? _paper : chassisStyle == "mx12" ? _paper : _cone, coneRoot.transform);
            // A thin rubber seam at the cone edge, from surround − 0.009 to surround + 0.003 of r,
            // moves with the cone.
            Lathe("Diaphragm outer bonding seam", RoundedRingProfile(r * (surround - 0.009f), r * (surround + 0.003f), -0.0003f, 0.0014f, 0.0005f), _rubber, coneRoot.transform);
            // The gasket and optional trim are parented to the driver rather than the cone, so
            // they stay still while the cone moves.
            Lathe("Surround mounting gasket", RoundedRingProfile(r * 0.89f, r * 0.907f, -flange - 0.0008f, -flange + 0.001f, 0.0006f), _rubber, parent);
            if (chassisStyle == "studio-dish" || chassisStyle == "carbon-dome")
                Lathe("Recessed precision flange trim", RoundedRingProfile(r * 0.902f, r * 0.914f, -flange - 0.0004f, -flange + 0.001f, 0.0005f), _magnet, parent);
            // Dust caps appear only on cones with a central opening; dish profiles reach the axis.
            if (!isContinuousDish)
            {
                var cap = new List<Vector2>();
                for (var i = 0; i <= 24; i++)
                {
                    // The angle runs 0 to π/2 over 25 points, so the cap goes from the axis at
                    // height 0.14 r out to radius 0.3 r at height 0.27 r.
                    var angle = i * Mathf.PI / 48f;
                    cap.Add(new Vector2(r * 0.3f * Mathf.Sin(angle), r * 0.27f - r * 0.13f * Mathf.Cos(angle)));
                }
                Lathe("Domed dust cap", cap.ToArray(), chassisStyle == "umii12" || chassisStyle == "rss315hf" ? _matteHardware : _cone, coneRoot.transform);
                Lathe("Dust cap adhesive seam", RoundedRingProfile(r * 0.295f, r * 0.306f, r * 0.269f, r * 0.274f, 0.0005f), _rubber, coneRoot.transform);
            }
            // The roll is a half-wave in 65 steps from surround·r to 0.89 r, cosine-eased so
            // points crowd at both edges. It bulges toward negative z by 0.08 r when passive,
            // 0.065 r for rss315hf and 0.12 r otherwise, peaking at mid-width.
            var surroundProfile = new List<Vector2>();
            for (var i = 0; i <= 64; i++)
            {
                var a = i * Mathf.PI / 64f;
                surroundProfile.Add(new Vector2(r * (surround + (0.89f - surround) * (0.5f - 0.5f * Mathf.Cos(a))),
                    -flange - r * (passive ? 0.08f : chassisStyle == "rss315hf" ? 0.065f : 0.12f) * Mathf.Sin(a)));
            }
            var surroundMesh = Revolve(surroundProfile.ToArray(), 128, false);
            MeshObject("Flexible roll surround", surroundMesh, _rubber, parent);
            // Mesh.vertices returns a new array, so Vertices keeps the surround's rest shape.
            // Inner and Outer are the roll's radial limits, r·surround and 0.89 r, matching the
            // profile above.
            _motion.Add(new Motion { Cone = coneRoot.transform, Rest = coneRoot.transform.localPosition, Passive = passive, Inverted = inverted, Surround = surroundMesh, Vertices = surroundMesh.vertices, Inner = r * surround, Outer = r * 0.89f });
            BatchDriverHardware(parent, coneRoot.transform, surroundMesh);
        }
        /// <summary>
        /// Sweeps a hollow round port along the stations from RoundPortPath.Build. It builds an
        /// outer skin at each station's radius and an inner bore one wall thickness in, then adds
        /// annular end caps and a rounded mouth lip.
        /// </summary>
        void Tube(Transform root, EnclosureInputData e, double mouthX, double mouthY)
        {
            const int slices = 96;
            var wall = e.DuctWallCentimeter / 100f;
            var stations = RoundPortPath.Build(e, mouthX, mouthY);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Each station adds two rings, outer then inner, of slices + 1 vertices; the last
            // slice repeats angle 0 so the seam closes without wrap-around indices. The index is
            // station·194 + layer·97 + slice, e.g. station 2, inner layer, slice 5 is 388 + 97 + 5
            // = 490.
            for (var station = 0; station < stations.Count; station++)
            {
                var path = stations[station];
                // Rotating +Z onto the path tangent keeps each ring perpendicular to the duct
                // through bends.
                var rotation = Quaternion.FromToRotation(Vector3.forward, new Vector3((float)path.Tx, (float)path.Ty, (float)path.Tz));
                for (var layer = 0; layer < 2; layer++)
                {
                    for (var slice = 0; slice <= slices; slice++)
                    {
                        var a = Mathf.PI * 2f * slice / slices;
                        var localRadius = (float)path.Radius - (layer == 0 ? 0f : wall);
                        // The first station is pinned at z = −0.001 whatever its path Z.
                        vertices.Add(new Vector3((float)path.X, (float)path.Y, station == 0 ? -0.001f : (float)path.Z) + rotation * new Vector3(localRadius * Mathf.Cos(a), localRadius * Mathf.Sin(a), 0f));
                        // From the second station on, each slice stitches a quad to the same layer
                        // one station back; the inner layer uses the opposite winding so its faces
                        // point into the bore.
                        if (station != 0 && slice != slices)
                        {
                            var index = station * (slices + 1) * 2 + layer * (slices + 1) + slice;
                            var previous = index - (slices + 1) * 2;
                            if (layer == 0)
                            { triangles.Add(previous); triangles.Add(index); triangles.Add(previous + 1); triangles.Add(previous + 1); triangles.Add(index); triangles.Add(index + 1); }
                            else
                            { triangles.Add(previous); triangles.Add(previous + 1); triangles.Add(index); triangles.Add(previous + 1); triangles.Add(index + 1); triangles.Add(index); }
                        }
                    }
                }
            }
            // Caps join the outer ring to the inner ring at the first and last stations; i +
            // slices + 1 is the same slice on the inner layer.
            foreach (var end in new[] { 0, stations.Count - 1 })
                for (var slice = 0; slice < slices; slice++)
                {
                    var i = end * (slices + 1) * 2 + slice;
                    triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + slices + 1);
                    triangles.Add(i + 1); triangles.Add(i + slices + 2); triangles.Add(i + slices + 1);
                }
            // 32-bit indices lift the 65,535-vertex limit, since each station adds 194 vertices.
            var duct = new Mesh { name = "Swept hollow port", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            duct.SetVertices(vertices); duct.SetTriangles(triangles, 0); duct.RecalculateNormals(); duct.RecalculateBounds();
            MeshObject(e.RoundPortBendEnabled ? $"{e.ActualRoundPortAngleDegree} degree hollow elbow" : "Straight hollow port", duct, _matteHardware, root);
            // The lip uses the first station's radius; the inner radius is held at 0.1 mm or more
            // so that a wall as thick as the port cannot give a zero or negative radius.
            var outerRadius = (float)stations[0].Radius;
            var innerRadius = Mathf.Max(0.0001f, outerRadius - wall);
            Lathe("Rounded port mouth", RoundedRingProfile(innerRadius, outerRadius, -0.002f, 0.001f, 0.001f), _matteHardware, root).GetComponent<MeshFilter>().sharedMesh.name = "Default 1 mm round-component radius";
        }
        /// <summary>
        /// Builds a folded rectangular duct whose centreline turns 90° at every segment. Even-index
        /// segments run along path y, alternating up and down, and odd ones step along +x; e.g.
        /// segments 30, 5, 30 cm give (0,0), (0,0.3), (0.05,0.3), (0.05,0). At least one segment is
        /// needed, since the first station reads path[1].
        /// </summary>
        void Slot(Transform root, float width, float height, float t, EnclosureInputData e)
        {
            var segments = e.CalculatePortPathSegmentsCentimeter();
            var path = new List<Vector2> { Vector2.zero }; var point = Vector2.zero;
            for (var i = 0; i < segments.Length; i++)
            {
                var d = i % 2 == 1 ? new Vector2(1, 0) : new Vector2(0, i / 2 % 2 == 0 ? 1 : -1);
                point += d * segments[i] / 100f; path.Add(point);
            }
            var vertices = new List<Vector3>(); var triangles = new List<int>();
            for (var i = 0; i < path.Count; i++)
            {
                // The offset direction bisects the normals of the incoming and outgoing segments.
                // Dividing by its cosine to the incoming normal keeps walls at full size through
                // corners: at a 90° turn the dot is 0.707, so the offset grows about 1.41 times.
                // The 0.1 floor caps growth at 10 times.
                var previous = i == 0 ? (path[1] - path[0]).normalized : (path[i] - path[i - 1]).normalized;
                var next = i == path.Count - 1 ? previous : (path[i + 1] - path[i]).normalized;
                var n0 = new Vector2(previous.y, -previous.x); var n1 = new Vector2(next.y, -next.x); var sum = (n0 + n1).normalized;
                var miter = Mathf.Max(0.1f, Vector2.Dot(sum, n0)); sum /= miter;
                // Each station holds four outer corners widened by the wall t, then four inner
                // corners, 8 vertices in all. c.x becomes mesh X, and the path's x and y become
                // mesh Y and Z.
                for (var outer = 0; outer < 2; outer++)
                {
                    var w = width / 2 + (outer == 0 ? t : 0); var h = height / 2 + (outer == 0 ? t : 0);
                    foreach (var c in new[] { new Vector2(-w, -h), new Vector2(w, -h), new Vector2(w, h), new Vector2(-w, h) })
                    {
                        var center = path[i] + sum * c.y;
                        // The first station is pinned at z = −0.001, as in the round port.
                        vertices.Add(new Vector3(c.x, center.x, i == 0 ? -0.001f : center.y));
                    }
                }
            }
            // Walls link each corner edge to the same edge eight vertices on at the next station,
            // for both the outer and inner rectangles.
            for (var i = 0; i < path.Count - 1; i++)
                for (var outer = 0; outer < 2; outer++)
                    for (var c = 0; c < 4; c++)
                    {
                        var a = i * 8 + outer * 4 + c; var b = i * 8 + outer * 4 + (c + 1) % 4;
                        triangles.Add(a); triangles.Add(b); triangles.Add(a + 8); triangles.Add(b); triangles.Add(b + 8); triangles.Add(a + 8);
                    }
            // End caps fill the rectangular ring between outer corner a and inner corner a + 4 at
            // the first and last stations.
            foreach (var end in new[] { 0, path.Count - 1 })
                for (var c = 0; c < 4; c++)
                {
                    var a = end * 8 + c; var b = end * 8 + (c + 1) % 4;
                    triangles.Add(a); triangles.Add(a + 4); triangles.Add(b);
                    triangles.Add(b); triangles.Add(a + 4); triangles.Add(b + 4);
                }
            var slot = new Mesh { name = "Continuous folded rectangular duct" }; slot.SetVertices(vertices); slot.SetTriangles(triangles, 0); slot.RecalculateNormals(); slot.RecalculateBounds();
            MeshObject("Hollow slot duct", slot, _edge, root);
        }
        /// <summary>
        /// Builds one partition mesh per wall outline from SharedSlotGeometry.Walls, measured with
        /// the port's physical length. X is taken relative to the slot mouth, and the height is the
        /// internal height in metres, at least 1 mm.
        /// </summary>
        void SharedSlot(Transform root, EnclosureInputData e)
        {
            var mouth = (float)SharedSlotGeometry.MouthX(e);
            var height = e.InternalHeightCentimeter / 100f;
            foreach (var source in SharedSlotGeometry.Walls(e, e.CalculatePortPhysicalLengthMeter()))
            {
                var slot = ExtrudeEditedSlot(source, mouth, Mathf.Max(0.001f, height));
                MeshObject("Shared slot partition", slot, _edge, root);
            }
        }
        // Extrudes a shared-slot wall outline into a closed full-height mesh.
        static Mesh ExtrudeSlotPartition(List<SlotPoint> source, float mouth, float height)
        {
            // Points within 1e-8 of the previous one in both X and Z are dropped, so repeats
            // cannot form zero-area walls.
            var points = new List<SlotPoint>();
            foreach (var p in source)
                if (points.Count == 0 || System.Math.Abs(p.X - points[points.Count - 1].X) > 1e-8 || System.Math.Abs(p.Z - points[points.Count - 1].Z) > 1e-8)
                    points.Add(p);
            // An explicitly closed outline loses its repeated last point, because the wall loop
            // below wraps with modulo.
            if (points.Count > 2 && System.Math.Abs(points[0].X - points[points.Count - 1].X) < 1e-8 && System.Math.Abs(points[0].Z - points[points.Count - 1].Z) < 1e-8)
                points.RemoveAt(points.Count - 1);
            // One winding direction makes each edge's desired normal, up crossed with the edge,
            // fall on the same side of the outline for every wall.
            if (SharedSlotGeometry.SignedArea(points) < 0) points.Reverse();
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // The partition is centred on y = 0, spanning −height/2 to height/2.
            var half = height / 2f;
            var bottom = -half;
            var top = half;
            for (var i = 0; i < points.Count; i++)
            {
                var a = points[i];
                var b = points[(i + 1) % points.Count];
                // Zero-length edges are skipped; each remaining edge becomes a vertical quad whose
                // desired normal is perpendicular to it in the horizontal plane.
                if (System.Math.Abs(a.X - b.X) + System.Math.Abs(a.Z - b.Z) < 1e-8) continue;
                AddOrientedQuad(vertices, triangles,
                    new Vector3((float)b.X - mouth, bottom, (float)b.Z),
                    new Vector3((float)a.X - mouth, bottom, (float)a.Z),
                    new Vector3((float)a.X - mouth, top, (float)a.Z),
                    new Vector3((float)b.X - mouth, top, (float)b.Z),
                    Vector3.Cross(Vector3.up, new Vector3((float)(b.X - a.X), 0f, (float)(b.Z - a.Z))));
            }
            // End caps join points from opposite ends of the outline into quads,
            // so concave serpentine cross-sections need no general triangulation.
            var half2 = points.Count / 2;
            // half2 is half the point count; with 8 points the quads pair (0,1,6,7), (1,2,5,6),
            // (2,3,4,5), filling the cap from both ends toward the middle. The bottom cap lists
            // the same points in reverse with a downward desired normal.
            for (var i = 0; i < half2 - 1; i++)
            {
                var p0 = points[i]; var p1 = points[i + 1];
                var p2 = points[points.Count - 2 - i]; var p3 = points[points.Count - 1 - i];
                AddOrientedQuad(vertices, triangles,
                    new Vector3((float)p0.X - mouth, top, (float)p0.Z),
                    new Vector3((float)p1.X - mouth, top, (float)p1.Z),
                    new Vector3((float)p2.X - mouth, top, (float)p2.Z),
                    new Vector3((float)p3.X - mouth, top, (float)p3.Z),
                    Vector3.up);
                AddOrientedQuad(vertices, triangles,
                    new Vector3((float)p3.X - mouth, bottom, (float)p3.Z),
                    new Vector3((float)p2.X - mouth, bottom, (float)p2.Z),
                    new Vector3((float)p1.X - mouth, bottom, (float)p1.Z),
                    new Vector3((float)p0.X - mouth, bottom, (float)p0.Z),
                    Vector3.down);
            }
            var mesh = new Mesh { name = "Watertight full-height slot partition", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
        /// <summary>
        /// Adds quad a, b, c, d after testing the normal of triangle a, b, c against desired. If
        /// they point apart, swapping b and d reverses the order to a, d, c, b so the quad faces
        /// the desired side. Only the first triangle is tested, so the quad should be close to
        /// planar.
        /// </summary>
        static void AddOrientedQuad(List<Vector3> v, List<int> tr, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 desired)
        {
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), desired) < 0) { var temp = b; b = d; d = temp; }
            AddQuad(v, tr, a, b, c, d);
        }
        /// <summary>
        /// Builds a w × h panel of thickness t whose front face lies start behind −d/2, cuts every
        /// opening from its front and back faces, adds a chamfered perimeter and lines each
        /// opening. geometry overrides the project enclosure for slot and chamfer data; parent
        /// defaults to the design root.
        /// </summary>
        void Baffle(float w, float h, float d, float t, List<DesignOpening> holes, float start = 0f, bool recess = false, EnclosureInputData geometry = null, Transform parent = null)
        {
            var enclosure = geometry ?? _project.Enclosure;
            parent = parent ?? _design.transform;
            // With a horizontal slot, each slot-branch opening turns 90°: its centre maps (x, y)
            // to (−y, x) and width and height swap. Other openings pass through unchanged.
            if (enclosure.HorizontalSlot)
                holes = holes.ConvertAll(o => string.IsNullOrEmpty(o.SlotBranch) ? o : new DesignOpening
                {
                    Name = o.Name,
                    Face = o.Face,
                    Index = o.Index,
                    Rectangular = true,
                    X = -o.Y,
                    Y = o.X,
                    Width = o.Height,
                    Height = o.Width,
                    Depth = o.Depth
                });
            // Below 2 mm, chamfering uses a copy of the enclosure sized to this panel alone, with
            // ChamferMillimeter t·450 capped at 2, e.g. 2 mm for an 18 mm panel, since 0.018·450 =
            // 8.1.
            var isSmallChamfer = enclosure.ChamferMillimeter < 2f;
            // frontCenter is the z of the panel's mid-thickness: the front face at −d/2 + start
            // plus half of t.
            var frontCenter = -d * 0.5f + start + t * 0.5f;
            var rendererGeometry = enclosure;
            if (isSmallChamfer)
            {
                rendererGeometry = enclosure.Copy();
                rendererGeometry.ExternalWidthCentimeter = w * 100f;
                rendererGeometry.ExternalHeightCentimeter = h * 100f;
                rendererGeometry.ExternalDepthCentimeter = t * 100f;
                rendererGeometry.ChamferMillimeter = Mathf.Min(2f, t * 450f);
            }
            // The same 0.45 t value capped at 2 mm, in metres, sets hole clearance and edge bevels
            // whatever the enclosure's chamfer.
            var chamfer = Mathf.Min(0.002f, t * 0.45f);
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            // Layer 0 is the front face and layer 1 the back face, t deeper. Only the front
            // enlarges each opening by the chamfer, so it meets the bevelled edges built below.
            for (var layer = 0; layer < 2; layer++)
            {
                var zRelative = start + layer * t;
                var z = -d * 0.5f + zRelative;
                var clearance = layer == 0 ? chamfer : 0f;
                var outer = new List<List<SpatialPoint>> { new List<SpatialPoint> {
                    new SpatialPoint(-w/2, -h/2, z), new SpatialPoint(-w/2, h/2, z),
                    new SpatialPoint(w/2, h/2, z), new SpatialPoint(w/2, -h/2, z) } };
                // Each opening is a convex region given as half-planes; subtracting it from every
                // current piece may split the face into several polygons.
                foreach (var o in holes)
                {
                    var planes = new List<CabinetEdges.Plane>();
                    if (o.Rectangular)
                    {
                        // Rectangular openings widen left and right by the mouth expansion of
                        // branches 0 and 1 at this depth, so each face layer follows the flare.
                        var minimum = o.X - o.Width / 2 - SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, 0, zRelative, false) - clearance;
                        var maximum = o.X + o.Width / 2 + SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, 1, zRelative, false) + clearance;
                        planes.Add(new CabinetEdges.Plane(new SpatialPoint(-1, 0, 0), -minimum));
                        planes.Add(new CabinetEdges.Plane(new SpatialPoint(1, 0, 0), maximum));
                        planes.Add(new CabinetEdges.Plane(new SpatialPoint(0, -1, 0), -o.Y + o.Height / 2 + clearance));
                        planes.Add(new CabinetEdges.Plane(new SpatialPoint(0, 1, 0), o.Y + o.Height / 2 + clearance));
                    }
                    else
                    {
                        // Diameters in cm become radii in metres by dividing by 200, e.g. a 28 cm
                        // cutout gives 0.14 m; recessed drivers use the decorative hole diameter
                        // instead.
                        var holeRadius = (o.Driver ? (recess ? _project.Enclosure.DecorativeHoleDiameterCentimeter(_project.Driver) / 200.0 : _project.Driver.CutoutDiameterCentimeter / 200.0) : o.Width / 2.0) + clearance;
                        // 256 half-planes approximate the circle. Each sits at R·cos(π/256), the
                        // apothem of a 256-gon whose corners lie on radius R, and the half-segment
                        // offset places those corners at whole multiples of 2π/256.
                        for (var segment = 0; segment < 256; segment++)
                        {
                            var angle = System.Math.PI * 2 * (segment + 0.5) / 256;
                            var normal = new SpatialPoint(System.Math.Cos(angle), System.Math.Sin(angle), 0);
                            planes.Add(new CabinetEdges.Plane(normal, normal.X * o.X + normal.Y * o.Y + holeRadius * System.Math.Cos(System.Math.PI / 256)));
                        }
                    }
                    var next = new List<List<SpatialPoint>>();
                    foreach (var piece in outer) next.AddRange(CabinetEdges.Subtract(piece, planes));
                    outer = next;
                }
                foreach (var polygon in outer)
                {
                    // In the small-chamfer case the panel-sized copy is centred on z 0, so points
                    // are shifted there for clipping and back afterwards.
                    var p = polygon.ConvertAll(Vector);
                    if (isSmallChamfer) for (var j = 0; j < p.Count; j++) p[j] -= Vector3.forward * frontCenter;
                    p = CabinetChamfer.Clip(p, rendererGeometry);
                    if (isSmallChamfer) for (var j = 0; j < p.Count; j++) p[j] += Vector3.forward * frontCenter;
                    var first = vertices.Count; vertices.AddRange(p);
                    // Each piece is fanned from its first vertex; the back layer reverses the
                    // winding so it faces away from the front.
                    for (var i = 1; i < p.Count - 1; i++)
                    {
                        triangles.Add(first);
                        triangles.Add(first + (layer == 0 ? i : i + 1));
                        triangles.Add(first + (layer == 0 ? i + 1 : i));
                    }
                }
            }
            // With the panel-sized copy the perimeter box is built at the origin and then moved to
            // frontCenter; otherwise it is built at frontCenter directly.
            var perimeter = CabinetChamfer.Box(new Vector3(0, 0, isSmallChamfer ? 0 : frontCenter), new Vector3(w, h, t), rendererGeometry, true);
            var perimeterObject = MeshObject("Rounded baffle perimeter", perimeter, _wood, parent);
            if (isSmallChamfer) perimeterObject.transform.localPosition = Vector3.forward * frontCenter;
            var baffle = new Mesh { name = "Perforated baffle", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            baffle.SetVertices(vertices); baffle.SetTriangles(triangles, 0); baffle.RecalculateNormals(); baffle.RecalculateBounds();
            MeshObject("Baffle with openings", baffle, _wood, parent);
            foreach (var o in holes)
            {
                if (o.Rectangular)
                {
                    var innerVertices = new List<Vector3>();
                    var innerTriangles = new List<int>();
                    var cx = (float)o.X; var cy = (float)o.Y;
                    var halfWidth = (float)o.Width / 2f; var halfHeight = (float)o.Height / 2f;
                    // A roundover applies only to shared-slot enclosures, converted from mm to m.
                    var roundover = enclosure.UsesSharedSlot ? enclosure.SlotEdgeRoundoverMillimeter / 1000f : 0f;
                    // Depth stations for the opening walls: both faces, the chamfer's end, the
                    // roundover lip and the mouth expansions, kept sorted and unique by the
                    // SortedSet.
                    var zValues = new SortedSet<float> { start, start + t };
                    if (chamfer > 0 && start + chamfer < start + t) zValues.Add(start + chamfer);
                    // Sample the roundover lip and both mouth expansions so the
                    // opening edges follow their curves.
                    for (var station = 0; station <= 16; station++)
                    {
                        // Cosine spacing over a quarter turn packs stations near z 0, where the
                        // roundover bends most; only depths strictly inside the panel are kept.
                        var z = roundover * (1f - Mathf.Cos(station * Mathf.PI / 32f));
                        if (z > start && z < start + t) zValues.Add(z);
                    }
                    foreach (var branch in new[] { 0, 1 })
                        for (var step = 1; step < 24; step++)
                        {
                            // Adds 23 evenly spaced depths up to each branch's mouth radius.
                            var z = (float)enclosure.SlotMouthRadiusMeter(branch) * step / 24f;
                            if (z > start && z < start + t) zValues.Add(z);
                        }
                    var rings = new List<float>(zValues);
                    // Extrude the opening walls between consecutive stations,
                    // including the branch mouth expansion.
                    var normals = new List<Vector3>();
                    for (var index = 0; index < rings.Count - 1; index++)
                    {
                        // The bevel shrinks linearly from chamfer at the front face to 0 at
                        // chamfer depth, e.g. chamfer 2 mm at 1 mm deep gives 1 mm.
                        var z0 = rings[index]; var z1 = rings[index + 1];
                        // Keep the chamfer aligned with the front baffle.
                        var bevel0 = Mathf.Max(0f, chamfer - (z0 - start));
                        var bevel1 = Mathf.Max(0f, chamfer - (z1 - start));
                        // side −1 is the left wall using branch 0, +1 the right using branch 1.
                        // The normal points back into the opening and tilts by the wall's flare
                        // slope over this step.
                        foreach (var side in new[] { -1, 1 })
                        {
                            var branch = side >= 0 ? 1 : 0;
                            var mouth0 = halfWidth + (float)SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, branch, z0, false) + bevel0;
                            var mouth1 = halfWidth + (float)SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, branch, z1, false) + bevel1;
                            var normal = new Vector3(-side, 0f, (mouth1 - mouth0) / (z1 - z0)).normalized;
                            AddOrientedQuad(innerVertices, innerTriangles,
                                new Vector3(cx + side * mouth0, cy - halfHeight - bevel0, -d / 2 + z0),
                                new Vector3(cx + side * mouth0, cy + halfHeight + bevel0, -d / 2 + z0),
                                new Vector3(cx + side * mouth1, cy + halfHeight + bevel1, -d / 2 + z1),
                                new Vector3(cx + side * mouth1, cy - halfHeight - bevel1, -d / 2 + z1), normal);
                            for (var i = 0; i < 4; i++) normals.Add(normal);
                            // The same pass adds the bottom (side −1) or top (side +1) wall,
                            // spanning from the left to the right mouth so its ends meet both side
                            // walls at each depth.
                            var leftMouth0 = halfWidth + (float)SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, 0, z0, false) + bevel0;
                            var rightMouth0 = halfWidth + (float)SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, 1, z0, false) + bevel0;
                            var leftMouth1 = halfWidth + (float)SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, 0, z1, false) + bevel1;
                            var rightMouth1 = halfWidth + (float)SlotMouthGeometry.Expansion(enclosure, o.SlotBranch, 1, z1, false) + bevel1;
                            var topBottomNormal = new Vector3(0f, -side, (bevel1 - bevel0) / (z1 - z0)).normalized;
                            AddOrientedQuad(innerVertices, innerTriangles,
                                new Vector3(cx - leftMouth0, cy + side * (halfHeight + bevel0), -d / 2 + z0),
                                new Vector3(cx + rightMouth0, cy + side * (halfHeight + bevel0), -d / 2 + z0),
                                new Vector3(cx + rightMouth1, cy + side * (halfHeight + bevel1), -d / 2 + z1),
                                new Vector3(cx - leftMouth1, cy + side * (halfHeight + bevel1), -d / 2 + z1), topBottomNormal);
                            for (var i = 0; i < 4; i++) normals.Add(topBottomNormal);
                        }
                    }
                    // Normals are set explicitly, four per quad to match AddQuad's four vertices,
                    // so each face keeps its own flat shading along the flare.
                    var through = new Mesh { name = "Slot through front layers" };
                    through.SetVertices(innerVertices); through.SetTriangles(innerTriangles, 0);
                    through.SetNormals(normals); through.RecalculateBounds();
                    MeshObject("Slot opening edges", through, _wood, parent);
                }
                else
                {
                    // Same radius as the cut-out, before clearance.
                    var r = o.Driver ? (recess ? _project.Enclosure.DecorativeHoleDiameterCentimeter(_project.Driver) / 200f : _project.Driver.CutoutDiameterCentimeter / 200f) : (float)o.Width / 2f;
                    var profile = new List<Vector2>();
                    // The profile starts at r + chamfer on the front face, where the front layer's
                    // hole edge lies, rounds over a quarter circle in 13 points to r at chamfer
                    // depth, then runs straight to the back face; e.g. r 0.14 and chamfer 2 mm
                    // start at 0.142.
                    for (var i = 0; i <= 12; i++)
                    {
                        var a = i * Mathf.PI / 24;
                        profile.Add(new Vector2(r + chamfer - chamfer * Mathf.Sin(a), -d / 2 + start + chamfer * (1 - Mathf.Cos(a))));
                    }
                    profile.Add(new Vector2(r, -d / 2 + start + t));
                    // 256 segments match the 256 planes cut from the faces; the profile holds
                    // absolute z, so localPosition z stays 0.
                    var hole = MeshObject("Smooth machined baffle opening", Revolve(profile.ToArray(), 256, true), _wood, parent);
                    hole.transform.localPosition = new Vector3((float)o.X, (float)o.Y, 0f);
                }
            }
        }
        /// <summary>
        /// Appends four fresh vertices and the triangles (a, b, c) and (a, c, d). Quads never share
        /// vertices, so recalculated normals stay flat per face.
        /// </summary>
        static void AddQuad(List<Vector3> v, List<int> tr, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var s = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d);
            tr.Add(s); tr.Add(s + 1); tr.Add(s + 2); tr.Add(s); tr.Add(s + 2); tr.Add(s + 3);
        }
    }
}
