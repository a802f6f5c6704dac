using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SubwooferPhysics.Contracts;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Makes the given project the open design, as opening a file does, but without placement
        /// or file handling: the runs arrange their projects themselves. The object itself is kept,
        /// not a copy, because the runs go on editing and dragging the project they hold and read
        /// the result from it.
        /// </summary>
        public void ApplyProjectForVerification(SubwooferProjectFile project)
        {
            // A brace preview, an open radius editor, a drag or a pending edit belongs to the
            // previous design and is dropped, so none of them lands on the new one.
            CancelNewBrace();
            CloseEdgeEditor();
            _dragSession = null;
            _changePending = false;
            _project = project;
            BindFromProject();
            // Inspect-only, as on opening a file: with free access a design above the edition is
            // shown, and UpdateAccountAccess below makes the workspace view-only for it.
            Recalculate(true);
            Require(_lastRecalculationError == null, "Verification design was rejected: " + _lastRecalculationError);
            if (_mobileName != null) _mobileName.SetValueWithoutNotify(_project.ProjectName);
            UpdateSaveState();
            UpdateAccountAccess();
        }

        /// <summary>
        /// Renders the interface into a full-HD texture for the runs to read back. The caller owns
        /// the returned texture.
        /// </summary>
        public RenderTexture PrepareZennoRoCapture()
        {
            var target = new RenderTexture(1920, 1080, 24);
            target.Create();
            _panelSettings.targetTexture = target;
            return target;
        }

        /// <summary>
        /// Renders the 3D view, writes it as name.png into the directory and returns its pixels,
        /// bottom row first.
        /// </summary>
        Color32[] CaptureVerificationPixels(string name, string directory)
        {
            _viewport.RenderForVerification();
            var texture = _viewport.ViewTexture;
            // ReadPixels reads the active render texture, so the previous one is restored
            // afterwards.
            var previous = RenderTexture.active;
            RenderTexture.active = texture;
            var image = new Texture2D(texture.width, texture.height, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            var pixels = image.GetPixels32();
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), image.EncodeToPNG());
            Destroy(image);
            return pixels;
        }

        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Every caption, field label, tooltip and choice of the interface is English: letters are
        /// those of the English alphabet (unit symbols such as Ω aside) and numbers use a decimal
        /// point. File names, the account e-mail and catalogue entries are the user's data and are
        /// not checked.
        /// </summary>
        public void VerifyEnglishForTest()
        {
            var userData = new VisualElement[] { _projectPath, _accountStatus, _mobileLibrary, _projectPicker };
            var foreign = new List<string>();
            foreach (var element in _appRoot.Query<VisualElement>().ToList())
            {
                if (userData.Any(data => data != null && (data == element || data.Contains(element)))) continue;
                var texts = new List<string> { element.tooltip };
                if (element is TextElement text) texts.Add(text.text);
                if (element is Foldout foldout) texts.Add(foldout.text);
                if (element is BaseField<float> floatField) texts.Add(floatField.label);
                if (element is BaseField<int> intField) texts.Add(intField.label);
                if (element is BaseField<bool> boolField) texts.Add(boolField.label);
                if (element is BaseField<string> stringField) texts.Add(stringField.label);
                if (element is DropdownField dropdown && dropdown != _databaseManufacturer && dropdown != _databaseDriver && dropdown.choices != null)
                    texts.AddRange(dropdown.choices);
                foreach (var value in texts)
                    if (!string.IsNullOrEmpty(value) && !EnglishText(value)) foreign.Add(value);
            }
            Require(foreign.Count == 0, "Interface text is not English: " + string.Join(" | ", foreign.Distinct().Take(5)));
        }

        static bool EnglishText(string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Ω and µ are unit symbols, not words.
                if (char.IsLetter(c) && c > 127 && c != 'Ω' && c != 'µ' && c != 'μ') return false;
                // A comma between two digits is a decimal comma; the interface never groups
                // thousands.
                if (c == ',' && i > 0 && i + 1 < text.Length && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])) return false;
            }
            return true;
        }

        /// <summary>
        /// Changes the driver count through the wiring fields. A count the cabinet cannot take is
        /// refused and the previous design restored; an accepted count is stepped back with Undo.
        /// Either way the model, the fields and the 3D view must return to the previous count.
        /// </summary>
        public void VerifyCountRollbackForTest()
        {
            FlushPendingSettings();
            Require(_lastRecalculationError == null, "The design must calculate before the count check: " + _lastRecalculationError);
            // Recorded first, so one Undo lands exactly on the current design.
            RecordProjectState();
            string before = _project.ToJson();
            int series = _project.Wiring.SeriesDrivers, branches = _project.Wiring.ParallelBranches, drivers = _project.DriverCount;
            int placements = _project.DriverPlacements.Length, visible = _viewport.VisibleDriverCount;
            // The edit stays within what the fields accept (MaximumDriverCount drivers in total):
            // one more where the limit leaves room, otherwise one fewer.
            IntegerField field = null; int target = 0;
            foreach (var (candidate, value, limit) in new[] {
                (_seriesDrivers, series, Math.Max(1, MaximumDriverCount / Math.Max(1, branches))),
                (_parallelBranches, branches, Math.Max(1, MaximumDriverCount / Math.Max(1, series))) })
            {
                if (value < limit) { field = candidate; target = value + 1; break; }
                if (value > 1) { field = candidate; target = value - 1; break; }
            }
            Require(field != null, "No driver count can be changed in this edition.");
            field.value = target; CommitChanges();
            if (_project.DriverCount != drivers)
            {
                Require(_lastRecalculationError == null, "Accepted count did not calculate: " + _lastRecalculationError);
                Require(_viewport.VisibleDriverCount == _project.DriverCount, "3D view shows " + _viewport.VisibleDriverCount + " drivers for a count of " + _project.DriverCount + ".");
                RestoreHistory(false);
            }
            Require(_project.ToJson() == before, "Count rollback did not restore the previous design.");
            Require(_project.DriverCount == drivers && _project.DriverPlacements.Length == placements, "Count rollback left " + _project.DriverCount + " drivers and " + _project.DriverPlacements.Length + " placements.");
            Require(_viewport.VisibleDriverCount == visible, "3D view kept the rolled-back driver count.");
            Require(_seriesDrivers.value == series && _parallelBranches.value == branches, "Wiring fields show the rolled-back count.");
        }

        /// <summary>
        /// A shared slot has no height of its own: it spans its mounting face between the walls.
        /// The height field is locked and shows that height, and the acoustic model and the cut
        /// list use it.
        /// </summary>
        public void VerifySharedHeightForTest()
        {
            FlushPendingSettings();
            var e = _project.Enclosure;
            Require(e.UsesSharedSlot, "The design has no shared slot port.");
            float shared = e.ActualSlotHeightCentimeter;
            Require(!_slotHeight.enabledSelf, "Slot height must not be editable while the slot shares the cabinet height.");
            // Display values are rounded to two decimals.
            Require(Mathf.Abs(_slotHeight.value - shared * LengthScale) < .011f, "Slot height shows " + _slotHeight.value + " instead of the shared height.");
            // The copy keeps ToDto's layout preparation away from the open design.
            var model = SubwooferProjectFile.FromJson(_project.ToJson()).ToDto(384);
            Require(Math.Abs(model.Enclosure.PortHeightMeter - shared / 100d) < 1e-6, "The acoustic model does not use the shared slot height.");
            var partitions = e.CalculateCutList().Where(item => item.Name == "Slot-port partition").ToList();
            Require(partitions.Count > 0 && partitions.All(item => Mathf.Abs(item.WidthCentimeter - shared) < .001f), "Slot partitions are not cut to the shared height.");
            // A vertical slot on a front, back or side face spans the cabinet height, so a taller
            // cabinet gives a taller slot.
            if (!e.HorizontalSlot && e.SlotMountFace != "Top" && e.SlotMountFace != "Bottom")
            {
                var taller = SubwooferProjectFile.FromJson(_project.ToJson());
                taller.Enclosure.ExternalHeightCentimeter += 10;
                Require(Mathf.Abs(taller.Enclosure.ActualSlotHeightCentimeter - shared - 10) < .001f, "Shared slot height does not follow the cabinet height.");
            }
        }

        /// <summary>
        /// Driver appearance and cabinet finish change only the look: through their controls,
        /// neither may change a driver value other than the design, nor the calculated response,
        /// and the finish is repainted without rebuilding geometry. Both are set back afterwards.
        /// </summary>
        public void VerifyVisualOnlyForTest()
        {
            FlushPendingSettings();
            Require(_lastRecalculationError == null, "The design must calculate before the appearance check: " + _lastRecalculationError);
            // The copy keeps ToDto's layout preparation away from the open design.
            var baseline = _physics.Simulate(SubwooferProjectFile.FromJson(_project.ToJson()).ToDto(384));
            var driverFields = typeof(DriverInputData).GetFields().Where(f => f.Name != "VisualModel").ToArray();
            object[] DriverValues() => driverFields.Select(f => f.GetValue(_project.Driver)).ToArray();
            bool Same(double a, double b) => Math.Abs(a - b) <= 1e-9 * Math.Max(1, Math.Abs(a));
            void RequireSameResponse(string change)
            {
                Require(_result != null && _result.Points.Length == baseline.Points.Length, change + " stopped the calculation: " + _lastRecalculationError);
                for (var i = 0; i < baseline.Points.Length; i++)
                {
                    ResultPointDto a = baseline.Points[i], b = _result.Points[i];
                    Require(Same(a.SplDb, b.SplDb) && Same(a.ImpedanceRealOhm, b.ImpedanceRealOhm) && Same(a.ImpedanceImaginaryOhm, b.ImpedanceImaginaryOhm) &&
                        Same(a.ConeExcursionPeakMeter, b.ConeExcursionPeakMeter) && Same(a.PortVelocityRmsMeterPerSecond, b.PortVelocityRmsMeterPerSecond) &&
                        Same(a.GroupDelaySecond, b.GroupDelaySecond), change + " changed the response at " + a.FrequencyHz.ToString("F1") + " Hz.");
                }
            }
            var driverBefore = DriverValues();
            string design = _project.Driver.VisualModel, finish = _project.Enclosure.Finish;
            var otherDesign = _driverPreset.choices.FirstOrDefault(choice => choice != _driverPreset.value);
            Require(otherDesign != null, "No other driver appearance is offered.");
            _driverPreset.value = otherDesign; CommitChanges();
            Require(_project.Driver.VisualModel != design, "Driver appearance did not change: " + _viewportNotice?.text);
            Require(driverBefore.SequenceEqual(DriverValues()), "Driver appearance changed T/S or mounting values.");
            RequireSameResponse("Driver appearance");
            int builds = _viewport.GeometryBuildCount;
            var otherFinish = _finish.choices.FirstOrDefault(choice => choice != _finish.value);
            Require(otherFinish != null, "No other cabinet finish is offered.");
            _finish.value = otherFinish; CommitChanges();
            Require(_project.Enclosure.Finish == otherFinish, "Cabinet finish did not change: " + _viewportNotice?.text);
            Require(_viewport.GeometryBuildCount == builds, "Cabinet finish rebuilt the geometry.");
            RequireSameResponse("Cabinet finish");
            _driverPreset.value = DriverPresets.DesignName(design); _finish.value = finish; CommitChanges();
            Require(_project.Driver.VisualModel == design && _project.Enclosure.Finish == finish, "Appearance was not set back.");
        }

        /// <summary>
        /// The ZennoRo workspace groups the interface: design controls in the model drawer, brace
        /// and radius editors in their sections, build outputs on the manufacturing page and
        /// notices over the 3D view.
        /// </summary>
        public void VerifyZennoRoLayout()
        {
            Require(_appRoot.ClassListContains("zennoro"), "ZennoRo skin is not applied.");
            Require(_modelDrawer != null && _modelDrawer.panel != null, "Model drawer is missing.");
            Require(_modelDrawer.Contains(_width), "Cabinet geometry is not in the model drawer.");
            Require(_modelDrawer.Contains(_tuningControls), "Port tuning is not in the model drawer.");
            Require(_modelDrawer.Contains(_driverPreset), "Driver appearance is not in the model drawer.");
            Require(_braceEditor.GetFirstAncestorOfType<Foldout>() == _selectionFold, "Brace editor is not in the bracing section.");
            Require(_edgeEditor.GetFirstAncestorOfType<Foldout>()?.name == "cabinet-radii-controls", "Radius editor is not in the radius section.");
            Require(_modelDrawer.Query<Foldout>().ToList().Any(f => (f.text ?? "").Contains("DSP filters") && (f.text ?? "").Contains("PRO")), "DSP section is not marked PRO.");
            // The page's actions come first, in the order ConfigureZennoRo gives them, then the
            // insights with checks and cut list.
            Require(_manufacturing.ClassListContains("zennoro-modal"), "Build page is not a modal.");
            var actions = _manufacturing.Children().OfType<Button>().Select(b => b.text).ToArray();
            Require(actions.SequenceEqual(new[] { "Close", "Export CSV", "Sheet cutting overview" }), "Build page actions are " + string.Join(", ", actions) + ".");
            Require(_manufacturing.Q(null, "insights-panel") != null && _manufacturing.Contains(_cutList), "Checks and cut list are not on the build page.");
            var card = _appRoot.Q(null, "viewport-card");
            Require(card != null && card.Contains(_viewportNotice), "Viewport notice is not over the 3D view.");
        }

        /// <summary>
        /// Opens the model drawer as the Model control does, without jumping to a selection.
        /// </summary>
        public void OpenZennoRoModelForTest()
        {
            OpenModelDrawer(false);
            Require(_modelDrawer.panel != null && _modelDrawer.resolvedStyle.display != DisplayStyle.None, "Model drawer did not open.");
        }

        /// <summary>
        /// Opens the build page, which commits a pending edit first, and checks that its cut list
        /// is the current design's.
        /// </summary>
        public void OpenZennoRoCutListForTest()
        {
            ShowManufacturing();
            Require(_manufacturing.resolvedStyle.display != DisplayStyle.None, "Build page did not open.");
            Require(_manufacturing.Contains(_cutList), "Cut list is not on the build page.");
            var items = _project.Enclosure.CalculateCutList();
            var rows = _cutList.Children().ToList();
            Require(items.Length > 0 && rows.Count == items.Length, "Cut list shows " + rows.Count + " parts for " + items.Length + ".");
            for (var i = 0; i < items.Length; i++)
                Require(rows[i].Q<Label>(null, "cut-name")?.text == items[i].Quantity + "×  " + items[i].Name, "Cut list row " + (i + 1) + " is not " + items[i].Name + ".");
        }

        /// <summary>
        /// Enters a width in centimetres on the width slider, in the current display units, as a
        /// user does. The edit waits for the idle delay before it is committed.
        /// </summary>
        public void SetWidthForZennoRoTest(float widthCentimeter)
        {
            // Cleared as the other slider checks do, so an edit in the frame of the last rebind
            // counts as user input.
            _sliderBindingFrame = -1;
            _width.value = widthCentimeter * LengthScale;
            Require(_changePending, "Width input did not start a pending edit.");
            Require(Mathf.Abs(_project.Enclosure.ExternalWidthCentimeter - widthCentimeter) < .01f, "Width input did not reach the design: " + _project.Enclosure.ExternalWidthCentimeter + " cm.");
        }

        /// <summary>
        /// Runs the revision checks and then puts back the design and the driver sections as they
        /// were before.
        /// </summary>
        IEnumerator VerifyStudioRevisionSession(RenderTexture target, string directory)
        {
            // A JSON round trip gives a separate copy of the open design.
            var original = SubwooferProjectFile.FromJson(_project.ToJson());
            var driverSection = _databaseDriver.GetFirstAncestorOfType<Foldout>();
            var presetSection = _driverPreset.GetFirstAncestorOfType<Foldout>();
            bool driverOpen = driverSection.value, presetOpen = presetSection.value;
            yield return RunRevisionVerification(target, directory);
            ApplyProjectForVerification(original);
            driverSection.value = driverOpen; presetSection.value = presetOpen;
            _modelDrawer.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Rounds the back perimeter and the right-top corner through the radius editor. They meet
        /// at the back-right-top corner, where the three edges blend into one rounded corner, which
        /// must be built with sound normals and winding. The previous design is restored.
        /// </summary>
        IEnumerator VerifyCornerBlendSession(RenderTexture target, string directory)
        {
            var original = SubwooferProjectFile.FromJson(_project.ToJson());
            var corner = SubwooferProjectFile.CreateDefault();
            corner.Enclosure.Kind = "sealed"; corner.Enclosure.BraceCount = 0; corner.Enclosure.DecorativeBaffle = false; corner.HideTopPanel = false;
            CabinetEdges.Enable(corner.Enclosure);
            Require(PlacementRules.Arrange(corner, out var rejection), rejection);
            ApplyProjectForVerification(corner);
            yield return null;
            // Control 4 sets the back perimeter (edges 4–7, at most 10 mm); control 10 the
            // right-top corner (up to 50 mm), each capped by what the cabinet allows.
            foreach (var control in new[] { 4, 10 })
            {
                SelectEditableEdge(control, CabinetEdges.ControlName(control));
                Require(_editingEdge == control, "Radius editor did not open for " + CabinetEdges.ControlName(control) + ".");
                float radius = Mathf.Min(control == 4 ? .01f : .03f, EdgeMaximumForVerification);
                Require(radius > 0, "No radius fits " + CabinetEdges.ControlName(control) + ".");
                EdgeRadiusForVerification(radius);
                Require(_lastRecalculationError == null, "Radius rebuild failed: " + _lastRecalculationError);
                foreach (var edge in CabinetEdges.ControlEdges(control))
                    Require(Mathf.Abs(_project.Enclosure.EdgeRadiiMeter[edge] - radius) < 1e-6f, CabinetEdges.Names[edge] + " did not take the radius.");
            }
            CloseEdgeEditor();
            var e = _project.Enclosure;
            // The blend takes the smallest radius of the three meeting edges: back · right (5),
            // back · top (6) and right · top (10).
            Require(Mathf.Min(e.EdgeRadiiMeter[5], Mathf.Min(e.EdgeRadiiMeter[6], e.EdgeRadiiMeter[10])) > 0 &&
                CabinetEdges.Planes(e, false).Any(plane => plane.BlendCore != null), "Rounded corner has no blend surface.");
            yield return null;
            var shells = _viewport.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh).Where(m => m != null && m.name.StartsWith("Rounded shell")).ToList();
            Require(shells.Count > 0, "Rounded shell meshes are missing.");
            foreach (var mesh in shells)
            {
                Vector3[] p = mesh.vertices, n = mesh.normals;
                int[] t = mesh.triangles;
                Require(n.Length == p.Length, "Normals do not match vertices: " + mesh.name);
                // A squared length below .5 means a length under about .71, not a unit normal.
                foreach (var normal in n)
                    Require(float.IsFinite(normal.x) && float.IsFinite(normal.y) && float.IsFinite(normal.z) && normal.sqrMagnitude >= .5f, "Invalid blend normal: " + mesh.name);
                // The winding-derived face normal must not point against the summed vertex
                // normals, with a small tolerance.
                for (var i = 0; i < t.Length; i += 3)
                    Require(Vector3.Dot(Vector3.Cross(p[t[i + 1]] - p[t[i]], p[t[i + 2]] - p[t[i]]), n[t[i]] + n[t[i + 1]] + n[t[i + 2]]) >= -1e-10f, "Reversed triangle: " + mesh.name);
            }
            _viewport.SetView(145, 35); _viewport.FitView();
            yield return null; yield return null;
            _viewport.RenderForVerification(); yield return null;
            StudioAcceptance.Capture(target, directory, "corner-blend");
            _viewport.FocusCorner27(); yield return null;
            _viewport.RenderForVerification(); yield return null;
            StudioAcceptance.Capture(target, directory, "corner-blend-detail");
            ApplyProjectForVerification(original);
            File.WriteAllText(Path.Combine(directory, "CORNER-PASS.txt"), "Back perimeter and right-top radii through the radius editor; blended back-right-top corner with finite unit normals and consistent winding; overview and detail captures passed.");
        }
    }
}
