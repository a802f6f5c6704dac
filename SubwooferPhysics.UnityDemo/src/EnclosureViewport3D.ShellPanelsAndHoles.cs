/*
 * Builds the cabinet's wooden shell meshes for the 3D viewport and cuts driver holes, flared
 * slot-port mouths and decorative driver recesses into the walls. BuildEdgeShell first collects
 * per-plane surface-normal functions from ShellSurfaceNormals. It then turns each opening into one
 * or more convex EdgeHole solids, whose builders also register normal functions in
 * _slotSurfaceNormals. Finally it clips the outer faces, inner faces and hole faces of each of six
 * sides to that panel's region and sends every polygon to EmitShellPolygon. Three layouts are
 * handled: separate rounded-box panels when edges are not rounded, a split shell when the baffle
 * is on top, and otherwise the rounded shell cut by CabinetEdges.PanelRegion. The read-only
 * properties at the end expose build and visibility state such as the front, back and lid objects
 * set here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        /// <summary>
        /// Every opening yields hole solids that are applied to all six panels, so holes are built
        /// once, before the panel loop. The method also assigns _frontPanel, _backPanel and _lid as
        /// it creates the panel objects.
        /// </summary>
        private void BuildEdgeShell(List<DesignOpening> openings)
        {
            // The hole builders below add entries keyed by newly created planes, so entries from
            // an earlier build are dropped first.
            _slotSurfaceNormals.Clear();
            EnclosureInputData e = _project.Enclosure;
            var shape = CabinetEdges.Get(e);
            List<EdgeHole> holes = new List<EdgeHole>();
            // Outer-face normal functions go in first, then inner-face entries overwrite any plane
            // key the two sets share.
            Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> surfaceNormals =
                new Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>>(
                    ShellSurfaceNormals.Build(shape.OuterFaces));
            foreach (KeyValuePair<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> f
                in ShellSurfaceNormals.Build(shape.InnerFaces)) surfaceNormals[f.Key] = f.Value;
            // The first edge radius is the reference value; a null radius array gives 0, which
            // turns off the uniform fillet.
            float radius = e.EdgeRadiiMeter == null ? 0f : e.EdgeRadiiMeter[0];
            // The fillet counts as uniform only when the first radius is positive and every radius
            // lies within 1e-7 of it; for example {0.02, 0.02, …} passes and {0.02, 0.01} does
            // not.
            bool uniform = radius > 0;
            if (uniform) foreach (float value in e.EdgeRadiiMeter)
                    uniform = uniform && Math.Abs(value - radius) < 1e-7;
            if (uniform)
            {
                // External sizes in centimetres become half-extents in metres: a 40 cm width gives
                // hw = 0.2.
                double hw = e.ExternalWidthCentimeter / 200d, hh = e.ExternalHeightCentimeter / 200d,
                    hd = e.ExternalDepthCentimeter / 200d;
                // Thicknesses go from centimetres to metres, for example 1.8 cm becomes 0.018.
                double t = e.WallThicknessCentimeter / 100d, tf = e.FrontThicknessCentimeter / 100d;
                ShellSurfaceNormals.UniformFillet(surfaceNormals, shape.OuterFaces,
                    new SpatialPoint(-hw, -hh, -hd), new SpatialPoint(hw, hh, hd), radius);
                // The cavity is filleted only for radii above about 1 cm. Its box is inset by the
                // wall thickness on every side except the −z end, which is inset by the front
                // thickness tf.
                if (radius > 0.0100001f)
                    ShellSurfaceNormals.UniformFillet(surfaceNormals, shape.InnerFaces,
                        new SpatialPoint(-hw + t, -hh + t, -hd + tf), new SpatialPoint(hw - t, hh - t, hd - t), radius);
            }
            ShellSurfaceNormals.ExteriorJunctions(surfaceNormals, shape.OuterFaces, e);
            foreach (DesignOpening o in openings)
            {
                MountFrame f = MountFrame.ForOpening(e, o);
                // The panel thickness plus 3 mm becomes the hole depth, so each cut reaches 3 mm
                // past the inner surface. CreateEdgeHole also starts its slab 3 mm outside the
                // outer surface.
                double thickness = e.PanelThicknessCentimeter(o.Face) / 100d;
                // A slot mouth is cut at least as deep as its larger mouth radius so the whole
                // flare fits in the hole stack; for thickness 0.018 and radii 0.03 and 0.01 the
                // depth becomes 0.03.
                if (!string.IsNullOrEmpty(o.SlotBranch))
                    holes.AddRange(CreateSlotEdgeHoles(o, f,
                        Math.Max(thickness + .003, Math.Max(e.SlotMouthRadiusMeter(0), e.SlotMouthRadiusMeter(1)))));
                else holes.Add(CreateEdgeHole(o, f, thickness + .003, false));
                // Only a driver on the baffle face with a decorative baffle gets the extra recess,
                // cut as deep as the driver's flange height converted from millimetres to metres.
                if (o.Driver && o.Face == e.BaffleMountFace && e.DecorativeBaffle)
                    holes.AddRange(CreateSmoothRecess(o, f, _project.Driver.FlangeHeightMillimeter / 1000d));
            }
            // Indexed by side: side 0 is stored as the front panel, side 1 as the back and side 4
            // as the lid further down.
            string[] names = { "Front panel assembly", "Back panel", "Left panel", "Right panel", "Removable top", "Bottom" };
            // Non-rounded cabinets are built as separate box panels; a rounded cabinet with its
            // baffle on top is split into axis-aligned panel blanks.
            bool separate = !CabinetEdges.Rounded(e);
            bool topSplit = !separate && e.BaffleMountFace == "Top";
            // The group exists in both split layouts, and only the panels of the baffle face are
            // parented under it.
            GameObject topGroup = separate || topSplit
                ? new GameObject(e.BaffleMountFace == "Top" ? "Top panel assembly" : "Front panel assembly")
                : null;
            if (topGroup != null) topGroup.transform.SetParent(_design.transform, false);
            for (int side = 0; side < 6; side++)
            {
                // The rounded layout needs no boxes, so it gets a single default Bounds and one
                // pass per side.
                Bounds[] solids = separate || topSplit ? VisualPanelBounds(e, side) : new[] { default(Bounds) };
                for (int pi = 0; pi < solids.Length; pi++)
                {
                    Bounds solid = solids[pi];
                    // VisualPanelPlanes also fills VisualPanelCache for this box, which the
                    // separate branch below reads.
                    List<CabinetEdges.Plane> region = separate ? VisualPanelPlanes(solid)
                        : topSplit ? PanelBlankPlanes(solid) : CabinetEdges.PanelRegion(shape, side);
                    List<Vector3> vertices = new List<Vector3>(), normals = new List<Vector3>();
                    List<int> triangles = new List<int>();
                    List<Vector3> capVertices = new List<Vector3>(), capNormals = new List<Vector3>();
                    List<int> capTriangles = new List<int>();
                    // The lambda captures this variable rather than its value, so setting it
                    // around the cap emission changes what EmitShellPolygon receives.
                    bool inspectionCap = false;
                    Action<List<SpatialPoint>, CabinetEdges.Plane, bool, int> emit = (poly, boundary, hole, holeIndex) =>
                        EmitShellPolygon(poly, boundary, hole, holeIndex, e, shape, surfaceNormals, holes, radius, uniform,
                            separate, solid, region, vertices, normals, triangles, inspectionCap);
                    if (separate)
                    {
                        foreach (CabinetEdges.Face p in VisualPanelCache[solid].Faces)
                            emit(p.Points, p.Boundary, false, -1);
                    }
                    else
                    {
                        // Outer faces are emitted without the hole flag and inner cavity faces
                        // with it, each clipped to this panel's region.
                        foreach (CabinetEdges.Face face in shape.OuterFaces)
                            emit(CabinetEdges.ClipAll(face.Points, region), face.Boundary, false, -1);
                        foreach (CabinetEdges.Face face in shape.InnerFaces)
                            emit(CabinetEdges.ClipAll(face.Points, region), face.Boundary, true, -1);
                        foreach (CabinetEdges.Plane boundary in region)
                        {
                            // A region plane with the same normal and offset as an exterior plane
                            // is part of the cabinet's outside; any other region plane is a cut
                            // between panels.
                            bool outerFace = shape.Outer.Exists(p =>
                                CabinetEdges.Length(p.N + boundary.N * -1) < 1e-8 && Math.Abs(p.D - boundary.D) < 1e-7);
                            // In the top-split layout a cut face is the wall section: the plane's
                            // quad is clipped to the outer solid and the region, and the inner
                            // cavity is subtracted. It goes straight into the panel mesh.
                            if (topSplit)
                            {
                                if (!outerFace)
                                    foreach (List<SpatialPoint> p in CabinetEdges.Subtract(CabinetEdges.ClipAll(CabinetEdges.ClipAll(
                                        CabinetEdges.PlaneQuad(boundary), shape.Outer), region), shape.Inner))
                                        emit(p, boundary, false, -1);
                                continue;
                            }
                            // In the rounded layout cut faces are emitted into the main lists and
                            // then moved into the cap lists. Triangle indices are rebased: with
                            // firstVertex 500 and capFirst 20, index 503 becomes 23.
                            if (!outerFace)
                            {
                                int firstVertex = vertices.Count, firstTriangle = triangles.Count;
                                inspectionCap = true;
                                foreach (List<SpatialPoint> p in CabinetEdges.Subtract(CabinetEdges.ClipAll(CabinetEdges.ClipAll(
                                    CabinetEdges.PlaneQuad(boundary), shape.Outer), region), shape.Inner))
                                    emit(p, boundary, false, -1);
                                int capFirst = capVertices.Count;
                                capVertices.AddRange(vertices.GetRange(firstVertex, vertices.Count - firstVertex));
                                capNormals.AddRange(normals.GetRange(firstVertex, normals.Count - firstVertex));
                                for (int ti = firstTriangle; ti < triangles.Count; ti++)
                                    capTriangles.Add(capFirst + triangles[ti] - firstVertex);
                                vertices.RemoveRange(firstVertex, vertices.Count - firstVertex);
                                normals.RemoveRange(firstVertex, normals.Count - firstVertex);
                                triangles.RemoveRange(firstTriangle, triangles.Count - firstTriangle);
                                inspectionCap = false;
                            }
                            // For every side except the top, an upward-facing region plane is also
                            // emitted into the panel's own mesh. It is clipped to exterior planes
                            // pulled 0.2 mm inward, which leaves nothing on a plane that lies on
                            // the exterior itself.
                            if (side != 4 && boundary.N.Y > 0)
                                foreach (List<SpatialPoint> p in CabinetEdges.Subtract(CabinetEdges.ClipAll(CabinetEdges.ClipAll(CabinetEdges.PlaneQuad(boundary),
                                    shape.Outer.ConvertAll(n => new CabinetEdges.Plane(n.N, n.D - .0002, -1, default(SpatialPoint)))), region), shape.Inner))
                                    emit(p, boundary, false, -1);
                        }
                    }
                    // Each hole face is clipped to the outer solid and this panel's region, and in
                    // the shell layouts the cavity is subtracted too. The hole index goes along
                    // with it.
                    for (int hi = 0; hi < holes.Count; hi++)
                        foreach (CabinetEdges.Face face in holes[hi].Faces)
                        {
                            List<SpatialPoint> p = CabinetEdges.ClipAll(CabinetEdges.ClipAll(face.Points, shape.Outer), region);
                            if (separate) emit(p, face.Boundary, true, hi);
                            else foreach (List<SpatialPoint> q in CabinetEdges.Subtract(p, shape.Inner))
                                    emit(q, face.Boundary, true, hi);
                        }
                    // 32-bit indices let a panel exceed 65,535 vertices, which the 128-sided hole
                    // and recess stacks can produce.
                    Mesh mesh = new Mesh { name = "Rounded shell · " + MountFrame.Faces[side], indexFormat = IndexFormat.UInt32 };
                    mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetTriangles(triangles, 0); mesh.RecalculateBounds();
                    bool baffle = MountFrame.Faces[side] == e.BaffleMountFace;
                    // In the split layouts the baffle-face panels hang under topGroup; all others
                    // hang under _design.
                    GameObject panel = MeshObject(names[side], mesh, _wood,
                        (separate || topSplit) && baffle ? topGroup.transform : _design.transform);
                    if (capVertices.Count > 0)
                    {
                        Mesh caps = new Mesh { name = "Exploded panel end faces", indexFormat = IndexFormat.UInt32 };
                        caps.SetVertices(capVertices); caps.SetNormals(capNormals); caps.SetTriangles(capTriangles, 0); caps.RecalculateBounds();
                        // End faces are shown only while the view is exploded.
                        MeshObject("Exploded panel end faces", caps, _wood, panel.transform).SetActive(Exploded);
                    }
                    // For the baffle face in split layouts the stored object is the group, so
                    // hiding it hides every layer of that face.
                    if (side == 0) _frontPanel = (separate || topSplit) && baffle ? topGroup : panel;
                    if (side == 1) _backPanel = panel;
                    if (side == 4) _lid = (separate || topSplit) && baffle ? topGroup : panel;
                }
            }
        }
        /// <summary>
        /// Six axis-aligned half-spaces of the box, each pushed out by 2e-7 m so that points on the
        /// box faces count as inside; for example max.x 0.2 gives D 0.2000002.
        /// </summary>
        private static List<CabinetEdges.Plane> PanelBlankPlanes(Bounds box)
        => new List<CabinetEdges.Plane>
                {
                    new CabinetEdges.Plane(new SpatialPoint(1, 0, 0), box.max.x, -1, default(SpatialPoint)),
                    new CabinetEdges.Plane(new SpatialPoint(-1, 0, 0), -box.min.x, -1, default(SpatialPoint)),
                    new CabinetEdges.Plane(new SpatialPoint(0, 1, 0), box.max.y, -1, default(SpatialPoint)),
                    new CabinetEdges.Plane(new SpatialPoint(0, -1, 0), -box.min.y, -1, default(SpatialPoint)),
                    new CabinetEdges.Plane(new SpatialPoint(0, 0, 1), box.max.z, -1, default(SpatialPoint)),
                    new CabinetEdges.Plane(new SpatialPoint(0, 0, -1), -box.min.z, -1, default(SpatialPoint))
                }.ConvertAll(p => new CabinetEdges.Plane(p.N, p.D + .0000002, -1, default(SpatialPoint)));
        /// <summary>
        /// Returns panel boxes in metres, centred on the cabinet. A face can get several stacked
        /// boxes: decorative baffle, then the wall, then a second layer when DoubleBaffle is set.
        /// </summary>
        private static Bounds[] VisualPanelBounds(EnclosureInputData e, int side)
        {
            float W = e.ExternalWidthCentimeter / 100, H = e.ExternalHeightCentimeter / 100,
                D = e.ExternalDepthCentimeter / 100, t = e.WallThicknessCentimeter / 100,
                tf = e.FrontThicknessCentimeter / 100;
            // Side, top and bottom panels fit between the front and back: with D 0.5, tf 0.036 and
            // t 0.018 they span z from −0.214 to 0.232, with depth 0.446 centred at 0.009.
            float solidDepth = D - tf - t, sideOffset = (tf - t) / 2;
            if (e.BaffleMountFace == "Top")
            {
                float tt = e.TopThicknessCentimeter / 100;
                // Top layers stack downward from H/2, each spanning the full width and depth.
                if (side == 4)
                {
                    List<Bounds> tops = new List<Bounds>(); float offset = 0;
                    if (e.DecorativeBaffle)
                    {
                        float baffle = e.DecorativeBaffleThicknessCentimeter / 100;
                        tops.Add(new Bounds(new Vector3(0, H / 2 - baffle / 2, 0), new Vector3(W, baffle, D))); offset = baffle;
                    }
                    tops.Add(new Bounds(new Vector3(0, H / 2 - offset - t / 2, 0), new Vector3(W, t, D)));
                    if (e.DoubleBaffle) tops.Add(new Bounds(new Vector3(0, H / 2 - offset - 1.5f * t, 0), new Vector3(W, t, D)));
                    return tops.ToArray();
                }
                // Front and back stop below the top, so their height is H − tt and they are
                // shifted down by tt/2.
                if (side == 0 || side == 1)
                    return new[] { new Bounds(new Vector3(0, -tt / 2, (side == 0 ? -1 : 1) * (D / 2 - t / 2)), new Vector3(W, H - tt, t)) };
                if (side == 2 || side == 3)
                    return new[] { new Bounds(new Vector3((side == 2 ? -1 : 1) * (W / 2 - t / 2), -tt / 2, 0), new Vector3(t, H - tt, D - 2 * t)) };
                // The bottom is the only remaining side and sits between the four walls.
                return new[] { new Bounds(new Vector3(0, -H / 2 + t / 2, 0), new Vector3(W - 2 * t, t, D - 2 * t)) };
            }
            // Front layers stack from −D/2 toward the back, each covering the full width and
            // height.
            if (side == 0)
            {
                List<Bounds> bounds = new List<Bounds>(); float offset = 0;
                if (e.DecorativeBaffle)
                {
                    float baffle = e.DecorativeBaffleThicknessCentimeter / 100;
                    bounds.Add(new Bounds(new Vector3(0, 0, -D / 2 + baffle / 2), new Vector3(W, H, baffle))); offset = baffle;
                }
                bounds.Add(new Bounds(new Vector3(0, 0, -D / 2 + offset + t / 2), new Vector3(W, H, t)));
                if (e.DoubleBaffle)
                    bounds.Add(new Bounds(new Vector3(0, 0, -D / 2 + offset + 1.5f * t), new Vector3(W, H, t)));
                return bounds.ToArray();
            }
            if (side == 1) return new[] { new Bounds(new Vector3(0, 0, D / 2 - t / 2), new Vector3(W, H, t)) };
            if (side == 2 || side == 3)
                return new[] { new Bounds(new Vector3((side == 2 ? -1 : 1) * (W / 2 - t / 2), 0, sideOffset), new Vector3(t, H, solidDepth)) };
            // Sides 4 and 5 are the top and bottom, inset by the two side walls and sharing the
            // side walls' depth and offset.
            return new[] { new Bounds(new Vector3(0, (side == 4 ? 1 : -1) * (H / 2 - t / 2), sideOffset), new Vector3(W - 2 * t, t, solidDepth)) };
        }
        /// <summary>
        /// Rounded-box planes come from VisualRoundBox for the box size and are moved to the box
        /// centre: a translated half-space n·(x − c) ≤ d becomes n·x ≤ d + n·c.
        /// </summary>
        private static List<CabinetEdges.Plane> VisualPanelPlanes(Bounds box)
        {
            VisualPanelShape cached;
            if (VisualPanelCache.TryGetValue(box, out cached)) return cached.Planes;
            SpatialPoint center = new SpatialPoint(box.center.x, box.center.y, box.center.z);
            List<CabinetEdges.Plane> planes = new List<CabinetEdges.Plane>(VisualRoundBox.Planes(box.size, 0.002f))
                .ConvertAll(p => new CabinetEdges.Plane(p.N, p.D + SpatialPoint.Dot(p.N, center), -1, default(SpatialPoint)));
            // The cache is bounded by clearing it completely at 64 entries. The new entry is added
            // after the clear, so BuildEdgeShell's lookup still finds it.
            if (VisualPanelCache.Count >= 64) VisualPanelCache.Clear();
            // Hull faces are computed once here and read back by BuildEdgeShell in the
            // separate-panel layout.
            VisualPanelCache[box] = new VisualPanelShape { Planes = planes, Faces = CabinetEdges.Hull(planes) };
            return planes;
        }
        /// <summary>
        /// Approximates a rounded recess lip with a stack of convex slabs, each a 128-sided frustum
        /// between two depth levels.
        /// </summary>
        private List<EdgeHole> CreateSmoothRecess(DesignOpening o, MountFrame frame, double depth)
        {
            List<EdgeHole> recessed = new List<EdgeHole>();
            double radius = _project.Enclosure.DecorativeHoleDiameterCentimeter(_project.Driver) / 200d;
            // The lip is at most 2 mm and at most 45% of the depth; a 4 mm depth gives 1.8 mm.
            double lip = Math.Min(.002, depth * .45);
            Func<SpatialPoint, SpatialPoint> recessNormal = p => RecessNormal(p, frame, o, radius, lip);
            List<double> levels = new List<double> { -.003, 0 };
            // Twelve cosine-spaced levels from just below 0 down to the lip, denser near the
            // surface; i = 12 gives exactly lip because cos(π/2) = 0.
            for (int i = 1; i <= 12; i++) levels.Add(lip * (1 - Math.Cos(i * Math.PI / 24)));
            levels.Add(depth);
            for (int level = 0; level < levels.Count - 1; level++)
            {
                double z0 = levels[level], z1 = levels[level + 1];
                // The radius change per unit depth across this slab tilts each side plane's normal
                // along −N.
                double slope = (Curve(z1, radius, lip) - Curve(z0, radius, lip)) / (z1 - z0);
                List<CabinetEdges.Plane> planes = new List<CabinetEdges.Plane>();
                for (int i = 0; i < 128; i++)
                {
                    double angle = 2 * Math.PI * (i + .5) / 128;
                    SpatialPoint n = CabinetEdges.Unit(frame.U * Math.Cos(angle) + frame.V * Math.Sin(angle) + frame.N * -slope);
                    // 0.02454369260617026 is π/128, half the 2π/128 step. Setting the plane at
                    // reach·cos(π/128) puts the polygon's corners on the circle of radius reach.
                    double reach = Curve(z0, radius, lip) * Math.Cos(.02454369260617026);
                    SpatialPoint p = frame.Point(o.X + reach * Math.Cos(angle), o.Y + reach * Math.Sin(angle), z0);
                    CabinetEdges.Plane plane = new CabinetEdges.Plane(n, SpatialPoint.Dot(n, p), -1, default(SpatialPoint));
                    // Each side plane is registered with the recess normal function in
                    // _slotSurfaceNormals.
                    planes.Add(plane); _slotSurfaceNormals[plane] = recessNormal; }
                // These two planes bound the slab between depths z0 and z1 along the mount normal.
                planes.Add(new CabinetEdges.Plane(frame.N, SpatialPoint.Dot(frame.N, frame.Point(0, 0, z1)), -1, default(SpatialPoint)));
                planes.Add(new CabinetEdges.Plane(frame.N * -1, -SpatialPoint.Dot(frame.N, frame.Point(0, 0, z0)), -1, default(SpatialPoint)));
                recessed.Add(new EdgeHole { Planes = planes, Faces = CabinetEdges.Hull(planes) });
            }
            return recessed;
        }
        /// <summary>
        /// Builds one convex prism through the panel: a rectangle of Width by Height, or a
        /// 128-sided polygon. BuildEdgeShell calls it with recess false, so a driver uses its
        /// cutout diameter.
        /// </summary>
        private EdgeHole CreateEdgeHole(DesignOpening o, MountFrame f, double depth, bool recess)
        {
            List<CabinetEdges.Plane> p = new List<CabinetEdges.Plane>();
            SpatialPoint centre = f.Point(o.X, o.Y, 0);
            if (o.Rectangular)
                foreach (int sign in new[] { -1, 1 })
                {
                    SpatialPoint axis = f.U * sign, up = f.V * sign;
                    p.Add(new CabinetEdges.Plane(axis, SpatialPoint.Dot(axis, centre) + o.Width / 2, -1, default(SpatialPoint)));
                    p.Add(new CabinetEdges.Plane(up, SpatialPoint.Dot(up, centre) + o.Height / 2, -1, default(SpatialPoint)));
                }
            else
            {
                double radius = o.Driver
                    ? (recess ? _project.Enclosure.DecorativeHoleDiameterCentimeter(_project.Driver) / 200d : _project.Driver.CutoutDiameterCentimeter / 200d)
                    : o.Width / 2;
                for (int i = 0; i < 128; i++)
                {
                    double angle = 2 * Math.PI * (i + .5) / 128;
                    SpatialPoint axis = f.U * Math.Cos(angle) + f.V * Math.Sin(angle);
                    CabinetEdges.Plane side = new CabinetEdges.Plane(axis, SpatialPoint.Dot(axis, centre) + radius * Math.Cos(.02454369260617026), -1, default(SpatialPoint));
                    p.Add(side);
                    // Every facet gets the same radial normal, measured in the frame's plane from
                    // the opening centre to the queried point.
                    _slotSurfaceNormals[side] = q =>
                    {
                        SpatialPoint local = f.Local(q);
                        return CabinetEdges.Unit(f.U * (local.X - o.X) + f.V * (local.Y - o.Y));
                    };
                }
            }
            // These planes bound the slab from 3 mm outside the surface to depth along the mount
            // normal.
            p.Add(new CabinetEdges.Plane(f.N, SpatialPoint.Dot(f.N, centre) + depth, -1, default(SpatialPoint)));
            p.Add(new CabinetEdges.Plane(f.N * -1, -SpatialPoint.Dot(f.N, centre) + .003, -1, default(SpatialPoint)));
            return new EdgeHole { Planes = p, Faces = CabinetEdges.Hull(p) };
        }
        /// <summary>
        /// Builds a stack of slabs for a flared slot mouth, using the enclosure view returned by
        /// PortView for this face and depth. The sides of each slab flare along U while the V sides
        /// stay straight.
        /// </summary>
        private List<EdgeHole> CreateSlotEdgeHoles(DesignOpening o, MountFrame frame, double end)
        {
            EnclosureInputData e = _project.Enclosure.PortView(o.Face, o.Depth);
            // The sorted set removes duplicate levels and keeps them in increasing order.
            SortedSet<double> zLevels = new SortedSet<double>
            {
                -.003,
                0,
                end
            };
            for (int branch = 0; branch < SlotMouthGeometry.SideCount; branch++)
                for (int i = 1; i <= 24; i++)
                {
                    double z = e.SlotMouthRadiusMeter(branch) * (1 - Math.Cos(i * Math.PI / 48));
                    // Only levels strictly between 0 and end are added; with radius 0.02 and end
                    // 0.03 the deepest added level is 0.02.
                    if (z > 0 && z < end) zLevels.Add(z);
                }
            List<double> levels = new List<double>(zLevels);
            List<EdgeHole> holes = new List<EdgeHole>();
            for (int level = 0; level < levels.Count - 1; level++)
            {
                double z0 = levels[level], z1 = levels[level + 1];
                List<CabinetEdges.Plane> planes = new List<CabinetEdges.Plane>();
                for (int branch = 0; branch < SlotMouthGeometry.SideCount; branch++)
                {
                    int sign = branch == 0 ? -1 : 1;
                    // Negative depths are clamped to 0, so the slab above the surface uses the
                    // mouth width at the surface.
                    double r0 = o.Width / 2 + SlotMouthGeometry.Expansion(e, o.SlotBranch, branch, Math.Max(0, z0), false);
                    double r1 = o.Width / 2 + SlotMouthGeometry.Expansion(e, o.SlotBranch, branch, Math.Max(0, z1), false);
                    double dr = (r1 - r0) / (z1 - z0);
                    // Branch 0 gives the −U side and the other branch the +U side. The normal
                    // leans along −N by the width gradient.
                    SpatialPoint n = frame.U * sign + frame.N * -dr;
                    SpatialPoint point = frame.Point(o.X + sign * r0, o.Y, z0);
                    // The normal is made unit length before the plane offset is computed from it.
                    n *= 1 / CabinetEdges.Length(n);
                    CabinetEdges.Plane side = new CabinetEdges.Plane(n, SpatialPoint.Dot(n, point), -1, default(SpatialPoint));
                    planes.Add(side);
                    double radius = e.SlotMouthRadiusMeter(branch);
                    // Cabinet-side branches limit the lateral flare to the wall thickness.
                    double lateral = radius <= 0 ? 0 : SlotMouthGeometry.CabinetSide(o.SlotBranch, branch)
                        ? Math.Min(radius, e.WallThicknessCentimeter / 100d) : radius;
                    // The shading normal follows a quarter-circle profile. With radius 0.02,
                    // lateral 0.02 and local depth 0.01: inward 0.5 and drdz ≈ −0.577. At the
                    // surface the normal is N, and at full depth it is ±U.
                    if (radius > 0) _slotSurfaceNormals[side] = p =>
                        {
                            double arc = Math.Max(0, Math.Min(radius, frame.Local(p).Z));
                            if (arc < 1e-10) return frame.N;
                            double inward = 1 - arc / radius;
                            double drdz = -lateral * inward / (radius * Math.Sqrt(Math.Max(1e-16, 1 - inward * inward)));
                            return CabinetEdges.Unit(frame.U * sign + frame.N * -drdz);
                        };
                }
                foreach (int sign in new[] { -1, 1 })
                {
                    SpatialPoint axis = frame.V * sign;
                    // The V sides are straight planes at ±Height/2 from the opening centre.
                    planes.Add(new CabinetEdges.Plane(axis, SpatialPoint.Dot(axis, frame.Point(o.X, o.Y + sign * o.Height / 2, 0)), -1, default(SpatialPoint)));
                }
                planes.Add(new CabinetEdges.Plane(frame.N, SpatialPoint.Dot(frame.N, frame.Point(0, 0, z1)), -1, default(SpatialPoint)));
                SpatialPoint back = frame.N * -1;
                planes.Add(new CabinetEdges.Plane(back,
                    SpatialPoint.Dot(back, frame.Point(0, 0, z0)), -1, default(SpatialPoint)));
                holes.Add(new EdgeHole { Planes = planes, Faces = CabinetEdges.Hull(planes) });
            }
            return holes;
        }
        public int GeometryBuildCount { get; private set; }
        public bool AnimationEnabled { get { return _playing; } }
        public bool HasResponsePoint { get { return _point != null; } }
        public int VisibleDriverCount { get; private set; }
        public int VisiblePortCount { get; private set; }
        /// <summary>
        /// Hidden means the object exists and is inactive; before a build assigns it, each of these
        /// reports false.
        /// </summary>
        public bool LidHidden { get { return _lid != null && !_lid.activeSelf; } }
        public bool BackHidden { get { return _backPanel != null && !_backPanel.activeSelf; } }
        public bool FrontHidden { get { return _frontPanel != null && !_frontPanel.activeSelf; } }
        public Camera DesignCamera { get { return _camera; } }
        public RenderTexture ViewTexture { get { return _texture; } }
    }
}
