/*
 * Builds the demo's full-screen UI Toolkit overlays: a sheet-cutting overview, the account dialog
 * presentation and a timed startup splash, each attached to `_appRoot`. The cutting overview asks
 * `SheetCutPlan` for a layout of the current enclosure and turns it into a header, a summary, one
 * card per sheet (scaled drawing plus parts table) and trailing warnings. `PresentAccountDialog`
 * saves the filter of every existing root child into `_accountBackgroundFilters` before blurring
 * it, and `CloseAccountDialog` restores and clears those entries, so the two are meant to be
 * called as a pair. The splash fades in from blurred and transparent through a callback scheduled
 * every 16 ms, then removes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Returns early unless the Pro edition check passes. Any exception thrown while planning
        /// or building the view is reported through `RenderError` instead of propagating.
        /// </summary>
        private void ShowSheetOverview()
        {
            if (!RequireEdition(ZennoRoEdition.Pro))
                return;

            // Called before `SheetCutPlan.Create` reads `_project.Enclosure`, so the plan is
            // computed from whatever state this leaves.
            FlushPendingSettings();

            try
            {
                var plan = SheetCutPlan.Create(_project.Enclosure);
                // Detaching a previous overview first keeps repeated clicks from stacking several
                // overviews on the root.
                _sheetOverview?.RemoveFromHierarchy();
                _sheetOverview = new ScrollView { name = "sheet-cut-overview" };
                _sheetOverview.AddToClassList("sheet-overview");
                _sheetOverview.styleSheets.Add(Resources.Load<StyleSheet>("BuildSheets"));

                var content = new VisualElement();
                content.AddToClassList("sheet-content");
                _sheetOverview.Add(content);

                var header = new VisualElement();
                header.AddToClassList("sheet-header");
                content.Add(header);
                var titles = new VisualElement();
                titles.AddToClassList("sheet-title-group");
                header.Add(titles);
                titles.Add(SheetLabel("ZENNORO STUDIO / BUILD", "sheet-eyebrow"));
                titles.Add(SheetLabel("Sheet cutting overview", "sheet-title"));
                // A saved file name wins over the stored project name, for example a path ending
                // in "Bass.json" shows "Bass".
                var projectName = string.IsNullOrWhiteSpace(_activeProjectPath)
                    ? _project.ProjectName
                    : Path.GetFileNameWithoutExtension(_activeProjectPath);
                titles.Add(SheetLabel(projectName, "sheet-subtitle"));
                var actions = new VisualElement();
                actions.AddToClassList("sheet-actions");
                header.Add(actions);
                actions.Add(ActionButton("Export CSV", ExportResults, "quiet-button"));
                actions.Add(ActionButton("Export report + SVG", ExportConstructionReport, "quiet-button"));
                // The lambda reads the field when clicked, so it removes whichever overview is
                // current at that moment.
                actions.Add(ActionButton("Close", () => _sheetOverview.RemoveFromHierarchy(), "quiet-button"));

                var summary = new VisualElement();
                summary.AddToClassList("sheet-summary");
                content.Add(summary);
                // Chooses singular or plural from the sheet count; the panel count on the next
                // line sums pieces across all sheets.
                summary.Add(SheetLabel(plan.Sheets.Count + (plan.Sheets.Count == 1 ? " SHEET" : " SHEETS"), "sheet-summary-item"));
                summary.Add(SheetLabel(plan.Sheets.Sum(sheet => sheet.Pieces.Count) + " PANEL BLANKS", "sheet-summary-item"));
                // The kerf and unit labels are fixed text and are not read from the plan.
                summary.Add(SheetLabel("3 mm SAW KERF", "sheet-summary-item"));
                summary.Add(SheetLabel("DIMENSIONS IN mm", "sheet-summary-item"));
                content.Add(SheetLabel("Rectangular blanks · Machine openings, radii and joints afterwards · Check wood grain before rotating panels · Separate sheets for each thickness", "sheet-guidance"));

                for (var sheetIndex = 0; sheetIndex < plan.Sheets.Count; sheetIndex++)
                {
                    var sheet = plan.Sheets[sheetIndex];
                    var card = new VisualElement();
                    card.AddToClassList("sheet-card");
                    content.Add(card);
                    var cardHeader = new VisualElement();
                    cardHeader.AddToClassList("sheet-card-header");
                    card.Add(cardHeader);
                    // The "00" format pads sheet numbers, so the first sheet shows as "Sheet 01".
                    cardHeader.Add(SheetLabel($"Sheet {sheetIndex + 1:00}", "sheet-card-title"));
                    cardHeader.Add(SheetLabel($"{sheet.Width:0.##} × {sheet.Height:0.##} mm  /  {sheet.Thickness:0.##} mm stock", "sheet-stock"));
                    cardHeader.Add(SheetLabel($"{SheetCutPlan.Utilization(sheet):0.#}% panel area", "sheet-use"));
                    var drawing = new VisualElement();
                    drawing.AddToClassList("sheet-drawing");
                    card.Add(drawing);
                    drawing.generateVisualContent += context =>
                    {
                        var painter = context.painter2D;
                        painter.lineWidth = 1f;
                        painter.strokeColor = new Color(0.84f, 0.88f, 0.89f);
                        var width = drawing.contentRect.width;
                        var height = drawing.contentRect.height;
                        for (var offset = -height; offset < width; offset += 12)
                        {
                            painter.BeginPath();
                            painter.MoveTo(new Vector2(Mathf.Max(0, offset), Mathf.Max(0, -offset)));
                            painter.LineTo(new Vector2(Mathf.Min(width, offset + height), Mathf.Min(height, width - offset)));
                            painter.Stroke();
                        }
                    };

                    // Labels are kept in the same order as `sheet.Pieces`, because the geometry
                    // callback pairs them by index.
                    var pieceLabels = new List<Label>();
                    foreach (var piece in sheet.Pieces)
                    {
                        var element = SheetLabel($"#{piece.Number}\n{piece.Name}\n{piece.Width:0.#} × {piece.Height:0.#}", "sheet-piece");
                        element.tooltip = $"{piece.Name} · {piece.Width:0.##} × {piece.Height:0.##} mm · X {piece.X:0.##} / Y {piece.Y:0.##}";
                        // The parse result is ignored; the colour comes from the string that
                        // `PieceColor` returns.
                        ColorUtility.TryParseHtmlString(SheetCutPlan.PieceColor(piece), out var color);
                        element.style.backgroundColor = color;
                        drawing.Add(element);
                        pieceLabels.Add(element);
                    }
                    // Pixel positions can only be computed once layout gives the drawing a width.
                    // The scale maps millimetres to pixels across the sheet width, and the sheet
                    // height then sets the drawing height. For example, a 2440 mm sheet in 610 px
                    // gives scale 0.25. A piece at X 400 then gets left 100 px, and a 300 mm high
                    // piece gets 75 px with font 75/5 = 15, clamped to 13. The 0.01 floor keeps
                    // the scale positive while the width is still zero.
                    drawing.RegisterCallback<GeometryChangedEvent>(_ =>
                    {
                        var scale = Math.Max(0.01f, drawing.contentRect.width) / (float)sheet.Width;
                        drawing.style.height = (float)sheet.Height * scale;
                        drawing.style.minHeight = (float)sheet.Height * scale;
                        for (var pieceIndex = 0; pieceIndex < pieceLabels.Count; pieceIndex++)
                        {
                            var piece = sheet.Pieces[pieceIndex];
                            var element = pieceLabels[pieceIndex];
                            element.style.left = (float)piece.X * scale;
                            element.style.top = (float)piece.Y * scale;
                            element.style.width = (float)piece.Width * scale;
                            element.style.height = (float)piece.Height * scale;
                            element.style.fontSize = Mathf.Min(13f, Mathf.Max(7f, (float)piece.Height * scale / 5f));
                        }
                    });
                    // This note describes the coordinate system used for the X/Y columns below and
                    // for the label placement above.
                    card.Add(SheetLabel("ORIGIN: TOP LEFT · X → / Y ↓     |     HATCHED AREA = OFFCUT", "sheet-origin"));
                    var tableHeader = new VisualElement();
                    tableHeader.AddToClassList("sheet-table-row");
                    tableHeader.AddToClassList("sheet-table-heading");
                    card.Add(tableHeader);
                    tableHeader.Add(SheetLabel("ID / PART", "sheet-part-name"));
                    tableHeader.Add(SheetLabel("BLANK · mm", "sheet-dimensions"));
                    tableHeader.Add(SheetLabel("X / Y · mm", "sheet-coordinates"));
                    tableHeader.Add(SheetLabel("ROTATED", "sheet-rotation"));
                    // One table row per piece, in the same order as the drawing labels; rotated
                    // pieces are marked "90°".
                    foreach (var piece in sheet.Pieces)
                    {
                        var row = new VisualElement();
                        row.AddToClassList("sheet-table-row");
                        card.Add(row);
                        row.Add(SheetLabel($"#{piece.Number}   {piece.Name}", "sheet-part-name"));
                        row.Add(SheetLabel($"{piece.Width:0.##} × {piece.Height:0.##}", "sheet-dimensions"));
                        row.Add(SheetLabel($"{piece.X:0.##} / {piece.Y:0.##}", "sheet-coordinates"));
                        row.Add(SheetLabel(piece.Rotated ? "90°" : "—", "sheet-rotation"));
                    }
                }

                // Oversized parts are those placed on no sheet; each gets a warning line after all
                // sheet cards.
                foreach (var oversized in plan.Oversized)
                    content.Add(SheetLabel($"Larger stock required: {oversized.Name} · {oversized.Width:0.##} × {oversized.Height:0.##} mm", "sheet-warning"));
                if (plan.Separate.Count > 0)
                {
                    content.Add(SheetLabel("Separate stock / hardware", "sheet-card-title"));
                    // Separate items carry centimetres and are shown in millimetres, so 12.5 cm
                    // displays as 125.
                    foreach (var item in plan.Separate)
                        content.Add(SheetLabel($"{item.Quantity} × {item.Name} · {item.WidthCentimeter * 10f:0.##} × {item.HeightCentimeter * 10f:0.##} mm · {item.Notes}", "sheet-guidance"));
                }
                // The overview is attached only after all content is built, so a failure part way
                // through never shows a half-built view.
                _appRoot.Add(_sheetOverview);
            }
            catch (Exception exception)
            {
                RenderError("Cutting overview failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Wraps a single blur filter with the given sigma in a style list; used both for the
        /// dialog backdrop and for the splash fade.
        /// </summary>
        private static StyleList<FilterFunction> BrandBlur(float sigma)
        {
            var blur = new FilterFunction(FilterFunctionType.Blur);
            blur.AddParameter(new FilterParameter(sigma));
            return new StyleList<FilterFunction>(new List<FilterFunction> { blur });
        }

        /// <summary>
        /// Expects `_accountDialog` to already hold the dialog element; it is styled, the current
        /// root children are blurred, and only then is the overlay added. Because of that order,
        /// the overlay and dialog themselves stay sharp.
        /// </summary>
        private void PresentAccountDialog()
        {
            _accountDialog.AddToClassList("studio-login");
            _accountDialog.style.width = new Length(25f, LengthUnit.Percent);
            _accountDialog.style.minWidth = 320f;
            _accountDialog.style.maxWidth = 440f;
            _accountDialog.style.minHeight = 570f;
            _accountDialog.style.flexShrink = 0f;
            _accountDialog.style.unityFontDefinition = FontDefinition.FromFont(Resources.Load<Font>("Branding/SpaceGrotesk-Regular"));
            // Builds a drop shadow from four parameters, the last being a 70%-opaque black.
            var dialogShadow = new FilterFunction(FilterFunctionType.DropShadow);
            dialogShadow.AddParameter(new FilterParameter(0f));
            dialogShadow.AddParameter(new FilterParameter(16f));
            dialogShadow.AddParameter(new FilterParameter(22f));
            dialogShadow.AddParameter(new FilterParameter(new Color(0f, 0f, 0f, .70f)));
            _accountDialog.style.filter = new StyleList<FilterFunction>(new List<FilterFunction> { dialogShadow });
            // `ToList` snapshots the query results before the styles are changed. Labels are
            // allowed to wrap, and each text field stacks its label above the input so it fits the
            // narrow dialog.
            foreach (var label in _accountDialog.Query<Label>().ToList())
                label.style.whiteSpace = WhiteSpace.Normal;
            foreach (var field in _accountDialog.Query<TextField>().ToList())
            {
                field.style.flexDirection = FlexDirection.Column;
                field.style.alignItems = Align.Stretch;
                field.labelElement.style.minWidth = 0;
                field.labelElement.style.marginBottom = 6;
            }
            // `ToArray` snapshots the children first. Each original filter is stored by element so
            // `CloseAccountDialog` can restore it exactly.
            foreach (var child in _appRoot.Children().ToArray())
            {
                _accountBackgroundFilters[child] = child.style.filter;
                child.style.filter = BrandBlur(16f);
            }
            _accountOverlay = new VisualElement
            {
                name = "account-overlay",
                style =
                {
                    position = Position.Absolute,
                    left = 0,
                    right = 0,
                    top = 0,
                    bottom = 0,
                    backgroundColor = new Color(.000f, .020f, .035f, .48f)
                }
            };
            // Min-height 100% plus centring keeps the dialog vertically centred when it fits. When
            // the 570 px minimum exceeds the view, the dialog can be scrolled instead of clipped.
            var scroller = new ScrollView(ScrollViewMode.Vertical)
            {
                style = { flexGrow = 1 }
            };
            scroller.contentContainer.style.alignItems = Align.Center;
            scroller.contentContainer.style.justifyContent = Justify.Center;
            scroller.contentContainer.style.minHeight = new Length(100, LengthUnit.Percent);
            scroller.contentContainer.style.paddingTop = 24;
            scroller.contentContainer.style.paddingBottom = 24;
            scroller.Add(_accountDialog);
            _accountOverlay.Add(scroller);
            _appRoot.Add(_accountOverlay);
        }
        /// <summary>
        /// Both removals tolerate null, so this can run even if the dialog was never presented.
        /// After it, `_accountDialog` is null and must be assigned again before
        /// `PresentAccountDialog` is used. Background filters are restored and the map cleared so a
        /// later presentation starts from an empty map.
        /// </summary>
        private void CloseAccountDialog()
        {
            _accountOverlay?.RemoveFromHierarchy();
            _accountOverlay = null;
            _accountDialog?.RemoveFromHierarchy();
            _accountDialog = null;
            foreach (var item in _accountBackgroundFilters)
                item.Key.style.filter = item.Value;
            _accountBackgroundFilters.Clear();
        }

        private void ShowStartupBrand(bool force = false)
        {
            // Without `force`, the splash is skipped in the editor and in debug builds.
            if (!force && (Application.isEditor || Debug.isDebugBuild))
                return;

            var splash = new VisualElement
            {
                name = "zennoro-startup",
                style =
                {
                    position = Position.Absolute,
                    left = 0,
                    right = 0,
                    top = 0,
                    bottom = 0,
                    backgroundColor = new Color(.045f, .075f, .100f),
                    alignItems = Align.Center,
                    justifyContent = Justify.Center
                }
            };
            // The content starts fully transparent and blurred with sigma 28; the scheduled
            // callback animates both.
            var content = new VisualElement
            {
                name = "startup-brand-content",
                style =
                {
                    alignItems = Align.Center,
                    opacity = 0
                }
            };
            content.style.unityFontDefinition = FontDefinition.FromFont(Resources.Load<Font>("Branding/SpaceGrotesk-Regular"));
            content.style.filter = BrandBlur(28f);
            content.Add(new Image
            {
                image = Resources.Load<Texture2D>("Branding/ZennoRoMarkTransparent"),
                scaleMode = ScaleMode.ScaleToFit,
                style = { width = 280, maxWidth = new Length(80, LengthUnit.Percent), height = 280 }
            });
            var wordmark = new Label("ZennoRo") { style = { fontSize = 48, color = Color.white } };
            wordmark.style.unityFontDefinition = FontDefinition.FromFont(Resources.Load<Font>("Branding/SpaceGrotesk-SemiBold"));
            content.Add(wordmark);
            content.Add(new Label("Design your bass. Build your sound.")
            {
                style = { fontSize = 20, color = new Color(.55f, .8f, .82f), marginTop = 14 }
            });
            splash.Add(content);
            _appRoot.Add(splash);
            // Uses real time since startup, so the fade does not depend on frame rate or time
            // scale.
            var started = Time.realtimeSinceStartupAsDouble;
            splash.schedule.Execute(() =>
            {
                var elapsed = (float)(Time.realtimeSinceStartupAsDouble - started);
                // Progress is `elapsed / 4.6`, clamped to 0..1 and eased with `SmoothStep`. At 2.3
                // s the reveal is 0.5, giving half opacity and blur 14. From 4.6 s the filter is
                // cleared, and the splash stays fully shown until 5.4 s, when it is removed.
                var reveal = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / 4.6f));
                content.style.opacity = reveal;
                content.style.filter = reveal >= 1f ? StyleKeyword.None : BrandBlur(28f * (1f - reveal));
                if (elapsed >= 5.4f)
                    splash.RemoveFromHierarchy();
            }).Every(16);
        }
    }
}
