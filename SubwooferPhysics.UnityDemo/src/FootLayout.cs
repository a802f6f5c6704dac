using System;
using SubwooferPhysics;

namespace SubwooferPhysics.UnityDemo {
// One source of truth for real 64-mm box-foot positions.
public static class FootLayout{public const double FootDiameterMeter=.064;
/// <summary>
/// Fills centers indexed by sign, +1 for positive X and +2 for positive Z, all on the bottom face.
/// On false, reason is set and centers may be partly filled.
/// </summary>
public static bool TryGet(EnclosureInputData e,out SpatialPoint[] centers,out string reason){centers=new SpatialPoint[4];reason=null;
double d=e.FootDiameterCentimeter/100,w=e.ExternalWidthCentimeter/100,depth=e.ExternalDepthCentimeter/100;var frame=MountFrame.For(e,"Bottom");
// Largest center offsets that keep a foot inside the outer size. For example, 30 cm wide with a
// 6.4 cm foot gives ox = 0.15 - 0.032 = 0.118 m.
double ox=w/2-d/2,oz=depth/2-d/2;if(ox<=0||oz<=0){reason="The cabinet bottom is too small for the isolation feet.";return false;}
foreach(int sx in new[]{-1,1})foreach(int sz in new[]{-1,1}){int index=(sx>0?1:0)+(sz>0?2:0);bool found=false;
// Seek the nearest inside-out center whose square fits its local bottom radii.
// If a cabinet's four corners cannot all carry the foot, scale down the
// two-dimensional four-point arrangement rather than clipping on one axis.
for(double progress=0;progress<=Math.Min(ox,oz)+1e-9&&!found;progress+=.002){
// Minimum practical inset plus the scaling arrangement.
double inset=Math.Max(0,.055-d/2)+progress;double x=sx*Math.Max(0,ox-inset),z=sz*Math.Max(0,oz-inset);var c=frame.Local(new SpatialPoint(x,-e.ExternalHeightCentimeter/200,z));
if(CabinetEdges.FlatOpeningFits(e,new DesignOpening{Face="Bottom",X=c.X,Y=c.Y,Width=d,Height=d},0)){centers[index]=new SpatialPoint(x,-e.ExternalHeightCentimeter/200,z);found=true;}}
if(!found){reason="The rounded bottom leaves no flat area for the isolation feet. Enlarge the cabinet or reduce the bottom radii.";return false;}}
// Centers closer than one foot diameter would overlap. This also catches feet collapsed together
// on an axis.
for(int i=0;i<4;i++)for(int j=i+1;j<4;j++){double px=centers[i].X-centers[j].X,pz=centers[i].Z-centers[j].Z;if(px*px+pz*pz<d*d-1e-9){reason="The cabinet bottom has no four distinct flat mounting positions for the isolation feet.";return false;}}
return true;}}}
