/*
 * A double-precision 3D point or vector with addition, scaling and a dot product.
 */
using SubwooferPhysics;

namespace SubwooferPhysics.UnityDemo {
public struct SpatialPoint {
    public double X, Y, Z;
    public SpatialPoint(double x,double y,double z){X=x;Y=y;Z=z;}
    public static SpatialPoint operator+(SpatialPoint a,SpatialPoint b){return new SpatialPoint(a.X+b.X,a.Y+b.Y,a.Z+b.Z);}
    /// <summary>
    /// Only right-hand scaling is defined: p*s compiles, but s*p does not.
    /// </summary>
    public static SpatialPoint operator*(SpatialPoint a,double s){return new SpatialPoint(a.X*s,a.Y*s,a.Z*s);}
    public static double Dot(SpatialPoint a,SpatialPoint b){return a.X*b.X+a.Y*b.Y+a.Z*b.Z;}
}
}
