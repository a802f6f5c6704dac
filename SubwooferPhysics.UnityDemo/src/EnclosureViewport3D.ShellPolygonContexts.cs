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
        /// <summary>
        /// What the rounded-shell pass shares for one panel: the lighting normals per plane, the
        /// build mode, the enclosure and radius that size the flat core, and whether the faces
        /// are inspection end faces, which take no rounded normals.
        /// </summary>
        private struct EdgeRoundingContext
        {
            public Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> surfaceNormals;
            public bool separate, uniform, inspectionCap;
            public EnclosureInputData enclosure;
            public float radius;
        }

        /// <summary>
        /// The box of one separately built panel; default in the one-piece rounded shell.
        /// </summary>
        private struct CutSolidContext
        {
            public Bounds solid;
        }

        /// <summary>
        /// The planes bounding the panel being built, with the mesh lists that panel fills.
        /// </summary>
        private struct CutRegionContext
        {
            public List<CabinetEdges.Plane> region;
            public List<Vector3> vertices;
            public List<int> triangles;
            public List<Vector3> normals;
        }

        /// <summary>
        /// The plane a triangle lies on; reverse marks cavity and hole surfaces, which face
        /// against the plane's normal.
        /// </summary>
        private struct TriangleContext
        {
            public CabinetEdges.Plane plane;
            public bool reverse;
        }

        /// <summary>
        /// Adds one shell polygon to the panel mesh. Hole faces and cavity faces (hole = true)
        /// face against their plane. Every hole except holeIndex is cut out of the polygon first,
        /// so a hole's own walls are not cut away by that hole.
        /// </summary>
        void EmitShellPolygon(List<SpatialPoint> polygon, CabinetEdges.Plane boundary, bool hole, int holeIndex,
                              EnclosureInputData e, CabinetEdges.Shape shape,
                              Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> surfaceNormals,
                              List<EdgeHole> holes, float radius, bool uniform, bool separate, Bounds solid,
                              List<CabinetEdges.Plane> region, List<Vector3> vertices, List<Vector3> normals,
                              List<int> triangles, bool inspectionCap)
        {
            // Clipping can leave fewer than three points or a sliver, which add nothing.
            if (polygon.Count < 3 || CabinetEdges.Area(polygon) < 1e-14) return;
            AppendWall(polygon, boundary, hole, ref surfaceNormals, ref separate, ref solid, ref e, ref radius,
                       ref inspectionCap, ref uniform, ref region, ref holes, ref shape,
                       ref vertices, ref triangles, ref normals, holeIndex);
        }

        /// <summary>
        /// Triangulates one polygon that the holes have already been cut from. Rounded surfaces
        /// are first split at the flat-core bounds, so shading normals interpolate across narrow
        /// strips. The holes and shape are already applied by the caller.
        /// </summary>
        void AppendTriangles(List<SpatialPoint> polygon, CabinetEdges.Plane plane, bool reverse,
                             ref Dictionary<CabinetEdges.Plane, Func<SpatialPoint, SpatialPoint>> surfaceNormals,
                             ref bool separate, ref Bounds solid, ref EnclosureInputData e, ref float radius,
                             ref bool inspectionCap, ref bool uniform,
                             ref List<CabinetEdges.Plane> region,
                             ref List<EdgeHole> holes, ref CabinetEdges.Shape shape,
                             ref List<Vector3> vertices, ref List<int> triangles,
                             ref List<Vector3> normals)
        {
            var rounding = new EdgeRoundingContext
            {
                surfaceNormals = surfaceNormals, separate = separate, uniform = uniform,
                inspectionCap = inspectionCap, enclosure = e, radius = radius
            };
            var cutSolid = new CutSolidContext { solid = solid };
            var cutRegion = new CutRegionContext { region = region, vertices = vertices, triangles = triangles, normals = normals };
            SubdivideRoundedPolygon(polygon, plane, reverse, ref rounding, ref cutSolid, ref cutRegion);
        }

        /// <summary>
        /// Appends one fan triangle to the panel mesh, subdividing it where a blend's shading
        /// normal curves (see AppendTriangle).
        /// </summary>
        void EmitTriangle(SpatialPoint[] tri, int depth, ref EdgeRoundingContext rounding, ref CutSolidContext cutSolid,
                          ref CutRegionContext cutRegion, ref TriangleContext context)
        {
            AppendTriangle(tri, depth, ref rounding.surfaceNormals, ref rounding.separate, ref cutSolid.solid,
                           ref rounding.inspectionCap, ref context.plane, ref context.reverse, ref cutRegion.region,
                           ref cutRegion.vertices, ref cutRegion.triangles, ref cutRegion.normals);
        }

        /// <summary>
        /// Radius of the recess at depth z behind the face: a quarter circle of radius lip rounds
        /// the mouth from radius + lip at the face (z = 0, where the profile runs along the face)
        /// to radius at z = lip, and the bore stays at radius below that. Depths
        /// outside the face keep the mouth radius. With radius 0.1 and lip 0.002, z = 0.001 gives
        /// 0.10027.
        /// </summary>
        static double Curve(double z, double radius, double lip)
        {
            if (lip <= 0 || z >= lip) return radius;
            double rise = lip - Math.Max(0, z);
            return radius + lip - Math.Sqrt(Math.Max(0, lip * lip - rise * rise));
        }

        /// <summary>
        /// Shading normal of the recess wall at p, pointing out of the recess into the wood like
        /// the hole planes. It runs from the profile point at p's depth toward the centre of the
        /// lip's quarter circle (radius + lip, lip): along the frame normal at the face, so the
        /// reversed wall shades like the face itself, and straight outward from the axis from
        /// depth lip on.
        /// </summary>
        static SpatialPoint RecessNormal(SpatialPoint p, MountFrame frame, DesignOpening o, double radius, double lip)
        {
            SpatialPoint local = frame.Local(p);
            SpatialPoint outward = CabinetEdges.Unit(frame.U * (local.X - o.X) + frame.V * (local.Y - o.Y));
            if (lip <= 0) return outward;
            double z = Math.Max(0, Math.Min(lip, local.Z));
            return CabinetEdges.Unit(outward * (radius + lip - Curve(z, radius, lip)) + frame.N * (lip - z));
        }
    }
}
