/*
 * Supplies per-point lighting normals for the rounded outer shell, keyed by each edge or blend
 * plane, without moving any vertices. Build creates a memoized normal function for every plane
 * that has an edge index or a blend core. UniformFillet and ExteriorJunctions take such a map and
 * overwrite those entries with closed-form normals: UniformFillet for a box rounded by one radius,
 * ExteriorJunctions for front, rear and vertical-edge radii. ExteriorJunctions keeps the function
 * it replaces and falls back to it where its own formula does not apply, so the result depends on
 * what the map held before it ran.
 */
namespace SubwooferPhysics.UnityDemo {
    using System;
    using System.Collections.Generic;
    using SubwooferPhysics.Contracts;
    /// <summary>Exact lighting normals for exterior blends; drawing geometry is unchanged.</summary>
    internal static class ShellSurfaceNormals {
        /// <summary>
        /// Keys are compared by list instance, so only the very same face list hits the cache.
        /// Build clears the cache when it already holds two lists, so it never holds more than two.
        /// </summary>
        private static readonly Dictionary<List<CabinetEdges.Face>, Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>>> Fields = new();
        internal static void UniformFillet(Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> normals, List<CabinetEdges.Face> faces, SpatialPoint min, SpatialPoint max, double radius) {
            // lo and hi bound the inner box left after insetting every side by radius; the rounded
            // shell is that box grown by radius in all directions.
            SpatialPoint lo = min + new SpatialPoint(radius, radius, radius), hi = max + new SpatialPoint(-radius, -radius, -radius);
            foreach (CabinetEdges.Face face in faces) {
                if (face.Boundary.Edge >= 0 || face.Boundary.BlendCore != null) {
                    SpatialPoint fallback = face.Boundary.N;
                    normals[face.Boundary] = p => {
                        // Clamping p into the inner box gives its nearest core point, so p minus
                        // core points straight out of the surface. Example: with hi.X 0.48 and p
                        // (0.5, 0.1, 0) inside the other bounds, core is (0.48, 0.1, 0) and the
                        // normal is (1, 0, 0).
                        SpatialPoint core = new(Math.Max(lo.X, Math.Min(hi.X, p.X)), Math.Max(lo.Y, Math.Min(hi.Y, p.Y)), Math.Max(lo.Z, Math.Min(hi.Z, p.Z)));
                        SpatialPoint d = p + core * -1D;
                        // A point inside or on the inner box gives a zero offset, and the plane's
                        // stored normal is used instead.
                        return SpatialPoint.Dot(d, d) > 1e-20 ? CabinetEdges.Unit(d) : fallback;
                    };
                }
            }
        }
        internal static void ExteriorJunctions(Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> normals, List<CabinetEdges.Face> faces, EnclosureInputData e){
            if (e.HasRearSlant || e.EdgeRadiiMeter == null) return;
            // Applies only when all four front radii (indices 0–3) agree and all four rear radii
            // (4–7) agree within 1e-7; otherwise the map is left unchanged.
            float[] radii = e.EdgeRadiiMeter; for (int i = 1; i < 4; i++) if (Math.Abs(radii[i] - radii[0]) > 1e-7) return; for (int i = 5; i < 8; i++) if (Math.Abs(radii[i] - radii[4]) > 1e-7) return;
            if (radii[0] <= 0f && radii[4] <= 0f) return;
            // Half extents in metres: centimetres divided by 100, then by 2.
            double hx=e.ExternalWidthCentimeter/200d,hy=e.ExternalHeightCentimeter/200d,hz=e.ExternalDepthCentimeter/200d;
            foreach (CabinetEdges.Face face in faces) if (face.Boundary.Edge >= 0 || face.Boundary.BlendCore != null) {
                SpatialPoint fallback=face.Boundary.N;Func<SpatialPoint,SpatialPoint> previous;normals.TryGetValue(face.Boundary,out previous);
                normals[face.Boundary]=p=>{
                    // Points on a flat face take that face's axis normal, tested Z, then X, then
                    // Y, so a point on two faces gets the first match.
                    if(hz-Math.Abs(p.Z)<1e-7) return new SpatialPoint(0,0,Math.Sign(p.Z));
                    if(hx-Math.Abs(p.X)<1e-7) return new SpatialPoint(Math.Sign(p.X),0,0);
                    if(hy-Math.Abs(p.Y)<1e-7) return new SpatialPoint(0,Math.Sign(p.Y),0);
                    // radius is the front (negative Z) or rear radius. g picks the vertical-edge
                    // radius at indices 8–11 by X/Y quadrant; for example, negative X with
                    // negative Y reads index 9.
                    float radius=p.Z<0?radii[0]:radii[4]; int g=p.X<0?(p.Y<0?9:8):(p.Y<0?11:10);
                    // When the vertical-edge radius is smaller than the front/rear radius, or
                    // radius is zero, the earlier function or the plane normal answers.
                    if(radius<=0||radii[g]<radius){return previous==null?fallback:previous(p);} float ex=radii[g]-radius;
                    // The core cross-section is a rectangle inset by radius whose corners are
                    // rounded with ex around (rx, ry), which lie radii[g] inside the half extents;
                    // cx and cy clamp abs(p) to it. Example: hx 0.6, radius 0.02 and radii[g] 0.05
                    // give ex 0.03 and rx 0.55.
                    double ax=Math.Abs(p.X),ay=Math.Abs(p.Y),rx=hx-radius-ex,ry=hy-radius-ex,cx=Math.Min(ax,hx-radius),cy=Math.Min(ay,hy-radius);
                    // In the corner zone, points farther than ex from the corner centre are pulled
                    // onto that circle. For example, dx 0.03 and dy 0.04 give len 0.05, and ex
                    // 0.03 scales them by 0.6.
                    if(ax>rx&&ay>ry){double dx=ax-rx,dy=ay-ry,len=Math.Sqrt(dx*dx+dy*dy);if(len>ex){cx=rx+dx*ex/len;cy=ry+dy*ex/len;}}
                    // The core's Z range is the depth inset by the front and rear radii; p minus
                    // this 3D core point gives the outward direction.
                    double cz=Math.Max(-hz+radii[0],Math.Min(hz-radii[4],p.Z));SpatialPoint core=new(p.X-Math.Sign(p.X)*cx,p.Y-Math.Sign(p.Y)*cy,p.Z-cz);
                    return SpatialPoint.Dot(core,core)>1e-20?CabinetEdges.Unit(core):fallback;
                };
            }
        }

        /// <summary>
        /// Returns the stored map for this exact list; otherwise it builds one whose functions
        /// memoize results per plane and quantized point.
        /// </summary>
        internal static Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> Build(List<CabinetEdges.Face> faces) {
            if (Fields.TryGetValue(faces, out Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> cached)) return cached;
            if (Fields.Count >= 2) Fields.Clear();
            Dictionary<(CabinetEdges.Plane, (long, long, long)), SpatialPoint> cache = new();
            // Blend results are keyed by the BlendCore list, so every plane sharing that core
            // returns one normal at a shared point.
            Dictionary<(List<CabinetEdges.Face>, (long, long, long)), SpatialPoint> blends = new();
            SpatialPoint Normal(CabinetEdges.Plane plane, SpatialPoint p) {
                if(plane.BlendCore!=null){var blend=(plane.BlendCore,Quantize(p));
                    if(!blends.TryGetValue(blend,out SpatialPoint hit)){hit=CabinetEdges.BlendNormal(plane,p);blends[blend]=hit;}return hit;
                }
                if (plane.Edge < 0) return plane.N;
                // For a straight edge, the normal is the offset from the edge centre with one axis
                // dropped. Face indices 0–1 contribute Z, 2–3 X, and 4–5 Y, so an edge between
                // faces 0 and 2 keeps X and Z and zeroes Y.
                SpatialPoint delta = p + plane.Center * -1D;
                int a = CabinetEdges.Faces[plane.Edge,0], b = CabinetEdges.Faces[plane.Edge,1];
                bool topBottom = a < 2 || b < 2, frontRear = a >= 4 || b >= 4;
                return CabinetEdges.Unit(new((a==2||a==3||b==2||b==3)? delta.X:0,frontRear? delta.Y:0,topBottom? delta.Z:0));
            }
            Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> normals = new();
            foreach (CabinetEdges.Face face in faces) {
                CabinetEdges.Plane source = face.Boundary;
                // Only edge and blend planes get an entry; other planes stay absent from the map.
                if (source.Edge >= 0||source.BlendCore != null) normals[source] = p => {
                    var key = (source, Quantize(p));
                    if (cache.TryGetValue(key, out SpatialPoint hit)) return hit;
                    hit = Normal(source, p); cache[key] = hit; return hit;
                };
            }
            Fields[faces] = normals;
            return normals;
        }
        /// <summary>
        /// Rounds each coordinate to a 1e-6 grid, so points that round to the same integers share
        /// cache entries; for example, X 0.1234567 becomes 123457.
        /// </summary>
        internal static (long, long, long) Quantize(SpatialPoint p) => ((long)Math.Round(p.X*1e6),(long)Math.Round(p.Y*1e6),(long)Math.Round(p.Z*1e6));
    }
}
