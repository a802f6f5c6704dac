/*
 * Builds a rounded-box mesh from a list of half-spaces: six face planes plus tangent planes that
 * approximate the rounded edges and corners. CabinetEdges.Hull clips these planes into convex
 * faces. Create splits each face into unshared triangles and takes every vertex normal either from
 * its face plane or from a radial direction measured from the inner box. Hulls are cached by size
 * and requested radius.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace SubwooferPhysics.UnityDemo {
    public static class VisualRoundBox {
        private const int Segments = 12;
        private static readonly Dictionary<Vector4, List<CabinetEdges.Face>> HullCache = new Dictionary<Vector4, List<CabinetEdges.Face>>();
        internal static List<CabinetEdges.Plane> Planes(Vector3 size, float requested = .002f) {
            // The radius is capped at 45% of the smallest dimension: a 0.5 x 0.4 x 0.3 box keeps a
            // requested 0.002, while a request of 0.2 becomes 0.135.
            Vector3 e = size / 2; float r = Mathf.Min(requested, .45f * Mathf.Min(size.x, Mathf.Min(size.y, size.z))); var p = new List<CabinetEdges.Plane> { FacePlane(1,0,0,e.x),FacePlane(-1,0,0,e.x),FacePlane(0,1,0,e.y),FacePlane(0,-1,0,e.y),FacePlane(0,0,1,e.z),FacePlane(0,0,-1,e.z) };
            // For each of the 12 box edges, 11 planes at 7.5 to 82.5 degrees touch a cylinder of
            // radius r around the inner box edge; the face planes already cover 0 and 90 degrees.
            if (r > 1e-6f) { float[] h={e.x,e.y,e.z}; for (int a=0;a<3;a++) for (int b=a+1;b<3;b++) foreach (int u in new[]{-1,1}) foreach (int v in new[]{-1,1}) for (int i=1;i<Segments;i++) { double t=i*System.Math.PI/24; var q=default(SpatialPoint); Set(ref q,a,u*System.Math.Cos(t));Set(ref q,b,v*System.Math.Sin(t)); p.Add(new CabinetEdges.Plane(q,(h[a]-r)*System.Math.Cos(t)+(h[b]-r)*System.Math.Sin(t)+r,-1,default)); } }
            // Each of the 8 corners adds 25 planes, with longitude and latitude from 15 to 75
            // degrees, touching a sphere of radius r at the inner corner, for 338 planes in all.
            if (r > 1e-6f) foreach(int sx in new[]{-1,1})foreach(int sy in new[]{-1,1})foreach(int sz in new[]{-1,1})for(int v=1;v<6;v++)for(int u=1;u<6;u++){ double lon=v*System.Math.PI/12,lat=u*System.Math.PI/12; var n=new SpatialPoint(sx*System.Math.Cos(lon)*System.Math.Cos(lat),sy*System.Math.Sin(lon)*System.Math.Cos(lat),sz*System.Math.Sin(lat)); p.Add(new CabinetEdges.Plane(n,(e.x-r)*System.Math.Abs(n.X)+(e.y-r)*System.Math.Abs(n.Y)+(e.z-r)*System.Math.Abs(n.Z)+r,-1,default)); }
            return p;
        }
        public static Mesh Create(Vector3 size, float requested = .002f) {
            Vector3 e = size / 2; float actualRadius = Mathf.Min(requested, .45f * Mathf.Min(size.x, Mathf.Min(size.y, size.z)));
            List<CabinetEdges.Plane> planes = Planes(size, requested);
            var vertices = new List<Vector3>(); var normals = new List<Vector3>(); var triangles = new List<int>();
            var key = new Vector4(size.x, size.y, size.z, requested);
            List<CabinetEdges.Face> hull;
            // Hulls are keyed by size and requested radius; once 64 entries exist the whole cache
            // is emptied rather than dropping a single entry.
            if (!HullCache.TryGetValue(key, out hull)) {
                hull = CabinetEdges.Hull(planes);
                if (HullCache.Count >= 64) HullCache.Clear();
                HullCache[key] = hull;
            }
            // Each convex face is fanned from its first point, and every triangle gets three new
            // vertices, so no normal is shared across faces.
            foreach (var face in hull)
                for (int i=1;i<face.Points.Count-1;i++)
                    foreach (var point in new[] { face.Points[0], face.Points[i], face.Points[i+1] }) {
                        var p = new Vector3((float)point.X,(float)point.Y,(float)point.Z);
                        vertices.Add(p); triangles.Add(triangles.Count);
                        // Flat faces (an axis normal) retain their hard normal, also at
                        // their corners, which sit just inside the neighbouring bands;
                        // other points lying in the rounded band of two or more axes get
                        // the radial normal measured from the inner box.
                        Vector3 radialNormal = Vector3.zero; int outside = 0;
                        // An axis counts as outside when the point lies more than 1e-6 beyond the
                        // inner box edge at e - r, and that excess becomes its radial component.
                        for (int axis = 0; axis < 3; axis++) {
                            float coordinateRadius = Mathf.Abs(p[axis]) - (e[axis] - actualRadius);
                            if (coordinateRadius > 1e-6f) { radialNormal[axis] = Mathf.Sign(p[axis]) * coordinateRadius; outside++; }
                        }
                        Vector3 hard = new Vector3((float)face.Boundary.N.X,(float)face.Boundary.N.Y,(float)face.Boundary.N.Z);
                        // A point outside on two or more axes, on a face whose normal is not
                        // exactly axis-aligned, takes the radial normal; an edge point 0.001 out
                        // in both x and y gets (0.707, 0.707, 0).
                        normals.Add(outside >= 2 && Mathf.Max(Mathf.Abs(hard.x), Mathf.Abs(hard.y), Mathf.Abs(hard.z)) < 1f ? radialNormal.normalized : hard);
                    }
            // 32-bit indices allow more than 65,535 vertices.
            var mesh=new Mesh { name="Default 2 mm rounded hard-edge model", indexFormat=IndexFormat.UInt32 };
            mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.SetNormals(normals);mesh.RecalculateBounds();return mesh;
        }
        private static CabinetEdges.Plane FacePlane(double x,double y,double z,double extent)=>new CabinetEdges.Plane(new SpatialPoint(x,y,z),extent,-1,default);
        private static void Set(ref SpatialPoint p,int axis,double value){ if(axis==0)p.X=value;else if(axis==1)p.Y=value;else p.Z=value; }
    }
}
