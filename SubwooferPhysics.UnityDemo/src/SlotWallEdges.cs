/*
 * Rounds the corners of the two slot wall outlines with arcs, and tests points against and
 * triangulates such outlines. Radii sit in one 12-entry array, indexed as wall × 6 + corner in
 * CornerNames order. CornerId maps a four-vertex outline onto the inlet and outlet corners. Round
 * checks each radius against Maximum before replacing the vertex with a 25-point arc, and
 * Triangles ear-clips an outline into index triples.
 */
namespace SubwooferPhysics.UnityDemo {
    using System;
    using System.Collections.Generic;
    using SubwooferPhysics.Contracts;

    public static class SlotWallEdges {
        public static readonly string[] CornerNames=new[]{"inlet · side A","bend · side A","outlet · side A","outlet · side B","bend · side B","inlet · side B"};
        public static bool IsInlet(int corner)=>corner==0||corner==5;
        /// <summary>
        /// Zeroes corners 0 and 5 of both walls, so inlet corners get no rounding.
        /// </summary>
        public static void SeatInlets(EnclosureInputData e){if(!e.UsesSharedSlot||e.SlotWallRadiiMeter==null||e.SlotWallRadiiMeter.Length!=12)return;for(int wall=0;wall<2;wall++){e.SlotWallRadiiMeter[wall*6]=0;e.SlotWallRadiiMeter[wall*6+5]=0;}}
        /// <summary>
        /// A four-vertex wall has no bend corners, so its vertices map to corners 0, 2, 3 and 5.
        /// </summary>
        public static int CornerId(int count,int vertex)=>count==4?new[]{0,2,3,5}[vertex]:vertex;
        public static void Validate(EnclosureInputData e){if(e.SlotWallRadiiMeter==null)return;if(e.SlotWallRadiiMeter.Length!=12)throw new InvalidOperationException("Invalid slot edge radii.");foreach(float r in e.SlotWallRadiiMeter)if(float.IsNaN(r)||float.IsInfinity(r)||r<0||r>e.WallThicknessCentimeter/200d+1e-7)throw new InvalidOperationException("A slot wall edge radius must fit within half its wall thickness.");}

        public static double Maximum(EnclosureInputData e,List<SlotPoint> p,int i){
            SlotPoint pv=p[(i+p.Count-1)%p.Count],c=p[i],nx=p[(i+1)%p.Count];
            SlotPoint u=new(pv.X-c.X,pv.Z-c.Z),v=new(nx.X-c.X,nx.Z-c.Z);double lu=Length(u),lv=Length(v);
            double angle=Math.Acos(Math.Max(-1,Math.Min(1,(u.X*v.X+u.Z*v.Z)/(lu*lv))));
            // The arc's tangent length r/tan(θ/2) may use at most half the shorter adjacent edge,
            // less 1e-6, so fillets at both ends of an edge cannot overlap. Example: a 90° corner
            // with edges 0.1 and 0.04 allows 0.02 − 1e-6 before the half-thickness cap.
            return Math.Max(0,Math.Min(e.WallThicknessCentimeter/200d,(Math.Min(lu,lv)/2-1e-6)*Math.Tan(angle/2)));
        }
        private static double Length(SlotPoint p)=>Math.Sqrt(p.X*p.X+p.Z*p.Z);
        public static List<SlotPoint> Round(EnclosureInputData e,List<SlotPoint> p,int wall){
            if(e.SlotWallRadiiMeter==null)return p;List<SlotPoint> result=new();
            for(int i=0;i<p.Count;i++){
                // Neighbours are read from the unrounded outline p, so each arc is built against
                // the original corner.
                float radius=e.SlotWallRadiiMeter[wall*6+CornerId(p.Count,i)];
                if(radius<=0){result.Add(p[i]);continue;}
                if(radius>Maximum(e,p,i)+1e-7)throw new InvalidOperationException("Slot edge radius does not fit this wall segment.");
                var pv=p[(i+p.Count-1)%p.Count];var c=p[i];var nx=p[(i+1)%p.Count];
                SlotPoint u=new(pv.X-c.X,pv.Z-c.Z),v=new(nx.X-c.X,nx.Z-c.Z);
                double lu=Length(u),lv=Length(v);u=new SlotPoint(u.X/lu,u.Z/lu);v=new SlotPoint(v.X/lv,v.Z/lv);
                double angle=Math.Acos(Math.Max(-1,Math.Min(1,u.X*v.X+u.Z*v.Z)));
                // tangent is the distance from the corner to each tangent point, and distance is
                // how far the arc centre lies along the bisector. For θ = 90° and radius 0.01,
                // these are 0.01 and about 0.01414.
                double tangent=radius/Math.Tan(angle/2);
                SlotPoint bisector=new(u.X+v.X,u.Z+v.Z);
                double blen=Length(bisector);
                double distance=radius/Math.Sin(angle/2);
                SlotPoint focus=new(c.X+bisector.X/blen*distance,c.Z+bisector.Z/blen*distance);
                double start=Math.Atan2(c.Z+u.Z*tangent-focus.Z,c.X+u.X*tangent-focus.X);
                // The arc turns through π − θ, and the sign of u × v picks the direction so the
                // arc runs from the incoming edge's tangent point to the outgoing one.
                double sweep=(u.X*v.Z-u.Z*v.X<0?1:-1)*(Math.PI-angle);
                // The 25 points from j = 0 to 24 include both tangent points.
                for(int j=0;j<=24;j++){double a=start+sweep*j/24;result.Add(new SlotPoint(focus.X+radius*Math.Cos(a),focus.Z+radius*Math.Sin(a)));}
            }
            return result;
        }
        /// <summary>
        /// In strict mode, a point within 1e-8 of any edge counts as outside; otherwise an even-odd
        /// crossing test along +X decides.
        /// </summary>
        public static bool Contains(List<SlotPoint> p,SlotPoint q,bool strict=false){if(strict)for(int i=0;i<p.Count;i++){SlotPoint a=p[i],b=p[(i+1)%p.Count];double vx=b.X-a.X,vz=b.Z-a.Z,t=Math.Max(0,Math.Min(1,((q.X-a.X)*vx+(q.Z-a.Z)*vz)/Math.Max(1e-30,vx*vx+vz*vz)));if(Math.Pow(q.X-a.X-t*vx,2)+Math.Pow(q.Z-a.Z-t*vz,2)<1e-16)return false;}bool inside=false;for(int i=0,j=p.Count-1;i<p.Count;j=i++)if(p[i].Z>q.Z!=p[j].Z>q.Z&&q.X<(p[j].X-p[i].X)*(q.Z-p[i].Z)/(p[j].Z-p[i].Z)+p[i].X)inside=!inside;return inside;}
        public static List<int> Triangles(List<SlotPoint> p){
            double Cross(SlotPoint a,SlotPoint b,SlotPoint c)=>(b.X-a.X)*(c.Z-a.Z)-(b.Z-a.Z)*(c.X-a.X);
            // winding is the sign of the outline's area, so the convexity tests hold for either
            // orientation; a zero-area outline passes no test and ends in the exception.
            List<int> live=new();for(int i=0;i<p.Count;i++)live.Add(i);List<int> triangles=new();double winding=Math.Sign(SharedSlotGeometry.SignedArea(p));
            int guard=0;
            // guard caps the passes at n²; each successful pass removes one vertex.
            while(live.Count>2&&guard++<p.Count*p.Count){
                bool changed=false;
                for(int k=0;k<live.Count;k++){
                    int i=live[(k+live.Count-1)%live.Count],j=live[k],h=live[(k+1)%live.Count];SlotPoint a=p[i],c=p[j],b=p[h];
                    // Skips reflex and collinear corners.
                    if(winding*Cross(a,c,b)<=1e-14)continue;
                    // A corner is an ear only if no other live vertex lies inside or on its
                    // triangle, within a small tolerance.
                    bool empty=true;for(int u=0;u<live.Count;u++){int m=live[u];if(m==i||m==j||m==h)continue;SlotPoint q=p[m];if(winding*Cross(a,c,q)>=-1e-13&&winding*Cross(c,b,q)>=-1e-13&&winding*Cross(b,a,q)>=-1e-13){empty=false;break;}}
                    // Each triangle keeps the outline's winding, and the scan restarts after every
                    // removal.
                    if(empty){triangles.AddRange(new[]{i,j,h});live.RemoveAt(k);changed=true;break;}
                }
                // A full pass without an ear stops the triangulation with an error.
                if(!changed)throw new InvalidOperationException("Slot wall triangulation failed; reduce intersecting edge radii.");
            }return triangles;
        }
    }
}
