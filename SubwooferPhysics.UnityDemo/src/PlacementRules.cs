/*
 * Checks and searches placements of woofers, ports and braces inside an enclosure, working in
 * metres. Parts turns each layout opening into local axis-aligned boxes, optionally backed by
 * exact solids built on demand, and CacheWorld maps those boxes into cabinet space; Supports
 * builds the boxes for braces and corner inserts. Fits tests one part against panel margins,
 * cabinet walls, supports and other parts, and Validate runs every check over the whole project,
 * returning a message instead of throwing. Arrange, TryAddOpenBrace and TryAddBrace try 1 cm grid
 * candidates nearest a target, keep the first that validates, and restore the enclosure on
 * failure. DragSession caches parts and supports so that repeated drag samples reuse them.
 */
using System;
using System.Collections.Generic;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// All members are static and keep no state between calls; DragSession is the only type that
    /// holds data across calls.
    /// </summary>
    public static class PlacementRules
    {
        /// <summary>
        /// EdgeMargin is the 10 mm clearance kept between an opening and its panel edge. Grid is
        /// the 1 cm step used for searching and snapping. Gap is the clearance passed to
        /// BraceGeometry.Intersects in the collision checks.
        /// </summary>
        public const double EdgeMargin = 0.01, Grid = 0.01, Gap = 0.0;
        /// <summary>
        /// Axis-aligned box used as a cheap first test; Solid or Detail holds the exact shape used
        /// for the slower second test.
        /// </summary>
        private struct Bounds
        {
            /// <summary>
            /// Corner marks a corner-insert wedge; Solid is an exact shape that was already built,
            /// as for enabled braces and corner wedges.
            /// </summary>
            public double X0,X1,Y0,Y1,Z0,Z1; public bool Corner; public BraceGeometry.Solid Solid;
            /// <summary>
            /// Detail builds the exact shape only when Shape first needs it, so boxes that never
            /// pass the box test never pay for it. BraceIndex is the brace a support belongs to, or
            /// -1 for component pieces, window-brace strips and corner wedges.
            /// </summary>
            public Lazy<BraceGeometry.Solid> Detail; public int BraceIndex;
            /// <summary>
            /// Takes a centre and half-extents: for example, centre z 0.1 with half-depth 0.02
            /// gives Z0 0.08 and Z1 0.12.
            /// </summary>
            public Bounds(double x,double y,double z,double hx,double hy,double hz){X0=x-hx;X1=x+hx;Y0=y-hy;Y1=y+hy;Z0=z-hz;Z1=z+hz;Corner=false;Solid=null;Detail=null;BraceIndex=-1;}
            /// <summary>
            /// Prefers the built Solid, then the lazy Detail, and otherwise uses BraceGeometry.Box
            /// over the bounds themselves.
            /// </summary>
            public BraceGeometry.Solid Shape() { return Solid ?? (Detail == null ? null : Detail.Value) ?? BraceGeometry.Box(X0,X1,Y0,Y1,Z0,Z1); }
            public Bounds Shift(double x,double y){Bounds b=this;b.X0+=x;b.X1+=x;b.Y0+=y;b.Y1+=y;return b;}
            /// <summary>
            /// Strict overlap on all three axes, with each side widened by gap; boxes that only
            /// share a face do not meet when gap is 0.
            /// </summary>
            public bool Meets(Bounds b,double gap=0){return X0<b.X1+gap&&X1>b.X0-gap&&Y0<b.Y1+gap&&Y1>b.Y0-gap&&Z0<b.Z1+gap&&Z1>b.Z0-gap;}
        }
        /// <summary>
        /// One opening and its geometry: Body holds boxes in the opening's local frame (X and Y
        /// relative to the opening position, Z along the frame's N axis), World holds the same
        /// boxes in cabinet space, and Whole is their union. HalfWidth and HalfHeight are the
        /// footprint used in the edge-margin tests, and FixedSlot marks a shared slot that is never
        /// moved.
        /// </summary>
        private sealed class Part { public DesignOpening Opening; public double HalfWidth, HalfHeight; public bool FixedSlot, Round;
            /// <summary>
            /// For automatically routed round ports, one swept body per route direction, built at
            /// the origin so any of them can be reused after a move.
            /// </summary>
            public List<Bounds>[] Routes;
            /// <summary>
            /// Path is the station list the current round-port body was swept from; RoutePaths runs
            /// parallel to Routes.
            /// </summary>
            public List<PortStation> Path; public List<PortStation>[] RoutePaths; public List<Bounds> Body=new List<Bounds>(),World=new List<Bounds>(); public Bounds Whole; }
        /// <summary>
        /// Builds one Part per opening from DesignLayout.Openings. physicalLength overrides the
        /// computed port length. It throws InvalidOperationException on bad driver or baffle
        /// dimensions or non-finite positions, and Validate turns that exception into a reason.
        /// </summary>
        private static List<Part> Parts(SubwooferProjectFile p, double? physicalLength = null)
        {
            p.Driver.ValidateDimensions();
            if (p.Enclosure.DecorativeBaffle && p.Driver.FlangeHeightMillimeter >= p.Enclosure.DecorativeBaffleThicknessCentimeter * 10.0f)
                throw new InvalidOperationException("Decorative baffle must be thicker than the driver flange to leave a recessed seat.");
            // The hole diameter gets a 1e-6 cm tolerance, so a hole exactly equal to the frame
            // diameter passes.
            if (p.Enclosure.DecorativeBaffle && p.Enclosure.DecorativeHoleDiameterCentimeter(p.Driver) + 0.000001 < p.Driver.FrameDiameterCentimeter)
                throw new InvalidOperationException("The decorative baffle opening cannot be smaller than the selected woofer diameter.");
            // wall converts centimetres to metres, the unit used by every box here.
            List<Part> list=new List<Part>(); double wall=p.Enclosure.WallThicknessCentimeter/100.0;
            // Only bass-reflex enclosures get a port length; other kinds pass 0 to PortView.
            double physical=p.Enclosure.Kind=="bass-reflex"?(physicalLength??p.Enclosure.CalculatePortPhysicalLengthMeter()):0.0;
            foreach(DesignOpening opening in DesignLayout.Openings(p,physicalLength))
            {
                // When an override length is given and is zero or negative, ports are dropped and
                // only drivers are kept.
                if(physicalLength.HasValue && physicalLength.Value<=0.0 && !opening.Driver) continue;
                EnclosureInputData view=p.Enclosure.PortView(opening.Face,physical);
                // Each branch of a shared slot gets its own view of the port.
                if(!string.IsNullOrEmpty(opening.SlotBranch)) view=SharedSlotGeometry.BranchView(view,opening.SlotBranch);
                if(double.IsNaN(opening.X)||double.IsInfinity(opening.X)||double.IsNaN(opening.Y)||double.IsInfinity(opening.Y)) throw new InvalidOperationException("Invalid component position.");
                // HalfWidth and HalfHeight start at half the opening size; rectangular ports
                // enlarge them below.
                Part part=new Part{Opening=opening,HalfWidth=opening.Width/2,HalfHeight=opening.Height/2};
                // An inverted driver is modelled as two boxes: a body of VisualMountingDepth
                // ending at MountZ, and a stalk starting at z 0 that is 2 cm plus Xmax deep. For
                // example, Xmax 15 mm gives a stalk 0.035 m deep centred at 0.0175.
                if(opening.Driver && opening.Inverted)
                {
                    double depth=p.Driver.VisualMountingDepthCentimeter/100.0;
                    part.Body.Add(new Bounds(0,0,opening.MountZ-depth/2,opening.Width/2,opening.Height/2,depth/2));
                    double stalk=0.02+p.Driver.XmaxMillimeter/1000.0;
                    part.Body.Add(new Bounds(0,0,stalk/2,opening.Width/2,opening.Height/2,stalk/2));
                }
                else if(opening.Driver)
                {
                    // r is the frame radius and L the depth. Each piece below is a 48-sided
                    // frustum from RoundBounds, shifted by MountZ.
                    double r=opening.Width/2,L=opening.Depth;
                    string style=DriverPresets.VisualStyle(p.Driver.VisualModel);
                    bool referenceBasket=DriverPresets.IsReferenceBasket(style);
                    // basketRadius(q) gives the basket's outer radius at fraction q of its span,
                    // as r times the length of a two-term vector. The spoke thickness scale is
                    // clamped to 0.5–2.5 and multiplies the second term.
                    double basketRadius(double q)
                    {
                        double spoke=Math.Max(0.5,Math.Min(2.5,p.Driver.BasketSpokeThicknessScale));
                        if(referenceBasket)
                        {
                            double outer=(style=="cast-rib-covered"?0.21*(1-q)+0.11*q+0.045*Math.Sin(Math.PI*q):0.155*(1-q)+0.10*q)*spoke;
                            double rim=0.91-0.44*Math.Pow(q,1.8)+0.1;
                            return r*Math.Sqrt(rim*rim+outer*outer)*(0.86*DriverPresets.ReferenceBasketRadialScale(style,p.Driver.FrameDiameterCentimeter,p.Driver.CutoutDiameterCentimeter,p.Driver.BasketSpokeThicknessScale));
                        }
                        double hollow=DriverPresets.BasketHalfWidthRatio(style)*(1+0.55*Math.Pow(2*q-1,4))*spoke,hole=0.89-0.42*(q*q*(3-2*q))+0.022;
                        return r*Math.Sqrt(hole*hole+hollow*hollow);
                    }
                    // The motor radius is capped at 82% of r, and the magnet diameter scale is
                    // clamped to 0.5–1.6.
                    double motorRadius=Math.Min(r*0.82,r*DriverPresets.MotorRadiusRatio(style)*Math.Max(0.5,Math.Min(1.6,p.Driver.MagnetDiameterScale)));
                    // Flange ring: full radius r over the first 18 mm.
                    part.Body.Add(RoundBounds(0,0.018,r,r,opening.MountZ));
                    // The basket is eight stacked frustums. Their end radii come from basketRadius(q) at
                    // q=seg/8 and (seg+1)/8. Reference baskets span 4%–58% of the depth, and
                    // others span 12 mm to 70%.
                    for(int seg=0;seg<8;seg++)
                    { double a=seg/8.0,b=(seg+1)/8.0; double z0=referenceBasket?L*0.04:0.012,z1=L*(referenceBasket?0.58:0.70); part.Body.Add(RoundBounds(z0+(z1-z0)*a,z0+(z1-z0)*b,basketRadius(a),basketRadius(b),opening.MountZ)); }
                    // Reference baskets add two rings near the middle of the depth; other baskets
                    // add one narrower ring at 57–61% of L.
                    if(referenceBasket)
                    {
                        part.Body.Add(RoundBounds(L*0.38,L*0.57,r*0.67,r*0.67,opening.MountZ));
                        part.Body.Add(RoundBounds(L*0.34,L*0.45,r*0.72,r*0.72,opening.MountZ));
                    }
                    else
                    {
                        part.Body.Add(RoundBounds(L*0.57,L*0.61,r*0.54,r*0.54,opening.MountZ));
                    }
                    double magnetScale=p.Driver.MagnetLengthScale;
                    // The magnet starts at MotorStartDepthRatio and runs magnetSpan times
                    // MagnetLengthScale, where magnetSpan stops 4% short of L; a tapered tail
                    // follows it. For example, start 0.6 and scale 1 put the magnet at 0.6L–0.96L
                    // and the tail at 0.96L–1.0L, with the tail's radius going from 93% to 86% of
                    // the motor radius.
                    double magnetStart=DriverPresets.MotorStartDepthRatio(style),magnetSpan=1-magnetStart-0.04;
                    part.Body.Add(RoundBounds(L*magnetStart,L*(magnetStart+magnetSpan*magnetScale),motorRadius,motorRadius,opening.MountZ));
                    part.Body.Add(RoundBounds(L*(magnetStart+magnetSpan*magnetScale),L*(magnetStart+(1-magnetStart)*magnetScale),motorRadius*0.93,motorRadius*0.86,opening.MountZ));
                }
                else if(view.Kind=="passive-radiator") part.Body.Add(RoundBounds(0,opening.Depth,opening.Width/2,opening.Width/2,opening.MountZ));
                else if(view.UsesSharedSlot)
                {
                    // Shared slots stay fixed in place; their body is every channel and wall
                    // profile, extruded across the opening height.
                    part.FixedSlot=true;
                    List<List<SlotPoint>> slotSolids=SharedSlotGeometry.Channels(view,physical,true);
                    slotSolids.AddRange(SharedSlotGeometry.Walls(view,physical));
                    foreach(List<SlotPoint> profile in slotSolids)
                    {
                        // Profiles with an area below 1e-12 add no prisms.
                        if(SharedSlotGeometry.Area(profile)<1e-12) continue;
                        List<int> triangles=SlotWallEdges.Triangles(profile);
                        for(int tri=0;tri<triangles.Count;tri+=3)
                        {
                            // Each profile triangle becomes a three-sided prism. Vertices 0–2 sit
                            // at -height/2 and vertices 3–5 at +height/2 in local Y, profile X is
                            // taken relative to the opening X, and profile Z is used as depth.
                            SpatialPoint[] prism=new SpatialPoint[6];
                            for(int z=0;z<2;z++) for(int c=0;c<3;c++)
                            {
                                SlotPoint q=profile[triangles[tri+c]];
                                prism[z*3+c]=new SpatialPoint(q.X-opening.X,(z==0?-1.0:1.0)*opening.Height/2,q.Z);
                            }
                            part.Body.Add(PrismBounds(prism,3));
                        }
                    }
                }
                else if(opening.Rectangular)
                {
                    // Rectangular ports grow by one wall on each side, so HalfWidth and HalfHeight
                    // cover the port walls in the edge-margin tests.
                    part.HalfWidth+=wall; part.HalfHeight+=wall; float[] segs=view.CalculatePortPathSegmentsCentimeter();
                    double zc=0,yc=0;
                    for(int i=0;i<segs.Length;i++)
                    {
                        // Path segments are in centimetres and alternate. Even segments move yc,
                        // which becomes local Z, going +, -, + for i = 0, 2, 4; odd segments move
                        // zc, which becomes local Y. For example, segments 20, 5, 20 run 0.2 m
                        // deep, step 0.05 m sideways, then run 0.2 m back.
                        double z1=zc+(i%2==1?segs[i]/100.0:0),y1=yc+(i%2==0?(i/2%2==0?1:-1)*segs[i]/100.0:0);
                        // Each leg's box spans its travel plus the port half-height around the
                        // centreline, except that legs running along local Z get no half-height
                        // padding in Z.
                        part.Body.Add(new Bounds(0,(zc+z1)/2,(yc+y1)/2,part.HalfWidth,Math.Abs(z1-zc)/2+part.HalfHeight,Math.Abs(y1-yc)/2+(i%2==1?part.HalfHeight:0)));
                        zc=z1;yc=y1;
                    }
                }
                else { part.Round=true; part.Path=RoundPortPath.Build(view,opening.X,opening.Y);
                       part.Body=SweptBounds(part.Path,view.RoundPortBendEnabled);
                       // Automatic routing builds all four direction variants at 0,0 and uses the
                       // one DirectionIndex picks for the current position; Fits and TryMove
                       // switch variants when the port moves.
                       if(view.AutomaticRoundPortRouting)
                       {
                           part.Routes=new List<Bounds>[4];
                           part.RoutePaths=new List<PortStation>[4];
                           for(int direction=0;direction<4;direction++)
                           {
                               part.RoutePaths[direction]=RoundPortPath.Build(view,0,0,direction);
                               part.Routes[direction]=SweptBounds(part.RoutePaths[direction],view.RoundPortBendEnabled);
                           }
                           part.Body=part.Routes[RoundPortPath.DirectionIndex(view,opening.X,opening.Y)];
                       }
                }
                // World boxes are cached here; Fits rebuilds them after each change of position.
                CacheWorld(p.Enclosure,part); list.Add(part);
            }
            return list;
        }
        /// <summary>
        /// Yields the exact shapes of component pieces whose world box overlaps the slab's bounding
        /// box, with enclosure standing in for the project's current one. Drivers are yielded only
        /// with includeDrivers; ports only with includePorts, a round port and a positive length.
        /// Because this is an iterator, the swap of p.Enclosure happens on the first MoveNext and
        /// is undone in finally when the enumeration ends or is disposed, so callers should finish
        /// or dispose it before reading the project.
        /// </summary>
        internal static IEnumerable<BraceGeometry.Solid> BraceObstacles(EnclosureInputData enclosure,double length,BraceGeometry.Solid slab,bool includeDrivers=true,bool includePorts=true,bool bentPortOnly=false)
        {
            SubwooferProjectFile p=enclosure.BraceProject; EnclosureInputData original=p.Enclosure; p.Enclosure=enclosure;
            try
            {
                foreach(Part part in Parts(p,length))
                {
                    if(part.Opening.Driver? !includeDrivers:(!includePorts||!part.Round||length<=0)) continue;
                    // Uses the path matching the route the body was built from, so World[segment]
                    // pairs with stations segment and segment+1.
                    List<PortStation> path=part.Routes==null?part.Path:part.RoutePaths[RoundPortPath.DirectionIndex(enclosure.PortView(part.Opening.Face,length),part.Opening.X,part.Opening.Y)];
                    for(int segment=0;segment<part.World.Count;segment++)
                    {
                        // With bentPortOnly, port legs whose end tangent points along +Z (Tz = 1)
                        // are skipped, leaving only bent legs; a null path skips every port leg.
                        // Driver pieces are not affected.
                        if(bentPortOnly && !part.Opening.Driver && (path==null || Math.Abs(path[segment+1].Tz-1)<1e-9)) continue;
                        Bounds b=part.World[segment];
                        // Strict interval test against the slab's Min and Max, the same rule as
                        // Bounds.Meets with no gap.
                        if(b.X0<slab.Max.X && b.X1>slab.Min.X && b.Y0<slab.Max.Y && b.Y1>slab.Min.Y && b.Z0<slab.Max.Z && b.Z1>slab.Min.Z)
                            yield return b.Shape();
                    }
                }
            }
            finally { p.Enclosure=original; }
        }
        /// <summary>
        /// Box around the given points, with a lazy exact prism of the given number of sides.
        /// Starting from MaxValue and MinValue lets the first point set every bound, and BraceIndex
        /// -1 marks the box as not belonging to a brace.
        /// </summary>
        private static Bounds PrismBounds(SpatialPoint[] points,int sides)
        {
            Bounds b=new Bounds{X0=double.MaxValue,Y0=double.MaxValue,Z0=double.MaxValue,X1=double.MinValue,Y1=double.MinValue,Z1=double.MinValue,BraceIndex=-1};
            foreach(SpatialPoint q in points){b.X0=Math.Min(b.X0,q.X);b.X1=Math.Max(b.X1,q.X);b.Y0=Math.Min(b.Y0,q.Y);b.Y1=Math.Max(b.Y1,q.Y);b.Z0=Math.Min(b.Z0,q.Z);b.Z1=Math.Max(b.Z1,q.Z);}
            b.Detail=new Lazy<BraceGeometry.Solid>(delegate{return BraceGeometry.FromPrism(points,sides);});
            return b;
        }
        /// <summary>
        /// Frustum along local Z from z0 to z1, shifted by offset, with end radii r0 and r1; the
        /// exact shape uses 48-point rings. The box uses the larger radius in X and Y. For example,
        /// z0 0.01, z1 0.03, r0 0.1 and r1 0.08 give a box centred at 0.02 with half-extents 0.1,
        /// 0.1 and 0.01.
        /// </summary>
        private static Bounds RoundBounds(double z0,double z1,double r0,double r1,double offset=0)
        {
            const int n=48;
            SpatialPoint[] points=new SpatialPoint[n*2];
            for(int i=0;i<n;i++)
            {
                double u=2*Math.PI*i/n,c=Math.Cos(u),s=Math.Sin(u);
                points[i]=new SpatialPoint(r0*c,r0*s,z0+offset);points[i+n]=new SpatialPoint(r1*c,r1*s,z1+offset);
            }
            double r=Math.Max(r0,r1);
            Bounds b=new Bounds(0,0,(z0+z1)/2+offset,r,r,(z1-z0)/2);
            b.Detail=new Lazy<BraceGeometry.Solid>(delegate{return BraceGeometry.FromPrism(points,n);});
            return b;
        }
        /// <summary>
        /// Builds cabinet-space boxes for every brace except skipBrace and for each active corner
        /// insert. With brace geometry enabled, each brace solid becomes an exact box carrying its
        /// BraceIndex; otherwise each brace is a window made of four wall-thick strips around a
        /// centred opening.
        /// </summary>
        private static List<Bounds> Supports(EnclosureInputData e,int skipBrace=-1)
        {
            List<Bounds> bounds=new List<Bounds>();
            double wall=e.WallThicknessCentimeter/100.0,width=e.ExternalWidthCentimeter/100.0-2*wall,height=e.InternalHeightCentimeter/100.0,depth=e.InternalDepthCentimeter/100.0;
            // open is the window's side ratio, the square root of the open-area fraction. For
            // example, 64% gives open 0.8, so each side strip is 10% of the inner width and each
            // top or bottom strip 10% of the inner height, leaving 0.8 × 0.8 = 64% open.
            double o=e.FrontThicknessCentimeter/100.0,open=Math.Sqrt(e.BraceOpenAreaPercent/100.0),margin=width*(1-open)/2,rod=height*(1-open)/2;
            // A port length is computed only for bass-reflex enclosures, matching Parts.
            List<BraceGeometry.Solid>[] braces=BraceGeometry.Enabled(e)?BraceGeometry.Build(e,e.Kind=="bass-reflex"?e.CalculatePortPhysicalLengthMeter():0):null;
            for(int i=0;i<e.BraceCount;i++)
            {
                if(i==skipBrace) continue;
                if(braces!=null) foreach(BraceGeometry.Solid solid in braces[i])
                    bounds.Add(new Bounds{X0=solid.Min.X,X1=solid.Max.X,Y0=solid.Min.Y,Y1=solid.Max.Y,Z0=solid.Min.Z,Z1=solid.Max.Z,Solid=solid,BraceIndex=i});
                else
                {
                    // Brace positions are fractions of the inner depth, measured from the inner
                    // front face and then moved into cabinet coordinates centred on the external
                    // depth.
                    double z=o+DesignLayout.BracePosition(e,i)*depth-e.ExternalDepthCentimeter/200.0;
                    bounds.Add(new Bounds(-width/2+margin/2,0,z,margin/2,height/2,wall/2));
                    bounds.Add(new Bounds(width/2-margin/2,0,z,margin/2,height/2,wall/2));
                    bounds.Add(new Bounds(0,-height/2+rod/2,z,(width-2*margin)/2,rod/2,wall/2));
                    bounds.Add(new Bounds(0,height/2-rod/2,z,(width-2*margin)/2,rod/2,wall/2));
                }
            }
            if(e.CornerInserts)
            {
                double L=e.CornerSizeCentimeter/100.0;
                // Bit n of the mask turns corner n on. Even corners are on the -X side and odd
                // corners on +X; corners 2 and 3 are at the rear.
                int mask=CornerLayout.ActiveMask(e,e.Kind=="bass-reflex"?e.CalculatePortPhysicalLengthMeter():0);
                for(int corner=0;corner<4;corner++) if((mask&(1<<corner))!=0)
                {
                    int side=corner%2==0?-1:1; double y=side*width/2;
                    bool rear=corner>=2; double z=o+(rear?depth:0)-e.ExternalDepthCentimeter/200.0;
                    SpatialPoint[] wedge=new SpatialPoint[6];
                    for(int ring=0;ring<2;ring++)
                    {
                        // Each wedge is a right triangle at the side wall, with one leg of length
                        // L inward along X and one of length L into the cabinet along Z, extruded
                        // in Y from InnerBottomMeter to InnerTopMeter. Here the variables y and x
                        // hold the X and Y coordinates.
                        double x=ring==0?e.InnerBottomMeter:e.InnerTopMeter;
                        wedge[ring*3]=new SpatialPoint(y,x,z);
                        wedge[ring*3+1]=new SpatialPoint(y-side*L,x,z);
                        wedge[ring*3+2]=new SpatialPoint(y,x,z+(rear?-L:L));
                    }
                    // Corner wedges get their exact Solid built at once and are flagged Corner,
                    // which Fits and Validate handle differently from braces.
                    Bounds wedgeBounds=PrismBounds(wedge,3);wedgeBounds.Solid=wedgeBounds.Shape();wedgeBounds.Corner=true;bounds.Add(wedgeBounds);
                }
            }
            return bounds;
        }
        /// <summary>
        /// One box per leg between consecutive stations, each with a lazy exact PortSweep. On each
        /// axis the box covers half the centre travel plus the ring's reach r·sqrt(1 − t²), taking
        /// the smaller t² of the two ends so both rings fit. For example, a leg along Z (t = 0,0,1)
        /// with r 0.05 gets X and Y half-extents of 0.05 and a Z reach of 0. Bent paths get an
        /// extra 1 mm per side.
        /// </summary>
        private static List<Bounds> SweptBounds(List<PortStation> path,bool bent)
        {
            List<Bounds> result=new List<Bounds>();
            for(int i=0;i<path.Count-1;i++)
            {
                PortStation a=path[i],b=path[i+1];
                double radius=Math.Max(a.Radius,b.Radius),extra=bent?0.001:0.0;
                result.Add(new Bounds((a.X+b.X)/2,(a.Y+b.Y)/2,(a.Z+b.Z)/2,
                    Math.Abs(a.X-b.X)/2+radius*Math.Sqrt(Math.Max(0,1-Math.Min(a.Tx*a.Tx,b.Tx*b.Tx)))+extra,
                    Math.Abs(a.Y-b.Y)/2+radius*Math.Sqrt(Math.Max(0,1-Math.Min(a.Ty*a.Ty,b.Ty*b.Ty)))+extra,
                    Math.Abs(a.Z-b.Z)/2+radius*Math.Sqrt(Math.Max(0,1-Math.Min(a.Tz*a.Tz,b.Tz*b.Tz)))+extra){Detail=new Lazy<BraceGeometry.Solid>(delegate{return PortSweep(a,b);})});
            }
            return result;
        }
        /// <summary>
        /// Exact shape of one leg: a prism between two 32-point rings, each perpendicular to its
        /// station's tangent.
        /// </summary>
        private static BraceGeometry.Solid PortSweep(PortStation a,PortStation b)
        {
            const int n=32; SpatialPoint[] points=new SpatialPoint[n*2];
            for(int end=0;end<2;end++)
            {
                PortStation s=end==0?a:b; SpatialPoint t=new SpatialPoint(s.Tx,s.Ty,s.Tz);
                // reference is perpendicular to any unit tangent t and varies smoothly with it;
                // for t = (0,0,1) it is (1,0,0). Near Tz = −1 the denominator 1 + Tz goes to zero,
                // so the fixed vector (−1,0,0) is used instead.
                SpatialPoint reference=s.Tz>-0.999?new SpatialPoint(1-s.Tx*s.Tx/(1+s.Tz),-s.Tx*s.Ty/(1+s.Tz),-s.Tx):new SpatialPoint(-1,0,0);
                SpatialPoint side=CabinetEdges.Cross(t,reference);
                for(int i=0;i<n;i++)
                {
                    double u=i*2*Math.PI/n;
                    points[end*n+i]=new SpatialPoint(s.X,s.Y,s.Z)+(reference*Math.Cos(u)+side*Math.Sin(u))*s.Radius;
                }
            }
            return BraceGeometry.FromPrism(points,n);
        }
        /// <summary>
        /// Maps a local box into cabinet space through the opening's MountFrame. The centre is
        /// offset by the opening position before frame.Point. Each world half-extent sums the local
        /// half-extents weighted by the absolute axis components, the usual bound for a rotated
        /// box; for example, with N along world X, the local depth half-extent becomes the world X
        /// half-extent.
        /// </summary>
        private static Bounds WorldBounds(EnclosureInputData e,Part part,Bounds b)
        {
            MountFrame frame=MountFrame.ForOpening(e,part.Opening);
            SpatialPoint l=new SpatialPoint((b.X0+b.X1)/2+part.Opening.X,(b.Y0+b.Y1)/2+part.Opening.Y,(b.Z0+b.Z1)/2),w=frame.Point(l.X,l.Y,l.Z);
            double hx=(b.X1-b.X0)/2,hy=(b.Y1-b.Y0)/2,hz=(b.Z1-b.Z0)/2;
            Bounds result=new Bounds(w.X,w.Y,w.Z,
                Math.Abs(frame.U.X)*hx+Math.Abs(frame.V.X)*hy+Math.Abs(frame.N.X)*hz,
                Math.Abs(frame.U.Y)*hx+Math.Abs(frame.V.Y)*hy+Math.Abs(frame.N.Y)*hz,
                Math.Abs(frame.U.Z)*hx+Math.Abs(frame.V.Z)*hy+Math.Abs(frame.N.Z)*hz);
            if(b.Solid!=null || b.Detail!=null)
            {
                SpatialPoint origin=frame.Point(part.Opening.X,part.Opening.Y,0);
                result.Detail=new Lazy<BraceGeometry.Solid>(delegate
                {
                    BraceGeometry.Solid local=b.Shape();
                    List<CabinetEdges.Plane> planes=new List<CabinetEdges.Plane>();
                    Dictionary<CabinetEdges.Plane,CabinetEdges.Plane> map=new Dictionary<CabinetEdges.Plane,CabinetEdges.Plane>();
                    foreach(CabinetEdges.Plane source in local.Planes)
                    {
                        // Normals are rotated into the frame axes, and each plane's offset grows
                        // by the normal's dot product with the opening origin, so the plane moves
                        // with the translation.
                        SpatialPoint normal=frame.U*source.N.X+frame.V*source.N.Y+frame.N*source.N.Z;
                        CabinetEdges.Plane mapped=new CabinetEdges.Plane(normal,source.D+SpatialPoint.Dot(normal,origin),-1,default(SpatialPoint));
                        planes.Add(mapped);map[source]=mapped;
                    }
                    List<CabinetEdges.Face> faces=new List<CabinetEdges.Face>();
                    foreach(CabinetEdges.Face source in local.Faces)
                    {
                        List<SpatialPoint> points=new List<SpatialPoint>();
                        // Face points go through the same map, origin + U·x + V·y + N·z; map finds
                        // each face's mapped boundary plane.
                        foreach(SpatialPoint point in source.Points) points.Add(origin+frame.U*point.X+frame.V*point.Y+frame.N*point.Z);
                        faces.Add(new CabinetEdges.Face(points,map[source.Boundary]));
                    }
                    return new BraceGeometry.Solid(planes,faces);
                });
            }
            return result;
        }
        /// <summary>
        /// Rebuilds World from Body and sets Whole to their union. With an empty Body, Whole keeps
        /// its MaxValue and MinValue bounds, so Meets against it is false and the part collides
        /// with nothing.
        /// </summary>
        private static void CacheWorld(EnclosureInputData e,Part part)
        {
            part.World.Clear();
            Bounds whole=new Bounds{X0=double.MaxValue,Y0=double.MaxValue,Z0=double.MaxValue,X1=double.MinValue,Y1=double.MinValue,Z1=double.MinValue};
            foreach(Bounds body in part.Body)
            {
                Bounds b=WorldBounds(e,part,body);part.World.Add(b);
                whole.X0=Math.Min(whole.X0,b.X0);whole.X1=Math.Max(whole.X1,b.X1);whole.Y0=Math.Min(whole.Y0,b.Y0);
                whole.Y1=Math.Max(whole.Y1,b.Y1);whole.Z0=Math.Min(whole.Z0,b.Z0);whole.Z1=Math.Max(whole.Z1,b.Z1);
            }
            part.Whole=whole;
        }
        /// <summary>
        /// Fallback used by Fits when a box fails FitsBox. It accepts a round port on the Front or
        /// Back face only if every station ring lies at least 0.1 mm inside each inner edge plane.
        /// Any edge plane with an index below 8 or with a BlendCore rejects the port, and planes
        /// with Edge below 0 are ignored.
        /// </summary>
        private static bool RoundCurveClearance(EnclosureInputData e,Part part)
        {
            if(!part.Round || (part.Opening.Face!="Front" && part.Opening.Face!="Back")) return false;
            MountFrame f=MountFrame.ForOpening(e,part.Opening);
            List<PortStation> path=part.Routes==null?part.Path:part.RoutePaths[RoundPortPath.DirectionIndex(e.PortView(part.Opening.Face,1),part.Opening.X,part.Opening.Y)];
            foreach(CabinetEdges.Plane p in CabinetEdges.Get(e).Inner)
            {
                if(p.Edge<0) continue;
                if(p.Edge<8 || p.BlendCore!=null) return false;
                foreach(PortStation s in path)
                {
                    SpatialPoint center=f.Point(part.Opening.X+s.X,part.Opening.Y+s.Y,s.Z);
                    SpatialPoint tangent=f.U*s.Tx+f.V*s.Ty+f.N*s.Tz;
                    // radial is how far the station ring reaches along the plane normal; the
                    // centre's distance plus that reach must stay below −0.0001.
                    double along=SpatialPoint.Dot(p.N,tangent),radial=s.Radius*Math.Sqrt(Math.Max(0,1-along*along));
                    if(p.Distance(center)+radial>-0.0001) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Tests one part at its current Opening position and, as a side effect, refreshes its
        /// route and World boxes, so callers that reject a position must restore both. adaptRelief
        /// skips braces that have relief for this kind of component. others may include the part
        /// itself, which is skipped by reference.
        /// </summary>
        private static bool Fits(EnclosureInputData e,Part part,List<Part> others,List<Bounds> supports,bool adaptRelief=false)
        {
            MountFrame frame=MountFrame.ForOpening(e,part.Opening);
            // A driver must keep its radius clear of every fixed slot mouth on the same face. Its
            // centre is taken into the slot's frame, and its distance to the slot rectangle,
            // widened by the mouth expansion on each side, must be at least Width/2.
            if(part.Opening.Driver) foreach(Part slot in others)
            {
                DesignOpening s=slot.Opening;
                if(!slot.FixedSlot || s.Face!=part.Opening.Face) continue;
                SpatialPoint local=MountFrame.ForOpening(e,s).Local(frame.Point(part.Opening.X,part.Opening.Y,0));
                EnclosureInputData slotView=e.PortView(s.Face,s.Depth);
                double left=s.X-s.Width/2-SlotMouthGeometry.Expansion(slotView,s.SlotBranch,0,0.0,false),right=s.X+s.Width/2+SlotMouthGeometry.Expansion(slotView,s.SlotBranch,1,0.0,false);
                // dx and dy are zero inside the rectangle. For example, a centre 0.02 m left of
                // the widened edge and level with the slot is 0.02 away, so a 0.2 m driver (radius
                // 0.1) fails.
                double dx=Math.Max(left-local.X,Math.Max(0,local.X-right)),dy=Math.Max(0,Math.Abs(local.Y-s.Y)-s.Height/2);
                if(dx*dx+dy*dy<part.Opening.Width*part.Opening.Width/4-1e-9) return false;
            }
            // The route depends on position, so the body is chosen again before the world boxes
            // are rebuilt.
            if(part.Routes!=null)
                part.Body=part.Routes[RoundPortPath.DirectionIndex(e.PortView(part.Opening.Face,1),part.Opening.X,part.Opening.Y)];
            CacheWorld(e,part);
            if(!CabinetEdges.FlatOpeningFits(e,part.Opening,part.FixedSlot?0.0:EdgeMargin)) return false;
            double wall=e.WallThicknessCentimeter/100.0,width=e.ExternalWidthCentimeter/100.0,height=e.ExternalHeightCentimeter/100.0,depth=e.ExternalDepthCentimeter/100.0;
            // Edge margin: on a 0.4 m wide panel, HalfWidth 0.1 allows |X| up to 0.09. Slots are
            // exempt from this check.
            if(!part.FixedSlot && (Math.Abs(part.Opening.X)+part.HalfWidth>frame.Width/2-EdgeMargin+1e-6 || Math.Abs(part.Opening.Y)+part.HalfHeight>frame.Height/2-EdgeMargin+1e-6)) return false;
            if(part.FixedSlot)
            {
                EnclosureInputData view=e.PortView(part.Opening.Face,part.Opening.Depth);
                if(!string.IsNullOrEmpty(part.Opening.SlotBranch)) view=SharedSlotGeometry.BranchView(view,part.Opening.SlotBranch);
                if(!view.PortPathFits()) return false;
            }
            bool? curveClearance=null;
            foreach(Bounds b in part.World)
            {
                // The box is clipped to the inner cavity before the rounded-edge test;
                // RoundCurveClearance is computed only when that test fails, and at most once per
                // call.
                if(!CabinetEdges.FitsBox(e,Math.Max(b.X0,-width/2+wall),Math.Min(b.X1,width/2-wall),Math.Max(b.Y0,e.InnerBottomMeter),Math.Min(b.Y1,e.InnerTopMeter),Math.Max(b.Z0,-depth/2+e.FrontThicknessCentimeter/100),Math.Min(b.Z1,e.RearInteriorZMeter(b.Y1)),true))
                    { if(!curveClearance.HasValue) curveClearance=RoundCurveClearance(e,part); if(!curveClearance.Value) return false; }
                // Hard limits: each box must stay inside the inner walls, except on the opening's
                // own face, where it may pass through the panel to 2 mm beyond its outer surface.
                // Inverted parts have no top limit, and the rear limit is read at the box's
                // height.
                double rearLimit=part.Opening.Face=="Back"?e.RearOuterZMeter(b.Y0)+0.002:e.RearInteriorZMeter(b.Y1);
                if(b.X0<-width/2+(part.Opening.Face=="Left"?-0.002:wall)-1e-6 || b.X1>width/2-(part.Opening.Face=="Right"?-0.002:wall)+1e-6 || b.Y0<-height/2+(part.Opening.Face=="Bottom"?-0.002:wall)-1e-6 || (!part.Opening.Inverted && b.Y1>height/2-(part.Opening.Face=="Top"?-0.002:e.TopThicknessCentimeter/100)+1e-6) || b.Z0<-depth/2+(part.Opening.Face=="Front"?-0.002:e.FrontThicknessCentimeter/100)-1e-6 || b.Z1>rearLimit+1e-6) return false;
                foreach(Bounds support in supports)
                {
                    // With adaptRelief, braces that have relief for this kind of component do not
                    // block it.
                    if(adaptRelief && support.BraceIndex>=0 && (part.Opening.Driver?BraceGeometry.HasWooferRelief(e,support.BraceIndex):BraceGeometry.HasPortRelief(e,support.BraceIndex))) continue;
                    // Fixed slots are checked only against corner wedges and rod braces.
                    if(part.FixedSlot && !support.Corner && (support.BraceIndex<0 || BraceGeometry.Type(e,support.BraceIndex)!="Rod")) continue;
                    // The box overlap is tested first; the exact intersection runs only when the
                    // boxes meet.
                    if(b.Meets(support) && BraceGeometry.Intersects(support.Shape(),b.Shape(),Gap)) return false;
                }
                // Another part is compared only when this box meets that part's union box.
                foreach(Part o in others) if(!ReferenceEquals(part,o) && b.Meets(o.Whole))
                {
                    // Two drivers on the same face are judged only by DesignLayout.Overlap of
                    // their openings; if those do not overlap, their bodies are not compared.
                    if(part.Opening.Driver && o.Opening.Driver && part.Opening.Face==o.Opening.Face)
                    {
                        if(!DesignLayout.Overlap(part.Opening,o.Opening,0)) continue;
                        return false;
                    }
                    foreach(Bounds bo in o.World) if(b.Meets(bo) && BraceGeometry.Intersects(b.Shape(),bo.Shape(),Gap)) return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Checks the whole project and returns false with a user-facing reason at the first
        /// failure; an exception from any step becomes the reason. The order is layout and
        /// geometry, feet, supports inside the cabinet, material and relief of each brace, brace
        /// overlaps, and then each part through Fits without adaptRelief.
        /// </summary>
        public static bool Validate(SubwooferProjectFile p,out string reason)
        {
            try
            {
                p.PrepareLayout();p.Enclosure.ValidateGeometry();
                List<Part> parts=Parts(p);List<Bounds> all=Supports(p.Enclosure);
                // FootLayout's reason is passed through when the feet cannot be laid out.
                if(p.Enclosure.Feet && !FootLayout.TryGet(p.Enclosure,out _,out reason)) return false;
                // Exact supports use InsideCabinet; window strips without a Solid use the box
                // test.
                foreach(Bounds b in all) if(b.Solid!=null?!BraceGeometry.InsideCabinet(p.Enclosure,b.Solid):!CabinetEdges.FitsBox(p.Enclosure,b.X0,b.X1,b.Y0,b.Y1,b.Z0,b.Z1,true))
                {
                    reason="A brace or corner support meets a curved cabinet wall. Move/remove the support or reduce this edge radius.";return false;
                }
                // Every enabled brace must keep at least one solid piece, and a brace with
                // component relief must stay usable. Without brace geometry, window braces only
                // need spacing: their depth difference in centimetres must be at least one wall
                // plus 1 mm.
                if(BraceGeometry.Enabled(p.Enclosure))
                {
                    for(int index=0;index<p.Enclosure.BraceCount;index++)
                    {
                        List<BraceGeometry.Solid> pieces=new List<BraceGeometry.Solid>();
                        foreach(Bounds b in all) if(b.Solid!=null && b.BraceIndex==index) pieces.Add(b.Solid);
                        if(pieces.Count==0){reason="The port or woofer leaves no material for this brace.";return false;}
                        if(BraceGeometry.HasComponentRelief(p.Enclosure,index) && !BraceGeometry.UsableRelief(pieces))
                        {reason="The port or woofer splits the brace into separate pieces. Move the brace or reduce relief clearance.";return false;}
                    }
                    // Pairs without any exact Solid are skipped. The long condition also skips two
                    // non-corner, non-rod brace pieces unless at least one is an open window and
                    // both share an axis; a pair that includes a corner or a rod is compared.
                    for(int i=0;i<all.Count;i++) for(int j=i+1;j<all.Count;j++)
                    {
                        Bounds a=all[i],b=all[j];if(a.Solid==null&&b.Solid==null)continue;
                        if(a.BraceIndex>=0&&b.BraceIndex>=0&&!a.Corner&&!b.Corner&&BraceGeometry.Type(p.Enclosure,a.BraceIndex)!="Rod"&&BraceGeometry.Type(p.Enclosure,b.BraceIndex)!="Rod"&&(BraceGeometry.Type(p.Enclosure,a.BraceIndex)!="Open window"&&BraceGeometry.Type(p.Enclosure,b.BraceIndex)!="Open window" || BraceGeometry.Axis(p.Enclosure,a.BraceIndex)!=BraceGeometry.Axis(p.Enclosure,b.BraceIndex)))continue;
                        if(a.Meets(b) && BraceGeometry.Intersects(a.Shape(),b.Shape(),Gap)){reason="Braces or corner supports overlap. Move the brace before changing its orientation.";return false;}
                    }
                }
                else for(int i=0;i<p.Enclosure.BraceCount;i++)for(int j=i+1;j<p.Enclosure.BraceCount;j++)if(Math.Abs(DesignLayout.BracePosition(p.Enclosure,i)-DesignLayout.BracePosition(p.Enclosure,j))*p.Enclosure.InternalDepthCentimeter<p.Enclosure.WallThicknessCentimeter+0.1){reason="Window braces overlap.";return false;}
                // DescribeBlockedPart runs the checks again to explain why the first failing part
                // failed.
                foreach(Part part in parts) if(!Fits(p.Enclosure,part,parts,all)){reason=DescribeBlockedPart(p.Enclosure,part,parts,all);return false;}
                reason=null;return true;
            }
            catch(Exception x){reason=x.Message;return false;}
        }
        /// <summary>
        /// Builds a message for a part that failed Fits by testing, in turn, the edge margin, the
        /// supports, the other parts and the rounded panel edge. It falls back to a general volume
        /// message when none of those match.
        /// </summary>
        private static string DescribeBlockedPart(EnclosureInputData e,Part part,List<Part> parts,List<Bounds> supports)
        {
            DesignOpening o=part.Opening; MountFrame f=MountFrame.ForOpening(e,o); string prefix=o.Name+" · "+o.Face+": ";
            // xOver and yOver are the overshoot past the margin. For example, X 0.15 and HalfWidth
            // 0.1 on a 0.5 m panel give 0.15 + 0.1 + 0.01 − 0.25 = 0.01, reported as 10.0 mm
            // horizontally.
            double xOver=Math.Abs(o.X)+part.HalfWidth+EdgeMargin-f.Width/2,yOver=Math.Abs(o.Y)+part.HalfHeight+EdgeMargin-f.Height/2;
            if(!part.FixedSlot && (xOver>1e-6 || yOver>1e-6)) return prefix+"opening violates the 10 mm panel-edge margin. Move "+(xOver>yOver?"horizontally":"vertically")+" toward the panel centre by at least "+(Math.Max(xOver,yOver)*1000).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+" mm, then recheck other clearances.";
            foreach(Bounds b in part.World) foreach(Bounds support in supports)
            {
                // Braces with relief for this kind of component are not blamed.
                if(support.BraceIndex>=0 && (o.Driver?BraceGeometry.HasWooferRelief(e,support.BraceIndex):BraceGeometry.HasPortRelief(e,support.BraceIndex))) continue;
                if(part.FixedSlot && !support.Corner && (support.BraceIndex<0 || BraceGeometry.Type(e,support.BraceIndex)!="Rod")) continue;
                if(b.Meets(support) && BraceGeometry.Intersects(support.Shape(),b.Shape(),Gap)) return prefix+"collides with "+(support.Corner?"a corner support":support.BraceIndex<0?"a window brace":"brace "+(support.BraceIndex+1))+". Move or rotate that brace, or use its permitted component relief; preview it before placing.";
            }
            foreach(Part other in parts) if(!ReferenceEquals(part,other))
            {
                // Same-face drivers use the opening overlap, as in Fits; any other pair is
                // searched box by box for an exact intersection.
                bool collision=o.Driver&&other.Opening.Driver&&o.Face==other.Opening.Face?DesignLayout.Overlap(o,other.Opening,0):System.Linq.Enumerable.Any(part.World,delegate(Bounds a){return System.Linq.Enumerable.Any(other.World,delegate(Bounds b){return a.Meets(b,0)&&BraceGeometry.Intersects(a.Shape(),b.Shape(),Gap);});});
                if(collision) return prefix+"collides with "+other.Opening.Name+" · "+other.Opening.Face+". Separate their positions or reduce their size; rotation may provide clearance.";
            }
            if(!CabinetEdges.FlatOpeningFits(e,o,part.FixedSlot?0:EdgeMargin)) return prefix+"opening enters a rounded cabinet edge. Move it inward or reduce the radius, then recheck.";
            return prefix+"mounting body or port route leaves the usable cabinet volume. Check mounting depth, inner dimensions and bends; increase the available depth or shorten the component.";
        }
        /// <summary>
        /// Returns at once if the project already validates. Otherwise it places fixed slots first,
        /// as they stand, and then each other part greedily at the first candidate, nearest its
        /// current position, that fits against the parts already placed. Earlier parts are never
        /// moved to make room. Placements are stored only after every part fits, and the result is
        /// validated again.
        /// </summary>
        public static bool Arrange(SubwooferProjectFile p,out string reason)
        {
            if(Validate(p,out reason)) return true;
            try
            {
                // The sort puts FixedSlot parts first, because true compares above false and the
                // comparison is reversed.
                p.Enclosure.ValidateGeometry(); List<Part> parts=Parts(p); parts.Sort(delegate(Part a,Part b){return b.FixedSlot.CompareTo(a.FixedSlot);});List<Bounds> supports=Supports(p.Enclosure);
                List<Part> placed=new List<Part>();
                foreach(Part part in parts)
                {
                    // A slot that does not fit where it stands ends the arrangement, since slots
                    // are not moved.
                    if(part.FixedSlot){if(!Fits(p.Enclosure,part,placed,supports)){reason="The slot port does not fit this cabinet, length or bracing.";return false;}placed.Add(part);continue;}
                    double targetX=part.Opening.X,targetY=part.Opening.Y;
                    bool found=false;
                    List<PlacementData> candidates=new List<PlacementData>();
                    MountFrame frame=MountFrame.For(p.Enclosure,part.Opening.Face);
                    // The grid bounds keep the edge margin: a 0.4 m panel with HalfWidth 0.1 gives
                    // floor((0.2 − 0.01 − 0.1)/0.01) = 9, so columns −9 to 9. The 1e-6 keeps exact
                    // multiples from rounding down.
                    int maxX=(int)Math.Floor((frame.Width/2-EdgeMargin-part.HalfWidth)/Grid+1e-6),maxY=(int)Math.Floor((frame.Height/2-EdgeMargin-part.HalfHeight)/Grid+1e-6);
                    for(int k=-maxY;k<=maxY;k++)for(int j=-maxX;j<=maxX;j++)candidates.Add(new PlacementData{X=j*(float)Grid,Y=k*(float)Grid});
                    // Start at the user's current/default position and expand around it.
                    candidates.Sort(delegate(PlacementData a,PlacementData b){return ((a.X-targetX)*(a.X-targetX)+(a.Y-targetY)*(a.Y-targetY)).CompareTo((b.X-targetX)*(b.X-targetX)+(b.Y-targetY)*(b.Y-targetY));});
                    // The exact current position is tried first, even when it lies off the grid.
                    candidates.Insert(0,new PlacementData{X=(float)targetX,Y=(float)targetY});
                    foreach(PlacementData candidate in candidates)
                    {
                        part.Opening.X=candidate.X;part.Opening.Y=candidate.Y;
                        // adaptRelief is on, so braces with relief for this kind of component do
                        // not block candidates.
                        if(Fits(p.Enclosure,part,placed,supports,true)){placed.Add(part);found=true;break;}
                    }
                    if(!found){reason="This count or size does not fit the 1 cm edge margin and available mounting space. Enlarge the cabinet or reduce component count.";return false;}
                }
                foreach(Part part in placed) Store(p,part.Opening);
                return Validate(p,out reason);
            }
            catch(Exception x){reason=x.Message;return false;}
        }
        /// <summary>
        /// Convenience wrapper: each call makes a new DragSession, which rebuilds parts and
        /// supports.
        /// </summary>
        public static bool TryMove(SubwooferProjectFile p,bool driver,int index,double normalizedX,double normalizedY)
        { return new DragSession(p).TryMove(driver,index,normalizedX,normalizedY); }
        /// <summary>
        /// Adds an open-window brace on the vertical (axis 0), horizontal (axis 1) or transverse
        /// (axis 2) axis, allowing four per axis and eight braces in total, and requires the
        /// project to validate first. It edits a copy that is set on the project during the search;
        /// finally restores the old enclosure unless some position validates.
        /// </summary>
        public static bool TryAddOpenBrace(SubwooferProjectFile p,bool horizontal,out string reason,bool transverse=false)
        {
            if(!BraceGeometry.OpenBracesAllowed(p.Enclosure))
            {reason="Horizontal and vertical open braces require a sealed cabinet or a round/aero port.";return false;}
            EnclosureInputData old=p.Enclosure;int axis=transverse?2:(horizontal?1:0);
            string kind=transverse?"transverse":(horizontal?"horizontal":"vertical"),orientation=horizontal&&!transverse?"Horizontal":"Longitudinal";
            // count is the number of open-window braces already on this axis.
            int count=0;for(int i=0;i<old.BraceCount;i++)if(BraceGeometry.Type(old,i)=="Open window"&&BraceGeometry.Axis(old,i)==axis)count++;
            if(count>=4){reason="Maximum four "+kind+" open braces.";return false;}
            if(old.BraceCount>=8){reason="Maximum eight braces in total.";return false;}
            if(!Validate(p,out reason)) return false;
            // When there are no braces yet and the open area is 75%, the first brace lowers it to
            // 60%.
            EnclosureInputData next=old.Copy();int index=next.BraceCount;if(index==0 && Math.Abs(next.BraceOpenAreaPercent-75)<0.001) next.BraceOpenAreaPercent=60;
            float[] positions=new float[index+1];
            for(int i=0;i<index;i++)positions[i]=DesignLayout.BracePosition(old,i);
            // The new brace starts at the middle (0.5) before its anchor is searched.
            positions[index]=0.5f;next.BraceCount++;next.BracePositions=positions;BraceGeometry.Enable(next);
            next.BraceTypes[index]="Open window";next.BraceOrientations[index]=orientation;next.BraceBackings[index]=transverse?"Bottom":"Back";
            p.Enclosure=next;bool success=false;
            try
            {
                // Anchors keep half a wall away from each end of the brace's span. The target
                // spreads same-axis braces at fifths of the span; for example, a span of 0.5 from
                // a minimum of 0 gives a target of 0.1 for the first brace and 0.2 for the second.
                double min=BraceGeometry.Minimum(next,index)+next.WallThicknessCentimeter/200.0;
                double max=BraceGeometry.Minimum(next,index)+BraceGeometry.Span(next,index)-next.WallThicknessCentimeter/200.0;
                double target=BraceGeometry.Minimum(next,index)+BraceGeometry.Span(next,index)*(count+1)/5.0;
                List<double> lines=new List<double>();
                // Candidate anchors are the 1 cm grid lines in range, tried nearest the target
                // first.
                for(int i=(int)Math.Ceiling(min/Grid);i<=Math.Floor(max/Grid);i++)lines.Add(i*Grid);
                lines.Sort(delegate(double a,double b){return Math.Abs(a-target).CompareTo(Math.Abs(b-target));});
                foreach(double anchor in lines)
                {
                    // tooClose is set when a same-axis brace lies within one wall plus half a
                    // grid step of this anchor.
                    bool tooClose=false;for(int i=0;i<index;i++) if(BraceGeometry.Axis(next,i)==BraceGeometry.Axis(next,index) && Math.Abs(BraceGeometry.Anchor(next,i)-anchor)<next.WallThicknessCentimeter/100.0+Grid/2) {tooClose=true;break;}
                    // The anchor is set on next, which p already holds, so Validate sees it.
                    if(tooClose) continue;BraceGeometry.SetAnchor(next,index,anchor);
                    if(Validate(p,out _)){success=true;reason=null;return true;}
                }
                reason="No free position for this "+kind+" brace. Move a woofer, port or brace, then try again.";return false;
            }
            catch(Exception x){reason=x.Message;return false;}
            finally{if(!success)p.Enclosure=old;}
        }
        /// <summary>
        /// Adds a Window or Rod brace, up to six braces in total, and only when the project already
        /// validates. Rods try the Longitudinal, Transverse and Horizontal orientations in turn;
        /// windows try only Transverse. Within each orientation, 1 cm grid candidates are tried
        /// nearest the centre and rear first, and the first to validate is kept; otherwise the
        /// enclosure is restored.
        /// </summary>
        public static bool TryAddBrace(SubwooferProjectFile p,string type,out string reason)
        {
            EnclosureInputData old=p.Enclosure;if(old.BraceCount>=6){reason="Maximum six braces.";return false;}
            if(type!="Window" && type!="Rod"){reason="Unknown brace type.";return false;}
            if(!Validate(p,out reason)) return false;
            EnclosureInputData next=old.Copy();int index=next.BraceCount;float[] positions=new float[index+1];
            for(int i=0;i<index;i++)positions[i]=DesignLayout.BracePosition(old,i);
            positions[index]=0.5f;next.BracePositions=positions;next.BraceCount++;BraceGeometry.Enable(next);next.BraceTypes[index]=type;next.BraceOrientations[index]=type=="Rod"?"Longitudinal":"Transverse";p.Enclosure=next;
            bool success=false;
            try
            {
                string[] orientations=type=="Rod"?new[]{"Longitudinal","Transverse","Horizontal"}:new[]{"Transverse"};
                foreach(string orientation in orientations)
                {
                    next.BraceOrientations[index]=orientation;int axis=BraceGeometry.Axis(next,index);List<SpatialPoint> candidates=new List<SpatialPoint>();
                    // radius is half the rod diameter converted from centimetres, or half a wall
                    // for windows; candidates keep that distance from the inner front and rear
                    // faces.
                    double radius=type=="Rod"?BraceGeometry.RodDiameter(next,index)/200:next.WallThicknessCentimeter/200;
                    double planeMin=-next.ExternalDepthCentimeter/200+next.FrontThicknessCentimeter/100+radius;
                    double planeMax=next.ExternalDepthCentimeter/200-next.WallThicknessCentimeter/100-radius;
                    // Windows use only k = 0; rods spread vertically within the inner height minus
                    // the radius.
                    int half=type=="Rod"?(int)Math.Floor((next.InternalHeightCentimeter/200-radius)/Grid+1e-6):0;
                    int width=(int)Math.Floor((next.ExternalWidthCentimeter/200-next.WallThicknessCentimeter/100-radius)/Grid+1e-6);
                    // Candidates are zero on the brace's own axis and vary over the other two:
                    // axis 0 varies Y and Z, axis 2 varies X and Y, and axis 1 varies X and Z.
                    // Windows use the axis-0 pattern with half 0, so only Z varies.
                    if(type!="Rod" || axis==0) for(int j=(int)Math.Floor(planeMax/Grid+1e-6);j>=Math.Ceiling(planeMin/Grid-1e-6);j--)for(int k=-half;k<=half;k++)candidates.Add(new SpatialPoint(0,k*Grid,j*Grid));
                    else if(axis==2) for(int i=-width;i<=width;i++)for(int k=-half;k<=half;k++)candidates.Add(new SpatialPoint(i*Grid,k*Grid,0));
                    else for(int i=-width;i<=width;i++)for(int j=(int)Math.Floor(planeMax/Grid+1e-6);j>=Math.Ceiling(planeMin/Grid-1e-6);j--)candidates.Add(new SpatialPoint(i*Grid,0,j*Grid));
                    // Candidates are ordered by squared distance to (0, 0, planeMax), rear centre
                    // first.
                    candidates.Sort(delegate(SpatialPoint a,SpatialPoint b){return (a.X*a.X+a.Y*a.Y+(a.Z-planeMax)*(a.Z-planeMax)).CompareTo(b.X*b.X+b.Y*b.Y+(b.Z-planeMax)*(b.Z-planeMax));});
                    // Obstacle cache for rods: every support except this brace plus every
                    // component box, tied to the port length it was built for.
                    List<Bounds> rodObstacles=null;double rodObstacleLength=double.NaN;
                    foreach(SpatialPoint center in candidates)
                    {
                        // A window candidate is skipped when its Z lies within a wall of an
                        // existing non-rod brace on axis 2; otherwise it needs a full Validate.
                        if(type=="Window")
                        {
                            bool sameLine=false;for(int other=0;other<index;other++)if(BraceGeometry.Type(next,other)!="Rod" && BraceGeometry.Axis(next,other)==2 && Math.Abs(BraceGeometry.Anchor(next,other)-center.Z)<next.WallThicknessCentimeter/100-1e-7){sameLine=true;break;}
                            if(sameLine) continue;
                            BraceGeometry.SetAnchor(next,index,center.Z);if(!Validate(p,out _)) continue;
                        }
                        else
                        {
                            BraceGeometry.SetRodCenter(next,index,center);
                            // For bass-reflex enclosures, the port length is recomputed on the
                            // first candidate and on rounded cabinets and is otherwise reused from
                            // the cache; a change in length rebuilds the obstacle list.
                            double rodPhysicalLength=next.Kind=="bass-reflex"?(rodObstacles==null||CabinetEdges.Rounded(next)?next.CalculatePortPhysicalLengthMeter():rodObstacleLength):0.0;
                            if(rodObstacles==null || rodPhysicalLength!=rodObstacleLength)
                            {
                                // Reuse the ordinary Validate() inventory once. Most orientation/grid candidates are
                                // cheap interval tests; only a surviving rod is tested against each numeric Solid.
                                rodObstacles=Supports(next,index);foreach(Part part in Parts(p))rodObstacles.AddRange(part.World);
                                rodObstacleLength=rodPhysicalLength;
                            }
                            // Cheap filter first: a candidate is rejected if the rod's axis line
                            // passes through an obstacle inside the cabinet. After that, the built
                            // rod's box and exact shape are tested, and finally the full Validate.
                            if(rodObstacles.Exists(delegate(Bounds b){return RodAxisHits(next,index,center,b);})) continue;
                            // BuildOne may return no pieces; such candidates are skipped.
                            List<BraceGeometry.Solid> rodPieces=BraceGeometry.BuildOne(next,index,rodPhysicalLength);
                            if(rodPieces.Count==0) continue;
                            BraceGeometry.Solid rod=rodPieces[0];
                            if(rodObstacles.Exists(delegate(Bounds b){return rod.Min.X<b.X1 && rod.Max.X>b.X0 && rod.Min.Y<b.Y1 && rod.Max.Y>b.Y0 && rod.Min.Z<b.Z1 && rod.Max.Z>b.Z0 && BraceGeometry.Intersects(rod,b.Shape());}) || !Validate(p,out _)) continue;
                        }
                        success=true;reason=null;return true;
                    }
                }
                reason=type=="Rod"?"No free position on the 1 cm grid for a rod with a 2 cm diameter. Move a component or brace, then try again.":"No free position on the 1 cm grid for a window brace. Move a component or brace, then try again.";return false;
            }
            catch(Exception x){reason=x.Message;return false;}
            finally{if(!success)p.Enclosure=old;}
        }
        /// <summary>
        /// Returns true when the line through center along the brace axis has a stretch lying
        /// inside both the cabinet's inner planes and the obstacle's planes, treating the obstacle
        /// as the intersection of its planes' half-spaces. Lines that miss the obstacle box on
        /// either cross axis are rejected first.
        /// </summary>
        private static bool RodAxisHits(EnclosureInputData e,int index,SpatialPoint center,Bounds obstacle)
        {
            int axis=BraceGeometry.Axis(e,index);
            if((axis!=0 && (center.X<=obstacle.X0 || center.X>=obstacle.X1)) ||
               (axis!=1 && (center.Y<=obstacle.Y0 || center.Y>=obstacle.Y1)) ||
               (axis!=2 && (center.Z<=obstacle.Z0 || center.Z>=obstacle.Z1))) return false;
            double lower=double.NegativeInfinity,upper=double.PositiveInfinity;
            List<CabinetEdges.Plane> planes=new List<CabinetEdges.Plane>(CabinetEdges.Get(e).Inner);
            planes.AddRange(obstacle.Shape().Planes);
            foreach(CabinetEdges.Plane plane in planes)
            {
                // A negative distance means inside. Along the line the distance changes by slope
                // per metre, so the line leaves each half-space at −gap/slope; that is an upper
                // bound when slope is positive and a lower bound when it is negative. For example,
                // gap −0.02 and slope 0.5 give an upper bound of 0.04.
                double gap=plane.Distance(center);
                double slope=axis==0?plane.N.X:(axis==1?plane.N.Y:plane.N.Z);
                // A plane parallel to the axis either has the whole line on its inside or rules
                // the line out.
                if(Math.Abs(slope)<1e-10){ if(gap<-1e-8) continue; return false; }
                double leave=-gap/slope;
                if(slope>0)upper=Math.Min(upper,leave);else lower=Math.Max(lower,leave);
                if(lower>=upper-1e-8) return false; // not enough travel inside every cabinet/component half-space
            }
            return true;
        }
        /// <summary>
        /// True as soon as one brace has component relief.
        /// </summary>
        private static bool AnyBraceHasRelief(EnclosureInputData e)
        { for(int i=0;i<e.BraceCount;i++) if(BraceGeometry.HasComponentRelief(e,i)) return true; return false; }
        /// <summary>
        /// Saves an opening as a placement normalised to the panel half-size, so ±1 is the panel
        /// edge; for example, X 0.1 on a 0.5 m panel stores 0.4.
        /// </summary>
        private static void Store(SubwooferProjectFile p,DesignOpening o)
        {
            MountFrame f=MountFrame.For(p.Enclosure,o.Face);
            PlacementData d=new PlacementData{Face=o.Face,Inverted=o.Inverted,X=(float)(o.X/(f.Width/2)),Y=(float)(o.Y/(f.Height/2))};
            // A slot has one placement, so a dual-side slot's second branch has none to write.
            if(o.Driver) p.DriverPlacements[o.Index]=d; else if(o.Index<p.PortPlacements.Length) p.PortPlacements[o.Index]=d;
        }
        /// <summary>
        /// Convenience wrapper over a new DragSession.
        /// </summary>
        public static bool TryBrace(SubwooferProjectFile p,int index,double depthMeter,bool commit)
        { return new DragSession(p).TryBrace(index,depthMeter,commit); }
        /// <summary>Persistent geometry-generation state for one stage drag. It avoids rebuilding
        /// unrelated fixed supports/body AABBs for every pointer sample.</summary>
        public sealed class DragSession
        {
            private readonly SubwooferProjectFile p;
            /// <summary>
            /// Built once when the session starts and reused for every sample; TryMove updates the
            /// moved part in place.
            /// </summary>
            private readonly List<Part> parts;private readonly List<Bounds> supports;
            /// <summary>
            /// Memo of the last TryBraceAnchor request: the index, the snapped anchor and its
            /// validation result.
            /// </summary>
            private bool _lastBraceValid;private double _lastBraceAnchor=double.NaN;private int _lastBraceIndex=-1;
            /// <summary>
            /// Copy of the enclosure with the last tested anchor, for preview; it is set whether or
            /// not that anchor validated.
            /// </summary>
            public EnclosureInputData BracePreviewEnclosure {get;private set;}
            public DragSession(SubwooferProjectFile project)
            { p=project;parts=Parts(p);supports=Supports(p.Enclosure); }
            public bool TryMove(bool driver,int index,double normalizedX,double normalizedY)
            {
                // Non-finite input, an unknown index or a fixed slot rejects the move and changes
                // nothing.
                if(double.IsNaN(normalizedX)||double.IsInfinity(normalizedX)||double.IsNaN(normalizedY)||double.IsInfinity(normalizedY)) return false;
                Part part=parts.Find(delegate(Part x){return x.Opening.Driver==driver&&x.Opening.Index==index;});if(part==null)return false;
                if(part.FixedSlot)return false;
                EnclosureInputData e=p.Enclosure;
                MountFrame frame=MountFrame.ForOpening(e,part.Opening);
                // maxX and maxY are the grid steps from the centre that the edge margin allows; a
                // negative value means the part cannot fit the panel at all.
                double halfWidth=frame.Width/2,halfHeight=frame.Height/2,maxX=Math.Floor((halfWidth-EdgeMargin-part.HalfWidth)/Grid+1e-6),maxY=Math.Floor((halfHeight-EdgeMargin-part.HalfHeight)/Grid+1e-6);
                if(maxX<0||maxY<0)return false;
                double oldX=part.Opening.X,oldY=part.Opening.Y;
                // Snapping: the normalised position times half the panel, divided by Grid, rounded
                // half away from zero and clamped to ±max steps. For example, 0.333 on a 0.25 m
                // half-width gives 8.325, so 8 steps or 0.08 m.
                part.Opening.X=Math.Max(-maxX,Math.Min(maxX,Math.Round(normalizedX*halfWidth/Grid,MidpointRounding.AwayFromZero)))*Grid;
                part.Opening.Y=Math.Max(-maxY,Math.Min(maxY,Math.Round(normalizedY*halfHeight/Grid,MidpointRounding.AwayFromZero)))*Grid;
                // An unchanged snapped position succeeds without checking again.
                if(Math.Abs(part.Opening.X-oldX)<1e-9 && Math.Abs(part.Opening.Y-oldY)<1e-9) return true;
                // On failure the old position, route and world boxes are put back, because Fits
                // changed them.
                if(!Fits(e,part,parts,supports,true))
                {part.Opening.X=oldX;part.Opening.Y=oldY;if(part.Routes!=null)part.Body=part.Routes[RoundPortPath.DirectionIndex(e.PortView(part.Opening.Face,1),oldX,oldY)];CacheWorld(e,part);return false;}
                PlacementData oldPlacement=driver?p.DriverPlacements[index]:p.PortPlacements[index];
                Store(p,part.Opening);
                // Fits skipped braces with relief for this kind of component, so when any brace
                // has relief the stored placement must also pass a full Validate; otherwise the
                // placement and geometry are rolled back.
                if(e.BraceCount>0&&AnyBraceHasRelief(e)&&!Validate(p,out _))
                {
                    if(driver)p.DriverPlacements[index]=oldPlacement;else p.PortPlacements[index]=oldPlacement;
                    part.Opening.X=oldX;part.Opening.Y=oldY;if(part.Routes!=null)part.Body=part.Routes[RoundPortPath.DirectionIndex(e.PortView(part.Opening.Face,1),oldX,oldY)];CacheWorld(e,part);return false;
                }
                return true;
            }
            /// <summary>
            /// depth is in metres from the front outer face. With brace geometry enabled it becomes
            /// a centred anchor; otherwise the window-brace mode snaps and checks it here.
            /// </summary>
            public bool TryBrace(int index,double depth,bool commit)
            {
                if(BraceGeometry.Enabled(p.Enclosure)) return TryBraceAnchor(index,depth-p.Enclosure.ExternalDepthCentimeter/200.0,commit);
                EnclosureInputData e=p.Enclosure;double wall=e.WallThicknessCentimeter/100,o=e.FrontThicknessCentimeter/100,depthL=e.InternalDepthCentimeter/100;
                depth=Math.Round(depth/Grid)*Grid;
                // Allowed range: from half a wall behind the inner front face to half a wall
                // before the inner rear. Other braces must be at least a wall plus 1 mm away. For
                // example, front 0.019 m, inner depth 0.4 m and depth 0.219 m commit the fraction
                // 0.5.
                if(index<0||index>=e.BraceCount||depth<o+wall/2||depth>o+depthL-wall/2)return false;
                for(int i=0;i<e.BraceCount;i++)if(i!=index && Math.Abs(depth-o-DesignLayout.BracePosition(e,i)*depthL)<wall+0.001)return false;
                double oldPosition=o+DesignLayout.BracePosition(e,index)*depthL-e.ExternalDepthCentimeter/200;
                double dz=depth-e.ExternalDepthCentimeter/200-oldPosition;
                // Only candidates whose centre is on this stage can collide with the changed window/rod.
                foreach(Bounds b in supports)
                {
                    // Only the moved brace's strips are centred at its old z; each strip is
                    // shifted by dz and checked against the cabinet edges and the non-slot
                    // component pieces.
                    if(b.Corner || Math.Abs((b.Z0+b.Z1)/2-oldPosition)>1e-5) continue;
                    Bounds b2=b;b2.Z0+=dz;b2.Z1+=dz;
                    if(!CabinetEdges.FitsBox(e,b2.X0,b2.X1,b2.Y0,b2.Y1,b2.Z0,b2.Z1,true)) return false;
                    foreach(Part part in parts) if(!part.FixedSlot && b2.Meets(part.Whole)) foreach(Bounds bb in part.World) if(b2.Meets(bb) && BraceGeometry.Intersects(b2.Shape(),bb.Shape())) return false;
                }
                // commit rewrites every position as a fraction of the inner depth, changing only
                // this brace.
                if(commit)
                {
                    float[] anchors=new float[e.BraceCount];for(int i=0;i<anchors.Length;i++)anchors[i]=DesignLayout.BracePosition(e,i);
                    anchors[index]=(float)((depth-o)/depthL);e.BracePositions=anchors;
                }
                return true;
            }
            /// <summary>
            /// Snaps the anchor to the grid and validates it on a copy swapped into the project,
            /// restoring the real enclosure in finally. Repeated samples with the same index and
            /// snapped anchor reuse the stored result. commit writes the anchor into the real
            /// enclosure only when that result was valid.
            /// </summary>
            public bool TryBraceAnchor(int index,double anchor,bool commit)
            {
                EnclosureInputData e=p.Enclosure;
                if(index<0 || index>=e.BraceCount || double.IsNaN(anchor) || double.IsInfinity(anchor)) return false;
                anchor=Math.Round(anchor/Grid,MidpointRounding.AwayFromZero)*Grid;
                if(index!=_lastBraceIndex||anchor!=_lastBraceAnchor)
                {
                    EnclosureInputData candidate=e.Copy();BraceGeometry.SetAnchor(candidate,index,anchor);
                    p.Enclosure=candidate;
                    try{_lastBraceValid=Validate(p,out _);}
                    finally{p.Enclosure=e;}
                    BracePreviewEnclosure=candidate;_lastBraceAnchor=anchor;_lastBraceIndex=index;
                }
                if(commit && _lastBraceValid) BraceGeometry.SetAnchor(e,index,anchor);
                return _lastBraceValid;
            }
        }
    }
}
