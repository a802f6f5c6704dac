/*
 * Rebuilds the desktop UI Toolkit tree into a studio layout and checks the DSP slope controls end
 * to end. ConfigureZennoRo moves the cabinet, driver and tuning controls into a model drawer,
 * wraps the insights panel in a manufacturing modal, adds click help and draws the viewport size
 * icon. ConfigureStudioAccountBar moves undo and redo into the viewport tools and replaces the
 * account row with a logo group and edition badge; both return early on the mobile experience.
 * SetStudioAnalysis switches design and analysis modes using the _modelDrawer that
 * ConfigureZennoRo creates. VerifyDspSlopeSession is a coroutine that drives the controls, checks
 * model, displays, JSON and history, then captures a screenshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        void SetStudioAnalysis(bool analysis)
        {
            _appRoot.EnableInClassList("studio-analysis", analysis);
            // Both modes reset the viewport to Normal and force the drawer visible, overriding
            // whatever the ☰ Model toggle last set.
            SetViewportSize("Normal"); _modelDrawer.style.display = DisplayStyle.Flex;
            _studioDesign.EnableInClassList("studio-selected", !analysis);
            _studioAnalyse.EnableInClassList("studio-selected", analysis);
            if (analysis)
            {
                // Matches by substring because ConfigureZennoRo renames this foldout to "DSP
                // filters · PRO".
                var dsp = _modelDrawer.Query<Foldout>().ToList().FirstOrDefault(f => (f.text ?? "").Contains("DSP filters"));
                if (dsp != null)
                {
                    // The scroll is deferred through the scheduler so it runs after the expanded
                    // foldout has been laid out; scrolling at once would use the collapsed
                    // geometry.
                    dsp.value = true; _modelDrawer.schedule.Execute(() => _modelDrawer.ScrollTo(dsp));
                }
            }
            else _modelDrawer.scrollOffset = Vector2.zero;
        }
        /// <summary>
        /// Does nothing until ConfigureStudioAccountBar has created the badge; afterwards it shows
        /// the upper-cased effective edition and mirrors the account status text as tooltip.
        /// </summary>
        void UpdateStudioEditionBadge()
        {
            if (_studioEditionBadge == null) return;
            _studioEditionBadge.text = EffectiveEdition.ToString().ToUpperInvariant();
            _studioEditionBadge.tooltip = _accountStatus?.text;
            // The Account button is found by its caption inside header-actions; if no such button
            // exists, no tooltip is set.
            var account = _appRoot.Q(null, "header-actions")?.Query<Button>().ToList().FirstOrDefault(b => b.text == "Account");
            if (account != null) account.tooltip = _accountStatus?.text;
        }
        void ConfigureStudioAccountBar()
        {
            if (MobileExperience.Enabled) return;
            _accountStatus.parent.name = "studio-account-bar";
            var identity = _accountStatus.parent;
            var viewportTools = _appRoot.Q(null, "viewport-tools");
            _undoProject.RemoveFromClassList("quiet-button"); _undoProject.AddToClassList("tool-button"); _undoProject.name = "viewport-undo";
            _redoProject.RemoveFromClassList("quiet-button"); _redoProject.AddToClassList("tool-button"); _redoProject.name = "viewport-redo";
            // Inserting at 0 and then 1 puts undo before redo ahead of the existing viewport
            // tools.
            viewportTools.Insert(0, _undoProject); viewportTools.Insert(1, _redoProject);
            AddExplodedControl(viewportTools);
            _saveState.name = "studio-save-state";
            _appRoot.Q("concept-footer").Insert(1, _saveState);
            _appRoot.Q("project-workflow").RemoveFromHierarchy();
            // The identity row leaves the tree, but _accountStatus is still held and its text
            // keeps feeding the badge and Account tooltips.
            identity.RemoveFromHierarchy();
            var logo = _appRoot.Q<Image>("zennoro-logo");
            var headerStart = logo.parent;
            var logoGroup = new VisualElement { name = "studio-logo-group" };
            // The group takes index 0 of the logo's old parent before the logo is moved into it,
            // so the logo keeps its leading position.
            headerStart.Insert(0, logoGroup);
            logoGroup.Add(logo);
            logo.image = Resources.Load<Texture2D>("Branding/ZennoRoMarkTransparent");
            logo.style.width = 38f; logo.style.height = 38f; logo.style.top = 7f;
            // Absolutely positioned at left 42, just past the 38-pixel logo; Ignore picking lets
            // clicks pass through to the header.
            var wordmark = new Label("ZennoRo") { name = "studio-wordmark", pickingMode = PickingMode.Ignore, style =
                {
                    position=Position.Absolute, left=42f, top=-2f, height=52f, marginTop=0f, marginBottom=0f,
                    paddingTop=0f, paddingBottom=0f, fontSize=21f,
                    color=Color.white,
                    unityTextAlign=TextAnchor.MiddleLeft } };
            wordmark.style.unityFontDefinition = FontDefinition.FromFont(
                Resources.Load<Font>("Branding/SpaceGrotesk-SemiBold"));
            logoGroup.Add(wordmark);
            _studioEditionBadge = new Label("FREE") { name = "studio-edition-badge", pickingMode = PickingMode.Ignore };
            logoGroup.Add(_studioEditionBadge);
            // Without this call the badge would show the placeholder FREE until the next update.
            UpdateStudioEditionBadge();
            _accountStatus.name = "studio-account-status";
            // The ToList snapshot lets buttons be removed while iterating; both licence spellings
            // are matched by caption.
            foreach (var button in _accountStatus.parent.Query<Button>().ToList())
                if (new[] { "Account", "Refresh licence", "Refresh License", "Save project copy", "New sealed project",
                        "Sign out" }.Contains(button.text)) button.RemoveFromHierarchy();
            _accountDialog?.AddToClassList("studio-login");
        }
        System.Collections.IEnumerator VerifyDspSlopeSession(RenderTexture target, string directory)
        {
            // A JSON round trip snapshots the user's project so it can be restored at the end.
            var original = SubwooferProjectFile.FromJson(_project.ToJson());
            // Default sealed project with high-pass, low-pass and peaking EQ off, so the reference
            // response is unfiltered.
            var reference = SubwooferProjectFile.CreateDefault();
            reference.Enclosure.Kind = "sealed";
            reference.Dsp.HighPassEnabled = false; reference.Dsp.LowPassEnabled = false; reference.Dsp.PeakingEqEnabled = false;
            ApplyProjectForVerification(reference);
            yield return null;
            double loadOhm; SourcePowerWatts(_project, out loadOhm);
            // Source voltage for 1500 W per woofer: total power P = 1500·N, load current
            // sqrt(P/R), times R plus source resistance. Example: one woofer, 4 Ω, 0 Ω source
            // gives sqrt(375)·4 ≈ 77.46 V.
            double expectedVoltage = Math.Sqrt(1500.0 * _project.DriverCount / loadOhm) * (loadOhm + _project.Amplifier.SourceResistanceOhm);
            Require(Math.Abs(_voltage.highValue - expectedVoltage) < .001, "Voltage range must allow 1500 W per woofer at the reference load.");
            // FlushPendingSettings pushes the slider value into the project before the model and
            // displays are checked.
            _powerPerWoofer.value = 1500f; FlushPendingSettings();
            Require(Math.Abs(SourcePowerWatts(_project, out _) - 1500.0 * _project.DriverCount) < .05, "Maximum per-woofer power did not reach the model.");
            Require(Math.Abs(_voltage.value - _project.Amplifier.VoltageRms) < .001, "Voltage control is stale at maximum power.");
            Require(_sourcePower.text.Contains(SourcePowerWatts(_project, out _).ToString("F1")), "Maximum power display is stale.");
            // Taken with both pass filters off, so every later point at index 120 differs from it
            // by the filter gain alone.
            var baseline = _result.Points[120];
            _highPassEnabled.value = true; _lowPassEnabled.value = true;
            CommitChanges();
            // Four high-pass by four low-pass slopes give 16 combinations, each committed through
            // the dropdowns as the user would.
            foreach (var highPass in new[] { 6, 12, 18, 24 })
            foreach (var lowPass in new[] { 6, 12, 18, 24 })
            {
                _highPassSlope.value = highPass + " dB/oct"; _lowPassSlope.value = lowPass + " dB/oct"; CommitChanges();
                Require(_lastRecalculationError == null, "DSP calculation failed: " + _lastRecalculationError);
                var point = _result.Points[120];
                // Integer division turns 6, 12, 18 and 24 dB/oct into 1 to 4, one step per 6
                // dB/oct. The expected gain is the magnitude of the product of both filter
                // responses at a 48000 Hz sample rate.
                var expectedDb = Dsp.FilterResponse(new DspFilter(FilterKind.HighPass, _project.Dsp.HighPassFrequencyHz,
                    _project.Dsp.HighPassQ, 0, highPass / 6), 48000.0, point.FrequencyHz) *
                    Dsp.FilterResponse(new DspFilter(FilterKind.LowPass, _project.Dsp.LowPassFrequencyHz,
                        _project.Dsp.LowPassQ, 0, lowPass / 6), 48000.0, point.FrequencyHz);
                // SPL above baseline must equal 20·log10 of that magnitude within 0.00001 dB.
                Require(Math.Abs(point.SplDb - baseline.SplDb - 20 * Math.Log10(expectedDb.Magnitude)) < .00001, "UI filter slope is not applied to SPL.");
                // Selecting the point refreshes the analysis readouts, which must match the
                // point's values exactly as formatted strings with units.
                SelectFrequency(point.FrequencyHz);
                Require(_analysisSpl.text == point.SplDb.ToString("F1") + " dB", "SPL display is stale.");
                Require(_analysisExcursion.text == (point.ConeExcursionPeakMeter * 1000).ToString("F2") + " mm", "Excursion display is stale.");
                Require(_analysisImpedance.text == ImpedanceMagnitude(point).ToString("F1") + " Ω", "Impedance display is stale.");
                Require(_analysisDelay.text == (point.GroupDelaySecond * 1000).ToString("F1") + " ms", "Group delay display is stale.");
                // Each combination must survive a save and load without losing either slope.
                var reloaded = SubwooferProjectFile.FromJson(_project.ToJson());
                Require(reloaded.Dsp.HighPassSlopeDbPerOctave == highPass && reloaded.Dsp.LowPassSlopeDbPerOctave == lowPass, "Unity JSON lost filter slopes.");
            }
            // After the loop both slopes are 24, so the regex removes both slope properties and
            // their trailing commas, imitating a file saved before slopes existed; loading it must
            // give 12 dB/oct.
            var oldJson = System.Text.RegularExpressions.Regex.Replace(_project.ToJson(),
                @"""(?:High|Low)PassSlopeDbPerOctave""\s*:\s*24\s*,?", "");
            var migrated = SubwooferProjectFile.FromJson(oldJson);
            Require(migrated.Dsp.HighPassSlopeDbPerOctave == 12 && migrated.Dsp.LowPassSlopeDbPerOctave == 12,
                "Old Unity JSON must migrate to 12 dB/oct.");

            // History restarts at the 24/24 state, so one undo after the 6 dB/oct change must
            // return there and redo must go back to 6.
            _history.Reset(_project.ToJson(), true);
            _highPassSlope.value = "6 dB/oct"; CommitChanges();
            RestoreHistory(false); Require(_project.Dsp.HighPassSlopeDbPerOctave == 24 && _highPassSlope.value == "24 dB/oct", "Undo must restore slope and dropdown.");
            RestoreHistory(true); Require(_project.Dsp.HighPassSlopeDbPerOctave == 6 && _highPassSlope.value == "6 dB/oct", "Redo must restore slope and dropdown.");
            // Both foldouts are opened only for the screenshot and closed again after the original
            // project is restored.
            _highPassSlope.GetFirstAncestorOfType<Foldout>().value = true;
            _modelDrawer.Q<Foldout>("amplifier-controls").value = true;
            yield return null;
            yield return null; // allow the UI Toolkit panel to grow before scrolling to the DSP controls.
            _modelDrawer.ScrollTo(_highPassSlope);
            yield return null;
            StudioAcceptance.Capture(target, directory, "1500w-dsp-slopes");
            _highPassEnabled.value = false; _lowPassEnabled.value = false; CommitChanges();
            // With the pass filters off, their slope dropdowns must be disabled on themselves, not
            // just through a parent.
            Require(!_highPassSlope.enabledSelf && !_lowPassSlope.enabledSelf, "Disabled pass filters must disable their slope controls.");
            // Turning the filters off must bring point 120 back to the unfiltered baseline.
            Require(Math.Abs(_result.Points[120].SplDb - baseline.SplDb) < .00001, "Disabling filters did not restore bypass response.");
            ApplyProjectForVerification(original);
            _highPassSlope.GetFirstAncestorOfType<Foldout>().value = false;
            _modelDrawer.Q<Foldout>("amplifier-controls").value = false;

            // Reached only after every check above; the file lists what the session covered.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "DSP-PASS.txt"),
                "1500 W per-woofer input, voltage range and power display; all 16 HP/LP slope combinations; "+
                "SPL/excursion/impedance/delay displays; Unity JSON save/load and legacy migration; undo/redo; bypass and control enabled states passed.");
        }

        void ConfigureZennoRo()
        {
            if (MobileExperience.Enabled) return;
            var skin = Resources.Load<StyleSheet>("ZennoRo");
            if (skin != null) _appRoot.styleSheets.Add(skin);
            _appRoot.AddToClassList("zennoro");
            var viewportCard = _appRoot.Q(null, "viewport-card");
            // The lambda reads _modelDrawer at click time, so it sees the drawer created on the
            // next line and toggles it by its resolved display.
            viewportCard.Q(null, "viewport-header").Insert(0, ActionButton("☰ Model", () =>
                _modelDrawer.style.display = _modelDrawer.resolvedStyle.display == DisplayStyle.Flex
                    ? DisplayStyle.None : DisplayStyle.Flex, "tool-button"));
            _modelDrawer = new ScrollView { name = "model-drawer" }; _modelDrawer.AddToClassList("model-drawer");
            _modelDrawer.style.display = DisplayStyle.None;
            viewportCard.Add(_modelDrawer);
            // The bracing foldout becomes the selection foldout and gets the brace editor at its
            // top.
            var cabinetPanel = _appRoot.Q<Foldout>("bracing-controls");
            _selectionFold = cabinetPanel;
            cabinetPanel.Insert(0, _braceEditor);
            _appRoot.Q<Foldout>("cabinet-radii-controls").Add(_edgeEditor);
            var cabinet = new Foldout { text = "Cabinet · advanced construction requires BASIC", value = true };
            _modelDrawer.Add(cabinet);
            // Children after the CABINET GEOMETRY label up to the ACOUSTIC LOAD label move into
            // the cabinet foldout. The header label is removed, the ACOUSTIC LOAD label stays, and
            // the ToArray snapshot is needed because children are reparented during the loop.
            var panel = _appRoot.Q<ScrollView>(null, "input-panel"); bool moveGeometry = false;
            foreach (var child in panel.contentContainer.Children().ToArray())
            {
                if (child is Label l && l.text == "CABINET GEOMETRY") { moveGeometry = true; child.RemoveFromHierarchy(); continue; }
                if (child is Label label && label.text == "ACOUSTIC LOAD") moveGeometry = false;
                if (moveGeometry) cabinet.Add(child);
            }
            var driver = new Foldout { text = "Driver appearance · BASIC", value = false };
            driver.Add(_driverPreset); driver.Add(_driverMountFace); driver.Add(_invertedDriver);
            // Hint labels are matched by text prefix, so changing their wording would leave them
            // in the input panel.
            foreach (var label in panel.contentContainer.Children().OfType<Label>()
                .Where(l => (l.text ?? "").StartsWith("Click a woofer") || (l.text ?? "").StartsWith("Design changes appearance")).ToArray())
                driver.Add(label);
            // Moves the first eight T/S fields, so the order of _tsFields decides which fields go
            // to the driver foldout.
            foreach (var field in _tsFields.Take(8)) driver.Add(field);
            _modelDrawer.Add(driver);
            foreach (var foldout in panel.Query<Foldout>().ToList())
            {
                // SetStudioAnalysis finds this foldout by the substring that survives this rename.
                if (foldout.text == "DSP filters") foldout.text = "DSP filters · PRO";
                if (foldout.text == "Driver and T/S parameters") foldout.text = "Driver and T/S parameters · FREE";
            }
            var tuning = new Foldout { text = "Ports & tuning · BASIC", value = false };
            tuning.Add(_tuningControls);
            _modelDrawer.Add(tuning);
            // The insights panel is removed here and later appended to the modal after Close,
            // Export CSV and Sheet cutting overview, which the inserts at 1 and 2 place in that
            // order.
            var insights = _appRoot.Q<ScrollView>(null, "insights-panel"); insights.RemoveFromHierarchy();
            _manufacturing = new VisualElement { name = "manufacturing-page" };
            _manufacturing.AddToClassList("zennoro-modal");
            _manufacturing.Add(ActionButton("Close", () => _manufacturing.style.display = DisplayStyle.None, "quiet-button"));
            insights.style.width = StyleKeyword.Auto; insights.style.flexGrow = 1f; _manufacturing.Insert(1,
                ActionButton("Export CSV", ExportResults, "quiet-button"));
            _manufacturing.Insert(2, ActionButton("Sheet cutting overview", ShowSheetOverview, "quiet-button"));
            _manufacturing.Add(insights); _appRoot.Add(_manufacturing);
            _manufacturing.style.display = DisplayStyle.None;
            _viewportNotice = new Label { name = "viewport-notice" };
            _viewportNotice.AddToClassList("viewport-notice"); _viewportNotice.style.display = DisplayStyle.None;
            viewportCard.Add(_viewportNotice);
            _designGuide = new Label("Design guidance");
            _designGuide.AddToClassList("design-guide");
            // Index 1 places the guidance label right after the results panel's first child;
            // clicking it opens the explanation below.
            _appRoot.Q(null, "results-panel").Insert(1, _designGuide);
            _designGuide.RegisterCallback<ClickEvent>(_ => ShowHelp("Design guidance",
                "The colour compares the largest simulated cone excursion across the displayed frequency range with the entered Xmax, " +
                "at the configured source voltage and DSP. It is not a volume recommendation or a guarantee of sound quality. " +
                "Check tuning, port flow, thermal limits and measured driver data in Engineering checks. Unknown data cannot be rated as safe."));
            ConfigureSectionHelp();
            // Every base-field label in the rebuilt tree opens help for its caption. The caption
            // is captured now, so later text changes are not reflected, and StopPropagation keeps
            // the click from reaching parent elements.
            foreach (var label in _appRoot.Query<Label>().ToList())
            {
                if (!label.ClassListContains("unity-base-field__label")) continue;
                var caption = label.text;
                label.tooltip = "Click for help";
                label.RegisterCallback<ClickEvent>(evt => { ShowHelp(caption, SettingHelp(caption)); evt.StopPropagation(); });
            }
            _cornerSummary.style.display = DisplayStyle.None;
            var hint = viewportCard.Q(null, "viewport-hint"); if (hint != null) hint.style.display = DisplayStyle.None;
            // The text is cleared because the icon is drawn through generateVisualContent instead.
            _viewportSizeButton.text = ""; _viewportSizeButton.style.width = 30;
            _viewportSizeButton.generateVisualContent += context =>
            {
                var painter = context.painter2D; painter.strokeColor = new Color(.65f, .85f, .95f); painter.lineWidth = 1.5f;
                var center = _viewportSizeButton.contentRect.center + new Vector2(0, 1);
                // Draws four corner brackets about a centre shifted 1 pixel down. For x = 1 and y
                // = 1 the stroke runs from centre+(2,6) to centre+(6,6) to centre+(6,2), an L
                // whose 4-pixel arms point inward.
                foreach (int x in new[] { -1, 1 }) foreach (int y in new[] { -1, 1 })
                {
                    var a = center + new Vector2(x * 6, y * 6);
                    painter.BeginPath(); painter.MoveTo(a - new Vector2(x * 4, 0)); painter.LineTo(a);
                    painter.LineTo(a - new Vector2(0, y * 4)); painter.Stroke();
                }
            };
        }
    }
}
