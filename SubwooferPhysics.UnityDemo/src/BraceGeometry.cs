/*
 * Builds convex polyhedral solids for the braces inside a cabinet and measures their volume. A
 * brace is either a rod, which is a 64-sided prism along one axis, or a slab one wall thickness
 * thick that is split into convex rail pieces. BuildOne makes the pieces for one brace, then
 * subtracts shared-slot prisms and, for open windows with a project attached, clearance prisms
 * around loudspeakers and ports, using the convex Cut and ClipSolid routines. Build caches the
 * brace solids per thread under a string key made from the inputs it reads, and VolumeLiter reuses
 * that key to cache a total that counts crossing open windows once. The config helpers read
 * per-brace arrays with defaults when an array is null or short, and Enable/Prepare size those
 * arrays to BraceCount before any indexed write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
/// <summary>
/// Per-brace solid builder. Every brace is a straight solid bar whose axis
/// is one of the three internal axes.
/// </summary>
public static class BraceGeometry
{
    /// <summary>
    /// Per-thread cache: _key is the last build key computed on this thread and _cache the brace
    /// solids built for it, so one thread never reads another thread's result.
    /// </summary>
    [ThreadStatic] static string _key;
    [ThreadStatic] static List<Solid>[] _cache;
    /// <summary>
    /// Holds the total brace volume for the build key stored in _volumeKey; VolumeLiter recomputes
    /// only after Build has produced a different key.
    /// </summary>
    [ThreadStatic] static string _volumeKey;
    [ThreadStatic] static double _volume;

    /// <summary>
    /// Validate and Rotate reject any orientation name not in this array.
    /// </summary>
    public static readonly string[] Orientations =
        { "Transverse", "Longitudinal", "Horizontal" };

    // ─── Solid ────────────────────────────────────────────────────────
    /// <summary>A convex polyhedral brace that knows its own faces.</summary>
    public sealed class Solid
    {
        /// <summary>
        /// Bounding half-spaces; the interior is the side where Dot(N, p) is at or below the plane
        /// offset, which FromPrism and Box both set up, and Cut and Intersection walk this list as
        /// cutting planes.
        /// </summary>
        public List<CabinetEdges.Plane> Planes;
        /// <summary>
        /// Polygons on the solid's surface; volume, bounds and every vertex test read these rather
        /// than the planes.
        /// </summary>
        public List<CabinetEdges.Face> Faces;
        /// <summary>
        /// Axis-aligned bounds in metres, gathered from the face vertices.
        /// </summary>
        public SpatialPoint Min;
        public SpatialPoint Max;
        /// <summary>Enclosed volume in litres.</summary>
        public double Liter;

        public Solid(List<CabinetEdges.Plane> planes,
            List<CabinetEdges.Face> faces = null)
        {
            Planes = planes;
            // ClipSolid passes the faces it has already clipped; other callers get faces from
            // CabinetEdges.Hull.
            Faces = faces ?? CabinetEdges.Hull(planes);
            // Bounds start inverted so the first vertex sets both; a solid without face vertices
            // keeps them inverted, and Overlaps is then false for it.
            Min = new SpatialPoint(double.MaxValue, double.MaxValue,
                double.MaxValue);
            Max = new SpatialPoint(double.MinValue, double.MinValue,
                double.MinValue);
            double volume = 0;
            foreach (var face in Faces)
            {
                foreach (var p in face.Points)
                {
                    Min.X = Math.Min(Min.X, p.X); Min.Y = Math.Min(Min.Y, p.Y);
                    Min.Z = Math.Min(Min.Z, p.Z); Max.X = Math.Max(Max.X, p.X);
                    Max.Y = Math.Max(Max.Y, p.Y); Max.Z = Math.Max(Max.Z, p.Z);
                }
                // Sum of origin-pyramids gives an exact volume for any
                // solid whose faces are ordered consistently.
                for (int i = 1; i < face.Points.Count - 1; i++)
                    volume += SpatialPoint.Dot(face.Points[0],
                        CabinetEdges.Cross(face.Points[i],
                            face.Points[i + 1])) / 6;
            }
            // Each fan triangle (p0, pi, pi+1) adds the signed volume Dot(p0, pi × pi+1) / 6 in
            // cubic metres; Abs drops the sign of the winding and ×1000 gives litres, so a 0.1 m
            // cube gives 0.001 m³ and Liter 1.
            Liter = Math.Abs(volume) * 1000;
        }

        /// <summary>
        /// Box test only: a positive gap treats boxes closer than gap as overlapping, and a
        /// negative gap needs a real overlap, so with gap −1e-9 two boxes sharing the face x = 1
        /// give 1 &gt; 1 + 1e-9, which is false.
        /// </summary>
        public bool Overlaps(Solid b, double gap = 0) =>
            Min.X < b.Max.X + gap && Max.X > b.Min.X - gap &&
            Min.Y < b.Max.Y + gap && Max.Y > b.Min.Y - gap &&
            Min.Z < b.Max.Z + gap && Max.Z > b.Min.Z - gap;
    }

    // ─── Config ───────────────────────────────────────────────────────
    public static bool Enabled(EnclosureInputData e) =>
        e.BraceTypes != null || e.BraceOrientations != null;
    /// <summary>
    /// Defaults to "Window" when the array is null or shorter than i + 1; an empty string stored in
    /// range is returned as it is.
    /// </summary>
    public static string Type(EnclosureInputData e, int i) =>
        e.BraceTypes == null || i >= e.BraceTypes.Length ? "Window"
            : e.BraceTypes[i];
    /// <summary>
    /// Defaults to "Transverse" in the same way, which Axis maps to axis 2.
    /// </summary>
    public static string Orientation(EnclosureInputData e, int i) =>
        e.BraceOrientations == null || i >= e.BraceOrientations.Length
            ? "Transverse" : e.BraceOrientations[i];

    /// <summary>
    /// Internal axis of the brace: 0 longitudinal, 1 horizontal and
    /// 2 transverse. Bottom-backed open windows always use axis 2.
    /// </summary>
    public static int Axis(EnclosureInputData e, int i)
    {
        // Horizontal is checked first, so a Horizontal open window with Bottom backing still gets
        // axis 1.
        if (Orientation(e, i) == "Horizontal") return 1;
        // A bottom-backed open window gets axis 2 even when its stored orientation is
        // Longitudinal.
        if (Type(e, i) == "Open window" && Backing(e, i) == "Bottom") return 2;
        // Every other orientation, including the Transverse default, gives axis 2.
        return Orientation(e, i) == "Longitudinal" ? 0 : 2;
    }

    /// <summary>
    /// Defaults to "Back" when the array is null or shorter than i + 1.
    /// </summary>
    public static string Backing(EnclosureInputData e, int i) =>
        e.BraceBackings == null || i >= e.BraceBackings.Length ? "Back"
            : e.BraceBackings[i];

    /// <summary>
    /// Because Axis returns 1 for Horizontal, a Horizontal open window with Bottom backing is not
    /// bottom-backed here.
    /// </summary>
    public static bool BottomBacked(EnclosureInputData e, int i) =>
        Type(e, i) == "Open window" && Axis(e, i) == 2 &&
        Backing(e, i) == "Bottom";

    /// <summary>
    /// Port relief covers every brace that HasComponentRelief accepts; both flags are passed to
    /// PlacementRules.BraceObstacles.
    /// </summary>
    public static bool HasPortRelief(EnclosureInputData e, int i) =>
        HasComponentRelief(e, i);

    /// <summary>
    /// Woofer relief is limited to axis-1 braces.
    /// </summary>
    public static bool HasWooferRelief(EnclosureInputData e, int i) =>
        HasComponentRelief(e, i) && Axis(e, i) == 1;

    /// <summary>Ensure every per-brace array has count for the current BraceCount.</summary>
    public static void Prepare(EnclosureInputData e)
    {
        // While both the type and orientation arrays are null, nothing is created, and the design
        // keeps its null arrays.
        if (!Enabled(e)) return;
        int n = e.BraceCount;
        // Rods default to a 2 cm diameter centred at the origin; stored values are kept, and
        // arrays are truncated when BraceCount has shrunk.
        e.RodDiametersCentimeter = ResizeValues(e.RodDiametersCentimeter, n, 2f);
        e.RodXCentimeter = ResizeValues(e.RodXCentimeter, n, 0f);
        e.RodYCentimeter = ResizeValues(e.RodYCentimeter, n, 0f);
        e.RodZCentimeter = ResizeValues(e.RodZCentimeter, n, 0f);
        // The string arrays also replace null or empty entries with the default, unlike the float
        // arrays, where a stored 0 stays.
        e.BraceTypes = Resize(e.BraceTypes, n, "Window");
        e.BraceOrientations = Resize(e.BraceOrientations, n, "Transverse");
        e.BraceBackings = Resize(e.BraceBackings, n, "Back");
    }

    /// <summary>Turn on brace designs while preserving previously
    /// configured braces.</summary>
    public static void Enable(EnclosureInputData e)
    {
        // An empty array is enough to make Enabled true, so Prepare then sizes every array to
        // BraceCount.
        if (e.BraceTypes == null) e.BraceTypes = new string[0];
        Prepare(e);
    }

    static string[] Resize(string[] a, int count, string fallback)
    {
        // Always a new array of exactly count entries: for count 3 and {"Rod", ""} the result is
        // {"Rod", fallback, fallback}.
        var r = new string[count];
        for (int i = 0; i < count; i++)
            r[i] = a != null && i < a.Length && !string.IsNullOrEmpty(a[i])
                ? a[i] : fallback;
        return r;
    }

    public static void Validate(EnclosureInputData e)
    {
        // Designs without brace arrays skip every check.
        if (!Enabled(e)) return;
        // The clearance must be finite and within 0.1–3 cm; NaN needs its own test because the
        // range comparisons are false for it.
        if (float.IsNaN(e.BraceReliefClearanceCentimeter) ||
            float.IsInfinity(e.BraceReliefClearanceCentimeter) ||
            e.BraceReliefClearanceCentimeter < .1f ||
            e.BraceReliefClearanceCentimeter > 3f)
            throw new InvalidOperationException(
                "Brace relief clearance must be 0.1–3 cm.");
        // Open-window counts per axis: axis 1 counts as horizontal, axis 2 as vertical and axis 0
        // as transverse.
        int horizontal = 0, transverse = 0, vertical = 0;
        for (int i = 0; i < e.BraceCount; i++)
        {
            // RodDiameter falls back to 2 cm when the diameter array is short, so a missing entry
            // passes this test.
            if (Type(e, i) == "Rod" &&
                (RodDiameter(e, i) < 0.1 || RodDiameter(e, i) > 20 ||
                 !Finite(RodCenter(e, i)) ||
                 float.IsNaN(RodDiameter(e, i))))
                throw new InvalidOperationException(
                    "Rod diameter must be 0.1–20 cm and its position finite.");
            // Reached only when the diameter and centre passed the range test above, so the wall
            // check sees finite numbers.
            if (Type(e, i) == "Rod" && !RodSectionFits(e, i))
                throw new InvalidOperationException(
                    "The full rod diameter must fit between the cabinet walls.");
            // Only the four type names that BuildOne knows how to build are accepted.
            if (Type(e, i) != "Window" && Type(e, i) != "Cross window" &&
                Type(e, i) != "Rod" && Type(e, i) != "Open window")
                throw new InvalidOperationException("Unknown brace type.");
            if (Array.IndexOf(Orientations, Orientation(e, i)) < 0)
                throw new InvalidOperationException(
                    "Unknown brace orientation.");
            if (Backing(e, i) != "Back" && Backing(e, i) != "Bottom")
                throw new InvalidOperationException(
                    "Unknown brace backing panel.");
            if (Type(e, i) == "Open window")
            {
                // Open windows need a sealed cabinet, or bass-reflex with a circular or aero port.
                if (!OpenBracesAllowed(e))
                    throw new InvalidOperationException(
                        "Horizontal and vertical open braces require a "
                        + "sealed cabinet or a round/aero port.");
                // Axis 2 is accepted for an open window only when it is bottom-backed, so a
                // Transverse open window with Back backing fails here.
                if (Axis(e, i) == 2 && !BottomBacked(e, i))
                    throw new InvalidOperationException(
                        "Open braces must be horizontal or vertical.");
                if (Axis(e, i) == 1) horizontal++;
                else if (Axis(e, i) == 2) vertical++;
                else transverse++;
            }
        }
        // Four per axis allows at most twelve open windows in total.
        if (horizontal > 4 || transverse > 4 || vertical > 4)
            throw new InvalidOperationException(
                "Maximum four open braces per direction: horizontal, "
                + "vertical and transverse.");
    }

    // ─── Anchor ───────────────────────────────────────────────────────
    /// <summary>Lowest end coordinate of the modifiable range (metres).</summary>
    public static double Minimum(EnclosureInputData e, int i) =>
        Axis(e, i) == 0
            ? -e.ExternalWidthCentimeter / 200d + e.WallThicknessCentimeter / 100d
            : Axis(e, i) == 1
                ? e.InnerBottomMeter
                : -e.ExternalDepthCentimeter / 200d +
                  e.FrontThicknessCentimeter / 100d;

    /// <summary>
    /// Inner length along the brace axis in metres, from the origin that Minimum picks: inner width
    /// for axis 0, internal height for axis 1 and internal depth for axis 2.
    /// </summary>
    public static double Span(EnclosureInputData e, int i) =>
        Axis(e, i) == 0
            ? (e.ExternalWidthCentimeter - 2 * e.WallThicknessCentimeter) / 100d
            : Axis(e, i) == 1 ? e.InternalHeightCentimeter / 100d
                : e.InternalDepthCentimeter / 100d;

    /// <summary>
    /// With a 50 cm external width and 2 cm walls, axis 0 gives Minimum −0.23 m and Span 0.46 m, so
    /// a fraction of 0.5 puts the brace at x = 0.
    /// </summary>
    public static double Anchor(EnclosureInputData e, int i) =>
        Minimum(e, i) + DesignLayout.BracePosition(e, i) * Span(e, i);

    /// <summary>Write an anchor (metres) as a fraction of the brace's span.</summary>
    public static void SetAnchor(EnclosureInputData e, int index,
        double position)
    {
        // Every brace's current fraction is copied first, so braces that still use the default
        // from DesignLayout.BracePosition stay where they are once BracePositions is replaced.
        var p = new float[e.BraceCount];
        for (int i = 0; i < p.Length; i++)
            p[i] = DesignLayout.BracePosition(e, i);
        // Inverse of Anchor: in the example above, position 0 gives (0 + 0.23) / 0.46 = 0.5. The
        // fraction is not clamped to 0–1.
        p[index] = (float)((position - Minimum(e, index)) / Span(e, index));
        e.BracePositions = p;
    }

    /// <summary>Rotate a brace to another valid internal axis.</summary>
    public static void Rotate(EnclosureInputData e, int i, string orientation)
    {
        if (Array.IndexOf(Orientations, orientation) < 0)
            throw new InvalidOperationException("Unknown brace orientation.");
        // Enable sizes BraceOrientations, so index i can be written.
        Enable(e);
        // Asking for the current orientation leaves the position unchanged.
        if (Orientation(e, i) == orientation) return;
        e.BraceOrientations[i] = orientation;
        // The old fraction belonged to the old axis, so the brace is recentred at fraction 0.5 of
        // its new span.
        SetAnchor(e, i, Minimum(e, i) + Span(e, i) / 2);
    }

    // ─── Prism from a cross-section ──────────────────────────────────
    public static Solid FromPrism(SpatialPoint[] points, int sides)
    {
        var centre = new SpatialPoint();
        // The centroid of the vertices lies inside any convex prism; it decides which way each
        // plane faces.
        foreach (var p in points) centre = centre + p * (1d / points.Length);

        // Points 0..sides−1 form one cap and sides..2·sides−1 the other, in matching order. Each
        // cap plane uses its first three points and each side face uses i, i+1 and i + sides, so
        // the section must be convex with non-collinear first points.
        var triangles = new List<int[]> { new[] { 0, 1, 2 },
            new[] { sides, sides + 1, sides + 2 } };
        for (int i = 0; i < sides; i++)
            triangles.Add(new[] { i, (i + 1) % sides, i + sides });

        var planes = new List<CabinetEdges.Plane>();
        foreach (var t in triangles)
        {
            var o = points[t[0]];
            var n = CabinetEdges.Unit(CabinetEdges.Cross(
                points[t[1]] + o * -1d, points[t[2]] + o * -1d));
            double d = SpatialPoint.Dot(n, o);
            // When the centre lies on the positive side, the plane is flipped, so every plane
            // keeps the interior at Dot(n, p) ≤ d.
            if (SpatialPoint.Dot(n, centre) > d) { n = n * -1d; d = -d; }
            planes.Add(new CabinetEdges.Plane(n, d));
        }
        return new Solid(planes);
    }

    /// <summary>Brace section coordinates (u, v) and side → world position.</summary>
    static SpatialPoint Point(EnclosureInputData e, int i, double anchor,
        double u, double v, double side)
    {
        // Inner section in metres. The brace is one side-wall thickness thick, and side ±1 puts a
        // point on either face of the slab.
        double width = (e.ExternalWidthCentimeter -
            2 * e.WallThicknessCentimeter) / 100d;
        double height = e.InternalHeightCentimeter / 100d;
        double frontZ = -e.ExternalDepthCentimeter / 200d +
            e.FrontThicknessCentimeter / 100d;
        double thickness = e.WallThicknessCentimeter / 100d;
        // Axis 2: u spans the inner width centred on x = 0, v the inner height up from
        // InnerBottomMeter, and z is the anchor; u = 0.5 gives x = 0.
        if (Axis(e, i) == 2)
            return new SpatialPoint((u - .5) * width,
                e.InnerBottomMeter + v * height,
                anchor + side * thickness / 2);
        if (Axis(e, i) == 0)
        {
            // The depth follows the rear interior wall at each height.
            double y = e.InnerBottomMeter + v * height;
            // u = 0 lies on the front inner face and u = 1 on the rear inner face at height y.
            return new SpatialPoint(anchor + side * thickness / 2, y,
                frontZ + u * (e.RearInteriorZMeter(y) - frontZ));
        }
        // Axis 1: the anchor is the height y, and v runs from the front face to the rear face at
        // that height.
        double x = anchor + side * thickness / 2;
        return new SpatialPoint((u - .5) * width, x,
            frontZ + v * (e.RearInteriorZMeter(x) - frontZ));
    }

    /// <summary>Prism over the section rectangle [u0, u1] × [v0, v1].</summary>
    static Solid Rail(EnclosureInputData e, int i, double anchor,
        double u0, double u1, double v0, double v1)
    {
        // A section narrower than 1e-9 in u or v yields a solid built from no planes instead of a
        // prism.
        if (u1 - u0 < 1e-9 || v1 - v0 < 1e-9)
            return new Solid(new List<CabinetEdges.Plane>());
        var points = new SpatialPoint[8];
        // Corners go around the rectangle in one order, used for both faces as FromPrism requires.
        double[][] c = { new[] { u0, v0 }, new[] { u1, v0 },
                         new[] { u1, v1 }, new[] { u0, v1 } };
        for (int side = 0; side < 2; side++)
            for (int k = 0; k < 4; k++)
                points[side * 4 + k] = Point(e, i, anchor, c[k][0], c[k][1],
                    side == 0 ? -1 : 1);
        return FromPrism(points, 4);
    }

    // ─── Convex subtraction ──────────────────────────────────────────
    /// <summary>A − B for convex solids, preserving exact volume as a list.</summary>
    static List<Solid> Cut(List<Solid> solids, Solid tool)
    {
        var result = new List<Solid>();
        foreach (var piece in solids)
        {
            // Pieces whose boxes do not overlap the tool by more than 1e-9 pass through unchanged.
            if (!piece.Overlaps(tool, -1e-9)) { result.Add(piece); continue; }
            // current is the part of the piece inside every tool plane seen so far. What is still
            // left after the last plane lies inside the tool and is dropped, which is what makes
            // this a subtraction.
            var current = piece;
            foreach (var plane in tool.Planes)
            {
                double smallest = double.MaxValue, largest = double.MinValue;
                foreach (var face in current.Faces)
                    foreach (var p in face.Points)
                    {
                        double d = plane.Distance(p);
                        smallest = Math.Min(smallest, d);
                        largest = Math.Max(largest, d);
                    }
                // If the largest distance is at or below 1e-9, the whole piece lies
                // inside this tool plane, so the plane cuts nothing.
                if (largest <= 1e-9) continue;
                // The remaining part lies wholly outside this plane, and so outside the tool: keep
                // it whole and stop.
                if (smallest >= -1e-9) { result.Add(current); current = null; break; }

                // Keep the part outside this plane and carry the rest on to
                // the next plane of the tool.
                var outside = ClipSolid(current, plane.Reverse());
                // Each split adds at most one convex piece, so one piece becomes at most as many
                // pieces as the tool has planes; slivers under 1e-8 litres are dropped.
                if (outside.Liter > 1e-8) result.Add(outside);
                current = ClipSolid(current, plane);
                // Nothing is left inside the tool, so the remaining tool planes are skipped.
                if (current.Liter < 1e-8) break;
            }
        }
        return result;
    }

    /// <summary>
    /// Keeps the part of the solid on the inner side of the plane. Faces are clipped and kept when
    /// their area exceeds 1e-14 m², and a cap face is cut from a large quad on the plane by all of
    /// the solid's planes. The plane joins the plane list, so later Cut and Intersection calls also
    /// test it.
    /// </summary>
    static Solid ClipSolid(Solid solid, CabinetEdges.Plane plane)
    {
        var faces = new List<CabinetEdges.Face>();
        foreach (var face in solid.Faces)
        {
            var points = CabinetEdges.Clip(face.Points, plane, true);
            if (CabinetEdges.Area(points) > 1e-14)
                faces.Add(new CabinetEdges.Face(points, face.Boundary));
        }
        var cut = CabinetEdges.ClipAll(CabinetEdges.PlaneQuad(plane),
            solid.Planes);
        if (CabinetEdges.Area(cut) > 1e-14)
            faces.Add(new CabinetEdges.Face(cut, plane));
        var planes = new List<CabinetEdges.Plane>(solid.Planes);
        planes.Add(plane);
        return new Solid(planes, faces);
    }

    // ─── Shared-slot cuts: exact prism polygons, not AABBs ────────────
    static List<Solid> SlotTools(EnclosureInputData e, double length)
    {
        var result = new List<Solid>();
        // No tools are made without a shared slot or for a non-positive slot length.
        if (!e.UsesSharedSlot || length <= 0) return result;
        var port = e.PortView(e.SlotMountFace, length);
        var mount = MountFrame.ForSlot(e);
        // Half the port's internal height in metres; each prism spans ±(centre + 1e-5 m), so it
        // reaches just past both faces of the slot.
        double centre = port.InternalHeightCentimeter / 200d;
        // Both the air channels and the slot walls become cutting tools.
        var polygons = SharedSlotGeometry.Channels(port, length, true);
        polygons.AddRange(SharedSlotGeometry.Walls(port, length));
        foreach (var polygon in polygons)
        {
            // Polygons under 1e-12 in area are skipped before triangulation.
            if (SharedSlotGeometry.Area(polygon) < 1e-12) continue;
            List<int> indices;
            try { indices = SlotWallEdges.Triangles(polygon); }
            catch (InvalidOperationException error)
            {
                // A triangulation failure is rethrown with the original as inner exception and a
                // message telling the user what to adjust.
                throw new InvalidOperationException(
                    "The slot bend is too short or its wall edges intersect. "
                    + "Adjust tuning / cabinet depth or reduce slot wall radii "
                    + "before adding this brace.", error);
            }
            // Each triangle becomes a three-sided prism, which is convex even when the polygon is
            // not, so Cut can use it.
            for (int tri = 0; tri < indices.Count; tri += 3)
            {
                var prism = new SpatialPoint[6];
                for (int side = 0; side < 2; side++)
                    for (int k = 0; k < 3; k++)
                    {
                        var q = polygon[indices[tri + k]];
                        prism[side * 3 + k] = mount.Point(q.X,
                            (side == 0 ? -1 : 1) * (centre + .00001), q.Z);
                    }
                result.Add(FromPrism(prism, 3));
            }
        }
        return result;
    }

    static float[] ResizeValues(float[] a, int count, float fallback)
    {
        var r = new float[count];
        for (int i = 0; i < count; i++)
            r[i] = a != null && i < a.Length ? a[i] : fallback;
        return r;
    }

    /// <summary>
    /// Reads with a fallback instead of throwing when the array is null or too short.
    /// </summary>
    static float Value(float[] a, int i, float fallback = 0) =>
        a == null || i >= a.Length ? fallback : a[i];

    /// <summary>
    /// Any NaN or infinite coordinate makes the sum NaN or infinite.
    /// </summary>
    static bool Finite(SpatialPoint p) => !double.IsNaN(p.X + p.Y + p.Z) &&
        !double.IsInfinity(p.X + p.Y + p.Z);

    public static float RodDiameter(EnclosureInputData e, int i) =>
        Value(e.RodDiametersCentimeter, i, 2f);

    /// <summary>
    /// Stored in centimetres, returned in metres.
    /// </summary>
    public static SpatialPoint RodCenter(EnclosureInputData e, int i) =>
        new SpatialPoint(Value(e.RodXCentimeter, i) / 100d,
            Value(e.RodYCentimeter, i) / 100d, Value(e.RodZCentimeter, i) / 100d);

    public static void SetRodCenter(EnclosureInputData e, int i,
        SpatialPoint p)
    {
        // Enable makes sure the rod arrays exist and cover index i before the writes.
        Enable(e);
        // Metres are stored back as centimetres.
        e.RodXCentimeter[i] = (float)(p.X * 100);
        e.RodYCentimeter[i] = (float)(p.Y * 100);
        e.RodZCentimeter[i] = (float)(p.Z * 100);
    }

    /// <summary>Round one coordinate (metres) to a 1 cm grid.</summary>
    public static double SnapPosition(double meters) =>
        Math.Round(meters / PlacementRules.Grid, MidpointRounding.AwayFromZero) * PlacementRules.Grid;

    /// <summary>Remove every brace while preserving the other design settings.</summary>
    public static void Clear(EnclosureInputData e)
    {
        e.BraceCount = 0;
        e.BracePositions = new float[0];
        e.BraceTypes = new string[0];
        e.BraceOrientations = new string[0];
        // Clearing braces also turns corner inserts off.
        e.CornerInserts = false;
        // BraceTypes is now an empty array, so Enabled stays true and Prepare trims backings and
        // rod arrays to zero length.
        Prepare(e);
    }

    /// <summary>
    /// Remove one brace. The braces after it move down one index and keep their type,
    /// orientation, backing, rod values and position.
    /// </summary>
    public static void Remove(EnclosureInputData e, int index)
    {
        // The message counts braces from 1.
        if (index < 0 || index >= e.BraceCount)
            throw new InvalidOperationException("No brace " + (index + 1) + " to remove.");
        // Positions are read through BracePosition first: a brace without a stored fraction
        // would otherwise move, because the default depends on the brace count.
        var positions = new float[e.BraceCount];
        for (int i = 0; i < positions.Length; i++)
            positions[i] = DesignLayout.BracePosition(e, i);
        // Enable sizes every per-brace array to BraceCount before the entry is taken out.
        Enable(e);
        e.BracePositions = Without(positions, index);
        e.BraceTypes = Without(e.BraceTypes, index);
        e.BraceOrientations = Without(e.BraceOrientations, index);
        e.BraceBackings = Without(e.BraceBackings, index);
        e.RodDiametersCentimeter = Without(e.RodDiametersCentimeter, index);
        e.RodXCentimeter = Without(e.RodXCentimeter, index);
        e.RodYCentimeter = Without(e.RodYCentimeter, index);
        e.RodZCentimeter = Without(e.RodZCentimeter, index);
        // BraceCount drops last, so every array already has the new length when the count matches
        // it.
        e.BraceCount--;
    }

    static T[] Without<T>(T[] a, int index)
    {
        // Needs a non-null array and an index in range: from length 5 without index 1 it keeps
        // element 0, then elements 2–4.
        var r = new T[a.Length - 1];
        Array.Copy(a, r, index);
        Array.Copy(a, index + 1, r, index, a.Length - index - 1);
        return r;
    }

    static bool RodSectionFits(EnclosureInputData e, int i)
    {
        var point = RodCenter(e, i);
        double radius = RodDiameter(e, i) / 200d;
        int axis = Axis(e, i);
        // Only walls parallel to the rod axis can touch its side. Each such wall must keep the
        // centre at least one radius inside, within 1e-7 m.
        foreach (var plane in CabinetEdges.Get(e).Inner)
        {
            double normal = axis == 0 ? plane.N.X : axis == 1 ? plane.N.Y :
                plane.N.Z;
            if (Math.Abs(normal) < 1e-8 &&
                plane.Distance(point) + radius > 1e-7) return false;
        }
        return true;
    }

    static Solid Rod(EnclosureInputData e, int i)
    {
        var point = RodCenter(e, i);
        int axis = Axis(e, i);
        double radius = RodDiameter(e, i) / 200d;
        // The inner cabinet planes cap the rod where it meets the walls.
        var planes = new List<CabinetEdges.Plane>(CabinetEdges.Get(e).Inner);
        // When the section crosses a side wall, the side planes are dropped, so only the rod's own
        // planes and the end walls bound it.
        if (!RodSectionFits(e, i))
            planes.RemoveAll(plane => Math.Abs(axis == 0 ? plane.N.X :
                axis == 1 ? plane.N.Y : plane.N.Z) < 1e-8);
        const int N = 64;
        // The rod is a convex polyhedral cylinder, not an AABB.
        for (int k = 0; k < N; k++)
        {
            // Plane k touches the circle at angle a, so the 64 planes circumscribe it; the section
            // area is 64·tan(π/64)/π ≈ 1.0008 times the circle's.
            double a = 2 * Math.PI * k / N;
            double cos = Math.Cos(a), sin = Math.Sin(a);
            var u = axis == 0 ? new SpatialPoint(0, cos, sin) :
                axis == 1 ? new SpatialPoint(cos, 0, sin) :
                new SpatialPoint(cos, sin, 0);
            planes.Add(new CabinetEdges.Plane(u,
                SpatialPoint.Dot(u, point) + radius));
        }
        return new Solid(planes);
    }

    public static List<Solid> BuildOne(EnclosureInputData e, int i,
        double length, double? position = null)
    {
        if (Type(e, i) == "Rod")
        {
            var rod = Rod(e, i);
            // A rod with no measurable volume builds no pieces.
            return rod.Liter > 1e-8 ? new List<Solid> { rod } : new List<Solid>();
        }

        // An explicit position overrides the stored anchor.
        double anchor = position ?? Anchor(e, i);
        // A square opening that keeps f of the section has side √f, leaving (1 − √f)/2 on each
        // side: 64 % gives √0.64 = 0.8 and inset 0.1.
        double inset = (1 - Math.Sqrt(e.BraceOpenAreaPercent / 100d)) / 2;
        // Two full-height side rails plus bottom and top rails between them, so the four pieces do
        // not overlap and their volumes add.
        var segments = Type(e, i) != "Open window" ? new List<Solid> {
            Rail(e, i, anchor, 0, inset, 0, 1),
            Rail(e, i, anchor, 1 - inset, 1, 0, 1),
            Rail(e, i, anchor, inset, 1 - inset, 0, inset),
            Rail(e, i, anchor, inset, 1 - inset, 1 - inset, 1)
        }
        : OpenWindow(e, i, anchor, inset);
        if (Type(e, i) == "Cross window" && inset < .499999999)
        {
            // Rectangular brace: one horizontal and one vertical centre strut.
            double t = Math.Min(inset, 1 - 2 * inset);
            // Strut width is the smaller of inset and the opening width: inset 0.1 gives t = 0.1,
            // low 0.45 and high 0.55.
            double low = .5 - t / 2, high = .5 + t / 2;
            // The vertical strut spans the opening, and the horizontal strut is split into two
            // halves on either side of it, so no pieces overlap.
            segments.Add(Rail(e, i, anchor, low, high, inset, 1 - inset));
            segments.Add(Rail(e, i, anchor, inset, low, low, high));
            segments.Add(Rail(e, i, anchor, high, 1 - inset, low, high));
        }
        // Near-empty pieces, such as degenerate rails, are removed before any cut.
        segments.RemoveAll(s => s.Liter < 1e-8);

        // Every penetration is removed before reporting brace or box volume.
        foreach (var tool in SlotTools(e, length)) segments = Cut(segments, tool);
        // Relief runs after the slot cuts, on the pieces that are left.
        if (HasComponentRelief(e, i))
            segments = ComponentRelief(e, i, anchor, length, segments);
        return segments;
    }

    /// <summary>True whenever a cut-out can split the brace into separate pieces.</summary>
    public static bool HasComponentRelief(EnclosureInputData e, int i) =>
        e.BraceProject != null && Type(e, i) == "Open window";

    /// <summary>True when any brace may need a split relief cut.</summary>
    static bool HasRelief(EnclosureInputData e)
    {
        // True as soon as one brace qualifies.
        for (int k = 0; k < e.BraceCount; k++)
            if (HasComponentRelief(e, k)) return true;
        return false;
    }

    /// <summary>Relief may split a brace, but never into floating fragments.</summary>
    public static bool UsableRelief(List<Solid> pieces)
    {
        // No pieces means the relief removed the whole brace.
        if (pieces.Count == 0) return false;
        // Breadth-first walk from piece 0; two pieces are linked when they overlap or lie within
        // 1e-6 m of each other.
        var seen = new HashSet<int> { 0 };
        var queue = new Queue<int>();
        queue.Enqueue(0);
        while (queue.Count > 0)
        {
            int current = queue.Dequeue();
            for (int other = 0; other < pieces.Count; other++)
                if (!seen.Contains(other) &&
                    pieces[current].Overlaps(pieces[other], 1e-6) &&
                    Intersects(pieces[current], pieces[other], 1e-6))
                {
                    seen.Add(other);
                    queue.Enqueue(other);
                }
        }
        // Usable only when every piece was reached from piece 0.
        return seen.Count == pieces.Count;
    }

    /// <summary>Stable fingerprint of selected loudspeaker and port placements.</summary>
    public static string ComponentKey(EnclosureInputData e)
    {
        // Without relief, component placement cannot change the braces, so the key is empty.
        if (!HasRelief(e)) return "";
        var project = e.BraceProject;
        var key = new System.Text.StringBuilder();
        // Every public field of the driver data goes into the key through the invariant culture.
        foreach (var field in typeof(DriverInputData).GetFields())
            key.Append('|').Append(Convert.ToString(field.GetValue(project
                .Driver), CultureInfo.InvariantCulture));
        // Face, X, Y in round-trip "R" format and the inverted flag of each driver and port
        // placement; null lists add nothing.
        foreach (var placements in new[] { project.DriverPlacements,
            project.PortPlacements })
            foreach (var p in placements ?? new PlacementData[0])
                key.Append('|').Append(p.Face).Append(':')
                    .Append(p.X.ToString("R", CultureInfo.InvariantCulture))
                    .Append(':')
                    .Append(p.Y.ToString("R", CultureInfo.InvariantCulture))
                    .Append(':').Append(p.Inverted);
        return key.ToString();
    }

    static List<Solid> ComponentRelief(EnclosureInputData e, int index,
        double anchor, double length, List<Solid> solids)
    {
        // Clearance and half brace thickness, both in metres.
        double gap = e.BraceReliefClearanceCentimeter / 100d;
        double half = e.WallThicknessCentimeter / 200d;
        bool horizontal = Axis(e, index) == 1;
        bool transverse = Axis(e, index) == 2;
        // Maps a point into the brace plane, keeping its two in-plane coordinates in Y and Z with
        // X zeroed; World puts them back, with along as the coordinate across the brace.
        SpatialPoint Project(SpatialPoint point) => transverse ?
            new SpatialPoint(0, point.X, point.Y) :
            new SpatialPoint(0, horizontal ? point.X : point.Y, point.Z);
        SpatialPoint World(double along, SpatialPoint planar) =>
            transverse ? new SpatialPoint(planar.Y, planar.Z, along) :
            horizontal ? new SpatialPoint(planar.Y, along, planar.Z) :
            new SpatialPoint(along, planar.Y, planar.Z);
        // Unit normal of the brace slab along its axis.
        var normal = transverse ? new SpatialPoint(0, 0, 1) :
            horizontal ? new SpatialPoint(0, 1, 0) : new SpatialPoint(1, 0, 0);
        // The box is padded by the clearance in every direction, so obstacles just beyond the
        // inner section still count.
        double half_width = (horizontal || transverse
            ? e.ExternalWidthCentimeter - 2 * e.WallThicknessCentimeter
            : e.InternalHeightCentimeter) / 200d + gap;
        double half_depth = e.ExternalDepthCentimeter / 200d + gap;
        double half_height = e.InternalHeightCentimeter / 200d + gap;
        // A box around the brace slab, anchor ± (half + gap) along the axis and covering the inner
        // section, passed to PlacementRules.BraceObstacles.
        var bar = transverse
            ? Box(-half_width, half_width, e.InnerCenterYMeter - half_height,
                e.InnerCenterYMeter + half_height, anchor - half - gap,
                anchor + half + gap)
            : horizontal ? Box(-half_width, half_width, anchor - half - gap,
                anchor + half + gap, -half_depth, half_depth)
            : Box(anchor - half - gap, anchor + half + gap,
                e.InnerCenterYMeter - half_width,
                e.InnerCenterYMeter + half_width, -half_depth, half_depth);

        // Silhouette keys already cut for this brace.
        var cut_keys = new HashSet<string>();
        foreach (var obstacle in PlacementRules.BraceObstacles(e, length,
            bar, HasWooferRelief(e, index), HasPortRelief(e, index),
            horizontal))
        {
            // Trims the obstacle to the slab anchor ± (half + gap), leaving only the part that the
            // brace would hit.
            var raw = ClipSolid(ClipSolid(obstacle,
                new CabinetEdges.Plane(normal, anchor + half + gap)),
                new CabinetEdges.Plane(normal * -1, -anchor + half + gap));
            // Obstacles that do not reach the slab are skipped.
            if (raw.Liter < 1e-10) continue;

            var points = new List<SpatialPoint>();
            foreach (var face in raw.Faces)
                foreach (var p in face.Points)
                {
                    var h = Project(p);
                    // In-plane points closer than 1e-8 m are merged.
                    if (!points.Exists(q => Math.Abs(h.Y - q.Y) < 1e-8 &&
                        Math.Abs(h.Z - q.Z) < 1e-8)) points.Add(h);
                }
            // Sorted by Y, then Z, as the monotone-chain hull below requires.
            points.Sort((p, q) => p.Y == q.Y ? p.Z.CompareTo(q.Z) :
                p.Y.CompareTo(q.Y));
            // Two-dimensional cross product in the Y–Z plane; positive means a left turn from a→b
            // to a→c.
            double Cross(SpatialPoint a, SpatialPoint b, SpatialPoint c) =>
                (b.Y - a.Y) * (c.Z - a.Z) - (b.Z - a.Z) * (c.Y - a.Y);
            // Lower chain: points that do not turn left by more than 1e-12 are popped, so
            // collinear points are dropped.
            var lower = new List<SpatialPoint>();
            foreach (var p in points)
            {
                while (lower.Count >= 2 && Cross(lower[lower.Count - 2],
                    lower[lower.Count - 1], p) <= 1e-12)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            int lowerCount = lower.Count;
            // Upper chain, walking back; it never pops below the lower chain's length.
            for (int i = points.Count - 2; i >= 0; i--)
            {
                var p = points[i];
                while (lower.Count > lowerCount && Cross(lower[lower.Count - 2],
                    lower[lower.Count - 1], p) <= 1e-12)
                    lower.RemoveAt(lower.Count - 1);
                lower.Add(p);
            }
            // The last point repeats the first, so it is removed, leaving a counter-clockwise
            // convex hull.
            if (lower.Count > 0) lower.RemoveAt(lower.Count - 1);
            // Fewer than three hull points enclose no area, so nothing is cut.
            if (lower.Count < 3) continue;

            // Offset the component's silhouette by the clearance, so the cut
            // leaves the requested gap between brace and component.
            var prism = new SpatialPoint[lower.Count * 2];
            // Rounded corner coordinates to seven decimals form the key for this silhouette.
            var clip_key = new System.Text.StringBuilder();
            for (int i = 0; i < lower.Count; i++)
            {
                var p = lower[i];
                var previous = lower[(i + lower.Count - 1) % lower.Count];
                var next = lower[(i + 1) % lower.Count];
                // With the hull counter-clockwise, the edge normal (dz, −dy) points outward.
                var outward_previous = CabinetEdges.Unit(new SpatialPoint(
                    0, p.Z - previous.Z, previous.Y - p.Y));
                var outward_next = CabinetEdges.Unit(new SpatialPoint(0,
                    next.Z - p.Z, p.Y - next.Y));
                // Offset the two tangent planes directly, so every corner of
                // the prism is exactly `gap` from them (not merely bisector).
                var offset = (outward_previous + outward_next) *
                    (gap / (1 + SpatialPoint.Dot(outward_previous,
                        outward_next)));
                // Dot(offset, n) = gap for both edge normals; at a right-angle corner Dot is 0, so
                // the offset is (n1 + n2)·gap, √2·gap long.
                var paddedPoint = p + offset;
                // The prism reaches 1e-5 m past both brace faces, so no skin is left on the slab.
                prism[i] = World(anchor - half - 1e-5, paddedPoint);
                prism[i + lower.Count] = World(anchor + half + 1e-5,
                    paddedPoint);
                clip_key.Append(Math.Round(paddedPoint.Y, 7))
                    .Append(':').Append(Math.Round(paddedPoint.Z, 7))
                    .Append('|');
            }
            // Two loudspeakers (or two ports) may produce an identical
            // silhouette. Identical cuts are applied once.
            if (cut_keys.Add(clip_key.ToString()))
                solids = Cut(solids, FromPrism(prism, lower.Count));
        }
        return solids;
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||: sealed cabinets always qualify, bass-reflex only with a
    /// circular or aero port, and any other kind never does.
    /// </summary>
    public static bool OpenBracesAllowed(EnclosureInputData e) =>
        e.Kind == "sealed" || e.Kind == "bass-reflex" &&
        (e.PortShape == "circular" || e.PortShape == "aero");

    /// <summary>Width of the rail left around an open window, kept below
    /// half of the smallest inner dimension.</summary>
    public static double OpenRailWidthMeter(EnclosureInputData e, int i)
    {
        // Inner width, height and depth in metres.
        double width = (e.ExternalWidthCentimeter - 2 * e.WallThicknessCentimeter) / 100d;
        double height = e.InternalHeightCentimeter / 100d;
        double depth = e.InternalDepthCentimeter / 100d;
        // With section 0.46 m and 64 % open, the first term is 0.46·0.2/2 = 0.046 m. The second
        // caps the strip at half the smallest of section and depth minus 1 mm.
        double section = Math.Min(width, height);
        return Math.Min(section * (1 - Math.Sqrt(e.BraceOpenAreaPercent / 100d)) / 2,
            Math.Min(section, depth) / 2 - .001);
    }

    static List<Solid> OpenWindow(EnclosureInputData e, int i, double anchor,
        double inset)
    {
        bool horizontal = Axis(e, i) == 1;
        // Section extents in the brace's (u, v) coordinates: width × depth for axis 1, width ×
        // height when bottom-backed, else depth × height for axis 0.
        double w = horizontal || BottomBacked(e, i)
            ? (e.ExternalWidthCentimeter - 2 * e.WallThicknessCentimeter) / 100d
            : e.InternalDepthCentimeter / 100d;
        double h = horizontal ? e.InternalDepthCentimeter / 100d
            : e.InternalHeightCentimeter / 100d;
        // Open braces leave only a strip of rail width around the perimeter.
        double strip = OpenRailWidthMeter(e, i);
        // An edge at −0.2 or 1.2 puts the opening past that side of the slab, so the rail there is
        // removed. For axis 1 and axis 0 that side is v = 0 or u = 0, the front inner face.
        double x0 = horizontal ? strip / w : -.2;
        double x1 = 1 - strip / w;
        double y0 = horizontal ? -.2 : strip / h;
        double y1 = 1 - strip / h;
        // A bottom-backed brace keeps side and bottom rails and opens past the top.
        if (BottomBacked(e, i))
        {
            x0 = strip / w; x1 = 1 - strip / w;
            y0 = strip / h; y1 = 1.2;
        }
        // The corner radius is at most 5.5 cm and at most 16 % of the shorter opening side; rx and
        // ry are that radius in section fractions.
        double radius = Math.Min(.055, Math.Min((x1 - x0) * w, (y1 - y0) * h) * .16);
        double rx = radius / w, ry = radius / h;
        // Each rounded corner is a quarter ellipse of eleven points.
        var loop = new List<double[]>();
        for (int corner = 0; corner < 4; corner++)
        {
            // Corners run counter-clockwise from the upper right, each sweeping 90° in nine-degree
            // steps, so the loop has 44 points.
            double cx = corner == 0 || corner == 3 ? x1 - rx : x0 + rx;
            double cy = corner < 2 ? y1 - ry : y0 + ry;
            for (int step = 0; step <= 10; step++)
            {
                double angle = (corner * 90 + step * 9) * Math.PI / 180;
                loop.Add(new[] { cx + rx * Math.Cos(angle),
                                 cy + ry * Math.Sin(angle) });
            }
        }
        // The opening prism is twice the brace thickness so it cuts through.
        var prism = new SpatialPoint[loop.Count * 2];
        // Side ±2 puts the cap faces a full thickness away from the slab centre, well past both
        // faces.
        for (int side = 0; side < 2; side++)
            for (int k = 0; k < loop.Count; k++)
                prism[side * loop.Count + k] = Point(e, i, anchor,
                    loop[k][0], loop[k][1], side == 0 ? -2 : 2);
        // The full slab minus the rounded opening; Cut returns the convex pieces around the hole.
        return Cut(new List<Solid> { Rail(e, i, anchor, 0, 1, 0, 1) },
            FromPrism(prism, loop.Count));
    }

    // ─── Whole-design build (cached, shared-slot aware) ──────────────
    public static List<Solid>[] Build(EnclosureInputData e, double length)
    {
        // When neither a slot nor a relief reads the length, it is set to zero, so a change in
        // length alone hits the cache.
        if (!e.UsesSharedSlot && !HasRelief(e)) length = 0;
        float[] cabinet =
        {
            e.ExternalWidthCentimeter, e.ExternalHeightCentimeter,
            e.ExternalDepthCentimeter, e.WallThicknessCentimeter,
            e.FrontThicknessCentimeter, e.TopThicknessCentimeter,
            e.RearTopInsetCentimeter, e.BraceOpenAreaPercent,
            e.SlotWidthCentimeter, e.SlotHeightCentimeter,
            e.SlotInnerRadiusCentimeter
        };
        // Each value is written in invariant round-trip form, so the key changes whenever a value
        // that affects the solids changes.
        var key = ComponentKey(e) + "|clearance" +
            e.BraceReliefClearanceCentimeter.ToString("R", CultureInfo.InvariantCulture) +
            "|" + e.BraceCount + "|" + e.Kind + "|" + e.PortShape +
            "|" + e.SlotLayout + "|" + e.SlotMountFace + "|" +
            e.HorizontalSlot + "|" + length
                .ToString("R", CultureInfo.InvariantCulture);
        foreach (var r in e.SlotMouthRadiiMeter ?? new float[0]) key += "|m" + r
            .ToString("R", CultureInfo.InvariantCulture);
        foreach (var f in cabinet) key += "|" + f.ToString("R", CultureInfo.InvariantCulture);
        foreach (var r in e.SlotWallRadiiMeter ?? new float[0]) key += "|s" + r
            .ToString("R", CultureInfo.InvariantCulture);
        for (int i = 0; i < e.BraceCount; i++)
            key += "|" + Type(e, i) + "|" + Orientation(e, i) + "|" +
                Backing(e, i) + "|" + DesignLayout.BracePosition(e, i)
                    .ToString("R", CultureInfo.InvariantCulture);
        foreach (var a in new[] { e.RodDiametersCentimeter, e.RodXCentimeter,
            e.RodYCentimeter, e.RodZCentimeter, e.EdgeRadiiMeter })
            foreach (var v in a ?? new float[0]) key += "|r" + v
                .ToString("R", CultureInfo.InvariantCulture);
        // With relief, every public field of the input is added too, because the obstacles may
        // depend on any of them.
        if (HasRelief(e))
            foreach (var field in typeof(EnclosureInputData).GetFields())
            {
                var value = field.GetValue(e);
                if (value is Array list)
                    foreach (var x in list) key += "|" + Convert
                        .ToString(x, CultureInfo.InvariantCulture);
                else key += "|" + Convert.ToString(value,
                    CultureInfo.InvariantCulture);
            }
        // The cached array is returned as the same instance, so every caller on this thread shares
        // it.
        if (key == _key && _cache != null) return _cache;
        var config = new List<Solid>[e.BraceCount];
        // A new array is built and stored only when the key has changed.
        for (int i = 0; i < config.Length; i++) config[i] = BuildOne(e, i, length);
        _key = key; _cache = config;
        return config;
    }

    public static double VolumeLiter(EnclosureInputData e, double length)
    {
        var config = Build(e, length);
        // Build has just set _key, so a matching _volumeKey means this total is still current.
        if (_volumeKey == _key) return _volume;
        double volume = 0;
        // Pieces within one brace come from Cut and do not overlap, so their volumes add.
        foreach (var b in config) foreach (var s in b) volume += s.Liter;

        // Open braces on different axes cross; count that region once.
        for (int a = 0; a < config.Length; a++)
            for (int b = a + 1; b < config.Length; b++)
            {
                // Only open windows on different axes are treated as crossing; all other pairs are
                // summed as they are.
                if (Type(e, a) != "Open window" ||
                    Type(e, b) != "Open window" || Axis(e, a) == Axis(e, b))
                    continue;
                // Each piece pair's common volume was counted twice, so it is subtracted once.
                foreach (var left in config[a]) foreach (var right in config[b])
                        if (left.Overlaps(right, -1e-9))
                            volume -= IntersectionLiter(left, right);
            }

        // A third open composition can overlap either pair in the same
        // region. Count its exact three-way intersection once, never three
        // times: inclusion-exclusion needs pair-only and triple-only terms.
        for (int a = 0; a < config.Length; a++)
                for (int b = a + 1; b < config.Length; b++)
                    for (int c = b + 1; c < config.Length; c++)
                    {
                // With only three axes, each triple holds one open window per axis.
                if (Type(e, a) != "Open window" ||
                    Type(e, b) != "Open window" ||
                    Type(e, c) != "Open window" ||
                    Axis(e, a) == Axis(e, b) || Axis(e, a) == Axis(e, c) ||
                    Axis(e, b) == Axis(e, c)) continue;
                foreach (var first in config[a]) foreach (var second in config[b])
                            {
                                if (!first.Overlaps(second, -1e-9)) continue;
                                // Each pair region is clipped by the third piece; the triple part
                                // was added three times and subtracted three times above, so
                                // adding it once counts it once.
                                var pair = Intersection(first, second);
                                if (pair == null) continue;
                                foreach (var third in config[c])
                                    if (pair.Overlaps(third, -1e-9))
                                        volume += IntersectionLiter(pair, third);
                            }
                    }
        _volumeKey = _key;
        // Negative totals are clamped to zero.
        _volume = Math.Max(0, volume);
        return _volume;
    }

    /// <summary>
    /// Zero when the solids do not meet.
    /// </summary>
    static double IntersectionLiter(Solid a, Solid b) =>
        Intersection(a, b)?.Liter ?? 0;

    static Solid Intersection(Solid a, Solid b)
    {
        var current = a;
        foreach (var plane in b.Planes)
        {
            double smallest = double.MaxValue, largest = double.MinValue;
            foreach (var face in current.Faces)
                foreach (var p in face.Points)
                {
                    double d = plane.Distance(p);
                    smallest = Math.Min(smallest, d);
                    largest = Math.Max(largest, d);
                }
            // Every vertex lies on the outer side of a plane of b, so a and b share no volume.
            if (smallest >= -1e-9) return null;
            // a lies wholly inside this plane, so there is nothing to clip.
            if (largest <= 1e-9) continue;
            current = ClipSolid(current, plane);
            // Intersections under 1e-9 litres count as none.
            if (current.Liter < 1e-9) return null;
        }
        return current;
    }

    public static bool InsideCabinet(EnclosureInputData e, Solid solid)
    {
        // Every vertex must lie inside every inner cabinet plane, with a 1e-6 m tolerance.
        foreach (var face in solid.Faces)
            foreach (var p in face.Points)
                foreach (var plane in CabinetEdges.Get(e).Inner)
                    if (plane.Distance(p) > 1e-6) return false;
        return true;
    }

    public static bool Intersects(Solid a, Solid b, double gap = 0)
    {
        // Boxes that do not overlap within gap cannot intersect.
        if (!a.Overlaps(b, gap)) return false;
        // Face planes of each solid are tried as separating planes: when every vertex of the other
        // solid lies at least gap − 1e-8 outside one, the solids are apart.
        foreach (var pair in new[] { new[] { a, b }, new[] { b, a } })
            foreach (var plane in pair[0].Planes)
            {
                bool separated = true;
                foreach (var face in pair[1].Faces)
                    foreach (var p in face.Points)
                        if (plane.Distance(p) < gap - 1e-8)
                            separated = false;
                if (separated) return false;
            }

        // SAT for candidate convex bodies (brace components or minimum boxes).
        var va = Vertices(a); var vb = Vertices(b);
        var da = Directions(a); var db = Directions(b);
        // Edge-pair axes finish the separating-axis test; parallel edge pairs give a zero cross
        // product and are skipped.
        foreach (var ea in da) foreach (var eb in db)
            {
                var axis = CabinetEdges.Cross(ea, eb);
                if (CabinetEdges.Length(axis) < 1e-8) continue;
                axis = CabinetEdges.Unit(axis);
                double amin = double.MaxValue, amax = double.MinValue;
                double bmin = double.MaxValue, bmax = double.MinValue;
                foreach (var p in va) { double d = SpatialPoint.Dot(axis, p);
                    amin = Math.Min(amin, d); amax = Math.Max(amax, d); }
                foreach (var p in vb) { double d = SpatialPoint.Dot(axis, p);
                    bmin = Math.Min(bmin, d); bmax = Math.Max(bmax, d); }
                // Projections that are gap or more apart on an axis separate the solids; only when
                // no axis separates them do they count as intersecting.
                if (amax <= bmin - gap + 1e-8 || bmax <= amin - gap + 1e-8) return false;
            }
        return true;
    }

    static List<SpatialPoint> Vertices(Solid s)
    {
        var result = new List<SpatialPoint>();
        // Vertices closer than 1e-8 m are merged, because faces share corners.
        foreach (var face in s.Faces) foreach (var p in face.Points)
                if (!result.Exists(v => CabinetEdges.Length(v + p * -1d) < 1e-8))
                    result.Add(p);
        return result;
    }
    static List<SpatialPoint> Directions(Solid s)
    {
        var result = new List<SpatialPoint>();
        foreach (var face in s.Faces)
            for (int i = 0; i < face.Points.Count; i++)
            {
                var d = CabinetEdges.Unit(face.Points[(i + 1) % face.Points.Count]
                    + face.Points[i] * -1d);
                // Directions are kept up to sign, so an edge and its reverse count once.
                if (!result.Exists(v => Math.Abs(SpatialPoint.Dot(v, d))
                    > .99999999)) result.Add(d);
            }
        return result;
    }

    // ─── Axis-aligned box ─────────────────────────────────────────────
    public static Solid Box(double x0, double x1, double y0, double y1,
        double z0, double z1)
    {
        // x0..x1, y0..y1 and z0..z1 in metres; each plane keeps the side at or below its offset,
        // so (−1, 0, 0) with −x0 keeps x ≥ x0.
        return new Solid(new List<CabinetEdges.Plane>
        {
            new CabinetEdges.Plane(new SpatialPoint(1, 0, 0), x1),
            new CabinetEdges.Plane(new SpatialPoint(-1, 0, 0), -x0),
            new CabinetEdges.Plane(new SpatialPoint(0, 1, 0), y1),
            new CabinetEdges.Plane(new SpatialPoint(0, -1, 0), -y0),
            new CabinetEdges.Plane(new SpatialPoint(0, 0, 1), z1),
            new CabinetEdges.Plane(new SpatialPoint(0, 0, -1), -z0)
        });
    }
}
}
