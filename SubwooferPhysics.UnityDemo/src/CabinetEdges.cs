/*
 * Builds a convex cabinet solid whose twelve edges can be rounded, with per-edge radii in meters
 * stored on the enclosure data. Radii are set through control groups and checked against
 * MaximumRadius. Planes turns the six base panel planes into extra tangent planes for rounded
 * edges and corner blends. Hull clips a large square on each plane by all the others to get
 * polygon faces, and Get caches the outer and inner shape plus the inner volume per thread. The
 * remaining helpers query that shape for fit tests, panel regions, blend normals and edge
 * positions.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
public static class CabinetEdges
{
    public const int Segments = 32;
    /// <summary>
    /// Each row pairs the two face indices that meet at that edge index. The first six base planes
    /// use the same face order, and Names labels the edges in the same order.
    /// </summary>
    public static readonly int[,] Faces = new int[,] { { 0, 2 }, { 0, 3 }, { 0, 4 }, { 0, 5 },
        { 1, 2 }, { 1, 3 }, { 1, 4 }, { 1, 5 }, { 2, 4 }, { 2, 5 }, { 3, 4 }, { 3, 5 } };
    public static readonly string[] Names = { "Front · left", "Front · right", "Front · top", "Front · bottom",
        "Back · left", "Back · right", "Back · top", "Back · bottom", "Left · top", "Left · bottom", "Right · top", "Right · bottom" };
    /// <summary>
    /// Pseudo edge index outside 0..11 that ControlEdges maps to the four edges whose second face
    /// is 4 (edges 2, 6, 8 and 10).
    /// </summary>
    public const int TopPerimeterControl = 24;
    /// <summary>
    /// Single-entry cache per thread: Get reuses _cached only while the key string it builds
    /// matches _key.
    /// </summary>
    [ThreadStatic] static string _key;
    [ThreadStatic] static Shape _cached;

    /// <summary>
    /// Maps a UI control to the edges it sets: 0–3 select all of 0–3, 4–7 select all of 4–7, 24
    /// selects the top set, and any other index selects only itself. Negative values also fall into
    /// the 0–3 group.
    /// </summary>
    public static int[] ControlEdges(int edge) =>
        edge == TopPerimeterControl ? new int[] { 2, 6, 8, 10 } :
        edge < 4 ? new int[] { 0, 1, 2, 3 } :
        edge < 8 ? new int[] { 4, 5, 6, 7 } : new int[] { edge };
    public static string ControlName(int edge) =>
        edge == TopPerimeterControl ? "Top panel · full perimeter" :
        edge < 4 ? "Front panel · full perimeter" :
        edge < 8 ? "Back panel · full perimeter" : Names[edge] + " corner";
    /// <summary>
    /// Perimeter groups are capped at 0.01 m and single corners at 0.05 m, then lowered to the
    /// smallest geometric limit of any edge in the group.
    /// </summary>
    public static double ControlMaximum(EnclosureInputData e, int edge)
    {
        var maximum = edge < 8 || edge == TopPerimeterControl ? 0.01 : 0.05;
        foreach (var one in ControlEdges(edge)) maximum = Math.Min(maximum, MaximumRadius(e, one));
        return maximum;
    }
    /// <summary>
    /// Enable runs before the range check, so even a rejected radius leaves the array allocated and
    /// the chamfer and slot values zeroed. The 1e-7 slack absorbs float rounding when a radius is
    /// set exactly to the maximum.
    /// </summary>
    public static void SetControlRadius(EnclosureInputData e, int edge, float radius)
    {
        Enable(e);
        if (float.IsNaN(radius) || float.IsInfinity(radius) || radius < 0f ||
            radius > ControlMaximum(e, edge) + 0.0000001)
            throw new InvalidOperationException("Panel perimeter radius is limited to 10 mm; cabinet corner radius to 50 mm and available dimensions.");
        foreach (var one in ControlEdges(edge)) e.EdgeRadiiMeter[one] = radius;
    }
    public static bool Enabled(EnclosureInputData e) => e.EdgeRadiiMeter != null;
    public static bool Rounded(EnclosureInputData e)
    {
        if (e.EdgeRadiiMeter == null) return false;
        foreach (var r in e.EdgeRadiiMeter) if (r > 0f) return true;
        return false;
    }
    /// <summary>
    /// Allocates twelve zero radii only when none exist, so existing radii are kept. The chamfer
    /// and slot rounding settings are cleared on every call.
    /// </summary>
    public static void Enable(EnclosureInputData e)
    {
        if (e.EdgeRadiiMeter == null) e.EdgeRadiiMeter = new float[12];
        e.ChamferMillimeter = 0f;
        e.SlotEdgeRoundoverMillimeter = 0f;
        e.SlotInnerRadiusCentimeter = 0f;
    }
    public static SpatialPoint Cross(SpatialPoint a, SpatialPoint b)
    {
        return new SpatialPoint(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public static double Length(SpatialPoint p) => Math.Sqrt(SpatialPoint.Dot(p, p));
    /// <summary>
    /// The 1e-30 floor keeps a zero vector from dividing by zero, and that vector comes back as
    /// zero.
    /// </summary>
    public static SpatialPoint Unit(SpatialPoint p) => p * (1 / Math.Max(1e-30, Length(p)));

    /// <summary>
    /// Half-space N·p ≤ D: Distance is negative inside and positive outside, in meters when N is
    /// unit length. Edge is -1 for the six flat panels and otherwise names the edge a curved or
    /// blend plane belongs to. BlendCore is set only on corner blend planes.
    /// </summary>
    public sealed class Plane
    {
        public SpatialPoint N; public SpatialPoint Center; public double D;
        public int Edge = -1;
        public List<Face> BlendCore;
        public Plane(SpatialPoint n, double d, int edge = -1, SpatialPoint center = default(SpatialPoint)) { N = n; D = d; Edge = edge; Center = center; }
        public double Distance(SpatialPoint p) => SpatialPoint.Dot(N, p) - D;
        public Plane Reverse() => new Plane(N * -1, -D);
    }
    public sealed class Face { public List<SpatialPoint> Points; public Plane Boundary; public Face(List<SpatialPoint> p, Plane b) { Points = p; Boundary = b; } }
    public sealed class Shape
    {
        public List<Plane> Outer; public List<Plane> Inner;
        public List<Face> OuterFaces; public List<Face> InnerFaces;
        public double VolumeLiter;
    }

    /// <summary>
    /// Returns the point on the line where two planes meet that lies in the span of both normals,
    /// assuming unit normals. Parallel planes make 1 − ab² zero.
    /// </summary>
    static SpatialPoint Intersection(Plane a, Plane b)
    {
        var ab = SpatialPoint.Dot(a.N, b.N);
        return a.N * ((a.D - ab * b.D) / (1 - ab * ab)) + b.N * ((b.D - ab * a.D) / (1 - ab * ab));
    }
    /// <summary>
    /// Plane i faces outward from MountFrame face i, using the flipped frame normal. For the inner
    /// solid each plane is moved inward by that panel's thickness, converted from centimeters to
    /// meters.
    /// </summary>
    public static List<Plane> BasePlanes(EnclosureInputData e, bool inner)
    {
        var list = new List<Plane>();
        for (var i = 0; i < 6; i++)
        {
            var f = MountFrame.For(e, MountFrame.Faces[i]);
            var n = f.N * -1;
            list.Add(new Plane(n, SpatialPoint.Dot(n, f.Origin) - (inner ? e.PanelThicknessCentimeter(MountFrame.Faces[i]) / 100 : 0)));
        }
        return list;
    }
    /// <summary>
    /// Radius limit for one edge, in meters: half the shorter interior dimension across the edge,
    /// less 1 mm, scaled by sqrt((1+ab)/(1−ab)), which is 1 for perpendicular panels. For example,
    /// a 0.40 m by 0.50 m span gives (0.20 − 0.001) × 1 = 0.199 m. Indices outside 0..11 get 0.
    /// </summary>
    public static double MaximumRadius(EnclosureInputData e, int edge)
    {
        if (edge < 0 || edge >= 12) return 0;
        var w = (e.ExternalWidthCentimeter - 2 * e.WallThicknessCentimeter) / 100.0;
        var h = e.InternalHeightCentimeter / 100.0;
        var d = e.InternalDepthCentimeter / 100.0;
        var a = Faces[edge, 0]; var b = Faces[edge, 1];
        var shortEdge = a < 2 ? (b < 4 ? Math.Min(w, d) : Math.Min(h, d)) : Math.Min(w, h);
        var planes = BasePlanes(e, false);
        var ab = SpatialPoint.Dot(planes[a].N, planes[b].N);
        return Math.Max(0, (shortEdge / 2 - .001) * Math.Sqrt(Math.Max(.001, (1 + ab) / (1 - ab))));
    }
    public static void Validate(EnclosureInputData e)
    {
        // Disabled radii need no check. Otherwise every entry must be finite, non-negative and
        // within MaximumRadius plus the same 1e-7 slack used in SetControlRadius.
        if (!Enabled(e)) return; if (e.EdgeRadiiMeter.Length != 12) throw new InvalidOperationException("Exactly twelve cabinet edge radii are required.");
        for (var edge = 0; edge < 12; edge++) { var value = e.EdgeRadiiMeter[edge];
            if (float.IsNaN(value) || float.IsInfinity(value) || value < 0 || value > MaximumRadius(e, edge) + .0000001) throw new InvalidOperationException(Names[edge] + ": radius exceeds the cabinet dimensions."); }
    }

    public static Shape Get(EnclosureInputData e)
    {
        // Only the fields listed here take part in the key, so two inputs that agree on them share
        // one cached shape.
        var key = e.ExternalWidthCentimeter + "|" + e.ExternalHeightCentimeter + "|" + e.ExternalDepthCentimeter + "|" +
            e.FrontThicknessCentimeter + "|" + e.TopThicknessCentimeter + "|" + e.WallThicknessCentimeter + "|" +
            e.RearTopInsetCentimeter + "|" + string.Join(",", e.EdgeRadiiMeter ?? new float[0]);
        if (_cached != null && key == _key) return _cached;
        var s = new Shape(); s.Outer = Planes(e, false); s.Inner = Planes(e, true);
        s.OuterFaces = Hull(s.Outer); s.InnerFaces = Hull(s.Inner);
        // Inner volume by the divergence theorem: each face is fanned from its first point, and
        // each triangle adds the signed tetrahedron volume with the origin, p0·(pi×pi+1)/6. Abs
        // removes the winding sign and ×1000 turns cubic meters into liters, so a 1 m cube gives
        // 1000.
        double v = 0; foreach (var f in s.InnerFaces) for (var i = 1; i < f.Points.Count - 1; i++)
                v += SpatialPoint.Dot(f.Points[0], Cross(f.Points[i], f.Points[i + 1])) / 6;
        s.VolumeLiter = Math.Abs(v) * 1000; _key = key; _cached = s; return s;
    }

    public static List<Plane> Planes(EnclosureInputData e, bool inner)
    {
        // Indices 0..5 stay the flat panels; tangent planes for rounded edges and then corner
        // blends are appended after them.
        var planes = BasePlanes(e, inner); if (!Enabled(e)) return planes;
        // The inner solid ignores radii up to about 10 mm, so panel perimeter roundovers only
        // shape the outside.
        for (var edge = 0; edge < 12; edge++) { var r = e.EdgeRadiiMeter[edge]; if (r <= 0 || (inner && r <= .0100001f)) continue;
            var a = planes[Faces[edge, 0]];
            var b = planes[Faces[edge, 1]]; var ab = SpatialPoint.Dot(a.N, b.N);
            // Axis of the rounding cylinder: the edge line moved inward so it lies r from both
            // planes. With perpendicular panels ab = 0, so the axis is simply r in along each
            // normal.
            var axis = Intersection(a, b) + (a.N + b.N) * (-r / (1 + ab));
            var theta = Math.Acos(Math.Max(-1, Math.Min(1, ab)));
            // Slerps the normal from a to b in 32 steps, adding 31 in-between planes, each tangent
            // to the cylinder of radius r around the axis. The end normals are the flat panels
            // themselves.
            for (var j = 1; j < Segments; j++) { var t = j / (double)Segments;
                var n = (a.N * Math.Sin((1 - t) * theta) + b.N * Math.Sin(t * theta)) * (1 / Math.Sin(theta));
                planes.Add(new Plane(n, SpatialPoint.Dot(n, axis) + r, edge, axis)); }
        }
        var flatAndEdgePlanes = new List<Plane>(planes);

        // Each of the eight corners takes one face from {0,1}, one from {2,3} and one from {4,5};
        // the three edges between those faces meet there.
        foreach (var frontOrBack in new[] { 0, 1 }) foreach (var leftOrRight in new[] { 2, 3 }) foreach (var topOrBottom in new[] { 4, 5 })
        {
            var cornerEdges = new List<int>();
            for (var edge = 0; edge < 12; edge++)
                if ((Faces[edge, 0] == frontOrBack && Faces[edge, 1] == leftOrRight) || (Faces[edge, 0] == frontOrBack && Faces[edge, 1] == topOrBottom) || (Faces[edge, 0] == leftOrRight && Faces[edge, 1] == topOrBottom)) cornerEdges.Add(edge);
            // The corner blend radius is the smallest of the three edge radii, so a zero radius on
            // any of them leaves the corner sharp.
            var k = Math.Min(e.EdgeRadiiMeter[cornerEdges[0]], Math.Min(e.EdgeRadiiMeter[cornerEdges[1]], e.EdgeRadiiMeter[cornerEdges[2]]));
            if (inner) foreach (var edge in cornerEdges) if (e.EdgeRadiiMeter[edge] <= .0100001f) k = 0;
            if (k <= 0) continue;
            // Offsetting the flat planes and this corner's own edge planes inward by k gives a
            // core whose hull, grown by k in every direction, forms the rounded corner.
            var planesK = new List<Plane>(); foreach (var one in flatAndEdgePlanes) if (one.Edge < 0 || cornerEdges.Contains(one.Edge)) planesK.Add(new Plane(one.N, one.D - k));
            var hullK = Hull(planesK);
            var points = new List<SpatialPoint>(); foreach (var f in hullK) points.AddRange(f.Points); if (points.Count == 0) continue;
            var nx = planes[frontOrBack].N; var ny = planes[leftOrRight].N; var nz = planes[topOrBottom].N;
            // 15 azimuth by 7 elevation steps sample 105 directions strictly inside the corner's
            // octant. Each plane is placed k beyond the core's furthest vertex in that direction,
            // so it touches the grown core.
            for (var i = 1; i < 16; i++)
                for (var j = 1; j < 8; j++)
                {
                    var azimuth = i * Math.PI / 32; var elevation = j * Math.PI / 16;
                    var n = Unit((nx * Math.Cos(azimuth) + ny * Math.Sin(azimuth)) * Math.Cos(elevation) + nz * Math.Sin(elevation));
                    double support = double.NegativeInfinity; foreach (var c in points) support = Math.Max(support, SpatialPoint.Dot(n, c));
                    planes.Add(new Plane(n, support + k, cornerEdges[0]) { BlendCore = hullK });
                }
        }
        return planes;
    }

    /// <summary>
    /// Smooth normal on a corner blend plane: the direction from the nearest point on the core to
    /// p. Only core faces that p lies outside are searched. If p lies on the core or no face
    /// qualifies, the flat plane normal is returned.
    /// </summary>
    public static SpatialPoint BlendNormal(Plane plane, SpatialPoint p)
    {
        var n = p; var score = double.PositiveInfinity;
        foreach (var f in plane.BlendCore) if (f.Boundary.Distance(p) >= -1e-9)
                for (var i = 1; i < f.Points.Count - 1; i++)
                {
                    var c = ClosestTriangle(p, f.Points[0], f.Points[i], f.Points[i + 1]); var d = p + c * -1;
                    var s = SpatialPoint.Dot(d, d); if (s < score) { score = s; n = c; }
                }
        return score <= 1e-20 || score >= double.PositiveInfinity ? plane.N : Unit(p + n * -1);
    }
    /// <summary>
    /// Closest point to p on triangle abc, found by testing the vertex, edge and interior regions
    /// in turn. A degenerate triangle falls back to a.
    /// </summary>
    static SpatialPoint ClosestTriangle(SpatialPoint p, SpatialPoint a, SpatialPoint b, SpatialPoint c)
    {
        var ab = b + a * -1; var ac = c + a * -1; var ap = p + a * -1; double d1 = SpatialPoint.Dot(ab, ap), d2 = SpatialPoint.Dot(ac, ap);
        if (d1 <= 0 && d2 <= 0) return a; var bp = p + b * -1; double d3 = SpatialPoint.Dot(ab, bp), d4 = SpatialPoint.Dot(ac, bp);
        if (d3 >= 0 && d4 <= d3) return b; var vc = d1 * d4 - d3 * d2; if (vc <= 0 && d1 >= 0 && d3 <= 0) return a + ab * (d1 / (d1 - d3));
        var cp = p + c * -1; double d5 = SpatialPoint.Dot(ab, cp), d6 = SpatialPoint.Dot(ac, cp);
        if (d6 >= 0 && d5 <= d6) return c; var vb = d5 * d2 - d1 * d6; if (vb <= 0 && d2 >= 0 && d6 <= 0) return a + ac * (d2 / (d2 - d6));
        var va = d3 * d6 - d5 * d4; if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return b + (c + b * -1) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
        var den = va + vb + vc; if (Math.Abs(den) < 1e-30) return a; return a + ab * (vb / den) + ac * (vc / den);
    }

    /// <summary>
    /// Keeps the side with Distance ≤ 1e-10, or the outer side when inside is false. A crossing
    /// edge gets the interpolated point. Afterwards, neighbours closer than 1e-9 m, including the
    /// wrap-around pair, are merged.
    /// </summary>
    public static List<SpatialPoint> Clip(List<SpatialPoint> polygon, Plane plane, bool inside = true)
    {
        var result = new List<SpatialPoint>(); if (polygon.Count == 0) return result;
        var sign = inside ? 1 : -1; var prev = polygon[polygon.Count - 1]; var pd = plane.Distance(prev) * sign;
        for (var i = 0; i < polygon.Count; i++) { var current = polygon[i]; var cd = plane.Distance(current) * sign;
            if ((pd > 1e-10) != (cd > 1e-10)) result.Add(prev + (current + prev * -1) * (pd / (pd - cd)));
            if (cd <= 1e-10) result.Add(current); prev = current; pd = cd; }
        for (var i = result.Count - 1; i >= 0 && result.Count > 1; i--) if (Length(result[i] + result[(i + 1) % result.Count] * -1) < 1e-9) result.RemoveAt(i);
        return result;
    }
    /// <summary>
    /// Stops once fewer than three points remain, since no face can come out of the rest.
    /// </summary>
    public static List<SpatialPoint> ClipAll(List<SpatialPoint> polygon, IEnumerable<Plane> planes)
    { foreach (var p in planes) { polygon = Clip(polygon, p); if (polygon.Count < 3) break; } return polygon; }
    /// <summary>
    /// A 20 m square on the plane, centered at N·D. The helper axis switches to X when N is close
    /// to Y, so the cross product stays well conditioned.
    /// </summary>
    public static List<SpatialPoint> PlaneQuad(Plane p)
    {
        var u = Unit(Cross(p.N, Math.Abs(p.N.Y) > .8 ? new SpatialPoint(1, 0, 0) : new SpatialPoint(0, 1, 0)));
        var v = Cross(p.N, u); var c = p.N * p.D;
        return new List<SpatialPoint> { c + u * -1e1 + v * -1e1, c + u * 1e1 + v * -1e1, c + u * 1e1 + v * 1e1, c + u * -1e1 + v * 1e1 };
    }
    /// <summary>
    /// Each plane's square, clipped by all planes including itself, becomes a face. Planes that do
    /// not touch the convex solid leave a zero-area polygon and are dropped.
    /// </summary>
    public static List<Face> Hull(List<Plane> planes)
    {
        var faces = new List<Face>();
        foreach (var plane in planes) { var polygon = ClipAll(PlaneQuad(plane), planes); if (Area(polygon) > 1e-14) faces.Add(new Face(polygon, plane)); }
        return faces;
    }
    /// <summary>
    /// Fan triangulation from the first point, which gives the right area for the convex polygons
    /// Clip produces.
    /// </summary>
    public static double Area(List<SpatialPoint> p)
    { if (p.Count < 3) return 0; var a = 0.0; for (var i = 1; i < p.Count - 1; i++) a += Length(Cross(p[i] + p[0] * -1, p[i + 1] + p[0] * -1)) / 2; return a; }
    /// <summary>
    /// Returns the parts of the polygon outside a convex solid. If the polygon is wholly inside a
    /// boundary, the next boundary is tried; if wholly outside, the rest is outside the solid and
    /// the loop ends. Otherwise the outside piece is kept and clipping continues on the inside
    /// piece. A polygon fully inside the solid yields an empty list.
    /// </summary>
    public static List<List<SpatialPoint>> Subtract(List<SpatialPoint> polygon, List<Plane> solid)
    {
        var result = new List<List<SpatialPoint>>();
        foreach (var boundary in solid)
        {
            var mn = double.MaxValue; var mx = double.MinValue;
            foreach (var p in polygon) { var d = boundary.Distance(p); mn = Math.Min(mn, d); mx = Math.Max(mx, d); }
            if (mx <= 1e-10) continue; if (mn >= -1e-10) { if (Area(polygon) > 1e-14) result.Add(polygon); break; }
            var outside = Clip(polygon, boundary, false); if (Area(outside) > 1e-14) result.Add(outside);
            polygon = Clip(polygon, boundary); if (Area(polygon) < 1e-14) break;
        }
        return result;
    }
    /// <summary>
    /// For each other base face i, the plane with normal Ni − Nface keeps points that are no
    /// further past face i than past this face, the region that belongs to this panel. Dividing by
    /// the length normalizes the plane; that length is √2 for perpendicular panels.
    /// </summary>
    public static List<Plane> PanelRegion(Shape shape, int face)
    {
        var result = new List<Plane>(); var plane = shape.Outer[face];
        for (var i = 0; i < 6; i++) { if (i == face) continue; var n = shape.Outer[i].N + plane.N * -1; var l = Length(n); result.Add(new Plane(n * (1 / l), (shape.Outer[i].D - plane.D) / l)); }
        return result;
    }

    /// <summary>
    /// Tests an axis-aligned box against the inner planes by checking the corner furthest along
    /// each normal; by default only curved planes are checked. A cabinet with no rounding, or an
    /// inverted range, returns true.
    /// </summary>
    public static bool FitsBox(EnclosureInputData e, double x0, double x1, double y0, double y1, double z0, double z1, bool onlyCurves = true)
    {
        if (!Rounded(e) || x1 < x0 || y1 < y0 || z1 < z0) return true;
        foreach (var p in Get(e).Inner)
        {
            if (onlyCurves && p.Edge < 0) continue;
            var q = new SpatialPoint(p.N.X >= 0 ? x1 : x0, p.N.Y >= 0 ? y1 : y0, p.N.Z >= 0 ? z1 : z0);
            if (p.Distance(q) > 1e-6) return false;
        }
        return true;
    }
    /// <summary>
    /// Reach is how far the opening extends along each curved plane's normal within the opening's
    /// plane. For a rectangle it is the projected half-extents; for a circle it is the half-width,
    /// each grown by margin. The center plus that reach must not pass the plane.
    /// </summary>
    public static bool FlatOpeningFits(EnclosureInputData e, DesignOpening o, double margin)
    {
        if (!Rounded(e)) return true;
        var f = MountFrame.ForOpening(e, o); var p = f.Point(o.X, o.Y, 0);
        foreach (var q in Get(e).Outer)
        {
            if (q.Edge < 0) continue; var du = SpatialPoint.Dot(q.N, f.U); var dv = SpatialPoint.Dot(q.N, f.V);
            var reach = o.Rectangular ? Math.Abs(du) * (o.Width / 2 + margin) + Math.Abs(dv) * (o.Height / 2 + margin)
                : Math.Sqrt(du * du + dv * dv) * (o.Width / 2 + margin);
            if (q.Distance(p) + reach > 1e-6) return false;
        }
        return true;
    }
    /// <summary>
    /// Point on the rounded surface of an edge: the cylinder axis moved r along the bisector of the
    /// two normals, then shifted along the edge line. That line is clipped by every outer plane to
    /// [lo, hi] within ±10 m, and along picks a fraction of it, 0.5 being the middle.
    /// </summary>
    public static SpatialPoint EdgePoint(EnclosureInputData e, int edge, double along = .5)
    {
        var p = BasePlanes(e, false); var a = p[Faces[edge, 0]]; var b = p[Faces[edge, 1]];
        var ab = SpatialPoint.Dot(a.N, b.N); var radius = Enabled(e) ? e.EdgeRadiiMeter[edge] : 0;
        var origin = Intersection(a, b) + (a.N + b.N) * (-radius / (1 + ab)) + Unit(a.N + b.N) * radius;
        var dir = Unit(Cross(a.N, b.N)); double lo = -10, hi = 10;
        foreach (var q in Get(e).Outer) { var v = SpatialPoint.Dot(q.N, dir); if (Math.Abs(v) < 1e-8) continue;
            var t = -q.Distance(origin) / v; if (v > 0) hi = Math.Min(hi, t); else lo = Math.Max(lo, t); }
        return origin + dir * (lo + (hi - lo) * along);
    }
}
}
