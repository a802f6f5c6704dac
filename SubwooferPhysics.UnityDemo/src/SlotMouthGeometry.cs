/*
 * Reshapes a shared slot port's side walls so they widen toward the mouth along a quarter-circle
 * profile, with one radius per side (0 and 1). Validate checks each radius against Maximum, the
 * smallest of internal depth, the space beside the slot, and a cap that WallSide lowers to 0.01 m.
 * LimitWallRadii clamps to that cap. Apply adds outline points at the depths where the profile
 * bends, then shifts each point sideways by Expansion.
 */
namespace SubwooferPhysics.UnityDemo {
    using System;
    using System.Collections.Generic;
    using SubwooferPhysics.Contracts;

    public static class SlotMouthGeometry {
        public const int SideCount=2;
        /// <summary>
        /// Apply and Validate treat a null array as no mouth rounding; enabling it starts both
        /// sides at radius zero.
        /// </summary>
        public static void Enable(EnclosureInputData e){if(e.SlotMouthRadiiMeter==null)e.SlotMouthRadiiMeter=new float[SideCount];}
        public static void Validate(EnclosureInputData e){
            if(e.SlotMouthRadiiMeter==null)return;if(e.SlotMouthRadiiMeter.Length!=SideCount)throw new InvalidOperationException("Two slot-mouth side radii are required.");
            for(int i=0;i<SideCount;i++){float radius=e.SlotMouthRadiiMeter[i];if(float.IsNaN(radius)||float.IsInfinity(radius)||radius<0||radius>Maximum(e,i)+1e-7)throw new InvalidOperationException("Slot mouth side "+(i==0?"A":"B")+": radius exceeds the available port or cabinet dimensions.");}
        }
        public static double Maximum(EnclosureInputData e,int side){
            // depth leaves 5 mm of the internal depth, and placement is half the width left beside
            // the slot after two walls, at least 1 mm. Example: a 120 cm frame with 1.8 cm walls
            // and a 10 cm slot gives 0.532 m, so the 0.2 m cap decides.
            if(!e.UsesSharedSlot)return 0;double depth=Math.Max(0,e.InternalDepthCentimeter/100d-.005),placement=Math.Max(.001,(MountFrame.ForSlot(e).Width*100d-2f*e.WallThicknessCentimeter-e.SlotWidthCentimeter)/200d);
            return Math.Max(0,Math.Min(Math.Min(depth,placement),WallSide(e,side)?.01:.2));
        }
        public static bool WallSide(EnclosureInputData e,int side){return e.UsesSharedSlot&&(CabinetSide(e.SlotLayout,side)||e.UsesDualSideSlot);}
        /// <summary>
        /// Infinite and NaN values are not clamped and are left for Validate to reject.
        /// </summary>
        public static void LimitWallRadii(EnclosureInputData e){if(e.SlotMouthRadiiMeter==null||e.SlotMouthRadiiMeter.Length!=SideCount)return;for(int i=0;i<SideCount;i++){float limit=WallSide(e,i)?.01f:.2f;if(e.SlotMouthRadiiMeter[i]>limit&&!float.IsInfinity(e.SlotMouthRadiiMeter[i]))e.SlotMouthRadiiMeter[i]=limit;}}
        public static bool CabinetSide(string layout,int side){return layout=="side-left"&&side==0||layout=="side-right"&&side==1;}
        public static double Expansion(EnclosureInputData e,string layout,int side,double depth,bool air){
            if(!e.UsesSharedSlot)return 0;double radius=e.SlotMouthRadiusMeter(side);if(radius<=0||depth>=radius)return 0;
            if(air&&CabinetSide(layout,side))return 0;
            // The offset is amplitude × (1 − sqrt(1 − (1 − depth/radius)²)): full amplitude at the
            // mouth and zero at depth = radius. Example: radius 0.04 and depth 0.02 give 0.04 ×
            // 0.134 ≈ 0.0054. On a cabinet side, the amplitude is limited to the wall thickness.
            return(CabinetSide(layout,side)?Math.Min(radius,e.WallThicknessCentimeter/100d):radius)*(1-Math.Sqrt(Math.Max(0,1-(1-depth/radius)*(1-depth/radius))));
        }
        public static List<SlotPoint> Apply(EnclosureInputData e,string layout,List<SlotPoint> source,double mouth,bool air){
            if(e.SlotMouthRadiiMeter==null)return source;List<SlotPoint> result=new();double maximum=Math.Max(e.SlotMouthRadiusMeter(0),e.SlotMouthRadiusMeter(1));
            // Edges level in Z, or lying wholly deeper than the larger radius, get no extra
            // points.
            for(int i=0;i<source.Count;i++){SlotPoint a=source[i],b=source[(i+1)%source.Count];result.Add(a);if(Math.Abs(a.Z-b.Z)<1e-9||Math.Min(a.Z,b.Z)>=maximum)continue;SortedSet<double> cuts=new();
                // Cut depths radius·(1 − cos(jπ/48)) for j = 1..24 step the quarter arc in 3.75°
                // increments, reaching radius at j = 24. The sorted set orders the cuts from a
                // toward b and drops duplicates.
                for(int side=0;side<SideCount;side++)for(int j=1;j<=24;j++){double radius=e.SlotMouthRadiusMeter(side),t=(radius*(1-Math.Cos(j*Math.PI/48))-a.Z)/(b.Z-a.Z);if(t>1e-9&&t<.999999999)cuts.Add(t);}
                foreach(double t in cuts)result.Add(new SlotPoint(a.X+(b.X-a.X)*t,a.Z+(b.Z-a.Z)*t));
            }
            // Points left of mouth belong to side 0 and move toward negative X; the rest move
            // toward positive X.
            for(int i=0;i<result.Count;i++){SlotPoint p=result[i];int side=p.X<mouth?0:1;double sign=side==0?-1:1;p.X+=sign*Expansion(e,layout,side,p.Z,air);result[i]=p;}
            return result;
        }
    }
}
