/*
 * Builds the design-comparison foldout, the concept-studio layout with its Prefab inputs, the
 * construction report export and a dropdown scroll adjustment for the demo component. A comparison
 * stores a serialized reference design in the project's ComparisonJson, and UpdateComparison
 * re-simulates it and hands its points to the SPL, impedance and excursion plots. Every Prefab
 * control edit goes through UpdatePrefab, which changes a JSON copy of the project and builds,
 * validates and simulates it before swapping it in, restoring the earlier JSON on any failure.
 * BindConceptInterface writes project state back into the controls without notifications, and
 * control callbacks ignore changes while _binding is set, so rebinding does not feed edits back
 * into the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Each button calls FlushPendingSettings before it reads or replaces the project, and
        /// follows its mutation inside Change with CommitChanges.
        /// </summary>
        private VisualElement BuildComparisonControls()
        {
            var panel = new Foldout { text = "Compare designs", value = false };
            panel.AddToClassList("comparison-controls");
            panel.Add(ActionButton("Capture current design as reference", () =>
            {
                FlushPendingSettings();
                // A reference can only be captured from a design that currently has a simulation
                // result; otherwise nothing is stored.
                if (_result == null) { RenderError("Calculate a valid design first."); return; }
                Change(() => _project.ComparisonJson = DesignComparison.Capture(_project));
                CommitChanges();
            }, "quiet-button"));
            _comparisonDrive = new Toggle("Use current voltage, source resistance and DSP") { value = true };
            _comparisonDrive.RegisterValueChangedCallback(evt => { if (!_binding) Change(() => _project.CompareAtCurrentDrive = evt.newValue); });
            panel.Add(_comparisonDrive);
            panel.Add(ActionButton("Use reference design", () =>
            {
                FlushPendingSettings();
                try
                {
                    // The restored design gets the current ComparisonJson and drive flag copied
                    // onto it, so the stored reference and the comparison mode survive switching
                    // to it. Any error from rebuilding the reference is shown and the project
                    // stays as it was.
                    var restored = DesignComparison.Reference(_project);
                    restored.ComparisonJson = _project.ComparisonJson;
                    restored.CompareAtCurrentDrive = _project.CompareAtCurrentDrive;
                    Change(() => _project = restored);
                    CommitChanges();
                    // The mobile name field is updated without notification, so it shows the
                    // restored name without firing its own change callback.
                    if (_mobileName != null) _mobileName.SetValueWithoutNotify(_project.ProjectName);
                }
                catch (Exception exception) { RenderError(exception.Message); }
            }, "quiet-button"));
            panel.Add(ActionButton("Clear reference", () =>
            {
                // A null reference makes UpdateComparison fall back to the capture hint and clear
                // the plot overlays.
                Change(() => _project.ComparisonJson = null);
                CommitChanges();
            }, "quiet-button"));
            _comparisonSummary = new Label("Capture a design, then change dimensions or tuning to compare.") { style = { whiteSpace = WhiteSpace.Normal } };
            panel.Add(_comparisonSummary);
            return panel;
        }

        /// <summary>
        /// Re-runs the reference simulation and refreshes the summary text and plot overlays; it
        /// returns early until BuildComparisonControls has created the summary label.
        /// </summary>
        private void UpdateComparison()
        {
            if (_comparisonSummary == null) return;
            _comparisonDrive.SetValueWithoutNotify(_project.CompareAtCurrentDrive);
            // Cleared first so a failed reference leaves no stale curves from an earlier
            // comparison.
            _comparisonResult = null;
            if (_result != null && !string.IsNullOrWhiteSpace(_project.ComparisonJson))
            {
                try
                {
                    // Access to the reference design is checked before it is simulated; a failure
                    // lands in the catch and is shown in the summary instead of the numbers.
                    ValidateProjectAccess(DesignComparison.Reference(_project));
                    _comparisonResult = DesignComparison.Simulate(_project);
                    var reference = DesignComparison.Reference(_project);
                    // Peak excursion is the largest ConeExcursionPeakMeter over all points,
                    // converted to millimetres, e.g. 0.0125 m gives "12.50"; the current design
                    // comes first, the reference second.
                    _comparisonSummary.text = "Solid cyan: current · Dashed orange: " + reference.ProjectName + "\n" +
                        (_project.CompareAtCurrentDrive
                            ? "Matched voltage, source resistance and DSP; driver/wiring remain specific to each design."
                            : "Each design uses its own saved voltage, resistance and DSP.") +
                        "\nNet volume: current " + _project.Enclosure.CalculateNetVolumeLiter().ToString("F2") +
                        " L / reference " + reference.Enclosure.CalculateNetVolumeLiter().ToString("F2") +
                        " L. Peak excursion: " + (_result.Points.Max(p => p.ConeExcursionPeakMeter) * 1000d).ToString("F2") + " / " +
                        (_comparisonResult.Points.Max(p => p.ConeExcursionPeakMeter) * 1000d).ToString("F2") + " mm. Reference is stored with this project.";
                }
                catch (Exception exception) { _comparisonSummary.text = "Reference unavailable: " + exception.Message; }
            }
            else _comparisonSummary.text = _result == null
                ? "Comparison unavailable until the current design is valid."
                : "Capture a design, then change dimensions or tuning to compare.";
            // The plots receive null whenever there is no comparison result.
            _splPlot.SetComparison(_comparisonResult?.Points);
            _impedancePlot.SetComparison(_comparisonResult?.Points);
            _excursionPlot.SetComparison(_comparisonResult?.Points);
        }

        /// <summary>
        /// Desktop only: the existing model drawer contents move into one container so Custom and
        /// Prefab inputs can be shown or hidden as groups, then the tabs, rail icons, Prefab
        /// controls, live status and footer are added before the first bind.
        /// </summary>
        private void InitializeConceptInterface()
        {
            if (MobileExperience.Enabled) return;
            _appRoot.AddToClassList("concept-studio");
            var conceptSheet = Resources.Load<StyleSheet>("ConceptStudio");
            if (conceptSheet != null) _appRoot.styleSheets.Add(conceptSheet);
            _customInputs = new VisualElement { name = "custom-design-inputs" };
            // ToArray takes a snapshot first, because adding a child to _customInputs removes it
            // from the drawer's container during the loop.
            foreach (var child in _modelDrawer.contentContainer.Children().ToArray()) _customInputs.Add(child);
            var tabs = new VisualElement { name = "design-mode-tabs" };
            _customTab = ActionButton("Custom", () => ChooseDesignMode(false), "concept-tab");
            _prefabTab = ActionButton("Prefab", () => ChooseDesignMode(true), "concept-tab");
            // The mode tabs are added but kept hidden.
            tabs.Add(_customTab); tabs.Add(_prefabTab); tabs.style.display = DisplayStyle.None; _modelDrawer.Add(tabs);
            foreach (var button in _studioRail.Query<Button>().ToList())
            {
                var marker = new ConceptRailIcon(button.text) { pickingMode = PickingMode.Ignore };
                button.Add(marker);
                button.AddToClassList("concept-rail-button");
            }
            _modelDrawer.Add(_customInputs);
            _prefabInputs = new VisualElement { name = "prefab-design-inputs" };
            _modelDrawer.Add(_prefabInputs);
            var heading = new VisualElement { name = "prefab-heading" };
            heading.Add(new Label("PREFAB"));
            heading.Add(new Label("BASIC / PRO") { name = "prefab-edition" });
            _prefabInputs.Add(heading);
            // The button index selects the size from the same 8/10/12 array, e.g. the second
            // button picks the 10-inch reference driver.
            AddPrefabChoices(_prefabInputs, "Driver Size", "size", new[] { "8″", "10″", "12″" }, i => UpdatePrefab(p => SelectPrefabReference(p, new[] { 8, 10, 12 }[i])));
            // Driver count is always one per series string; the second button gives two parallel
            // branches.
            AddPrefabChoices(_prefabInputs, "Driver Count", "count", new[] { "1", "2" }, i => UpdatePrefab(p =>
            {
                p.Wiring.SeriesDrivers = 1;
                p.Wiring.ParallelBranches = i + 1;
            }));
            AddPrefabChoices(_prefabInputs, "Enclosure Type", "enclosure", new[] { "Sealed", "Ported" }, i => UpdatePrefab(p => p.Enclosure.Kind = i == 0 ? "sealed" : "bass-reflex"));
            _prefabPorts = new VisualElement();
            _prefabInputs.Add(_prefabPorts);
            // Button order maps by index to the stored shape names, e.g. "Aero" stores "aero".
            AddPrefabChoices(_prefabPorts, "Port Type", "port", new[] { "Slotport", "Aero", "Round" }, i => UpdatePrefab(p => p.Enclosure.PortShape = new[] { "slot", "aero", "circular" }[i]));
            _prefabPosition = new DropdownField("Slot Layout", PrefabDesign.Positions.ToList(), 1) { name = "prefab-slot-position" };
            _prefabPorts.Add(_prefabPosition);
            _prefabPosition.RegisterValueChangedCallback(evt => { if (!_binding) UpdatePrefab(p => p.PrefabSlotPosition = evt.newValue); });
            _prefabMountFace = new DropdownField("Slot port · Mounting Face", MountFrame.Faces.ToList(), 0) { name = "prefab-slot-mount-face" };
            _prefabPorts.Add(_prefabMountFace);
            _prefabMountFace.RegisterValueChangedCallback(evt => { if (!_binding) UpdatePrefab(p => p.Enclosure.SlotMountFace = evt.newValue); });
            _prefabPorts.Add(new Label("Tune") { name = "prefab-tune-label" });
            var tuneRow = new VisualElement { name = "prefab-tune-row" };
            // The slider covers 20 to 60 Hz and its value is rounded to whole hertz, e.g. 31.6
            // becomes 32; the delayed number field stores its value unrounded once editing ends.
            _prefabTune = new Slider(20, 60, SliderDirection.Horizontal) { name = "prefab-tune-slider" };
            _prefabTuneNumber = new FloatField { name = "prefab-tune-number", isDelayed = true };
            tuneRow.Add(_prefabTune); tuneRow.Add(_prefabTuneNumber); tuneRow.Add(new Label("Hz")); _prefabPorts.Add(tuneRow);
            _prefabTune.RegisterValueChangedCallback(evt => { if (!_binding) UpdatePrefab(p => p.Enclosure.TuningHz = (float)Math.Round(evt.newValue)); });
            _prefabTuneNumber.RegisterValueChangedCallback(evt => { if (!_binding) UpdatePrefab(p => p.Enclosure.TuningHz = evt.newValue); });
            _prefabPorts.Add(new Label("Ports fold before cabinet depth increases.") { name = "prefab-tune-hint" });
            var reference = new Foldout { text = "Reference driver & displacement", value = false, name = "prefab-reference-details" };
            _prefabReference = new Label { style = { whiteSpace = WhiteSpace.Normal } };
            reference.Add(_prefabReference);
            _prefabDisplacement = new FloatField("Estimate · L / driver", 1000) { isDelayed = true };
            reference.Add(_prefabDisplacement);
            _prefabDisplacement.RegisterValueChangedCallback(evt => { if (!_binding) UpdatePrefab(p =>
            {
                // Throwing here makes UpdatePrefab roll back and show the message; NaN, infinities
                // and negative values are rejected.
                if (!float.IsFinite(evt.newValue) || evt.newValue < 0) throw new InvalidOperationException("Enter a non-negative displacement estimate.");
                p.Enclosure.DriverDisplacementLiter = evt.newValue;
                // The same estimate is written to the enclosure and to the driver's estimate
                // fields.
                p.Driver.HasCabinetDisplacementEstimate = true;
                p.Driver.CabinetDisplacementEstimateLiter = evt.newValue;
            }); });
            reference.Add(new Label("Size-based construction template. Response graphs use this reference driver's T/S data. Enter your best displacement estimate; use Custom for a different driver.") { style = { whiteSpace = WhiteSpace.Normal } });
            _prefabInputs.Add(reference);
            // The live status label is attached to the element carrying the viewport-card class.
            var viewport = _appRoot.Q(null, "viewport-card");
            _conceptStatus = new Label { name = "concept-live-status", pickingMode = PickingMode.Ignore };
            viewport.Add(_conceptStatus);
            var footer = new VisualElement { name = "concept-footer" };
            footer.Add(new Label("ZennoRo Studio  ·  " + StudioVersion)); footer.Add(new Label("Design. Simulate. Build.") { name = "concept-footer-tagline" });
            _appRoot.Add(footer);
            BindConceptInterface();
            InitializeDesignImprovements();
        }

        /// <summary>
        /// Adds a heading and a row of choice buttons and stores the buttons in _prefabChoices
        /// under the key, where BindConceptInterface later marks the selected one; reusing a key
        /// replaces the earlier list.
        /// </summary>
        private void AddPrefabChoices(VisualElement parent, string label, string key, string[] values, Action<int> choose)
        {
            parent.Add(new Label(label) { name = "prefab-label-" + key });
            var row = new VisualElement(); row.AddToClassList("prefab-choice-row");
            var buttons = new List<Button>();
            for (var i = 0; i < values.Length; i++)
            {
                // A per-iteration copy of the loop counter, so each button's closure passes its
                // own index instead of the counter's final value.
                var index = i;
                var button = ActionButton(values[i], () => choose(index), "prefab-choice");
                if (i == values.Length - 1) button.AddToClassList("last-choice");
                row.Add(button); buttons.Add(button);
            }
            _prefabChoices[key] = buttons; parent.Add(row);
        }

        /// <summary>
        /// Looks up the reference driver record whose id is built from the size, e.g. 10 gives
        /// "dayton-audio--umii10-22"; Single throws when no record or more than one matches, which
        /// UpdatePrefab turns into a rollback.
        /// </summary>
        private void SelectPrefabReference(SubwooferProjectFile p, int size)
        {
            var record = _databaseRecords.Single(x => x.driver_id == "dayton-audio--umii" + size + "-22");
            // Displacement and visual proportions are saved before ApplyTo so they can be put back
            // afterwards.
            var displacement = p.Enclosure.DriverDisplacementLiter;
            var model = p.Driver.VisualModel;
            var magnet = p.Driver.MagnetDiameterScale;
            var length = p.Driver.MagnetLengthScale;
            var spokeThickness = p.Driver.BasketSpokeThicknessScale;
            record.ApplyTo(p, 2, "series", record.overall_diameter_mm, record.cutout_diameter_mm, record.mounting_depth_mm, displacement);
            // A driver choice may change the exact specification, but not the
            // visual model, magnet proportions, basket spoke thickness, or the user's
            // confirmed displacement estimate.
            p.Driver.VisualModel = model; p.Driver.MagnetDiameterScale = magnet; p.Driver.MagnetLengthScale = length; p.Driver.BasketSpokeThicknessScale = spokeThickness;
            p.PrefabDriverSize = size;
            // The kept displacement is marked as the driver's cabinet estimate.
            p.Driver.HasCabinetDisplacementEstimate = true;
            p.Driver.CabinetDisplacementEstimateLiter = displacement;
        }

        /// <summary>
        /// Prefab mode resets tuning to 32 Hz and reapplies the reference driver for the stored
        /// size through the checked UpdatePrefab path; Custom mode only switches the mode flag and
        /// rebinds.
        /// </summary>
        private void ChooseDesignMode(bool prefab)
        {
            if (prefab) UpdatePrefab(p => { p.DesignMode = "Prefab"; p.Enclosure.TuningHz = 32; SelectPrefabReference(p, p.PrefabDriverSize); });
            else
            {
                Change(() => _project.DesignMode = "Custom");
                CommitChanges();
                BindConceptInterface();
            }
        }

        /// <summary>
        /// Applies one Prefab edit as a whole or not at all. The edit runs on a JSON copy, the mode
        /// and template flags are forced, the template is rebuilt, checked and simulated, and only
        /// then is the copy swapped in.
        /// </summary>
        private void UpdatePrefab(Action<SubwooferProjectFile> edit)
        {
            SubwooferProjectFile candidate;
            // Without the Basic edition, the edit is dropped before anything is touched.
            if (!RequireEdition(ZennoRoEdition.Basic)) return;
            FlushPendingSettings();
            // This snapshot is both the source of the working copy and the state restored on
            // failure.
            var before = _project.ToJson();
            try
            {
                candidate = SubwooferProjectFile.FromJson(before);
                edit(candidate); candidate.DesignMode = "Prefab"; candidate.PrefabTemplate = true;
                PrefabDesign.Build(candidate);
                ValidateProjectAccess(candidate);
                // A trial simulation of the candidate, so physics errors surface before the swap.
                _physics.Simulate(candidate.ToDto(384));
                Change(() => _project = candidate);
                // If _project is not the candidate after Change, the rebind steps below are
                // skipped.
                if (!ReferenceEquals(_project, candidate)) return;
                // The pending flag is cleared and any automatic design is cancelled before the
                // synchronous rebind and recalculation.
                _changePending = false;
                CancelAutoDesign();
                BindFromProject(); Recalculate(false);
                // A recalculation error is rethrown so the catch restores the previous design.
                if (_lastRecalculationError != null) throw new InvalidOperationException(_lastRecalculationError);
                _viewport.FitView();
            }
            catch (Exception exception)
            {
                // Rollback rebuilds the project from the snapshot, rebinds and recalculates before
                // the message is shown.
                _changePending = false; _project = SubwooferProjectFile.FromJson(before); BindFromProject(); Recalculate(false);
                NotifyViewport(exception.Message + " Previous design retained.");
            }
        }

        /// <summary>
        /// Pushes project state into the concept controls; the local helper marks only the button
        /// at the given index, so an index of -1 from IndexOf leaves a row with nothing selected.
        /// </summary>
        private void BindConceptInterface()
        {
            void Selected(string key, int index)
            { for (var i = 0; i < _prefabChoices[key].Count; i++) _prefabChoices[key][i].EnableInClassList("selected", i == index); }
            if (_customInputs == null) return;
            var prefab = false; // This interface is the Studio's Custom path.
            _appRoot.EnableInClassList("prefab-mode", prefab);
            _appRoot.Q<Label>(null, "viewport-hint").style.display = prefab ? DisplayStyle.None : DisplayStyle.Flex;
            _customInputs.style.display = prefab ? DisplayStyle.None : DisplayStyle.Flex;
            _prefabInputs.style.display = prefab ? DisplayStyle.Flex : DisplayStyle.None;
            _customTab.EnableInClassList("selected", !prefab); _prefabTab.EnableInClassList("selected", prefab);
            // The count row index is DriverCount minus one, e.g. two drivers select the "2"
            // button.
            Selected("size", Array.IndexOf(new[] { 8, 10, 12 }, _project.PrefabDriverSize)); Selected("count", _project.DriverCount - 1);
            Selected("enclosure", _project.Enclosure.Kind == "sealed" ? 0 : 1);
            Selected("port", Array.IndexOf(new[] { "slot", "aero", "circular" }, _project.Enclosure.PortShape));
            // Port controls are hidden for sealed boxes, and the slot layout and mounting face
            // only show for slot ports.
            _prefabPorts.style.display = _project.Enclosure.Kind == "sealed" ? DisplayStyle.None : DisplayStyle.Flex;
            _prefabPosition.style.display = _project.Enclosure.PortShape == "slot" ? DisplayStyle.Flex : DisplayStyle.None;
            _prefabPosition.SetValueWithoutNotify(_project.PrefabSlotPosition);
            _prefabMountFace.style.display = _project.Enclosure.PortShape == "slot" ? DisplayStyle.Flex : DisplayStyle.None;
            _prefabMountFace.SetValueWithoutNotify(_project.Enclosure.SlotMountFace);
            _prefabTune.SetValueWithoutNotify(_project.Enclosure.TuningHz); _prefabTuneNumber.SetValueWithoutNotify(_project.Enclosure.TuningHz);
            _prefabDisplacement.SetValueWithoutNotify(_project.Enclosure.DriverDisplacementLiter);
            // Displacement reads "confirmed" when ConfirmedCabinetDisplacementLiter is positive,
            // otherwise "user estimate", and the value prints with up to two decimals, e.g. 1.5
            // gives "1.5 L / driver".
            _prefabReference.text = _project.Driver.Manufacturer + " " + _project.Driver.Model + "\nDisplacement: " + (_project.Driver.ConfirmedCabinetDisplacementLiter > 0 ? "confirmed" : "user estimate") + ", " + _project.Enclosure.DriverDisplacementLiter.ToString("0.##") + " L / driver.";
            var label = _appRoot.Q<Label>("studio-model-label", null); if (label != null) label.text = prefab ? "PREFAB PREVIEW" : "MODEL VIEW";
            // Tuning appears only for ported boxes, e.g. "2 × 12″ · Aero · 32 Hz", while a sealed
            // box reads "1 × 10″ · Sealed".
            _conceptStatus.text = "●  Live preview   |   " + _project.DriverCount + " × " + _project.PrefabDriverSize + "″  ·  " + (_project.Enclosure.Kind == "sealed" ? "Sealed" : (_project.Enclosure.PortShape == "slot" ? "Slotport · " + _project.PrefabSlotPosition : _project.Enclosure.PortShape == "aero" ? "Aero" : "Round") + "  ·  " + _project.Enclosure.TuningHz.ToString("0.#") + " Hz");
            _conceptStatus.style.display = prefab ? DisplayStyle.Flex : DisplayStyle.None;
            if (_autoToolbar != null && prefab) _autoToolbar.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Needs the Pro edition and a valid result. It writes an HTML report next to the project
        /// path and one SVG per cut sheet, and any failure is reported through RenderError.
        /// </summary>
        private void ExportConstructionReport()
        {
            if (!RequireEdition(ZennoRoEdition.Pro)) return;
            FlushPendingSettings();
            try
            {
                if (_result == null) throw new InvalidOperationException("Calculate a valid design before exporting.");
                // The report title uses the active project's file name without extension, or null
                // when there is no active path.
                var report = ConstructionReport.Create(_project, string.IsNullOrWhiteSpace(_activeProjectPath) ? null : Path.GetFileNameWithoutExtension(_activeProjectPath));
                var path = MobileExperience.Enabled ? _activeProjectPath : _filePath.value;
                if (string.IsNullOrWhiteSpace(path)) path = ProjectStorage.DefaultPath;
                // The last extension is replaced, e.g. box.json becomes box.construction.html.
                var output = Path.ChangeExtension(Path.GetFullPath(path), "construction.html");
                Directory.CreateDirectory(Path.GetDirectoryName(output));
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(output, report, new System.Text.UTF8Encoding(false));
                var plan = SheetCutPlan.Create(_project.Enclosure);
                // ChangeExtension replaces ".html", so sheets are named
                // box.construction.sheet-1.svg, sheet-2 and so on, numbered from one.
                for (var i = 0; i < plan.Sheets.Count; i++) File.WriteAllText(Path.ChangeExtension(output, "sheet-" + (i + 1) + ".svg"), SheetCutPlan.Svg(plan.Sheets[i], i + 1), new System.Text.UTF8Encoding(false));
                // The report is opened in the browser on desktop only.
                if (!MobileExperience.Enabled) Application.OpenURL(new Uri(output).AbsoluteUri);
                _projectPath.text = "Construction report: " + output;
                if (_mobileMessage != null) _mobileMessage.text = "Report saved in app storage: " + Path.GetFileName(output) + ". External sharing is not available yet.";
                else NotifyViewport("Construction report saved: " + output + ". Open in a browser to print.");
            }
            catch (Exception exception) { RenderError("Report export failed: " + exception.Message); }
        }

        /// <summary>
        /// Makes every ScrollView that has an ancestor with a class containing "dropdown" scroll
        /// vertically only, with full-width content and wrapping option labels; it does nothing
        /// until the root is attached to a panel.
        /// </summary>
        private void RemoveDropdownHorizontalScroll()
        {
            var root = _appRoot.panel?.visualTree;
            if (root == null) return;
            foreach (var scroll in root.Query<ScrollView>().ToList())
            {
                var insideDropdown = false;
                for (var parent = scroll.parent; parent != null; parent = parent.parent) if (parent.GetClasses().Any(c => c.Contains("dropdown"))) insideDropdown = true;
                if (!insideDropdown) continue;
                scroll.mode = ScrollViewMode.Vertical;
                scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
                // Full content width plus wrapping labels with zero minimum width lets long
                // options wrap instead of needing horizontal scrolling.
                scroll.contentContainer.style.width = new Length(100, LengthUnit.Percent);
                foreach (var option in scroll.Query<Label>().ToList())
                {
                    option.style.whiteSpace = WhiteSpace.Normal;
                    option.style.minWidth = 0;
                }
            }
        }
    }
}
