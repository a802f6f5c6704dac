/*
 * Builds one standalone HTML construction report from a saved subwoofer design, working on a JSON
 * round-trip copy. Create first checks driver placement. It then asks SupportsPanelDrawings
 * whether the design gets butt-joint panel drawings or only a concept parts list. That single flag
 * switches the intro note, the cut-list heading, the front-panel drawing and the assembly steps
 * together. Sizes are stored in centimeters and turned into millimeters as they are written, with
 * N formatting numbers and E escaping the text placed into the markup.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security;
using System.Text;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>Creates an editable construction report from a saved design.</summary>
    public static class ConstructionReport
    {
        /// <summary>
        /// Formats with at most three decimals and the invariant culture, so 455 prints as "455",
        /// 12.5 as "12.5" and 1.23456 as "1.235", whatever the machine's decimal separator.
        /// </summary>
        private static string N(double value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Escapes XML special characters in text that goes into the report; null becomes an empty
        /// string.
        /// </summary>
        private static string E(string value) { return SecurityElement.Escape(value ?? ""); }

        /// <summary>Current flat driver-opening drawings are valid only for square-edged butt joints.
        /// Angled or rounded edges, extra baffles, braces, corner inserts and non-front or inverted drivers
        /// are reported as a concept only.</summary>
        public static bool SupportsPanelDrawings(SubwooferProjectFile project)
        {
            EnclosureInputData e = project.Enclosure;
            // Every condition must hold. A zero chamfer and no rounded edges keep the joints
            // square. There must be at least one placement, and each one must be non-null, on the
            // front face (an empty face counts as front) and not inverted. A null or empty
            // placement list gives false, so such designs get the concept report.
            return e.Kind == "sealed" && e.RearTopInsetCentimeter == 0 && !e.DoubleBaffle &&
                !e.DecorativeBaffle && e.BraceCount == 0 && !e.CornerInserts && e.ChamferMillimeter == 0 &&
                !CabinetEdges.Rounded(e) && project.DriverPlacements != null && project.DriverPlacements.Length > 0 &&
                project.DriverPlacements.All(p => p != null && (p.Face == "Front" || string.IsNullOrEmpty(p.Face)) && !p.Inverted);
        }

        /// <summary>Create a single self-contained HTML report that can be printed to PDF by a browser.</summary>
        public static string Create(SubwooferProjectFile source, string projectName = null)
        {
            // The JSON round trip yields a separate project object, so the name override below is
            // applied to that copy rather than to the caller's object.
            SubwooferProjectFile project = SubwooferProjectFile.FromJson(source.ToJson());
            if (!string.IsNullOrWhiteSpace(projectName)) project.ProjectName = projectName;
            EnclosureInputData e = project.Enclosure;
            string placementError;
            // Placement is validated before any markup is built, so a bad layout ends in an
            // exception carrying the validator's message instead of a partial report.
            if (!PlacementRules.Validate(project, out placementError)) throw new InvalidOperationException("Resolve placement before export: " + placementError);
            // The rear-top inset is checked on the original as well as on the copy; when this is
            // false the whole report stays concept-only.
            bool drawings = source.Enclosure.RearTopInsetCentimeter == 0 && SupportsPanelDrawings(project);
            StringBuilder html = new StringBuilder(
                "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                "<title>ZennoRo construction report</title><style>" +
                "body{font:15px system-ui,sans-serif;color:#172635;max-width:1000px;margin:32px auto;padding:0 20px;line-height:1.5}" +
                "h1,h2{line-height:1.2}table{border-collapse:collapse;width:100%;margin:16px 0}th,td{text-align:left;border-bottom:1px solid #cad3da;padding:9px}th{background:#eef3f6}" +
                ".note{padding:16px;background:#fff1cd;border-left:4px solid #a46e00}svg{display:block;width:100%;max-height:500px;margin:20px 0}section{break-inside:avoid}small{color:#465564}@media print{body{margin:0;font-size:11pt}button{display:none}h2{break-after:avoid}thead{display:table-header-group}}" +
                "body{background:#f7f9fa;max-width:1120px}h2{font-size:22px;margin-top:36px;color:#183d49}h3{color:#183d49}.report-header{border-bottom:3px solid #168c86;padding:20px 0 24px}.eyebrow{font-size:11px;font-weight:700;letter-spacing:2px;color:#137b78}.report-header h1{font-size:38px;margin:8px 0}.project-name{font-size:20px;margin:0;color:#526773}.note{font-size:13px;background:#eef3f5;border-color:#8da3ae}.plan-summary{display:flex;flex-wrap:wrap;gap:24px;background:#183d49;color:white;padding:18px 24px;border-radius:8px;margin:22px 0}.sheet-card{background:white;border:1px solid #d7e1e6;border-radius:8px;padding:24px;margin:24px 0;break-inside:avoid}.sheet-card svg{max-height:none;margin:0 0 16px}th{font-size:12px;letter-spacing:.3px;color:#526773;background:#eef3f5}.part-swatch{display:inline-block;width:12px;height:12px;border:1px solid #8da3ae;border-radius:2px;margin-right:8px}td{font-variant-numeric:tabular-nums}@media print{body{background:white}.sheet-card{padding:12px;page-break-inside:avoid}.plan-summary{-webkit-print-color-adjust:exact;print-color-adjust:exact}.report-header h1{font-size:28px}}</style></head><body>");
            // The project name and enclosure kind come from the data and are escaped; the headings
            // around them are fixed text.
            html.Append("<header class=\"report-header\"><span class=\"eyebrow\">CONSTRUCTION / CUTTING PLAN</span><h1>ZennoRo Studio</h1><p class=\"project-name\">")
                .Append(E(project.ProjectName)).Append(" · ").Append(E(e.Kind)).Append("</p></header>");
            html.Append("<p class=\"note\">").Append(drawings ?
                "Rectangular butt-joint panel plan. All listed dimensions are finished dimensions in mm. Front and rear cover the full cabinet; sides fit between them; top and bottom fit between the sides. Verify the actual driver template, stock thickness and assembly before cutting. Hardware hole patterns and structural load certification are not supplied."
                : "CONCEPT ONLY: this configuration requires further joinery and machining design. The list below contains rough/component dimensions, not production drawings. Detailed panel plans currently support square-edged sealed cabinets with front-mounted drivers, a single baffle and no internal braces or corner inserts.").Append("</p>");
            // Centimeter fields are multiplied by 10 for the mm cells, so an outside width of 45.5
            // cm is written as 455.
            html.Append("<h2>Design</h2><table><tbody>"); Row(html, "Outside W × H × D · mm", N(e.ExternalWidthCentimeter * 10) + " × " + N(e.ExternalHeightCentimeter * 10) + " × " + N(e.ExternalDepthCentimeter * 10)); Row(html, "Wall thickness · mm", N(e.WallThicknessCentimeter * 10)); Row(html, "Gross / net internal volume · L", N(e.CalculateGrossInternalVolumeLiter()) + " / " + N(e.CalculateNetVolumeLiter())); Row(html, "Drivers", project.DriverCount.ToString(CultureInfo.InvariantCulture)); html.Append("</tbody></table><h2>")
                .Append(drawings ? "Finished panel and component sizes" : "Concept component list").Append("</h2><table><thead><tr><th>Part</th><th>Qty</th><th>Width × height/length · mm</th><th>Notes</th></tr></thead><tbody>");
            // One row per cut item: names and notes are escaped, the quantity is written as a
            // number, and sizes get the same cm-to-mm step.
            foreach (PanelCutItem cut in e.CalculateCutList()) html.Append("<tr><td>").Append(E(cut.Name)).Append("</td><td>").Append(cut.Quantity).Append("</td><td>")
                .Append(N(cut.WidthCentimeter * 10)).Append(" × ").Append(N(cut.HeightCentimeter * 10)).Append("</td><td>").Append(E(cut.Notes)).Append("</td></tr>");
            html.Append("</tbody></table>");
            // The front drawing and the assembly steps appear only for drawing-capable designs,
            // but the sheet cut plan is added in both cases.
            if (drawings) AppendFront(html, project);
            html.Append(SheetCutPlan.Create(e).Html());
            if (drawings) html.Append("<h2>Assembly order</h2><ol><li>Check actual plate thickness and the manufacturer's driver drawing. Compensate the saw kerf outside the finished panel dimensions.</li><li>Cut the front opening using the coordinates below. Transfer mounting holes from the actual driver template; no guessed bolt pattern is included.</li><li>Dry-fit the two sides between front and rear. Fit top and bottom between the sides. Check outside dimensions and diagonals.</li><li>Seal all joints, fit the driver gasket and suitable mounting hardware. Verify air tightness and measure the finished enclosure.</li></ol>");
            html.Append("<p><small>Generated from a copy of the saved design data. SVG views are proportionally scaled, not 1:1 templates. This report is not evidence of a physically validated build.</small></p></body></html>");
            return html.ToString();
        }
        /// <summary>
        /// Writes a two-cell row with the label in a header cell; both strings are escaped here, so
        /// callers pass plain text.
        /// </summary>
        private static void Row(StringBuilder html, string name, string value) { html.Append("<tr><th>").Append(E(name)).Append("</th><td>").Append(E(value)).Append("</td></tr>"); }
        private static void AppendFront(StringBuilder html, SubwooferProjectFile p)
        {
            // Panel size in millimeters, which also serve as SVG user units, so one unit is one mm
            // in the drawing.
            float width = p.Enclosure.ExternalWidthCentimeter * 10, height = p.Enclosure.ExternalHeightCentimeter * 10;
            // Only openings flagged as drivers are drawn and listed.
            DesignOpening[] items = DesignLayout.Openings(p).Where(o => o.Driver).ToArray();
            // The viewBox starts at -10 and adds 20 to each size, leaving a 10-unit margin around
            // the panel outline.
            html.Append("<section><h2>Front panel · outside view</h2><p>Coordinate origin: lower-left corner. X runs right; Y runs upward. Dashed circles show the driver frame; solid circles show the through-cut.</p>" +
                "<svg xmlns=\"http://www.w3.org/2000/svg\" role=\"img\" aria-label=\"Front panel opening positions\" viewBox=\"-10 -10 " + N(width + 20) + " " + N(height + 20) + "\">" +
                "<rect width=\"" + N(width) + "\" height=\"" + N(height) + "\" fill=\"#f3e7d1\" stroke=\"#172635\" stroke-width=\"1\"/>");
            foreach (DesignOpening item in items)
            {
                // Opening offsets are measured from the panel center and scaled by 1000 into mm.
                // SVG y grows downward, so Y is subtracted here but added in the table. Example: a
                // 500 × 400 panel with an opening at X 0.1, Y 0.05 draws the circle at (300, 150),
                // and the table lists 300 from the left and 250 from the bottom.
                double cx = width / 2 + item.X * 1000, cy = height / 2 - item.Y * 1000;
                // Diameter in cm times 5 gives the radius in mm: times 10, then halved.
                html.Append("<circle cx=\"" + N(cx) + "\" cy=\"" + N(cy) + "\" r=\"" + N(p.Driver.FrameDiameterCentimeter * 5) + "\" fill=\"none\" stroke=\"#596879\" stroke-dasharray=\"5 4\"/>");
                html.Append("<circle cx=\"" + N(cx) + "\" cy=\"" + N(cy) + "\" r=\"" + N(p.Driver.CutoutDiameterCentimeter * 5) + "\" fill=\"white\" stroke=\"#172635\"/>");
            }
            html.Append("</svg><table><thead><tr><th>Opening</th><th>X from left · mm</th><th>Y from bottom · mm</th><th>Through-cut diameter · mm</th></tr></thead><tbody>");
            // Same center-based conversion as the circles, but Y is counted upward from the bottom
            // edge to match the stated lower-left origin.
            foreach (DesignOpening item in items) html.Append("<tr><td>").Append(E(item.Name)).Append("</td><td>").Append(N(width / 2 + item.X * 1000)).Append("</td><td>").Append(N(height / 2 + item.Y * 1000)).Append("</td><td>").Append(N(p.Driver.CutoutDiameterCentimeter * 10)).Append("</td></tr>");
            html.Append("</tbody></table></section>");
        }
    }
}
