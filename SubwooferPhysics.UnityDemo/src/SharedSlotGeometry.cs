/*
 * Builds the plan-view geometry of a slot port inside an enclosure, in meters, with X across the
 * width and Z from front to back. A centerline runs straight back from the mouth to a bend depth
 * and then turns sideways, either at a sharp corner or through a rounded quarter arc. Offset and
 * Strip widen that path into closed polygons for the air channels and the walls beside them.
 * Center layouts become a T with two rear legs, and dual-side layouts are handled as two side
 * branches through BranchView. Areas, scanline intervals and length limits are all taken from
 * those same polygons.
 */
using System;
using System.Collections.Generic;
namespace SubwooferPhysics.UnityDemo { public static class SharedSlotGeometry { public const int CurveSegments=18;
 /// <summary>
 /// Dual-side reports the right-hand branch's mouth; callers that work per branch pass the layout
 /// explicitly through the second overload.
 /// </summary>
 public static double MouthX(EnclosureInputData e)=>MouthX(e,e.SlotLayout=="dual-side"?"side-right":e.SlotLayout);
 /// <summary>
 /// The offset puts the slot just inside a side wall: a 50 cm external width, 1.8 cm walls and a 5
 /// cm slot give (25-1.8-2.5)/100 = 0.207 m, negated for side-left.
 /// </summary>
 public static double MouthX(EnclosureInputData e,string layout){double offset=(e.ExternalWidthCentimeter/2-e.WallThicknessCentimeter-e.SlotWidthCentimeter/2)/100;return layout=="center"?0:layout=="side-left"?-offset:offset;}
 public static string[] Branches(EnclosureInputData e)=>e.SlotLayout=="dual-side"?new[]{"side-left","side-right"}:new[]{e.SlotLayout};
 /// <summary>
 /// Only dual-side views get SlotWallOffset, 1 for the right branch and 0 for the left, so the two
 /// branches carry distinct wall indices.
 /// </summary>
 public static EnclosureInputData BranchView(EnclosureInputData e,string layout){var c=e.Copy();c.SlotLayout=layout;if(e.SlotLayout=="dual-side")c.SlotWallOffset=layout=="side-right"?1:0;return c;}
 /// <summary>
 /// For side slots the bend sits half a slot width in front of the inner rear face, so the sideways
 /// leg's outer edge meets the rear. Center rear legs are only half a slot deep (see Channels), so
 /// there the offset is a quarter width.
 /// </summary>
 public static double BendZ(EnclosureInputData e){float farthest=e.SlotWidthCentimeter/(e.SlotLayout=="center"?4:2);return e.FrontThicknessCentimeter/100+e.InternalDepthCentimeter/100-farthest/100;}
 /// <summary>
 /// Side-right mouths sit at positive X, so their rear leg turns toward negative X; left and center
 /// turn toward positive X, and center's other side is mirrored in CenterWalls and Channels.
 /// </summary>
 public static double TurnSign(EnclosureInputData e)=>e.SlotLayout=="side-right"?-1:1;
 /// <summary>
 /// A quarter arc of length πr/2 replaces 2r of straight path, so the rear leg shrinks by r(π/2-1).
 /// depth caps r so that leg never goes negative, and space keeps the arc behind the front layers.
 /// For example, 0.057 m past the bend allows at most about 0.1 m.
 /// </summary>
 public static double EffectiveRadiusMeter(EnclosureInputData e,double length){if(e.SlotInnerRadiusCentimeter<=0||length<=BendZ(e))return 0;double request=e.SlotInnerRadiusCentimeter/100,front=e.FrontThicknessCentimeter/100,space=Math.Max(0,BendZ(e)-front),depth=Math.Max(0,length-BendZ(e))/Math.Max(.000001,Math.PI/2-1); return Math.Max(0,Math.Min(request,Math.Min(space,depth)));}
 /// <summary>
 /// Rounding moves the end of the rear leg farther sideways, to (length-bend)+r(2-π/2) from the
 /// mouth, so a 0.1 m radius adds about 0.043 m of reach.
 /// </summary>
 private static double RoundedReachBonus(EnclosureInputData e,double length)=>(2-Math.PI/2)*EffectiveRadiusMeter(e,length);
 /// <summary>
 /// The rear leg's end must stay inside usable on the side it turns toward, so the limit is the
 /// bend plus the lateral distance from the mouth to that line. The reach bonus taken off uses the
 /// requested radius, not the effective one.
 /// </summary>
 private static double MaximumLengthForBranch(EnclosureInputData e){double usable=(e.ExternalWidthCentimeter/2-e.WallThicknessCentimeter-e.PortClearanceCentimeter)/100,mouth=BendZ(e)+usable-TurnSign(e)*MouthX(e),request=e.SlotInnerRadiusCentimeter/100;return mouth-(2-Math.PI/2)*Math.Max(0,request);}
 /// <summary>
 /// Dual-side takes the smaller of its two branches' limits.
 /// </summary>
 public static double MaximumLengthMeter(EnclosureInputData e){double limit=double.MaxValue;foreach(string branch in Branches(e))limit=Math.Min(limit,MaximumLengthForBranch(BranchView(e,branch)));return limit;}
 /// <summary>
 /// interior starts the path at the inside of the front layers instead of at the outer face; a
 /// length that does not reach the bend gives one straight segment.
 /// </summary>
 public static List<SlotPoint> Path(EnclosureInputData e,double length,bool interior=false){double first=interior?e.FrontThicknessCentimeter/100:0;if(length<=first)throw new InvalidOperationException("The slot port is shorter than the front layers.");double x=MouthX(e),bend=BendZ(e);var p=new List<SlotPoint>{new SlotPoint(x,first)};if(length<=bend){p.Add(new SlotPoint(x,length));return p;}
  // Sharp corner: the path goes to (x, bend) and then sideways by whatever length remains past the
  // bend.
  double sign=TurnSign(e),radius=EffectiveRadiusMeter(e,length);if(radius<=.000001){p.Add(new SlotPoint(x,bend));p.Add(new SlotPoint(x+sign*(length-bend),bend));return p;}
  // The front straight point is skipped when the arc starts at the first point, which avoids a
  // zero-length segment that Offset would divide by.
  double straightLimit=bend-radius; if(straightLimit>first+1e-8)p.Add(new SlotPoint(x,straightLimit));
  // The arc is centered at (x+sign·r, bend-r): angle 0 gives (x, bend-r) and π/2 gives (x+sign·r,
  // bend), in CurveSegments equal steps.
  double cx=x+sign*radius,cz=bend-radius; for(int i=1;i<=CurveSegments;i++){double a=i*Math.PI/(2*CurveSegments);p.Add(new SlotPoint(cx-sign*radius*Math.Cos(a),cz+radius*Math.Sin(a)));}
  // The rear leg gets what remains after the front straight and the arc, so the path's total
  // length equals length; a leftover under 1e-8 m adds no point.
  double straightSpace=straightLimit-first,spent=straightSpace+Math.PI*radius/2,rear=Math.Max(0,length-first-spent); if(rear>1e-8)p.Add(new SlotPoint(cx+sign*rear,bend)); return p; }
 /// <summary>
 /// Miter offset: each vertex moves along the sum of its two neighboring segment normals, divided
 /// by 1 plus their dot product, which keeps every offset edge exactly distance from its segment.
 /// End points use their single segment. The normal is (dz,-dx), so a positive distance moves a
 /// path heading +Z toward +X. Consecutive points must differ, because segment lengths divide the
 /// normals.
 /// </summary>
 private static List<SlotPoint> Offset(List<SlotPoint> p,double distance){var result=new List<SlotPoint>();for(int i=0;i<p.Count;i++){SlotPoint previousStart=i==0?p[0]:p[i-1],previousEnd=i==0?p[1]:p[i],nextStart=i==p.Count-1?previousStart:p[i],nextEnd=i==p.Count-1?previousEnd:p[i+1];double dx1=previousEnd.X-previousStart.X,dz1=previousEnd.Z-previousStart.Z,l1=Math.Sqrt(dx1*dx1+dz1*dz1),dx2=nextEnd.X-nextStart.X,dz2=nextEnd.Z-nextStart.Z,l2=Math.Sqrt(dx2*dx2+dz2*dz2),nx1=dz1/l1,nz1=-dx1/l1,nx2=dz2/l2,nz2=-dx2/l2,d=Math.Max(.000001,1+nx1*nx2+nz1*nz2);result.Add(new SlotPoint(p[i].X+distance*(nx1+nx2)/d,p[i].Z+distance*(nz1+nz2)/d));}return result;}
 /// <summary>
 /// Walks the from-offset forward and the to-offset backward, closing the band between the two
 /// offsets.
 /// </summary>
 public static List<SlotPoint> Strip(List<SlotPoint> path,double from,double to){var outer=Offset(path,from);var inner=Offset(path,to);inner.Reverse();outer.AddRange(inner);return outer;}
 /// <summary>
 /// The wall lies on the channel's inward side, +X of the centerline for side-left and -X
 /// otherwise, from the channel edge out one wall thickness.
 /// </summary>
 private static List<List<SlotPoint>> SideWalls(EnclosureInputData e,double length){var path=Path(e,length,true);double halfChannel=e.SlotWidthCentimeter/200,wall=e.WallThicknessCentimeter/100;return new List<List<SlotPoint>>{e.SlotLayout=="side-left"?Strip(path,halfChannel,halfChannel+wall):Strip(path,-halfChannel-wall,-halfChannel)};}
 private static List<List<SlotPoint>> CenterWalls(EnclosureInputData e,double length){double half=e.SlotWidthCentimeter/200,wall=e.WallThicknessCentimeter/100;var walls=new List<List<SlotPoint>>();
  // Each wall's centerline runs half a wall outside the central channel's edge, mirrored by sign.
  foreach(int sign in new[]{1,-1}){double front=e.FrontThicknessCentimeter/100,bend=BendZ(e);double edgeOffset=half+wall/2;var path=new List<SlotPoint>{new SlotPoint(sign*edgeOffset,front)};
   if(length<=bend)path.Add(new SlotPoint(sign*edgeOffset,length));else{
    // The bend moves forward by a quarter slot plus half a wall, so the wall's rear face meets the
    // rear channels' front edge. The radius is capped so the arc cannot pass the mouth, and a
    // mouth that does not reach past the wall's own line adds no rear leg.
    double mouth=length-bend+RoundedReachBonus(e,length);bend-=half/2+wall/2;double bendRadius=Math.Min(EffectiveRadiusMeter(e,length),Math.Max(0,mouth-edgeOffset));
    // mouth was taken from the original bend before bend moved; with no usable radius the wall
    // turns at a sharp corner.
    if(bendRadius<=.000001){path.Add(new SlotPoint(sign*edgeOffset,bend));if(mouth>edgeOffset+1e-8)path.Add(new SlotPoint(sign*mouth,bend));}else{double straight=bend-bendRadius;if(straight>front+1e-8)path.Add(new SlotPoint(sign*edgeOffset,straight));
     double arcX=sign*(edgeOffset+bendRadius),arcZ=bend-bendRadius;for(int i=1;i<=CurveSegments;i++){double angle=i*Math.PI/(2*CurveSegments);path.Add(new SlotPoint(arcX-sign*bendRadius*Math.Cos(angle),arcZ+bendRadius*Math.Sin(angle)));}
     if(mouth>edgeOffset+bendRadius+1e-8)path.Add(new SlotPoint(sign*mouth,bend));}}
   // Each wall is a band one wall thick, centered on its path.
   walls.Add(Strip(path,-wall/2,wall/2));}return walls;}
 /// <summary>
 /// The work is done on a copy of e, prepared by SlotWallEdges.SeatInlets. A rounded corner that
 /// lies inside a channel but outside the unrounded wall means the rounding reached into the air
 /// path, so this throws.
 /// </summary>
 public static List<List<SlotPoint>> Walls(EnclosureInputData e,double length){e=e.Copy();SlotWallEdges.SeatInlets(e);var walls=RawWalls(e,length);for(int i=0;i<walls.Count;i++){var rounded=e.SlotWallRadiiMeter==null?walls[i]:SlotWallEdges.Round(e,walls[i],i+e.SlotWallOffset);if(e.SlotWallRadiiMeter!=null){foreach(var channel in Channels(e,length,true))foreach(var corner in rounded)if(SlotWallEdges.Contains(channel,corner,true)&&!SlotWallEdges.Contains(walls[i],corner,false))throw new InvalidOperationException("This slot edge rounding would narrow the nominal air channel.");}
  // For dual-side, wall index plus SlotWallOffset 0 maps to the left branch, so mouth shaping uses
  // that branch's MouthX.
  string branch=e.SlotLayout=="dual-side"?(i+e.SlotWallOffset==0?"side-left":"side-right"):e.SlotLayout;walls[i]=SlotMouthGeometry.Apply(e,branch,rounded,MouthX(e,branch),false);}return walls;}
 public static List<List<SlotPoint>> RawWalls(EnclosureInputData e,double length){
  // Center builds both walls in one pass; other layouts get one wall per branch.
  if(e.SlotLayout=="center")return CenterWalls(e,length);
  var walls=new List<List<SlotPoint>>();foreach(string branch in Branches(e))walls.AddRange(SideWalls(BranchView(e,branch),length));return walls;}
 /// <summary>
 /// Shoelace formula over the closed polygon; the sign follows the winding, so Area takes the
 /// absolute value.
 /// </summary>
 public static double SignedArea(List<SlotPoint> polygon){double sum=0;for(int i=0;i<polygon.Count;i++){int n=(i+1)%polygon.Count;sum+=polygon[i].X*polygon[n].Z-polygon[n].X*polygon[i].Z;}return sum/2;}
 public static double Area(List<SlotPoint> polygon)=>Math.Abs(SignedArea(polygon));
 /// <summary>
 /// Channel and wall plan areas times internal height; for example, 0.02 m² of polygons in a 0.4 m
 /// tall box gives 0.008 m³.
 /// </summary>
 public static double DisplacementCubicMeter(EnclosureInputData e,double length){double height=e.InternalHeightCentimeter/100,sum=0;
  foreach(var channel in Channels(e,length,true))sum+=Area(channel);
  foreach(var wall in Walls(e,length))sum+=Area(wall);
  return sum*height;}
 public static List<List<SlotPoint>> Channels(EnclosureInputData e,double length,bool interior=false)
 {
  double half=e.SlotWidthCentimeter/200;
  // Each branch view has a single side layout, so the recursion goes only one level deep.
  if(e.SlotLayout=="dual-side"){var result=new List<List<SlotPoint>>();foreach(string branch in Branches(e))result.AddRange(Channels(BranchView(e,branch),length,interior));return result;}
  // Side layouts, and center slots too short to reach the bend, are a single slot-wide band around
  // the path.
  if(e.SlotLayout!="center"||length<=BendZ(e))
  {
   var rear=Strip(Path(e,length,interior),-half,half);
   return new List<List<SlotPoint>>{SlotMouthGeometry.Apply(e,e.SlotLayout,rear,MouthX(e),true)};
  }
  double front=interior?e.FrontThicknessCentimeter/100:0,chamberDepth=e.FrontThicknessCentimeter/100+e.InternalDepthCentimeter/100,extended=length-BendZ(e)+RoundedReachBonus(e,length);
  // A T shape: the central channel runs to the rear face, and two rear legs half a slot deep lie
  // against it, centered on BendZ, each reaching extended sideways.
  var channels=new List<List<SlotPoint>>{Rectangle(-half,half,front,chamberDepth),Rectangle(half,extended,chamberDepth-half,chamberDepth),Rectangle(-extended,-half,chamberDepth-half,chamberDepth)};
  channels[0]=SlotMouthGeometry.Apply(e,"center",channels[0],0,true);
  return channels;
 }
 public static List<double[]> ChannelIntervalsAtZ(EnclosureInputData e,double length,double z){var intervals=new List<double[]>();
  // Scanline: edges are half-open in Z so a vertex on the line counts once, and horizontal edges
  // are skipped.
  foreach(var channel in Channels(e,length,true)){var xs=new List<double>();for(int i=0;i<channel.Count;i++){var a=channel[i];var b=channel[(i+1)%channel.Count];if(Math.Abs(a.Z-b.Z)<1e-10||z<Math.Min(a.Z,b.Z)||z>=Math.Max(a.Z,b.Z))continue;xs.Add(a.X+(b.X-a.X)*(z-a.Z)/(b.Z-a.Z));}
   // Sorted crossings pair up into inside intervals, which assumes each channel is a simple closed
   // polygon.
   xs.Sort();for(int i=0;i+1<xs.Count;i+=2)intervals.Add(new[]{xs[i],xs[i+1]});}
  return intervals;
 }
 private static List<SlotPoint> Rectangle(double x0,double x1,double z0,double z1)=>new List<SlotPoint>{new SlotPoint(x0,z0),new SlotPoint(x1,z0),new SlotPoint(x1,z1),new SlotPoint(x0,z1)};
 /// <summary>
 /// Splits at the bend, in centimeters: 0.9 m with the bend at 0.6 m gives [60, 30].
 /// </summary>
 public static float[] SegmentLengthsCentimeter(EnclosureInputData e,double length){return length<=BendZ(e)?new[]{(float)(length*100)}:new[]{(float)(BendZ(e)*100),(float)((length-BendZ(e))*100)};}
 /// <summary>
 /// Includes the closing edge from the last point back to the first.
 /// </summary>
 public static double LongestEdge(List<SlotPoint> polygon){double longest=0;for(int i=0;i<polygon.Count;i++){int n=(i+1)%polygon.Count;longest=Math.Max(longest,Math.Sqrt(Math.Pow(polygon[i].X-polygon[n].X,2)+Math.Pow(polygon[i].Z-polygon[n].Z,2)));}return longest;}
}}
