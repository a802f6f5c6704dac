/*
 * Runs an in-app acceptance pass as a coroutine and parses the driver catalogue from CSV text. The
 * verification checks the inspector layout, amplifier power arithmetic, screen-space ambient
 * occlusion, dual-opposed driver handling, rod brace rotation, a bent centre slot and each driver
 * appearance preset, and saves screenshots and pass notes into the given directory. Between steps
 * it yields frames so that layout, scrolling and rendering can settle. The parser is a small
 * quote-aware state machine that turns rows into records by looking up cells through a header-name
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Each stage builds or changes the live project, hands every condition and its failure
        /// message to Require, and yields frames before any bounds are read or any capture is
        /// taken. PASS files are written only after the stages before them.
        /// </summary>
        private IEnumerator RunRevisionVerification(RenderTexture target, string directory)
        {
            // Sections are located as the nearest Foldout above a known control, so moving that
            // control to another section changes which foldout is used.
            var enclosureSection = _width.GetFirstAncestorOfType<Foldout>();
            var driverSection = _databaseDriver.GetFirstAncestorOfType<Foldout>();
            var presetSection = _driverPreset.GetFirstAncestorOfType<Foldout>();
            var sectionNames = new[] { "Acoustic Load", "Driver & T/S parameters", "Driver count & wiring", "Cabinet & construction", "Ports & Tuning", "Amplifier", "DSP filters - PRO", "Driver Appearance - PRO", "Project" };
            // SequenceEqual compares the titles of the drawer's direct Foldout children with the
            // list in order, so an extra, missing or reordered top-level section fails.
            Require(_modelDrawer.contentContainer.Children().OfType<Foldout>().Select(f => f.text).SequenceEqual(sectionNames), "Inspector section order differs from requested order.");
            Require(enclosureSection.Contains(_units), "Units must be inside cabinet controls.");
            var acousticSection = _modelDrawer.Q<Foldout>("acoustic-load-controls");
            Require(acousticSection.Contains(_enclosureKind) && acousticSection.Contains(_sealedControls), "Acoustic load controls are missing.");
            Require(driverSection.text == sectionNames[1] && driverSection.Contains(_databaseManufacturer), "Driver catalogue must be inside T/S controls.");
            // Query searches all descendants, so a nested database foldout also counts.
            Require(!_modelDrawer.Query<Foldout>().ToList().Any(f => f.text == "Woofer Database"), "Separate database section remains.");
            // Every button next to the account status must be the CSV export; with no buttons at
            // all, All is true.
            Require(_accountStatus.parent.Query<Button>().ToList().All(b => b.text == "Export CSV"), "Duplicate footer actions remain.");
            var check = SubwooferProjectFile.CreateDefault();
            // A dual-coil driver on one driver and one branch, with no source resistance, gives
            // the baseline load for the power checks below.
            check.Driver.ReOhm = 4; check.Driver.CoilCount = 2; check.Driver.CoilConnection = "series"; check.Wiring.SeriesDrivers = 1; check.Wiring.ParallelBranches = 1; check.Amplifier.VoltageRms = 40; check.Amplifier.SourceResistanceOhm = 0;
            // Power goes with voltage squared over load: 40² / 4 = 400 W, and at 20 V, 20² / 4 =
            // 100 W.
            Require(Math.Abs(SourcePowerWatts(check, out _) - 400) < 0.001, "40 V RMS into 4 ohm must give 400 W.");
            check.Amplifier.VoltageRms = 20;
            Require(Math.Abs(SourcePowerWatts(check, out _) - 100) < 0.001, "Halving voltage must quarter the power.");
            check.Driver.CoilConnection = "parallel";
            Require(Math.Abs(SourcePowerWatts(check, out _) - 400) < 0.001, "Parallel coils must change the power estimate.");
            check.Wiring.ParallelBranches = 2;
            Require(Math.Abs(SourcePowerWatts(check, out _) - 800) < 0.001, "Parallel drivers must change the power estimate.");
            check.Wiring.SeriesDrivers = 2; check.Amplifier.SourceResistanceOhm = 1;
            Require(Math.Abs(SourcePowerWatts(check, out _) - 100) < 0.001, "Source resistance must reduce delivered power.");
            var projectTools = _modelDrawer.Q<Foldout>("studio-project-tools");
            Require(projectTools.Contains(_undoProject) && projectTools.Contains(_projectName), "Project tools must remain available in the inspector.");
            // The project tools are expanded and scrolled into view, then two frames pass so that
            // worldBound reflects the new layout.
            projectTools.value = true;
            _modelDrawer.ScrollTo(projectTools);
            yield return null;
            yield return null;
            // Only the horizontal extent is checked, so the undo button must lie within the
            // drawer's left and right edges.
            Require(_undoProject.worldBound.xMin >= _modelDrawer.worldBound.xMin && _undoProject.worldBound.xMax <= _modelDrawer.worldBound.xMax, "Project actions must fit inside the inspector.");
            StudioAcceptance.Capture(target, directory, "project-tools");
            projectTools.value = false;
            var amplifierControls = _modelDrawer.Q<Foldout>("amplifier-controls");
            amplifierControls.value = true;
            // The voltage is saved so it can be put back after the displayed value has been
            // checked.
            float originalVoltage = _project.Amplifier.VoltageRms;
            _voltage.value = 20; CommitChanges();
            // The label must contain the computed power formatted to one decimal, for example 100
            // formatted as "100.0".
            Require(_sourcePower.text.Contains(SourcePowerWatts(_project, out _).ToString("F1")), "Displayed watts must follow the voltage control.");
            _modelDrawer.ScrollTo(amplifierControls);
            yield return null; yield return null;
            StudioAcceptance.Capture(target, directory, "amplifier-power");
            _voltage.value = originalVoltage; CommitChanges(); amplifierControls.value = false; _modelDrawer.scrollOffset = Vector2.zero;
            yield return null;

            var sealedDesign = SubwooferProjectFile.CreateDefault();
            sealedDesign.Enclosure.Kind = "sealed"; sealedDesign.Enclosure.ExternalDepthCentimeter = 65f;
            // A fixed sealed cabinet gives both SSAO captures the same scene.
            ApplyProjectForVerification(sealedDesign);
            yield return null;
            yield return null;
            // With animation off, turning SSAO off and on is the only change between the two
            // captures.
            _viewport.SetAnimationEnabled(false);
            var ssaoData = Resources.Load<UniversalRendererData>("DesktopRenderer");
            // Single requires exactly one SSAO feature in the renderer data, else LINQ throws.
            var ssao = ssaoData.rendererFeatures
                .OfType<ScreenSpaceAmbientOcclusion>()
                .Single();
            Require(ssao.isActive, "SSAO must be enabled by default.");
            ssao.SetActive(false);
            yield return null;
            yield return null;
            var ssaoOff = CaptureVerificationPixels("ssao-off", directory);
            ssao.SetActive(true);
            yield return null;
            yield return null;
            var ssaoOn = CaptureVerificationPixels("ssao-on", directory);
            int changed = 0;
            // Pixels are paired by index, and a pixel counts as changed when its summed absolute
            // RGB difference is over 3.
            for (int i = 0; i < ssaoOn.Length; i++)
                if (Math.Abs(ssaoOn[i].r - ssaoOff[i].r) + Math.Abs(ssaoOn[i].g - ssaoOff[i].g) + Math.Abs(ssaoOn[i].b - ssaoOff[i].b) > 3) changed++;
            // With integer division, more than one pixel in a thousand must change; a 1920×1080
            // capture (2,073,600 pixels) needs at least 2,074.
            Require(changed > ssaoOn.Length / 1000, "SSAO must produce a measurable contact shadow.");
            File.WriteAllText(Path.Combine(directory, "SSAO-PASS.txt"), changed + " pixels changed by more than 3 summed RGB levels with SSAO enabled.");

            // Rear selection must not clone its mounting face into the front woofer.
            _dualOpposed.value = true; CommitChanges();
            // Selecting index 1 and rebinding the face control is what could write the front face
            // onto the rear driver.
            _project.SelectedDriver = 1; BindMountFace();
            Require(_project.DriverPlacements[1].Face == "Back", "Selecting rear woofer corrupted its mounting face.");
            _dualOpposed.value = false; CommitChanges();
            // Turning dual-opposed off must remove the rear driver from the project and the
            // viewport and move the selection back to driver 0.
            Require(_project.DriverCount == 1 && _viewport.VisibleDriverCount == 1 && _project.SelectedDriver == 0, "Disabling dual opposed left the rear driver.");
            _dualOpposed.value = true; CommitChanges(); _project.SelectedDriver = 1; BindMountFace();
            // With the rear driver selected again, a change of enclosure type must clear
            // dual-opposed too.
            _enclosureKind.value = "Bass-reflex"; CommitChanges();
            Require(!_project.Enclosure.DualOpposed && _project.DriverCount == 1 && _viewport.VisibleDriverCount == 1, "Changing enclosure type left the rear driver.");
            Require(_lastRecalculationError == null, "Enclosure change raised: " + _lastRecalculationError);
            var noBrace = SubwooferProjectFile.CreateDefault();
            noBrace.Enclosure.Kind = "sealed"; noBrace.Enclosure.ExternalDepthCentimeter = 65f;
            // A fresh sealed cabinet with one added rod, selected at index 0, gives a known
            // starting axis.
            ApplyProjectForVerification(noBrace); AddRodBrace(); SelectBraceForVerification(0);
            Require(BraceGeometry.Axis(_project.Enclosure, 0) == 0, "Initial rod must be horizontal for this fixture.");
            RotateBraceForVerification();
            Require(BraceGeometry.Axis(_project.Enclosure, 0) == 1, "Rotate must turn horizontal rod vertical.");
            // Rod position is no longer edited through left/right or front/back fields, so none
            // may remain.
            Require(!_rodControls.Query<FloatField>().ToList().Any(f => f.label.StartsWith("Left / right") || f.label.StartsWith("Front / back")), "Retired rod position fields remain present.");
            _viewport.SetView(25f, 55f); _viewport.FitView();
            yield return null;
            yield return null;
            _viewport.RenderForVerification();
            yield return null;
            StudioAcceptance.Capture(target, directory, "revision-vertical-rod");
            RotateBraceForVerification();
            // Two rotations bring the rod back to axis 0, so in this fixture rotation swaps
            // between the two axes.
            Require(BraceGeometry.Axis(_project.Enclosure, 0) == 0, "Second rotation must restore horizontal rod.");

            var center = SubwooferProjectFile.CreateDefault();
            var ce = center.Enclosure;
            ce.ExternalWidthCentimeter = 110f; ce.ExternalHeightCentimeter = 65f; ce.ExternalDepthCentimeter = 50f;
            ce.SlotLayout = "center"; ce.SlotWidthCentimeter = 8f; ce.TuningHz = 24f; ce.BraceCount = 0;
            // Arrange must place the slot in this wide, shallow cabinet; its error text becomes
            // the failure message.
            Require(PlacementRules.Arrange(center, out string centerErr), centerErr);
            // A physical port length past the bend point means the 24 Hz slot has to fold, so the
            // render shows a bent slot.
            Require(ce.CalculatePortPhysicalLengthMeter() > SharedSlotGeometry.BendZ(ce), "Center fixture must actually bend.");
            ApplyProjectForVerification(center);
            _viewport.SetView(0f, 80f); _viewport.FitView();
            yield return null;
            yield return null;
            _viewport.RenderForVerification();
            yield return null;
            StudioAcceptance.Capture(target, directory, "revision-center-slot");

            // Each preset gets a new sealed project without braces and with the top panel shown;
            // captures are named by DesignIds at the same index.
            for (int i = 0; i < DriverPresets.DesignNames.Length; i++)
            {
                var v = SubwooferProjectFile.CreateDefault();
                v.Enclosure.Kind = "sealed"; v.Enclosure.BraceCount = 0; v.HideTopPanel = false;
                DriverPresets.ApplyDesign(v.Driver, i);
                ApplyProjectForVerification(v);
                // The driver and preset foldouts are opened and scrolled into view so that each
                // capture also shows the preset controls.
                driverSection.value = true; presetSection.value = true;
                _modelDrawer.ScrollTo(driverSection);
                _viewport.SetView(20f, 18f); _viewport.FitView();
                yield return null;
                yield return null;
                _viewport.RenderForVerification();
                yield return null;
                StudioAcceptance.Capture(target, directory, "revision-dayton-" + DriverPresets.DesignIds[i]);
            }
            File.WriteAllText(Path.Combine(directory, "REVISION-PASS.txt"),
                "Inspector order, integrated catalogue, footer actions, dual-opposed disable/type change after rear selection, horizontal/vertical rod rotation, hidden X/Y fields, bent center slot and Dayton appearance renders passed.");
        }

        /// <summary>
        /// As an iterator, nothing is parsed until the result is first enumerated.
        /// </summary>
        private static IEnumerable<DriverDatabaseRecord> ParseDriverDatabase(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var f = new StringBuilder();
            bool inside = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // Inside quotes, a doubled quote becomes one literal quote; any other quote opens
                // or closes the quoted field.
                if (c == '"') { if (inside && i + 1 < text.Length && text[i + 1] == '"') { f.Append('"'); i++; } else inside = !inside; }
                else if (c == ',' && !inside) { row.Add(f.ToString()); f.Clear(); }
                else if ((c == '\n' || c == '\r') && !inside)
                {
                    // CRLF is taken as one line end, so Windows line breaks do not make empty
                    // rows; breaks inside quotes stay in the field.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(f.ToString()); f.Clear();
                    // Rows whose cells are all empty, such as blank lines, are dropped.
                    if (row.Any(x => x.Length > 0)) rows.Add(row);
                    row = new List<string>();
                }
                else f.Append(c);
            }
            // Keeps a last row with no trailing newline: for "a,b" at the end, "a" is already in
            // the row and "b" is still in the buffer.
            if (f.Length > 0 || row.Count > 0) { row.Add(f.ToString()); rows.Add(row); }
            // A header and at least one data row are needed; otherwise nothing is returned.
            if (rows.Count < 2) yield break;
            // Header names map to column positions without trimming; a repeated name makes
            // ToDictionary throw.
            var header = rows[0].Select((name, index) => new { name, index }).ToDictionary(x => x.name, x => x.index);
            foreach (var values in rows.Skip(1))
            {
                yield return new DriverDatabaseRecord {
                    driver_id = Cell("driver_id"), manufacturer = Cell("manufacturer"), model = Cell("model"), sku = Cell("sku"),
                    measurement_wiring = Cell("measurement_wiring"), source_url = Cell("source_url"), source_grade = Cell("source_grade"), source_application = Cell("source_application"), raw_notes = Cell("raw_notes"), license_note = Cell("license_note"), validation_flags = Cell("validation_flags"),
                    pe_w = Num("pe_w"), aes_w = Num("aes_w"), continuous_w = Num("continuous_w"), confirmed_rms_w = (float)(Num("confirmed_rms_w") ?? 0), power_source_url = Cell("power_source_url"),
                    nominal_size_mm = Num("nominal_size_mm"), voice_coil_count = (float)(Num("voice_coil_count") ?? 0), coil_impedance_ohm = (float)(Num("coil_impedance_ohm") ?? 0), fs_hz = (float)(Num("fs_hz") ?? 0), qms = Num("qms"), qes = Num("qes"), qts = Num("qts"), vas_l = Num("vas_l"), re_ohm = Num("re_ohm"), le_mh = Num("le_mh"), bl_tm = Num("bl_tm"), mms_g = Num("mms_g"), cms_mm_per_n = Num("cms_mm_per_n"), rms_ns_per_m = Num("rms_ns_per_m"), sd_cm2 = Num("sd_cm2"), xmax_mm_one_way = Num("xmax_mm_one_way"), overall_diameter_mm = (float)(Num("overall_diameter_mm") ?? 0), cutout_diameter_mm = (float)(Num("cutout_diameter_mm") ?? 0), mounting_depth_mm = (float)(Num("mounting_depth_mm") ?? 0), driver_displacement_l = (float)(Num("driver_displacement_l") ?? 0)
                };
                // A missing column or a short row reads as an empty string; present cells are
                // trimmed.
                string Cell(string name) => header.TryGetValue(name, out int index) && index < values.Count ? values[index].Trim() : "";
                // Parsing uses the invariant culture so that decimal points in the file read the
                // same on comma-decimal locales. Empty or unparsable cells become null, not zero;
                // the float fields store them as zero.
                double? Num(string name) => double.TryParse(Cell(name), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : (double?)null;
            }
        }
    }
}
