/*
 * Turns the enclosure cut list into sheet layouts and renders them as SVG and HTML. Create sorts
 * items into non-panel stock, pieces too large for a 2440 × 1220 mm sheet, and panels grouped by
 * thickness. Each group is packed greedily, sheet after sheet, by a guillotine packer that leaves
 * a 3 mm kerf between cuts. Svg draws one sheet with its dimension lines and labels. Html wraps
 * every sheet's drawing with a placement table, followed by the oversized and separate-stock
 * lists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security;
namespace SubwooferPhysics.UnityDemo {
public sealed class SheetCutPlan {
 /// <summary>
 /// Kerf is in millimeters, the unit of every Piece, Sheet and Space dimension.
 /// </summary>
 public const double Kerf=3; public readonly List<Sheet> Sheets=new List<Sheet>();public readonly List<PanelCutItem> Separate=new List<PanelCutItem>();public readonly List<Piece> Oversized=new List<Piece>();
 /// <summary>
 /// Number is a running ID over all pieces from Create and is shared by a piece and its placed
 /// copy; X and Y are the top-left corner on the sheet.
 /// </summary>
 public sealed class Piece {public string Name;public double Width,Height,X,Y;public bool Rotated;public int Number;}
 public sealed class Sheet {public double Width,Height,Thickness;public readonly List<Piece> Pieces=new List<Piece>();}
 /// <summary>
 /// Rods, tubes, corner supports and items noted as non-panel are listed separately instead of
 /// being packed.
 /// </summary>
 private static bool Stock(PanelCutItem i) {return i.Name.StartsWith("Round rod",StringComparison.OrdinalIgnoreCase)||i.Name.Contains("corner support")||i.Name.StartsWith("Round tube")||(i.Notes??"").Contains("not a panel cut");}
 public static SheetCutPlan Create(EnclosureInputData enclosure) {
  var plan=new SheetCutPlan();var groups=new SortedDictionary<double,List<Piece>>();int n=0;
  foreach(var item in enclosure.CalculateCutList()) {
   if(Stock(item)) {plan.Separate.Add(item);continue;}
   // Converted to millimeters and rounded to three decimals so that nearly equal thicknesses share
   // a group; decorative baffles use their own thickness.
   double thickness=Math.Round((item.Name.StartsWith("Decorative baffle")?enclosure.DecorativeBaffleThicknessCentimeter:enclosure.WallThicknessCentimeter)*10,3);if(!groups.ContainsKey(thickness))groups[thickness]=new List<Piece>();
   // Each unit of quantity becomes its own piece; names get a " 1", " 2" suffix only when there is
   // more than one.
   for(int q=0;q<item.Quantity;q++) {var p=new Piece{Name=item.Name+(item.Quantity>1?" "+(q+1):""),Number=++n,Width=item.WidthCentimeter*10,Height=item.HeightCentimeter*10};
    if(p.Width<=0||p.Height<=0||double.IsNaN(p.Width)||double.IsNaN(p.Height)||double.IsInfinity(p.Width)||double.IsInfinity(p.Height))throw new InvalidOperationException("Invalid panel dimensions: "+item.Name);
    // A piece that fits neither orientation of a full sheet goes to Oversized and is never packed.
    if(!Fits(p,2440,1220))plan.Oversized.Add(p);else groups[thickness].Add(p);
   }
  }
  // SortedDictionary handles thicknesses in ascending order.
  foreach(var group in groups) {
   // Sorting longest side first, then by area, places the hard-to-fit pieces while open space is
   // largest.
   var remaining=group.Value.OrderByDescending(x=>Math.Max(x.Width,x.Height)).ThenByDescending(x=>x.Width*x.Height).ToList();bool first=true;
   while(remaining.Count>0) {
    // The first sheet of a group is always full size. After that, a half sheet is used only if it
    // takes every remaining piece, so it can only be the last sheet. A fresh full sheet always
    // places at least one piece, since every grouped piece passed Fits.
    var half=first?null:Pack(remaining,1220,610);bool useHalf=half!=null&&half.Count==remaining.Count;var placed=useHalf?half:Pack(remaining,2440,1220);if(placed.Count==0)throw new InvalidOperationException("Could not place a panel on stock.");
    // Placed copies are matched back by Number to drop them from remaining.
    var sheet=new Sheet{Width=useHalf?1220:2440,Height=useHalf?610:1220,Thickness=group.Key};sheet.Pieces.AddRange(placed);plan.Sheets.Add(sheet);var used=new HashSet<int>(placed.Select(x=>x.Number));remaining.RemoveAll(x=>used.Contains(x.Number));first=false;
   }
  }
  return plan;
 }
 /// <summary>
 /// Either orientation counts, with a 1e-4 mm tolerance.
 /// </summary>
 private static bool Fits(Piece p,double w,double h){return (p.Width<=w+1e-4&&p.Height<=h+1e-4)||(p.Height<=w+1e-4&&p.Width<=h+1e-4);} 
 /// <summary>
 /// Places pieces in source order; a piece that fits no free rectangle is skipped and left for a
 /// later sheet. Returns new Piece objects with their final orientation and position, leaving
 /// source unchanged.
 /// </summary>
 private static List<Piece> Pack(List<Piece> source,double width,double height) {
  var frees=new List<Space>{new Space(0,0,width,height)};var result=new List<Piece>();
  foreach(var p in source) {
   int bestIndex=-1;bool rotate=false;double best=double.MaxValue;
   for(int i=0;i<frees.Count;i++) {
    for(int orientation=0;orientation<2;orientation++) {
     double w=orientation==0?p.Width:p.Height,h=orientation==0?p.Height:p.Width;var f=frees[i];if(w>f.W+1e-4||h>f.H+1e-4)continue;
     // The score is leftover area plus the smaller leftover side; the strict < keeps the earlier
     // space and the unrotated orientation on ties.
     double score=f.W*f.H-w*h+Math.Min(f.W-w,f.H-h);if(score<best){bestIndex=i;rotate=orientation==1;best=score;}
    }
   }
   if(bestIndex<0)continue;var s=frees[bestIndex];frees.RemoveAt(bestIndex);
   double w2=rotate?p.Height:p.Width,h2=rotate?p.Width:p.Height;result.Add(new Piece{Name=p.Name,Number=p.Number,Width=w2,Height=h2,X=s.X,Y=s.Y,Rotated=rotate});
   // A kerf is taken off both leftovers, so neighboring pieces end up 3 mm apart.
   double remW=s.W-w2-Kerf,remH=s.H-h2-Kerf;
   // The cut runs along the longer leftover: an 800 × 600 piece in a 2440 × 1220 space leaves 1637
   // × 1220 at x=803 and 800 × 617 at y=603.
   if(remW>remH){if(remW>0)frees.Add(new Space(s.X+w2+Kerf,s.Y,remW,s.H));if(remH>0)frees.Add(new Space(s.X,s.Y+h2+Kerf,w2,remH));}
   else {if(remH>0)frees.Add(new Space(s.X,s.Y+h2+Kerf,s.W,remH));if(remW>0)frees.Add(new Space(s.X+w2+Kerf,s.Y,remW,h2));}
  }
  return result;
 }
 /// <summary>
 /// N prints at most two decimals with a dot in every culture; E escapes text for XML.
 /// </summary>
 private static string N(double x)=>x.ToString("0.##",CultureInfo.InvariantCulture);private static string E(string x)=>SecurityElement.Escape(x??"");
 /// <summary>
 /// Kerf and offcuts are not counted: one 1220 × 610 piece on a full sheet gives 25.
 /// </summary>
 public static double Utilization(Sheet sheet){return sheet.Pieces.Sum(p=>p.Width*p.Height)/(sheet.Width*sheet.Height)*100;} 
 /// <summary>
 /// The checks run in order, so a name starting with "Front" keeps the front color even if it
 /// contains "brace".
 /// </summary>
 public static string PieceColor(Piece p){return p.Name.StartsWith("Front")?"#b9deda":p.Name.StartsWith("Rear")||p.Name.StartsWith("Back")?"#cbd9ea":p.Name.StartsWith("Side")?"#d9e5d0":p.Name.Contains("brace")||p.Name.Contains("Brace")?"#eadbc2":"#d4e5ea";}
 private static void Text(StringBuilder b,double x,double y,string text,double size=28,string anchor="start",string color="#243e4a"){b.Append("<text x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" text-anchor=\"").Append(anchor).Append("\" fill=\"").Append(color).Append("\" font-family=\"Arial,sans-serif\" font-size=\"").Append(N(size)).Append("\">").Append(E(text)).Append("</text>");}
 private static void Line(StringBuilder b,double x,double y,double xx,double yy){b.Append("<path d=\"M ").Append(N(x)).Append(' ').Append(N(y)).Append(" L ").Append(N(xx)).Append(' ').Append(N(yy)).Append("\" fill=\"none\" stroke=\"#70838c\" stroke-width=\"2\"/>");}
 public static string Svg(Sheet sheet,int index)
 {
  var b=new StringBuilder();double W=sheet.Width,H=sheet.Height;
  // The viewBox leaves 140 left and 210 above the sheet for the height label, title and width
  // line, plus 80 right and 120 below for the footer text.
  b.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" role=\"img\" aria-label=\"Sheet cutting layout\" viewBox=\"-140 -210 ").Append(N(W+220)).Append(' ').Append(N(H+330)).Append("\"><title>ZennoRo Studio · Sheet ").Append(index).Append("</title><defs><pattern id=\"offcut\" width=\"18\" height=\"18\" patternUnits=\"userSpaceOnUse\"><path d=\"M 0 18 L 18 0\" stroke=\"#dfe5e8\" stroke-width=\"1\"/></pattern></defs>");
  b.Append("<rect x=\"-140\" y=\"-210\" width=\"").Append(N(W+220)).Append("\" height=\"").Append(N(H+330)).Append("\" fill=\"white\"/>");
  Text(b,0,-155,"ZENNORO STUDIO  /  CUTTING PLAN",25,"start","#137b78");Text(b,0,-102,"Sheet "+index.ToString("00")+"  ·  "+N(sheet.Thickness)+" mm stock",42,"start","#243e4a");Text(b,W,-102,sheet.Pieces.Count+" panels  /  "+N(Utilization(sheet))+"% panel area",25,"end","#243e4a");
  Line(b,0,-45,W,-45);Line(b,0,-58,0,-12);Line(b,W,-58,W,-12);Text(b,W/2,-55,N(W)+" mm",26,"middle","#243e4a");
  // The height label is rotated -90° about a point left of the sheet's vertical middle.
  Line(b,-45,0,-45,H);Line(b,-58,0,-12,0);Line(b,-58,H,-12,H);b.Append("<g transform=\"translate(-65 ").Append(N(H/2)).Append(") rotate(-90)\">");Text(b,0,0,N(H)+" mm",26,"middle","#243e4a");b.Append("</g>");
  b.Append("<rect width=\"").Append(N(W)).Append("\" height=\"").Append(N(H)).Append("\" fill=\"url(#offcut)\" stroke=\"#243e4a\" stroke-width=\"3\"/>");
  foreach(var p in sheet.Pieces)b.Append("<g><title>").Append(E(p.Name)).Append(" · ").Append(N(p.Width)).Append(" × ").Append(N(p.Height)).Append(" mm; x=").Append(N(p.X)).Append(" y=").Append(N(p.Y)).Append("</title><rect x=\"").Append(N(p.X)).Append("\" y=\"").Append(N(p.Y)).Append("\" width=\"").Append(N(p.Width)).Append("\" height=\"").Append(N(p.Height)).Append("\" fill=\"").Append(PieceColor(p)).Append("\" stroke=\"#476674\" stroke-width=\"2\"/></g>");
  // Label size shrinks with the piece: a 300 × 200 mm piece with a 10-character name gets min(28,
  // 33.3, 300/12) = 25. Number, name and dimensions are stacked around the center.
  foreach(var p in sheet.Pieces) {double size=Math.Min(28,Math.Min(p.Height/6,p.Width/Math.Max(12,p.Name.Length*.65))),cx=p.X+p.Width/2,cy=p.Y+p.Height/2;Text(b,cx,cy-size*1.1,"#"+p.Number,size*1.25,"middle","#137b78");Text(b,cx,cy+size*.5,p.Name,size,"middle","#243e4a");Text(b,cx,cy+size*2,N(p.Width)+" × "+N(p.Height)+" mm",size*.85,"middle","#243e4a");}
  Text(b,0,H+55,"ORIGIN: TOP LEFT  ·  X → / Y ↓  ·  KERF 3 mm",24,"start","#243e4a");Text(b,W,H+55,"HATCHED AREA = OFFCUT",24,"end","#70838c");Text(b,0,H+93,"Rectangular blanks · Check grain before cutting · Machine openings and edge profiles afterwards",23,"start","#70838c");
  return b.Append("</svg>").ToString();
 }
 public string Html()
 {
  var b=new StringBuilder("<section class=\"cutting-section\"><h2>Sheet cutting overview</h2><p>2440 × 1220 mm stock; final remainder on 1220 × 610 mm when it fits. 3 mm saw kerf. Parts may rotate 90°; check wood grain before cutting. Different thicknesses use separate sheets. These are rectangular blanks; openings, radii and angled joints require subsequent machining.</p>");
  b.Append("<div class=\"plan-summary\"><strong>").Append(Sheets.Count).Append(" sheets</strong><span>").Append(Sheets.Sum(s=>s.Pieces.Count)).Append(" panel blanks</span><span>3 mm saw kerf</span><span>All dimensions in mm</span></div>");
  // Sheets are numbered from 1 in the SVG titles.
  for(int i=0;i<Sheets.Count;i++){b.Append("<article class=\"sheet-card\">").Append(Svg(Sheets[i],i+1)).Append("<table><thead><tr><th>ID / part</th><th>Blank · mm</th><th>X / Y · mm</th><th>Rotated</th></tr></thead><tbody>");
    foreach(var p in Sheets[i].Pieces)b.Append("<tr><td><span class=\"part-swatch\" style=\"background:").Append(PieceColor(p)).Append("\"></span><strong>#").Append(p.Number).Append("</strong> ").Append(E(p.Name)).Append("</td><td>").Append(N(p.Width)).Append(" × ").Append(N(p.Height)).Append("</td><td>").Append(N(p.X)).Append(" / ").Append(N(p.Y)).Append("</td><td>").Append(p.Rotated?"90°":"—").Append("</td></tr>");
    b.Append("</tbody></table></article>");
  }
  // Oversized pieces are listed by name and size only, without a layout.
  if(Oversized.Count>0){b.Append("<p class=\"note\">Larger stock required: ");foreach(var p in Oversized)b.Append(E(p.Name)).Append(" (").Append(N(p.Width)).Append(" × ").Append(N(p.Height)).Append(" mm); ");b.Append("</p>");}
  // Separate items show their cut-list dimensions converted from centimeters to millimeters.
  b.Append("<h3>Separate stock / hardware</h3><ul>");foreach(var item in Separate)b.Append("<li>").Append(item.Quantity).Append(" × ").Append(E(item.Name)).Append(" · ").Append(N(item.WidthCentimeter*10)).Append(" × ").Append(N(item.HeightCentimeter*10)).Append(" mm · ").Append(E(item.Notes)).Append("</li>");
  return b.Append("</ul></section>").ToString();
 }
 /// <summary>
 /// A free rectangle given by its top-left corner and size, in mm.
 /// </summary>
 private struct Space {public double X,Y,W,H;public Space(double x,double y,double w,double h){X=x;Y=y;W=w;H=h;}}
}}
