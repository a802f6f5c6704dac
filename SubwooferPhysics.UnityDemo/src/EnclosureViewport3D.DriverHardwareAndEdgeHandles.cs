/*
 * Builds the detailed driver hardware, the cabinet feet and the clickable edge handles for the 3D
 * enclosure view, and turns pointer positions into edge selections. The feet and driver parts come
 * from lathed profiles and hand-built meshes placed under the given parent transforms.
 * BatchDriverHardware then merges the fixed driver meshes by material. BuildEdgeHandles fills
 * _edgeHandles and the four highlight lines that ShowEdge, PickEdge and EdgeVisible read, so it
 * must run before any selection call. PickEdge finds the nearest projected handle within reach and
 * keeps it only if a ray from the camera shows its point; SelectEdge and the verification helpers
 * route through it.
 */
using System;
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class EnclosureViewport3D : MonoBehaviour
    {
        /// <summary>
        /// Does nothing when FootLayout.TryGet fails. Each foot sits below the bottom face at -h/2,
        /// offset by its profile height (.014 m for caps, .043 m for isolation feet), and is turned
        /// -90° about X like the other lathed feet. w and d are not read here.
        /// </summary>
        private void CreateFeet(float w, float h, float d)
        {
            if (!FootLayout.TryGet(_project.Enclosure, out var locations, out _)) return;
            foreach (var l in locations)
            {
                if (_project.Enclosure.FootModel == "Rubber caps")
                { var c = Lathe("Black rubber cap", new[] { new Vector2(0,0), new Vector2(.013f,0), new Vector2(.0155f,.001f), new Vector2(.016f,.003f), new Vector2(.016f,.011f), new Vector2(.015f,.014f), new Vector2(0,.014f) }, _rubber, _feetRoot); c.transform.localPosition = new Vector3((float)l.X, -h/2-.014f, (float)l.Z); c.transform.localRotation = Quaternion.Euler(-90,0,0); }
                else
                { var f = Lathe("Isolation foot", new[] { new Vector2(0,0), new Vector2(.026f,0), new Vector2(.031f,.006f), new Vector2(.032f,.032f), new Vector2(.027f,.04f), new Vector2(0,.04f) }, _rubber, _feetRoot); f.transform.localPosition = new Vector3((float)l.X, -h/2-.043f, (float)l.Z); f.transform.localRotation = Quaternion.Euler(-90,0,0); Ring("Foot brushed collar", f.transform, .030f, .032f, .015f, .025f, _metal); }
            }
        }

        /// <summary>
        /// Materials are created once and reused. Reference basket styles hand off completely to
        /// ReferenceMotorAndBasket. Every other style gets six forked spokes (two arms each, at
        /// ±.14 rad) unless it is "mx12", which gets eight single, wider arms. Spoke thickness and
        /// magnet diameter are clamped to .5–2.5 and .5–1.6.
        /// </summary>
        private void DetailedMotorAndBasket(Transform parent, float r, float depth, string style)
        {
            if (_spiderMaterial == null){_spiderMaterial = Material(new Color(.42f,.25f,.08f));}
            if(_copper==null){_copper=Material(new Color(.48f,.24f,.1f));_copper.SetFloat("_Metallic",.7f);} 
            if (DriverPresets.IsReferenceBasket(style)){ReferenceMotorAndBasket(parent,r,depth,style);return;}
            bool crossed=style!="mx12";int spokes=crossed?6:8;
            float spokeScale=Mathf.Clamp(_project.Driver.BasketSpokeThicknessScale,.5f,2.5f);
            // Cast basket rim, landings and arms.
            Ring("Basket rim underside",parent,r*.86f,r*.95f,.008f,.018f,_matteHardware);
            Ring("Spider mounting landing",parent,r*.40f,r*.54f,depth*.57f,depth*.61f,_matteHardware);
            Ring("Basket to motor seat",parent,r*.30f,r*.49f,depth*.655f,depth*.70f,_matteHardware);
            for(int i=0;i<spokes;i++){float a=i*Mathf.PI*2/spokes;BasketArm(parent,r,depth,a,crossed?-.14f:0f,(crossed?.036f:.060f)*spokeScale);if(crossed)BasketArm(parent,r,depth,a,.14f,.036f*spokeScale);} 
            // Corrugated spider with fourteen half-wave undulations.
            var spider=new List<Vector2>();for(int i=0;i<=96;i++){float t=i/96f;float z=depth*.566f+r*.009f*Mathf.Cos(t*Mathf.PI*14);spider.Add(new Vector2(r*(.22f+.24f*t),z));}Lathe("Corrugated fabric spider",spider.ToArray(),_spiderMaterial,parent);
            // The Ultimax style carries a second spider just behind the first.
            if(style=="umii12"){var spider2=new List<Vector2>();foreach(Vector2 p in spider)spider2.Add(new Vector2(p.x,p.y+depth*.035f));Lathe("Second Ultimax suspension spider",spider2.ToArray(),_spiderMaterial,parent);}
            // Capped at .82r so the motor stays inside the basket. For example, mx12 at scale 1.6
            // gives .57·1.6 = .912r, which is cut to .82r.
            float magnetOuter=Mathf.Min(r*.82f,r*(style=="mx12"?.57f:style=="umii12"?.622f:.478f)*Mathf.Clamp(_project.Driver.MagnetDiameterScale,.5f,1.6f));
            // Motor pieces share one group, scaled along the axis by the magnet length.
            var motorGroup=new GameObject("Magnet length assembly").transform;motorGroup.SetParent(parent,false);
            // The offset keeps the top plate front face fixed while the scale changes. A point at
            // z = .68·depth ends up at .68·depth·(1−s) + s·.68·depth = .68·depth for any s.
            float motorScale=_project.Driver.MagnetLengthScale;motorGroup.localScale=new Vector3(1,1,motorScale);motorGroup.localPosition=new Vector3(0,0,depth*.68f*(1-motorScale));
            // Top plate in front of the magnet rings.
            Ring("Motor top plate",motorGroup,r*.075f,magnetOuter*.97f,depth*.68f,depth*.75f,_magnet);
            // Ring count varies by style (umii12 three, rss315hf one, others two). All rings share
            // the .75–.94·depth span.
            int magnetRings=style=="umii12"?3:style=="rss315hf"?1:2;
            // Each ring takes an equal share of the span, less a .0006 gap, and has r·.008
            // chamfers. With three rings they start at .75, .8133 and .8767·depth.
            for(int i=0;i<magnetRings;i++){float z0=depth*(.75f+.19f*i/magnetRings),z1=depth*(.75f+.19f*(i+1)/magnetRings)-.0006f,ch=r*.008f;Lathe("Chamfered ferrite magnet ring "+(i+1),new[]{new Vector2(magnetOuter*.25f,z0),new Vector2(magnetOuter-ch,z0),new Vector2(magnetOuter,z0+ch),new Vector2(magnetOuter,z1-ch),new Vector2(magnetOuter-ch,z1),new Vector2(magnetOuter*.25f,z1),new Vector2(magnetOuter*.25f,z0)},_ferrite,motorGroup);}
            Lathe("Vented T-yoke back plate",new[]{new Vector2(r*.075f,depth*.92f),new Vector2(magnetOuter*.93f,depth*.92f),new Vector2(magnetOuter*.93f,depth*.96f),new Vector2(magnetOuter*.83f,depth),new Vector2(r*.09f,depth),new Vector2(r*.075f,depth*.985f),new Vector2(r*.075f,depth*.92f)},_magnet,motorGroup);
            Ring("Recessed central pole vent",motorGroup,r*.065f,r*.075f,depth*.69f,depth*.985f,_metal);
            Ring("Pole vent shadow",motorGroup,0f,r*.065f,depth*.69f,depth*.695f,_rubber);
            Ring("Cooling gallery upper lip",parent,r*.295f,r*.345f,depth*.61f,depth*.625f,_magnet);
            Ring("Cooling gallery lower lip",parent,r*.295f,r*.345f,depth*.65f,depth*.665f,_magnet);
            // Twelve bridges at 30° steps, each turned about the axis so it lies along its spoke
            // direction.
            for(int i=0;i<12;i++){float a=i*Mathf.PI/6;Box("Cooling gallery bridge",new Vector3(r*.32f*Mathf.Cos(a),r*.32f*Mathf.Sin(a),depth*.64f),new Vector3(r*.048f,r*.04f,depth*.04f),_matteHardware,parent).transform.localRotation=Quaternion.AngleAxis(a*Mathf.Rad2Deg,Vector3.forward);}
            // Eight socket screws around the back plate.
            for(int i=0;i<8;i++){float a=i*Mathf.PI/4;Vector3 p=new Vector3(magnetOuter*.78f*Mathf.Cos(a),magnetOuter*.78f*Mathf.Sin(a),depth*.997f);var s=SocketScrew(motorGroup,r*.021f);s.localPosition=p;s.localRotation=Quaternion.Euler(180,0,0);}
            // Builds one terminal block and post per side (−1 negative, +1 positive). The post is
            // pulled r·.035 forward of the block centre.
            foreach(int side in new[]{-1,1}){Vector3 tp=new Vector3(side*r*.64f,-r*.2f,depth*.32f);Box("Insulated terminal block",tp,new Vector3(r*.13f,r*.08f,r*.06f),_rubber,parent);var post=Lathe(side<0?"Negative binding post":"Positive binding post",new[]{new Vector2(r*.012f,0),new Vector2(r*.037f,0),new Vector2(r*.037f,-r*.055f),new Vector2(r*.032f,-r*.065f),new Vector2(r*.012f,-r*.065f),new Vector2(r*.012f,0)},_silver,parent);post.transform.localPosition=tp+new Vector3(0,0,-r*.035f);
            // The lead runs from the terminal to (side·.24r, 0, .54·depth) in ten straight boxes.
            // It sags by up to .12r at mid-length (sin πt). Each box sits at its segment midpoint,
            // is stretched to the segment length and is turned from +Z onto the segment direction.
            Vector3 previous=tp;for(int i=1;i<=10;i++){float t=i/10f;Vector3 z=Vector3.Lerp(tp,new Vector3(side*r*.24f,0,depth*.54f),t)+new Vector3(0,-r*.12f*Mathf.Sin(t*Mathf.PI),0);Box("Braided tinsel lead",(previous+z)/2,new Vector3(r*.010f,r*.010f,(z-previous).magnitude),_copper,parent).transform.localRotation=Quaternion.FromToRotation(Vector3.forward,z-previous);previous=z;}}
        }

        /// <summary>
        /// Lathes a closed rectangular profile, giving a washer or tube from inner to outer radius
        /// over z0–z1. An inner radius of 0 gives a solid disc.
        /// </summary>
        private void Ring(string name,Transform parent,float inner,float outer,float z0,float z1,Material material)
        {Lathe(name,new[]{new Vector2(inner,z0),new Vector2(outer,z0),new Vector2(outer,z1),new Vector2(inner,z1),new Vector2(inner,z0)},material,parent);}

        /// <summary>
        /// Sweeps 25 cross-sections along a smoothstep path. The radius goes from .89r at the rim
        /// to .47r at the motor, and depth goes from .012 m to .70·depth. The fork offset scales
        /// with (1−t), so forked arm pairs split at the rim and meet at the motor.
        /// </summary>
        private void BasketArm(Transform parent,float r,float depth,float angle,float fork,float halfWidth)
        {
            var v=new List<Vector3>();var tri=new List<int>();int slices=24;
            for(int i=0;i<=slices;i++){
                float t=i/(float)slices,s=t*t*(3-2*t);
                // Superellipse cross-section that widens toward both ends of the arm.
                float radius=r*Mathf.Lerp(.89f,.47f,s),a=angle+fork*(1-t);
                var radial=new Vector3(Mathf.Cos(a),Mathf.Sin(a),0);var tan=new Vector3(-Mathf.Sin(a),Mathf.Cos(a),0);
                Vector3 center=radial*radius+Vector3.forward*Mathf.Lerp(.012f,depth*.70f,t);
                // Half-width is 1.55× at both ends and 1× at mid-length, since (2t−1)^4 is 1 at
                // t=0 and t=1 and 0 at t=.5.
                float rib=r*halfWidth*(1+.55f*Mathf.Pow(2*t-1,4)),thickness=r*.022f;
                for(int j=0;j<12;j++){float b=j*Mathf.PI*2/12;float u=Mathf.Cos(b),w=Mathf.Sin(b);
                    // The .5 exponent on cos/sin pushes the 12 section points toward a rounded
                    // rectangle rib wide by thick.
                    v.Add(center+tan*(rib*Mathf.Sign(u)*Mathf.Pow(Mathf.Abs(u),.5f))+radial*(thickness*Mathf.Sign(w)*Mathf.Pow(Mathf.Abs(w),.5f)));
                    // Joins each vertex of this section with the matching one in the previous
                    // section as two triangles. The (j+1)%12 wraps the last quad back to the first
                    // vertex.
                    if(i>0){int p=(i-1)*12+j,q=(i-1)*12+(j+1)%12,r2=i*12+(j+1)%12,s2=i*12+j;tri.AddRange(new[]{p,q,r2,p,r2,s2});} }
            }
            // End caps at both ends of the arm.
            int cap=slices*12;for(int j=1;j<11;j++){tri.AddRange(new[]{0,j+1,j,cap,cap+j,cap+j+1});}
            // Sections 0 and 24 hold the fan caps: ten triangles each close a 12-gon. The caps are
            // wound in opposite orders so that each faces away from the arm.
            var mesh=new Mesh{name="Curved open basket arm"};mesh.SetVertices(v);mesh.SetTriangles(tri,0);mesh.RecalculateNormals();mesh.RecalculateBounds();MeshObject("Rounded cast basket rib",mesh,_matteHardware,parent);
        }

        /// <summary>
        /// Returns an empty parent so callers can place and turn the screw. Its mesh has five
        /// 48-vertex rings: base rim, shoulder, chamfer foot, socket rim and socket floor, with
        /// faces built between each pair of rings.
        /// </summary>
        private Transform SocketScrew(Transform parent,float radius)
        {
            var g=new GameObject("Silver socket screw").transform;g.SetParent(parent,false);
            var v=new List<Vector3>();var tri=new List<int>();
            for(int level=0;level<5;level++)for(int i=0;i<48;i++){
                float a=i*Mathf.PI*2/48f;
                // Hex polygon section and ~30-degree chamfered button-head profile.
                float angularRadius=radius*.35f/Mathf.Cos((a+Mathf.PI/6)%(Mathf.PI/3)-Mathf.PI/6);
                float rr=level==0?radius:level==1?radius*.96f:level==2?radius*.80f:angularRadius;
                // Raised shoulder, 30-degree chamfer and heavily recessed hex socket seat.
                float z=level==0?0:level==1?-radius*.22f:level>=4?-radius*.13f:-radius*.45f;
                v.Add(new Vector3(rr*Mathf.Cos(a),rr*Mathf.Sin(a),z));
                if(level>0){int p=(level-1)*48+i,q=(level-1)*48+(i+1)%48,r2=level*48+(i+1)%48,s=level*48+i;tri.AddRange(new[]{p,q,r2,p,r2,s});}
            }
            var m=new Mesh{name="Beveled button head with hex socket"};m.SetVertices(v);m.SetTriangles(tri,0);m.RecalculateNormals();m.RecalculateBounds();MeshObject("Machined silver head",m,_silver,g);
            // Radius .41 just covers the hex corners at .404, closing the bottom of the socket.
            Ring("Deep socket floor",g,0,radius*.41f,-radius*.12f,-radius*.10f,_rubber);
            return g;
        }

        /// <summary>
        /// Every mesh under parent that has a MeshRenderer goes into one combined mesh per shared
        /// material, in parent space. Anything under moving (moving included) and any filter using
        /// the surround mesh is left out, so these stay separate. The originals are disabled, not
        /// destroyed, and the new batch objects are not picked up because GetComponentsInChildren
        /// returns its array before they are added.
        /// </summary>
        private void BatchDriverHardware(Transform parent,Transform moving,Mesh surround)
        {
            var groups=new Dictionary<Material,List<CombineInstance>>();var replaced=new List<MeshRenderer>();
            // Merge fixed meshes per material; the moving assembly and the surround stay separate.
            foreach(var filter in parent.GetComponentsInChildren<MeshFilter>())
            {
                if(filter.transform.IsChildOf(moving)||filter.sharedMesh==surround)continue;var renderer=filter.GetComponent<MeshRenderer>();if(renderer==null)continue;
                if(!groups.TryGetValue(renderer.sharedMaterial,out var items)){items=new List<CombineInstance>();groups.Add(renderer.sharedMaterial,items);}
                items.Add(new CombineInstance{mesh=filter.sharedMesh,transform=parent.worldToLocalMatrix*filter.transform.localToWorldMatrix});replaced.Add(renderer);
            }
            foreach(var group in groups)
            {
                // UInt32 indices let a batch go past 65,535 vertices. With mergeSubMeshes set,
                // each material group becomes one submesh.
                var mesh=new Mesh{name="Batched fixed driver hardware",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};mesh.CombineMeshes(group.Value.ToArray(),true,true);MeshObject("Fixed hardware batch",mesh,group.Key,parent);
            }
            foreach(var renderer in replaced)renderer.enabled=false;
        }

        /// <summary>
        /// Hides every design child whose name does not start with "Woofer". The camera target
        /// follows the last woofer found, 8 cm in front of it.
        /// </summary>
        public void InspectDriverForVerification()
        {
            foreach(Transform child in _design.transform){if(!child.name.StartsWith("Woofer")){child.gameObject.SetActive(false);continue;}_cameraTarget=child.position+Vector3.forward*.08f;}
            _distance=.6f;SetView(145f,20f);
        }

        /// <summary>
        /// Rebuilds all handles. Each cabinet edge handle is trimmed to 6%–94% of the edge, so it
        /// stops short of the corners. If edges are disabled, it returns before any highlight lines
        /// are made.
        /// </summary>
        private void BuildEdgeHandles()
        {
            _edgeHandles.Clear();
            if(!CabinetEdges.Enabled(_project.Enclosure))return;
            var source=_project.Enclosure;
            for(int id=0;id<12;id++)_edgeHandles.Add(new Handle{Id=id,Name=CabinetEdges.Names[id],A=Vector(CabinetEdges.EdgePoint(source,id,.06)),B=Vector(CabinetEdges.EdgePoint(source,id,.94))});
            if(source.UsesSharedSlot){
                float length=source.CalculatePortPhysicalLengthMeter();
                var walls=SharedSlotGeometry.RawWalls(source.PortView(source.SlotMountFace,length),length);
                var frame=MountFrame.ForSlot(source);
                // Inlet corners are skipped. For a rounded corner, the handle moves along the
                // bisector to the arc midpoint, radius·(1/sin(θ/2)−1) from the sharp corner; a 90°
                // corner of radius 1 cm moves about .41 cm. Ids are 12 + wall·6 + corner, and the
                // handle spans the slot height (cm/200 = half-height in metres), inset 6 mm at
                // each end.
                for(int wi=0;wi<walls.Count;wi++)for(int ci=0;ci<walls[wi].Count;ci++){var p=walls[wi][ci];int corner=SlotWallEdges.CornerId(walls[wi].Count,ci);if(SlotWallEdges.IsInlet(corner))continue;float radius=source.SlotWallRadiiMeter==null?0f:source.SlotWallRadiiMeter[wi*6+corner];if(radius>0){var prev=walls[wi][(ci+walls[wi].Count-1)%walls[wi].Count];var next=walls[wi][(ci+1)%walls[wi].Count];var u=new Vector2((float)(prev.X-p.X),(float)(prev.Z-p.Z)).normalized;var v=new Vector2((float)(next.X-p.X),(float)(next.Z-p.Z)).normalized;float angle=Mathf.Acos(Mathf.Clamp(Vector2.Dot(u,v),-1,1));var shift=(u+v).normalized*radius*(1/Mathf.Sin(angle/2)-1);p.X+=shift.x;p.Z+=shift.y;}double cross=source.ActualSlotHeightCentimeter/200d;_edgeHandles.Add(new Handle{Id=12+wi*6+corner,Name="Slot wall "+(wi+1)+" · "+SlotWallEdges.CornerNames[corner],A=Vector(frame.Point(p.X,-cross+.006,p.Z)),B=Vector(frame.Point(p.X,cross-.006,p.Z))});}
            }
            var line=new GameObject("Selected edge highlight");line.transform.SetParent(_design.transform,false);
            _edgeLine=line.AddComponent<LineRenderer>();_edgeLine.sharedMaterial=_highlightMaterial;_edgeLine.useWorldSpace=false;_edgeLine.positionCount=2;
            _edgeLine.startWidth=_edgeLine.endWidth=.0025f;_edgeLine.generateLightingData=true;
            _edgeLine.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;_edgeLine.receiveShadows=false;
            // _edgeLine doubles as the first perimeter line. The four lines allow a control that
            // maps to up to four edges to be shown at once.
            _perimeterLines[0]=_edgeLine;
            for(int i=1;i<4;i++)
            {
                var segment=new GameObject("Selected perimeter edge "+i);segment.transform.SetParent(_design.transform,false);
                var renderer=segment.AddComponent<LineRenderer>();renderer.sharedMaterial=_highlightMaterial;renderer.useWorldSpace=false;renderer.positionCount=2;
                renderer.startWidth=renderer.endWidth=.0025f;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;
                _perimeterLines[i]=renderer;
            }
            // Restores the current selection on the rebuilt handles.
            ShowEdge(SelectedEdgeId);
        }

        /// <summary>
        /// Returns early until BuildEdgeHandles has run. Cabinet edges and the top perimeter
        /// control expand to their ControlEdges, while slot wall ids show alone. Line i draws the
        /// i-th id, and a missing handle leaves its line off.
        /// </summary>
        private void ShowEdge(int id)
        {
            if(_edgeLine==null)return;
            foreach(var segment in _perimeterLines)if(segment!=null)segment.enabled=false;
            if(id<0)return;
            var ids=id<12||id==CabinetEdges.TopPerimeterControl?CabinetEdges.ControlEdges(id):new[]{id};
            for(int i=0;i<ids.Length;i++)
            {
                var h=_edgeHandles.Find(x=>x.Id==ids[i]);if(h==null)continue;
                var segment=_perimeterLines[i];segment.enabled=true;
                Vector3 normal=_design.transform.InverseTransformDirection(_camera.transform.forward)*-.001f;
                segment.SetPosition(0,h.A+normal);segment.SetPosition(1,h.B+normal);
            }
        }

        public void HighlightRadiusControl(int id){SelectedEdgeId=id;ShowEdge(id);}
        public void ClearEdgeSelection(){SelectedEdgeId=-1;ShowEdge(-1);}

        /// <summary>
        /// Casts a ray in design space from the eye to point and clips it against the cabinet's
        /// outer planes. It tracks where the ray enters the box; if it enters within 12 mm of
        /// point, or never enters, point is on the near side and counts as visible.
        /// </summary>
        private bool EdgeVisible(Vector3 point)
        {
            var source=_project.Enclosure;
            Vector3 eye=_design.transform.InverseTransformPoint(_camera.transform.position);
            Vector3 direction=(point-eye).normalized;
            double backDistance=0,segmentDistance=Vector3.Distance(eye,point);CabinetEdges.Plane backWall=null;
            var box=CabinetEdges.Get(source);
            foreach(var plane in box.Outer)
            {
                double denominator=SpatialPoint.Dot(plane.N,new SpatialPoint(direction.x,direction.y,direction.z));
                double signed=plane.Distance(new SpatialPoint(eye.x,eye.y,eye.z));
                // A ray parallel to a plane and outside it can never enter the box.
                if(Math.Abs(denominator)<1e-9){if(signed>1e-5)return false;continue;}
                double hit=-signed/denominator;
                // A negative denominator means the ray is entering through this plane. The
                // farthest entry is where it actually reaches the box. segmentDistance is not read
                // after the loop.
                if(denominator<0&&hit>backDistance){backDistance=hit;backWall=plane;}
                else if(denominator>0)segmentDistance=Math.Min(segmentDistance,hit);
            }
            if(backWall==null||backDistance>=Vector3.Distance(eye,point)-.012)return true;
            // With inspection open, the entry wall is matched to the outer face with the closest
            // normal. It counts as see-through if it is the open face: index 1 when any driver is
            // on the Top face, else index 4.
            if(_inspectionOpen)
            {
                int hitIndex=0;double best=-2;
                for(int i=0;i<6;i++){double dot=SpatialPoint.Dot(box.Outer[i].N,backWall.N);if(dot>best){best=dot;hitIndex=i;}}
                bool openBack=Array.Exists(_project.DriverPlacements,p=>p.Face=="Top");
                if(hitIndex==(openBack?1:4))return true;
            }
            // A hidden point is still visible if the ray enters through a visible opening. The
            // entry point must lie within 2 cm of the opening plane and inside its outline.
            Vector3 backPoint=eye+direction*(float)backDistance;
            foreach(var opening in _visibleOpenings)
            {
                var local=MountFrame.ForOpening(source,opening).Local(new SpatialPoint(backPoint.x,backPoint.y,backPoint.z));
                if(Math.Abs(local.Z)<.02&&opening.Contains(local.X,local.Y))return true;
            }
            return false;
        }

        /// <summary>
        /// Returns -1 when either edit gate refuses. The starting best of 10 sets the pick reach in
        /// content-rect units.
        /// </summary>
        private int PickEdge(Vector2 local)
        {
            if(CanEditRadii!=null&&!CanEditRadii())return -1;
            if(CanEditGeometry!=null&&!CanEditGeometry())return -1;
            float best=10;int bestId=-1;
            foreach(var handle in _edgeHandles)
            {
                var screenA=_camera.WorldToViewportPoint(_design.transform.TransformPoint(handle.A));
                var screenB=_camera.WorldToViewportPoint(_design.transform.TransformPoint(handle.B));
                // Skips handles with either end behind the camera.
                if(screenA.z<=0||screenB.z<=0)continue;
                // Viewport y runs upward and the content rect runs downward, hence 1−y.
                Vector2 a=new Vector2(screenA.x*_image.contentRect.width,(1-screenA.y)*_image.contentRect.height);
                Vector2 b=new Vector2(screenB.x*_image.contentRect.width,(1-screenB.y)*_image.contentRect.height)-a;
                // Clamped projection onto the segment. With a=(0,0), b=(100,0) and a click at
                // (30,5), amount is .3 and d is 5.
                float amount=Mathf.Clamp01(Vector2.Dot(local-a,b)/Mathf.Max(.001f,b.sqrMagnitude));
                float d=Vector2.Distance(local,a+b*amount);
                // The costly visibility test runs only for a handle nearer than the current best.
                // It uses the 3D point matching the projected closest point.
                if(d>=best||!EdgeVisible(Vector3.Lerp(handle.A,handle.B,amount)))continue;bestId=handle.Id;best=d;
            }
            return bestId;
        }

        /// <summary>
        /// On a hit, it stores the id, highlights it and raises EdgeSelected with the handle name.
        /// </summary>
        private bool SelectEdge(Vector2 point)
        {
            int id=PickEdge(point);if(id<0)return false;
            SelectedEdgeId=id;ShowEdge(id);EdgeSelected?.Invoke(id,_edgeHandles.Find(x=>x.Id==id).Name);return true;
        }

        /// <summary>
        /// Clicks the handle midpoint and throws if the handle is missing or the click leaves
        /// another edge selected.
        /// </summary>
        public void ClickEdgeForVerification(int id)
        {
            var handle=_edgeHandles.Find(x=>x.Id==id);if(handle==null)throw new InvalidOperationException("Edge handle is missing: "+id);
            Vector3 world=_design.transform.TransformPoint((handle.A+handle.B)/2);
            // Use the same picking path as a user click.
            SendPointerForTest(EventType.MouseDown,world);
            SendPointerForTest(EventType.MouseUp,world);
            if(SelectedEdgeId!=id)throw new InvalidOperationException("Pointer did not select edge "+id+" (selected "+SelectedEdgeId+").");
        }
    }
}
