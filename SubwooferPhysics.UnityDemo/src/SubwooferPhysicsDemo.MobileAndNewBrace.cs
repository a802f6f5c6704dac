/*
 * Adapts the demo's UI Toolkit layout to phones and tablets and runs the in-app workflow for
 * previewing and placing a new brace. InitializeMobile moves existing panels into a foldout, a
 * results scroll view and a projects page, and adds a bottom navigation bar whose buttons call
 * ShowMobilePage. Update commits deferred edits, saves recovery data every 30 seconds, and on
 * mobile re-applies layout and safe-area padding. The brace workflow edits a JSON copy of the
 * project, never the project itself, and validates it with PlacementRules. AddNewBraceControls
 * must run before StartNewBrace, because the preview reads the fields it creates.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        /// <summary>
        /// Reparents existing elements found by class name. The command-line flags resize a desktop
        /// window to phone or tablet dimensions, and if both flags are given the tablet size wins
        /// because it is applied second.
        /// </summary>
        private void InitializeMobile()
        {
            string[] args = Environment.GetCommandLineArgs();
            if (args.Contains("-mobilePhone")) { Screen.SetResolution(390, 844, FullScreenMode.Windowed); }
            if (args.Contains("-mobileTablet")) { Screen.SetResolution(1280, 800, FullScreenMode.Windowed); }
            _appRoot.AddToClassList("mobile");
            _viewportSizeButton.text = "Full view";
            _appRoot.Q(null, "header").style.display = DisplayStyle.None;
            // Inserting at indexes 0 and 1 puts the title and the touch hint above every other
            // child of the root.
            _appRoot.Insert(0, new Label("ZENNORO · Mobile preview") { name = "mobile-title" });
            _mobileMessage = new Label("One finger: drag/orbit · two fingers: zoom/pan") { name = "mobile-message" };
            _appRoot.Insert(1, _mobileMessage);
            var viewButtons = new Foldout { text = "Camera and views", value = false };
            // Missing camera groups are skipped, so the foldout may end up holding only the
            // animation toggle.
            foreach (string name in new[] { "camera-views", "camera-controls" })
            {
                VisualElement controls = _appRoot.Q(null, name);
                if (controls != null) { viewButtons.Add(controls); }
            }
            viewButtons.Add(ActionButton("Toggle cone animation", ToggleAnimation, "tool-button"));
            _appRoot.Q(null, "viewport-card").Insert(1, viewButtons);
            VisualElement resultsPanel = _appRoot.Q(null, "results-panel");
            _mobileAnalysis = new ScrollView();
            _mobileAnalysis.AddToClassList("mobile-analysis");
            // Adding these sections to the scroll view moves them out of their old parents, so
            // they are visible only when the Results page shows the scroll view.
            foreach (string name in new[] { "metric-row", "analysis-strip", "graph-row", "comparison-controls" })
            {
                _mobileAnalysis.Add(resultsPanel.Q(null, name));
            }
            resultsPanel.Add(_mobileAnalysis);
            _mobileFiles = new ScrollView();
            _mobileFiles.AddToClassList("mobile-files");
            _mobileFiles.Add(new Label("PROJECTS ON THIS DEVICE"));
            _mobileName = new TextField("Project name") { value = _project.ProjectName };
            _mobileFiles.Add(_mobileName);
            // Each edit to the field updates the project name through Change.
            _mobileName.RegisterValueChangedCallback(evt => Change(() => _project.ProjectName = evt.newValue));
            _mobileFiles.Add(ActionButton("Save project", () =>
            {
                try
                {
                    // Names are trimmed and must be 1–80 characters with no invalid file-name
                    // characters or slashes, so "Bass/Box" is rejected. The thrown message is
                    // caught below and shown in the mobile message label.
                    string name = _mobileName.value.Trim();
                    char[] invalid = Path.GetInvalidFileNameChars();
                    if (string.IsNullOrWhiteSpace(name) || name.Length > 80 || name.IndexOfAny(invalid) >= 0 || name.Contains("/") || name.Contains("\\")) { throw new InvalidOperationException("Enter a project name of 1–80 characters without path characters."); }
                    Change(() => _project.ProjectName = name);
                    // The file is saved as the name plus ".json" inside MobileFolder, and the list
                    // is rebuilt only when SaveCurrentProject reports success.
                    if (SaveCurrentProject(Path.Combine(MobileFolder, name + ".json"))) { RefreshMobileLibrary(); }
                }
                catch (Exception exception) { _mobileMessage.text = exception.Message; }
            }, "primary-button"));
            _mobileFiles.Add(ActionButton("New design", ResetProject, "quiet-button"));
            _mobileFiles.Add(new Label("Local preview: projects stay in the app. Uninstalling the app removes this storage. Android sharing/import is not available yet.")
            { style = { whiteSpace = WhiteSpace.Normal } });
            _mobileLibrary = new VisualElement();
            _mobileFiles.Add(_mobileLibrary);
            _appRoot.Q(null, "workspace").Add(_mobileFiles);
            _mobileNav = new VisualElement { name = "mobile-nav" };
            // Each button's text equals its page key, which ShowMobilePage compares to mark the
            // active button. Each closure captures its own key.
            foreach (string key in new[] { "3D", "Settings", "Results", "Checks", "Projects" })
            {
                _mobileNav.Add(ActionButton(key, () => ShowMobilePage(key), "quiet-button"));
            }
            _appRoot.Add(_mobileNav);
            // V-sync is turned off so the 30 fps cap is not overridden by the display refresh
            // rate.
            Application.targetFrameRate = 30;
            QualitySettings.vSyncCount = 0;
            // UpdateMobileLayout already re-applies the stored page, and the final call then opens
            // the 3D page.
            RefreshMobileLibrary();
            UpdateMobileLayout();
            ShowMobilePage("3D");
        }
        /// <summary>
        /// Rebuilds the project list from scratch. The folder is created first so the file listing
        /// works on first launch. Each button captures its own path and opens the file through
        /// RequestProjectSwitch, then returns to the 3D page.
        /// </summary>
        private void RefreshMobileLibrary()
        {
            _mobileLibrary.Clear();
            Directory.CreateDirectory(MobileFolder);
            foreach (string path in Directory.GetFiles(MobileFolder, "*.json").OrderBy(f => f))
                _mobileLibrary.Add(ActionButton("Open · " + Path.GetFileNameWithoutExtension(path), () => RequestProjectSwitch(() => { LoadProjectAt(path, false); ShowMobilePage("3D"); }), "quiet-button"));
        }
        /// <summary>
        /// The page is stored even before the nav exists, so a later UpdateMobileLayout can
        /// re-apply it. Pages map to panels: 3D shows the viewport and the results panel, plus
        /// inputs on tablets. Results shows the results panel with its analysis scroll view,
        /// Settings shows inputs, Checks shows insights, and Projects shows the file list. An
        /// unknown name hides all of them.
        /// </summary>
        public void ShowMobilePage(string page)
        {
            _mobilePage = page;
            if (_mobileNav == null) { return; }
            bool tablet = _appRoot.ClassListContains("tablet");
            _appRoot.Q(null, "input-panel").style.display = page == "Settings" || (tablet && page == "3D") ? DisplayStyle.Flex : DisplayStyle.None;
            _appRoot.Q(null, "results-panel").style.display = page == "3D" || page == "Results" ? DisplayStyle.Flex : DisplayStyle.None;
            _appRoot.Q(null, "insights-panel").style.display = page == "Checks" ? DisplayStyle.Flex : DisplayStyle.None;
            _mobileFiles.style.display = page == "Projects" ? DisplayStyle.Flex : DisplayStyle.None;
            _appRoot.Q(null, "viewport-card").style.display = page == "3D" ? DisplayStyle.Flex : DisplayStyle.None;
            _mobileAnalysis.style.display = page == "Results" ? DisplayStyle.Flex : DisplayStyle.None;
            foreach (Button button in _mobileNav.Query<Button>().ToList()) { button.EnableInClassList("active-tool", button.text == page); }
        }
        /// <summary>
        /// The first part runs on every platform. A pending change is committed only once its due
        /// time has passed and no slider drag is active. Recovery data is saved every 30 seconds of
        /// real time while the history has a current entry.
        /// </summary>
        private void Update()
        {
            RevealModelSelection();
            if (_changePending && !_sliderDragActive && Time.realtimeSinceStartup >= _changeDue) { CommitChanges(); }
            if (_history.Current != null && Time.realtimeSinceStartup >= _nextRecovery)
            {
                _nextRecovery = Time.realtimeSinceStartup + 30;
                SaveRecovery();
            }
            if (!MobileExperience.Enabled) { return; }
            // While a capture is prepared, the capture's own layout must not be replaced by one
            // based on the screen size.
            if (_mobileCapture != null) { return; }
            if (_mobileWidth != Screen.width || _mobileHeight != Screen.height) { UpdateMobileLayout(); }
            // Safe-area pixels are converted to logical units. Screen coordinates start at the
            // bottom, so top padding is height minus yMax: a height of 2532, yMax of 2400 and
            // scale of 3 give 44.
            Rect safe = Screen.safeArea;
            float scale = _panelSettings.scale;
            _appRoot.style.paddingLeft = safe.xMin / scale;
            _appRoot.style.paddingRight = (Screen.width - safe.xMax) / scale;
            _appRoot.style.paddingTop = (Screen.height - safe.yMax) / scale;
            _appRoot.style.paddingBottom = safe.yMin / scale;
        }
        /// <summary>
        /// Caches the screen size that Update compares against. The scale is dpi/160 clamped to
        /// 1–4, and a dpi of 0 is treated as 160, giving scale 1. A dpi of 460 gives 2.875, so a
        /// 1170-pixel-wide screen is about 407 logical pixels, below the 840 tablet threshold.
        /// </summary>
        private void UpdateMobileLayout()
        {
            _mobileWidth = Screen.width;
            _mobileHeight = Screen.height;
            _panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panelSettings.scale = Application.isMobilePlatform ? Mathf.Clamp((Screen.dpi > 0 ? Screen.dpi : 160f) / 160f, 1f, 4f) : 1f;
            _appRoot.EnableInClassList("tablet", Screen.width / _panelSettings.scale >= 840);
            _appRoot.EnableInClassList("compact-height", Screen.height / _panelSettings.scale < 500);
            ShowMobilePage(_mobilePage);
        }

        /// <summary>
        /// Renders the panel into a new 24-bit-depth render texture at scale 1, so the tablet and
        /// compact-height thresholds compare raw texture pixels. Setting _mobileCapture also stops
        /// Update from re-laying out the panel for the screen.
        /// </summary>
        public RenderTexture PrepareMobileCapture(int width, int height)
        {
            _mobileCapture = new RenderTexture(width, height, 24);
            _mobileCapture.Create();
            _panelSettings.targetTexture = _mobileCapture;
            _panelSettings.scaleMode = PanelScaleMode.ConstantPixelSize;
            _panelSettings.scale = 1;
            _appRoot.EnableInClassList("tablet", width >= 840);
            ShowMobilePage(_mobilePage);
            _appRoot.EnableInClassList("compact-height", height < 500);
            return _mobileCapture;
        }
        private void OnApplicationPause(bool paused)
        {
            // Saves recovery data when a mobile app goes to the background.
            if (paused && Application.isMobilePlatform) { SaveRecovery(); }
        }

        /// <summary>
        /// Throws at the first failed check: five nav buttons, no manual bend dropdowns, every nav
        /// button at least 48 tall, and the project workflow ending no more than half a pixel below
        /// the top of a visible mobile message. It reads resolved styles and bounds, so it needs a
        /// completed layout pass.
        /// </summary>
        public void VerifyMobileForTest()
        {
            if (_mobileNav == null || _mobileNav.Query<Button>().ToList().Count != 5) { throw new InvalidOperationException("Mobile navigation missing."); }
            foreach (DropdownField field in _appRoot.Query<DropdownField>().ToList())
                if (field.label == "Port bend" || field.label == "Bend direction") { throw new InvalidOperationException("Manual bend UI remains."); }
            foreach (Button button in _mobileNav.Query<Button>().ToList())
                if (button.resolvedStyle.height < 48) { throw new InvalidOperationException("Touch target below 48 logical pixels."); }
            var workflow = _appRoot.Q("project-workflow");
            if (workflow != null && _mobileMessage.resolvedStyle.display != DisplayStyle.None && workflow.worldBound.yMax > _mobileMessage.worldBound.yMin + 0.5f)
                throw new InvalidOperationException("Project workflow overlaps the mobile message.");
        }
        /// <summary>
        /// Builds the brace preview panel. The delayed float fields report a value only when
        /// editing ends, not on each keystroke. The position fields stay hidden until
        /// RefreshNewBrace shows the ones that fit the variant.
        /// </summary>
        private void AddNewBraceControls(VisualElement parent)
        {
            var panel = new VisualElement { name = "new-brace-menu" };
            parent.Add(panel);
            _newBraceType = new DropdownField("Variant", new List<string> { "Window", "Cross window", "Open window", "Rod" }, 0);
            panel.Add(_newBraceType);
            // The scroll-removal step runs with a 1 ms delay instead of inside the pointer or
            // submit event.
            _newBraceType.RegisterCallback<PointerDownEvent>(_ => _newBraceType.schedule.Execute(RemoveDropdownHorizontalScroll).StartingIn(1));
            _newBraceType.RegisterCallback<NavigationSubmitEvent>(_ => _newBraceType.schedule.Execute(RemoveDropdownHorizontalScroll).StartingIn(1));
            _newBraceOrientation = new DropdownField("Plane / axis", new List<string>(BraceGeometry.Orientations), 0);
            panel.Add(_newBraceOrientation);
            panel.Add(ActionButton("Preview brace", StartNewBrace, "quiet-button"));
            // Advances to the next of the first three orientations. A value that is not in the
            // list gives IndexOf -1, which wraps to the first entry.
            panel.Add(ActionButton("Rotate 90°", () => _newBraceOrientation.value = BraceGeometry.Orientations[(Array.IndexOf(BraceGeometry.Orientations, _newBraceOrientation.value) + 1) % 3], "quiet-button"));
            _newBraceAnchor = new FloatField("Position · cm", 1000) { isDelayed = true };
            panel.Add(_newBraceAnchor);
            _newBraceAnchor.RegisterValueChangedCallback(evt =>
            {
                // Edits are ignored while RefreshNewBrace writes values or when no preview exists.
                // NaN or infinite input is discarded by redrawing the stored value.
                if (_bindingNewBrace || _braceCandidate == null) { return; }
                if (float.IsNaN(evt.newValue) || float.IsInfinity(evt.newValue)) { RefreshNewBrace(); return; }
                // Reverses the display conversion: 25 with LengthScale 1 becomes 0.25 before
                // snapping. The new brace's index is the project's current brace count.
                BraceGeometry.SetAnchor(_braceCandidate.Enclosure, _project.Enclosure.BraceCount, BraceGeometry.SnapPosition(evt.newValue / 100.0 / LengthScale));
                RefreshNewBrace();
            });
            _newRodPosition = new FloatField[3];
            for (int index = 0; index < 3; index++)
            {
                // The loop variable is copied so each callback keeps its own axis instead of the
                // final value of index.
                int dimension = index;
                var field = new FloatField(new[] { "X", "Y", "Z" }[index] + " · cm", 1000) { isDelayed = true };
                _newRodPosition[index] = field;
                panel.Add(field);
                field.RegisterValueChangedCallback(evt =>
                {
                    if (_bindingNewBrace || _braceCandidate == null) { return; }
                    if (float.IsNaN(evt.newValue) || float.IsInfinity(evt.newValue)) { RefreshNewBrace(); return; }
                    EnclosureInputData input = _braceCandidate.Enclosure;
                    int brace = _project.Enclosure.BraceCount;
                    var current = BraceGeometry.RodCenter(input, brace);
                    double value = BraceGeometry.SnapPosition(evt.newValue / 100.0 / LengthScale);
                    // Only the edited coordinate changes; the other two keep their current values.
                    BraceGeometry.SetRodCenter(input, brace, new SpatialPoint(dimension == 0 ? value : current.X, dimension == 1 ? value : current.Y, dimension == 2 ? value : current.Z));
                    RefreshNewBrace();
                });
            }
            panel.Add(ActionButton("Find free position", FindNewBracePosition, "quiet-button"));
            _placeNewBrace = ActionButton("Place brace", PlaceNewBrace, "primary-button");
            // Stays disabled until RefreshNewBrace finds the preview valid.
            _placeNewBrace.SetEnabled(false);
            panel.Add(_placeNewBrace);
            panel.Add(ActionButton("Cancel preview", CancelNewBrace, "quiet-button"));
            _newBraceStatus = new Label("Choose a variant and plane. Preview remains rotatable even when it collides. Left-drag in the viewport to position; green fits, red cannot be placed.") { style = { whiteSpace = WhiteSpace.Normal } };
            panel.Add(_newBraceStatus);
            _newBraceType.RegisterValueChangedCallback(_ => { if (_braceCandidate != null) { ConfigureNewBrace(); } });
            _newBraceOrientation.RegisterValueChangedCallback(_ => { if (_braceCandidate != null) { ConfigureNewBrace(); } });
            _newBraceAnchor.style.display = DisplayStyle.None;
            foreach (FloatField field in _newRodPosition) { field.style.display = DisplayStyle.None; }
        }
        private void StartNewBrace()
        {
            // Pending settings are flushed before the snapshot so that it matches the project
            // RefreshNewBrace later compares against. Any earlier preview and open editors are
            // closed first.
            if (!RequireEdition(ZennoRoEdition.Basic)) { return; }
            FlushPendingSettings();
            CancelNewBrace();
            CloseBraceEditor();
            CloseEdgeEditor();
            int index = _project.Enclosure.BraceCount;
            // Open window allows 8 braces and every other variant allows 6, counted over the
            // project's existing braces.
            int maximum = _newBraceType.value == "Open window" ? 8 : 6;
            if (index >= maximum) { NotifyViewport("Maximum " + maximum + " braces for this variant."); return; }
            _braceCandidateSnapshot = _project.ToJson();
            // The candidate is a deserialized copy, so preview edits never touch _project. The
            // snapshot is kept to detect outside changes.
            _braceCandidate = SubwooferProjectFile.FromJson(_braceCandidateSnapshot);
            EnclosureInputData input = _braceCandidate.Enclosure;
            input.BraceCount++;
            float[] positions = new float[input.BraceCount];
            // Existing braces keep their current positions and the new one starts at 0.5.
            for (int existing = 0; existing < index; existing++) { positions[existing] = DesignLayout.BracePosition(_project.Enclosure, existing); }
            positions[index] = .5f;
            input.BracePositions = positions;
            BraceGeometry.Enable(input);
            BraceGeometry.SetRodCenter(input, index, new SpatialPoint(0, input.InnerCenterYMeter, 0));
            // Records the current top-panel setting, then un-explodes the viewport and hides the
            // top so the interior stays visible during the preview.
            _previousInspection = _project.HideTopPanel;
            _viewport.SetExploded(false, false);
            if (_explodeButton != null) { _explodeButton.text = "Explode"; _explodeButton.EnableInClassList("active-tool", false); }
            _viewport.SetTopHidden(true);
            // Dragging a rod moves its centre on the two axes other than its own, while a panel
            // brace moves its anchor along its axis. On axis 1, for example, the anchor comes from
            // point.Y.
            _viewport.NewBraceDragged = point =>
            {
                if (_braceCandidate == null) { return; }
                EnclosureInputData current = _braceCandidate.Enclosure;
                int axis = BraceGeometry.Axis(current, index);
                if (BraceGeometry.Type(current, index) == "Rod")
                {
                    var existing = BraceGeometry.RodCenter(current, index);
                    BraceGeometry.SetRodCenter(current, index, new SpatialPoint(axis == 0 ? existing.X : BraceGeometry.SnapPosition(point.X), axis == 1 ? existing.Y : BraceGeometry.SnapPosition(point.Y), axis == 2 ? existing.Z : BraceGeometry.SnapPosition(point.Z)));
                }
                else
                {
                    BraceGeometry.SetAnchor(current, index, BraceGeometry.SnapPosition(axis == 1 ? point.Y : axis == 0 ? point.X : point.Z));
                }
                RefreshNewBrace();
            };
            ConfigureNewBrace();
        }
        private void ConfigureNewBrace()
        {
            if (_braceCandidate == null) { return; }
            EnclosureInputData input = _braceCandidate.Enclosure;
            int index = _project.Enclosure.BraceCount;
            input.BraceTypes[index] = _newBraceType.value;
            input.BraceOrientations[index] = _newBraceOrientation.value;
            // Backing is Bottom only for an Open window in the Transverse orientation. Every other
            // combination uses Back.
            input.BraceBackings[index] = _newBraceType.value == "Open window" && _newBraceOrientation.value == "Transverse" ? "Bottom" : "Back";
            // Each change of variant or plane recentres the brace at Minimum plus half the Span.
            BraceGeometry.SetAnchor(input, index, BraceGeometry.Minimum(input, index) + BraceGeometry.Span(input, index) / 2);
            RefreshNewBrace();
        }
        private void RefreshNewBrace()
        {
            if (_braceCandidate == null) { return; }
            // Any change to the real project since the preview started cancels the preview,
            // because the candidate would no longer match it.
            if (_project.ToJson() != _braceCandidateSnapshot) { CancelNewBrace(); NotifyViewport("Design changed. Start a new brace preview."); return; }
            EnclosureInputData input = _braceCandidate.Enclosure;
            int index = _project.Enclosure.BraceCount;
            bool rod = BraceGeometry.Type(input, index) == "Rod";
            // The flag stops the field callbacks from writing back while values are displayed as
            // stored value × 100 × LengthScale.
            _bindingNewBrace = true;
            _newBraceAnchor.label = "Position from centre · " + (LengthScale == 1f ? "cm" : "in");
            _newBraceAnchor.style.display = rod ? DisplayStyle.None : DisplayStyle.Flex;
            _newBraceAnchor.SetValueWithoutNotify((float)BraceGeometry.Anchor(input, index) * 100f * LengthScale);
            var center = BraceGeometry.RodCenter(input, index);
            for (int dimension = 0; dimension < 3; dimension++)
            {
                FloatField field = _newRodPosition[dimension];
                // A rod shows the two coordinate fields that are not along its own axis, and the
                // anchor field appears only for other variants.
                field.style.display = rod && dimension != BraceGeometry.Axis(input, index) ? DisplayStyle.Flex : DisplayStyle.None;
                field.label = new[] { "X", "Y", "Z" }[dimension] + " from centre · " + (LengthScale == 1f ? "cm" : "in");
                field.SetValueWithoutNotify((float)(dimension == 0 ? center.X : dimension == 1 ? center.Y : center.Z) * 100f * LengthScale);
            }
            _bindingNewBrace = false;
            bool valid = PlacementRules.Validate(_braceCandidate, out string reason);
            _placeNewBrace.SetEnabled(valid);
            _newBraceStatus.text = valid ? "Fits · left-drag to position, rotate or Place brace. Preview is not part of the saved design yet." : "Cannot place here · " + reason + " Rotate or move the preview.";
            // If the viewport cannot draw the candidate, placing is disabled and the status
            // explains why, even when validation passed.
            try { _viewport.ShowNewBraceCandidate(_braceCandidate, index, valid); }
            catch (Exception error) { _placeNewBrace.SetEnabled(false); _newBraceStatus.text = "Preview unavailable in this plane: " + error.Message + " Choose another plane or variant."; }
        }
        private void FindNewBracePosition()
        {
            // Starts a preview when none exists and stops if that fails, for example at the brace
            // limit.
            if (_braceCandidate == null) { StartNewBrace(); if (_braceCandidate == null) { return; } }
            EnclosureInputData input = _braceCandidate.Enclosure;
            int index = _project.Enclosure.BraceCount;
            if (BraceGeometry.Type(input, index) == "Rod")
            {
                // For rods, PlacementRules chooses the position on a fresh copy of the snapshot.
                // On success the orientation dropdown is updated silently, so ConfigureNewBrace
                // does not recentre the rod.
                var trial = SubwooferProjectFile.FromJson(_braceCandidateSnapshot);
                if (PlacementRules.TryAddBrace(trial, "Rod", out string reason))
                {
                    _braceCandidate = trial;
                    _bindingNewBrace = true;
                    _newBraceOrientation.SetValueWithoutNotify(BraceGeometry.Orientation(trial.Enclosure, index));
                    _bindingNewBrace = false;
                    RefreshNewBrace();
                    return;
                }
                _newBraceStatus.text = reason;
                return;
            }
            double original = BraceGeometry.Anchor(input, index);
            // Keeps half a wall thickness from each end, converted from centimetres by dividing by
            // 200. A 1.8 cm wall with Minimum -0.3 and Span 0.6 gives a range of -0.291 to 0.291.
            double minimum = BraceGeometry.Minimum(input, index) + input.WallThicknessCentimeter / 200;
            double maximum = BraceGeometry.Minimum(input, index) + BraceGeometry.Span(input, index) - input.WallThicknessCentimeter / 200;
            var candidates = new List<double>();
            // Collects grid multiples inside the range: with a Grid of 0.01 that is steps -29 to
            // 29. They are tried closest to the current anchor first.
            for (int step = (int)Math.Ceiling(minimum / PlacementRules.Grid); step <= Math.Floor(maximum / PlacementRules.Grid); step++) { candidates.Add(step * PlacementRules.Grid); }
            foreach (double candidate in candidates.OrderBy(value => Math.Abs(value - original)))
            {
                BraceGeometry.SetAnchor(input, index, candidate);
                if (PlacementRules.Validate(_braceCandidate, out _)) { RefreshNewBrace(); return; }
            }
            // If none fits, the anchor is restored and the hint is appended after refreshing, so
            // the refresh does not overwrite it.
            BraceGeometry.SetAnchor(input, index, original);
            RefreshNewBrace();
            _newBraceStatus.text += " No free position in this plane. Rotate or select another variant.";
        }
    }
}
