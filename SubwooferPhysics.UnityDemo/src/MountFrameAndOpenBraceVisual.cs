/*
 * Maps enclosure faces to local panel frames, remaps mounted placements and brace positions after
 * the enclosure is resized, checks a signed offline licence token, and builds Unity meshes for
 * open braces. MountFrame.For turns a face name and external centimetre dimensions into an origin
 * and three unit axes in metres. PreserveLocations converts each normalized placement to a world
 * point with the old frame and back with the new one. OpenBraceVisual.Clipped flattens brace
 * solids into closed 2D outlines and hands each to Create, which extrudes it with rounded edges.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
///Independent mounted center and orthonormal face frame for one exact panel.
public sealed class MountFrame
{
 /// <summary>
 /// Center of the panel's outer plane in metres; Point and Local measure from here.
 /// </summary>
 public SpatialPoint Origin;
 /// <summary>
 /// U runs across the panel, V up it, N into the enclosure; on every face U×V equals N.
 /// </summary>
 public SpatialPoint U,V,N;
 /// <summary>
 /// Width and Height are the panel's extent along U and V, Depth the enclosure's extent along N, in
 /// metres.
 /// </summary>
 public double Width,Height,Depth;
 public static readonly string[] Faces={"Front","Back","Left","Right","Top","Bottom"};
 public static readonly string[] PortFaces={"Front","Back","Left","Right","Top"};
 public SpatialPoint Point(double x,double y,double z)=>Origin+U*x+V*y+N*z;
 /// <summary>
 /// Inverse of Point: projects the offset from Origin onto each axis, exact only because U, V and N
 /// are orthonormal.
 /// </summary>
 public SpatialPoint Local(SpatialPoint p){var v=p+Origin*-1;return new SpatialPoint(SpatialPoint.Dot(v,U),SpatialPoint.Dot(v,V),SpatialPoint.Dot(v,N));}
 ///Frame of the slot's mounting face, turned a quarter for horizontal slots.
 public static MountFrame ForSlot(EnclosureInputData e)
 {
  var f=For(e,e.SlotMountFace);
  // Baffle on top with a side-panel slot: height becomes internal height plus two walls, centred
  // on the inner center rather than the external height.
  if(e.BaffleMountFace=="Top"&&e.SlotMountFace!="Top"&&e.SlotMountFace!="Bottom")
  {f.Height=(e.InternalHeightCentimeter+2f*e.WallThicknessCentimeter)/100d;f.Origin.Y=e.InnerCenterYMeter;}
  // Quarter turn: U becomes old V and V becomes minus old U, so U×V still equals N, and width and
  // height swap.
  if(e.HorizontalSlot){var u=f.U;f.U=f.V;f.V=u*-1;var t=f.Width;f.Width=f.Height;f.Height=t;}
  return f;
 }
 /// <summary>
 /// Openings with a slot branch share the slot frame; others use their own face.
 /// </summary>
 public static MountFrame ForOpening(EnclosureInputData e,DesignOpening o)=>string.IsNullOrEmpty(o.SlotBranch)?For(e,o.Face):ForSlot(e);
 public static MountFrame For(EnclosureInputData e,string face)
 {
  double W=e.ExternalWidthCentimeter/100d,H=e.ExternalHeightCentimeter/100d,D=e.ExternalDepthCentimeter/100d;
  var f=new MountFrame{Width=W,Height=H,Depth=D,U=new SpatialPoint(1,0,0),V=new SpatialPoint(0,1,0),N=new SpatialPoint(0,0,1),Origin=new SpatialPoint(0,0,-D/2)};
  // A null face falls back to Front; any other unlisted name reaches the throw below.
  switch(face??"Front")
  {
   case "Front": return f;
   case "Back":
   {
    // With o at zero, l equals H, so V is (0,1,0), N is (0,0,-1) and Height stays H.
    double o=0,l=Math.Sqrt(H*H+o*o);
    f.U=new SpatialPoint(-1,0,0);f.V=new SpatialPoint(0,H/l,-o/l);f.N=new SpatialPoint(0,-o/l,-H/l);
    f.Origin=new SpatialPoint(0,0,D/2-o);f.Height=l;return f;
   }
   case "Left":
   {
    double o=0;
    f.U=new SpatialPoint(0,0,-1);f.N=new SpatialPoint(1,0,0);f.Origin=new SpatialPoint(-W/2,0,-o);
    // Side panels span the enclosure depth along U, and the external width becomes Depth.
    f.Width=D-o;f.Depth=W;return f;
   }
   case "Right":
   {
    double o=0;
    f.U=new SpatialPoint(0,0,1);f.N=new SpatialPoint(-1,0,0);f.Origin=new SpatialPoint(W/2,0,-o);
    f.Width=D-o;f.Depth=W;return f;
   }
   case "Top":
   {
    double o=0;
    f.V=new SpatialPoint(0,0,1);f.N=new SpatialPoint(0,-1,0);f.Origin=new SpatialPoint(0,H/2,-o);
    f.Height=D-o;f.Depth=H;return f;
   }
   case "Bottom":
   {
    f.V=new SpatialPoint(0,0,-1);f.N=new SpatialPoint(0,1,0);f.Origin=new SpatialPoint(0,-H/2,0);
    f.Height=D;f.Depth=H;return f;
   }
  }
  throw new InvalidOperationException("Unknown mounting face: "+face);
 }
 ///Keep mounted features and braces at their world positions when the
 ///enclosure dimensions change.
 public static void PreserveLocations(SubwooferProjectFile p,EnclosureInputData previous)
 {
  // Sealed enclosures remap only drivers; other kinds also remap ports.
  IEnumerable<PlacementData[]> groups=p.Enclosure.Kind=="sealed"?new[]{p.DriverPlacements}:new[]{p.DriverPlacements,p.PortPlacements};
  foreach(var group in groups)foreach(var pl in group)
  {
   var oldF=For(previous,pl.Face);var newF=For(p.Enclosure,pl.Face);
   // X and Y are fractions of half-width and half-height, e.g. X=0.5 on a 0.4 m wide panel is 0.1
   // m from center.
   var old=oldF.Point(pl.X*oldF.Width/2,pl.Y*oldF.Height/2,0);
   // Adds half the height change, e.g. shrinking from 50 cm to 40 cm adds 0.05 m to Y.
   old.Y+=(previous.ExternalHeightCentimeter-p.Enclosure.ExternalHeightCentimeter)/200d;
   // Re-normalized against the new half sizes, so values can pass ±1 when the panel shrank.
   var local=newF.Local(old);pl.X=(float)(local.X/(newF.Width/2));pl.Y=(float)(local.Y/(newF.Height/2));
  }
  // Brace positions are remapped only when the old array length matches the brace count.
  if(previous.BracePositions!=null&&previous.BracePositions.Length==p.Enclosure.BraceCount)
  {
   var moved=new float[p.Enclosure.BraceCount];
   // Without brace geometry, the fallback turns the old fraction into centimetres behind the front
   // panel, then divides by the new internal depth.
   for(int i=0;i<moved.Length;i++)
    if(BraceGeometry.Enabled(previous))
    {
     double anchor=BraceGeometry.Anchor(previous,i);
     if(BraceGeometry.Axis(previous,i)==1)anchor+=(previous.ExternalHeightCentimeter-p.Enclosure.ExternalHeightCentimeter)/200d;
     // The absolute anchor, in metres, is re-expressed as a fraction of the new span from its
     // minimum.
     moved[i]=(float)((anchor-BraceGeometry.Minimum(p.Enclosure,i))/BraceGeometry.Span(p.Enclosure,i));
    }
    else moved[i]=(float)((previous.FrontThicknessCentimeter+DesignLayout.BracePosition(previous,i)*previous.InternalDepthCentimeter-p.Enclosure.FrontThicknessCentimeter)/p.Enclosure.InternalDepthCentimeter);
   p.Enclosure.BracePositions=moved;
  }
 }
}
///RSA-signed token for an offline named licence, valid for at most 7 days.
public sealed class OfflineLicenceProof
{
 /// <summary>
 /// Filled only after every check passes; Issued and Expires are compared in seconds against
 /// 604800.
 /// </summary>
 public string Email,Edition;public long Issued,Expires;
 public static bool Verify(string token,string publicKey,string service,string release,string device,long now,long lastSeen,out OfflineLicenceProof proof)
 {
  // Any parse or decoding exception yields false with proof left null.
  proof=null;try{
   // Rejects empty or over-long tokens and clocks more than 300 s behind lastSeen.
   if(string.IsNullOrEmpty(token)||token.Length>2400||string.IsNullOrEmpty(publicKey)||now<lastSeen-300)return false;
   // Token is "payload.signature", both base64.
   var s=token.Split('.');if(s.Length!=2)return false;
   byte[] c=Convert.FromBase64String(s[0]),g=Convert.FromBase64String(s[1]);
   // Keys under 2048 bits are refused; the signature is PKCS#1 v1.5 over SHA-256 of the raw
   // payload bytes.
   using(var rsa=RSA.Create()){rsa.FromXmlString(publicKey);if(rsa.KeySize<2048||!rsa.VerifyData(c,g,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))return false;}
   var lines=Encoding.UTF8.GetString(c).Split('\n');
   // Exactly eight lines: format tag, service, release, device, edition, base64 email, issued,
   // expires.
   if(lines.Length!=8||lines[0]!="ZennoRo-offline-v1"||lines[1]!=service||lines[2]!=release||lines[3]!=device||(lines[4]!="Basic"&&lines[4]!="Pro"))return false;
   long iss=long.Parse(lines[6],System.Globalization.CultureInfo.InvariantCulture),exp=long.Parse(lines[7],System.Globalization.CultureInfo.InvariantCulture);
   // Lifetime must be positive and at most 604800 s; issue may lead now by 300 s; expiry is tested
   // against the later of now and lastSeen, so setting the clock back cannot extend it.
   if(exp<=iss||exp-iss>604800||now<iss-300||Math.Max(now,lastSeen)>=exp)return false;
   string email=Encoding.UTF8.GetString(Convert.FromBase64String(lines[5]));if(email.Length<4||email.Length>254||email.IndexOf('@')<1)return false;
   proof=new OfflineLicenceProof{Email=email,Edition=lines[4],Issued=iss,Expires=exp};return true;
  }catch(Exception){return false;}
 }
}
public static class OpenBraceVisual
{
 /// <summary>Builds the brace outline from the solids' faces that point
 /// along the brace axis, cancels shared edges, then extrudes each
 /// closed outline.</summary>
 public static Mesh Clipped(EnclosureInputData e,int index,double anchor,List<BraceGeometry.Solid> solids)
 {
  // w is the outline width: inner width for axes 1 and 2, internal height for axis 0; innerFrontZ
  // is the inside face of the front panel.
  int axis=BraceGeometry.Axis(e,index);bool horizontal=axis==1,transverse=axis==2;float w=(horizontal||transverse?e.ExternalWidthCentimeter-2f*e.WallThicknessCentimeter:e.InternalHeightCentimeter)/100,innerFrontZ=-e.ExternalDepthCentimeter/200+e.FrontThicknessCentimeter/100;
  var faces=new List<(Vector2 a,Vector2 b)>();var verts=new List<Vector2>();
  const double EPS=1e-5,EPS2=1e-12;
  foreach(var s in solids)foreach(var f in s.Faces)
  {
   var n=f.Boundary.N;
   // Keeps only faces whose normal points along the positive brace axis.
   double along=axis==1?n.Y:axis==0?n.X:n.Z;if(along<.999)continue;
   var pts=new List<Vector2>();
   // x is offset by w/2 so it starts at zero; y runs back from the front panel or, for transverse
   // braces, up from the inner bottom.
   foreach(var q in f.Points)pts.Add(new Vector2((float)(horizontal||transverse?q.X:q.Y-e.InnerCenterYMeter)+w/2,transverse?(float)(q.Y-e.InnerBottomMeter):(float)q.Z-innerFrontZ));
   // Shoelace sum; negative means clockwise, so the loop is reversed to counterclockwise.
   float ar=0;for(int m=0;m<pts.Count;m++)ar+=pts[m].x*pts[(m+1)%pts.Count].y-pts[(m+1)%pts.Count].x*pts[m].y;if(ar<0)pts.Reverse();
   for(int m=0;m<pts.Count;m++){faces.Add((pts[m],pts[(m+1)%pts.Count]));verts.Add(pts[m]);}
  }
  var fin=new List<(Vector2 a,Vector2 b)>();
  foreach(var f in faces)
  {
   var d=f.b-f.a;float len=d.sqrMagnitude;if(len<EPS2)continue;
   var cuts=new List<float>{0,1};
   // Splits each edge at every vertex lying strictly inside it, so touching edges of neighbouring
   // faces break into matching pieces.
   foreach(var v in verts){float t=Vector2.Dot(v-f.a,d)/len;if(t<=EPS||t>=1-EPS)continue;var cp=v-(f.a+t*d);if(cp.sqrMagnitude<EPS2)cuts.Add(t);}
   cuts.Sort();
   for(int c=1;c<cuts.Count;c++)
   {
    var p=f.a+d*cuts[c-1];var q=f.a+d*cuts[c];var sd=p-q;if(sd.sqrMagnitude<EPS2)continue;
    // A piece matching an existing one in reverse is a shared interior edge and both vanish; the
    // survivors form the outer boundary.
    int mi=fin.FindIndex(x=>(x.Item1-q).sqrMagnitude<EPS2&&(x.Item2-p).sqrMagnitude<EPS2);
    if(mi>=0)fin.RemoveAt(mi);else fin.Add((p,q));
   }
  }
  var polys=new List<Mesh>();
  try{
  while(fin.Count>0)
  {
   // Chains pieces end to start into a closed loop; a dangling end or more than 1000 steps returns
   // null.
   var (s0,e0)=fin[0];fin.RemoveAt(0);var c=new List<Vector2>{s0};var end=e0;int g=1000;
   while((end-s0).sqrMagnitude>EPS2&&g-->0)
   {
    c.Add(end);
    int j=fin.FindIndex(x=>(x.Item1-end).sqrMagnitude<EPS2);
    if(j<0)return null;
    end=fin[j].Item2;fin.RemoveAt(j);
   }
   if(g<=0)return null;
   bool ch=true;
   // Drops vertices lying straight between their neighbours, keeping at least three.
   while(ch&&c.Count>3)
   {
    ch=false;for(int k=0;k<c.Count;k++)
    { var da=c[k]-c[(k+c.Count-1)%c.Count];var db=c[(k+1)%c.Count]-c[k];if(Mathf.Abs(da.x*db.y-da.y*db.x)<1e-9&&Vector2.Dot(da,db)>0){c.RemoveAt(k);ch=true;break;}}
   }
   // Loops with area at or below 1e-8, clockwise or degenerate, return null.
   float ar=0;for(int k=0;k<c.Count;k++)ar+=c[k].x*c[(k+1)%c.Count].y-c[(k+1)%c.Count].x*c[k].y;if(ar<=1e-8)return null;
   // Create throws when ear clipping fails, which also yields null; finally destroys every
   // temporary mesh on all paths.
   try{polys.Add(Create(e,index,anchor,c));}
   catch(InvalidOperationException)
   {return null;}
  }
  if(polys.Count==0)return null;
  ///Combine the extruded outlines into one mesh.
  var m2=new Mesh{name="Continuous routed brace · clipped port relief · 2 mm soft edges",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
  // Identity transforms because Create already places vertices in enclosure coordinates.
  var ci=new CombineInstance[polys.Count];for(int i=0;i<polys.Count;i++)ci[i]=new CombineInstance{mesh=polys[i],transform=Matrix4x4.identity};
  m2.CombineMeshes(ci,true,false);return m2;
  }finally{foreach(var m in polys)UnityEngine.Object.Destroy(m);}
 }
 /// <summary>
 /// Z of the 2D cross product; positive when b turns left from a.
 /// </summary>
 static float Cross(Vector2 a,Vector2 b)=>a.x*b.y-a.y*b.x;
 ///Extrudes the open rail profile, or the given contour, to wall thickness
 ///with 2 mm rounded front and rear edges.
 public static Mesh Create(EnclosureInputData e,int index,double anchor,List<Vector2> contour=null)
 {
  bool horizontal=BraceGeometry.Axis(e,index)==1,transverse=BraceGeometry.Axis(e,index)==2;float w=(horizontal||transverse?e.ExternalWidthCentimeter-2f*e.WallThicknessCentimeter:e.InternalHeightCentimeter)/100,d=e.InternalDepthCentimeter/100,thickness=e.WallThicknessCentimeter/100;
  // web is the rail width; z0 is the top of the opening, web short of the full depth.
  float web=(float)BraceGeometry.OpenRailWidthMeter(e,index),z0=d-web,rr=web/w;
  // Inner corner radius, at most 5.5 cm and 16% of the smaller span term.
  float rMajor=Mathf.Min(.055f,Mathf.Min(w*(1-2*rr),d*(1.2f-rr))*.16f);
  var p=new List<Vector2>{new Vector2(0,0),new Vector2(web,0),new Vector2(web,z0-rMajor)};
  // Twenty 4.5° steps sweep one inner corner from 180° to 90°; the next loop sweeps 90° to 0°.
  for(int i=1;i<=20;i++){float a=(180-i*4.5f)*Mathf.Deg2Rad;p.Add(new Vector2(web+rMajor+rMajor*Mathf.Cos(a),z0-rMajor+rMajor*Mathf.Sin(a)));}
  p.Add(new Vector2(w-web-rMajor,z0));
  for(int i=1;i<=20;i++){float a=(90-i*4.5f)*Mathf.Deg2Rad;p.Add(new Vector2(w-web-rMajor+rMajor*Mathf.Cos(a),z0-rMajor+rMajor*Mathf.Sin(a)));}
  p.Add(new Vector2(w-web,0));p.Add(new Vector2(w,0));p.Add(new Vector2(w,d));p.Add(new Vector2(0,d));
  // A supplied contour replaces the profile, but R below still uses web and z0.
  if(contour!=null)p=contour;
  // Edge round: at most 2 mm, 22% of thickness and 20% of the thinner rail section.
  int n=p.Count;float R=Mathf.Min(.002f,Mathf.Min(thickness*.22f,Mathf.Min(web,d-z0)*.2f));
  var outN=new Vector2[n];var low=new Vector2[n];
  for(int i=0;i<n;i++)
  {
   var din=(p[i]-p[(i+n-1)%n]).normalized;var dout=(p[(i+1)%n]-p[i]).normalized;
   var ni=new Vector2(-din.y,din.x);var no=new Vector2(-dout.y,dout.x);var sum=(ni+no).normalized;
   // For a counterclockwise outline sum points inward; dividing by the half-turn cosine, capped at
   // 20x, keeps inset edges parallel. low is the outward normal.
   outN[i]=sum/Mathf.Max(.05f,Vector2.Dot(sum,ni));low[i]=-sum;
  }
  var verts=new List<Vector3>();var normals=new List<Vector3>();var uv=new List<Vector2>();var tris=new List<int>();
  // Maps outline x, y and the offset along the brace axis to enclosure coordinates, mirroring
  // Clipped's projection.
  Vector3 Point(Vector2 q,float nx)=>transverse?new Vector3(q.x-w/2,q.y+(float)e.InnerBottomMeter,(float)anchor+nx):horizontal?new Vector3(q.x-w/2,(float)anchor+nx,-e.ExternalDepthCentimeter/200+e.FrontThicknessCentimeter/100+q.y):new Vector3((float)anchor+nx,q.x-w/2+(float)e.InnerCenterYMeter,-e.ExternalDepthCentimeter/200+e.FrontThicknessCentimeter/100+q.y);
  Vector3 Normal(Vector2 nv,float z)=>(transverse?new Vector3(nv.x,nv.y,z):horizontal?new Vector3(nv.x,z,nv.y):new Vector3(z,nv.x,nv.y)).normalized;
  void Tri(int a,int b,int c)
  {
   // Flips winding so each triangle faces along the sum of its vertex normals.
   if(Vector3.Dot(Vector3.Cross(verts[b]-verts[a],verts[c]-verts[a]),normals[a]+normals[b]+normals[c])<0){int k=b;b=c;c=k;}
   tris.Add(a);tris.Add(b);tris.Add(c);
  }
  ///Rounded front/rear edge: modest normal translation plus in-plane
  ///inset of every outline point.
  for(int s=0;s<2;s++)for(int k=0;k<=6;k++)
  {
   // Seven rings per side, 15° apart. Ring 0 sits at ±thickness/2 offset R along outN, and ring 6 sits
   // on the outline at ±(thickness/2-R). Ring k of side s starts at vertex (s*7+k)*n.
   float t=k*Mathf.PI/12;float nx=R*(1-Mathf.Sin(t));float z=(s==0?-1:1)*(thickness/2-R*(1-Mathf.Cos(t)));
   for(int i=0;i<n;i++)
   {
    Vector2 q=p[i]+outN[i]*nx;
    verts.Add(Point(q,z));normals.Add(Normal(low[i]*Mathf.Sin(t),(s==0?-1:1)*Mathf.Cos(t)));uv.Add(q);
   }
  }
  ///Sides
  for(int s=0;s<2;s++)for(int r=0;r<6;r++)for(int i=0;i<n;i++){int j=(i+1)%n;int a=(s*7+r)*n+i,b=(s*7+r)*n+j,c=a+n,bd=b+n;Tri(a,b,bd);Tri(a,bd,c);}
  ///Outer long edges: soft band.
  for(int i=0;i<n;i++){int j=(i+1)%n;Tri(6*n+i,6*n+j,13*n+j);Tri(6*n+i,13*n+j,13*n+i);}
  ///Cap the outline at both ends with an ear-clipping triangulation.
  var capv=new List<Vector2>();for(int i=0;i<n;i++)capv.Add(p[i]+outN[i]*R);
  // guard caps the outer loop at n*n passes; each pass clips one ear.
  var rem=new List<int>();for(int i=0;i<n;i++)rem.Add(i);int guard=n*n;
  while(rem.Count>2&&guard-->0)
  {
   bool moved=false;
   for(int t=0;t<rem.Count;t++)
   {
    int pr=rem[(t+rem.Count-1)%rem.Count];int cur=rem[t];int nx2=rem[(t+1)%rem.Count];
    // Skips reflex or straight corners.
    if(Cross(capv[cur]-capv[pr],capv[nx2]-capv[cur])<=1e-9)continue;bool blocked=false;
    // An ear is blocked if any other remaining vertex lies inside or on its triangle.
    foreach(int cand in rem)if(cand!=pr&&cand!=cur&&cand!=nx2&&Cross(capv[cur]-capv[pr],capv[cand]-capv[pr])>=-1e-9&&Cross(capv[nx2]-capv[cur],capv[cand]-capv[cur])>=-1e-9&&Cross(capv[pr]-capv[nx2],capv[cand]-capv[nx2])>=-1e-9){blocked=true;break;}
    // The same ear caps side 1 at offset 7n; Tri corrects its winding.
    if(blocked)continue;Tri(pr,cur,nx2);Tri(7*n+pr,7*n+cur,7*n+nx2);rem.RemoveAt(t);moved=true;break;
   }
   // A full pass with no ear throws; Clipped turns this into null.
   if(!moved)throw new InvalidOperationException("Open brace cap triangulation failed.");
  }
  // 16-bit indices here; Clipped's combined mesh switches to 32-bit.
  var m=new Mesh{name="Continuous routed brace · 2 mm soft edges"};m.SetVertices(verts);m.SetNormals(normals);m.SetUVs(0,uv);m.SetTriangles(tris,0);m.RecalculateBounds();return m;
 }
}
}
