/*
 * Builds and drives the brace editing panel. The panel has a title row with rotate and remove
 * buttons, type and backing dropdowns, a relief clearance field and rod fields, and it stays
 * hidden until a brace is selected. Selecting a brace stores its index in _editingBrace and calls
 * BindBraceChoices, which refreshes every control under the _bindingBrace guard so that the
 * refresh is not read back as a user edit. Each edit runs inside Change, then CommitChanges, then
 * a rebind. Adding a brace works on a JSON round-tripped copy of the project, which replaces
 * _project only after PlacementRules accepts it. The public members ending in ForVerification or
 * 27 drive the controls from test code and throw when a result differs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SubwooferPhysics.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// The callbacks check for an index of -1, so field edits that arrive after closing are
        /// ignored. The null check lets this run before AddBraceEditor has built the panel.
        /// </summary>
        private void CloseBraceEditor()
        {
            _editingBrace = -1;
            if (_braceEditor != null) { _braceEditor.style.display = DisplayStyle.None; _braceEditor.parent?.RemoveFromClassList("brace-editing"); }
        }

        private void AddBraceEditor(VisualElement parent)
        {
            _braceEditor = new VisualElement { name = "brace-editor", style = {
                display = DisplayStyle.None,
                flexShrink = 0f,
                paddingLeft = 12f, paddingRight = 12f, paddingTop = 5f, paddingBottom = 5f,
                backgroundColor = new Color(0.055f, 0.105f, 0.15f)
            } };
            var title = new VisualElement { style = { flexDirection = FlexDirection.Row, height = 28, minHeight = 28, flexShrink = 0f, alignItems = Align.Center } };
            _braceName = new Label { style = { flexGrow = 1f } };
            title.Add(_braceName);
            title.Add(ActionButton("Rotate 90°", RotateBraceQuarterTurn, "tool-button"));
            title.Add(ActionButton("Remove", RemoveSelectedBrace, "tool-button"));
            _braceEditor.Add(title);
            var typeRow = new VisualElement { style = { flexDirection = FlexDirection.Column, height = 30, minHeight = 30, flexShrink = 0f } };
            // The dropdown text "Cross Window" differs in case from the stored type "Cross
            // window". The callback maps it back and passes the other two choices through
            // unchanged.
            _braceTypeChoice = new DropdownField("Type", new List<string> { "Window", "Cross Window", "Open window" }, 0) { name = "brace-type" };
            _braceTypeChoice.RegisterValueChangedCallback(evt => { if (!_bindingBrace) ApplyBraceChoice(evt.newValue == "Cross Window" ? "Cross window" : evt.newValue, null); });
            typeRow.Add(_braceTypeChoice);
            _braceEditor.Add(typeRow);
            _braceBackingChoice = new DropdownField("Backing panel", new List<string> { "Back", "Bottom" }, 0)
            { name = "brace-backing", tooltip = "Place the wide connecting rail along the back or bottom panel. Bottom runs left to right, opens towards the top and moves front to back." };
            _braceBackingChoice.RegisterValueChangedCallback(evt =>
            {
                if (_bindingBrace || _editingBrace < 0) return;
                // BraceGeometry.Prepare runs before BraceBackings is indexed. Any value other than
                // "Bottom" is stored as "Back". The drag session is then dropped because the brace
                // geometry has changed under it.
                Change(() => { BraceGeometry.Prepare(_project.Enclosure); _project.Enclosure.BraceBackings[_editingBrace] = evt.newValue == "Bottom" ? "Bottom" : "Back"; });
                CommitChanges(); _dragSession = null; BindBraceChoices();
            });
            _braceEditor.Add(_braceBackingChoice);
            // The value 1000 is the text length limit. isDelayed makes the callback fire only when
            // the entry is committed, not on every keystroke.
            _braceReliefClearance = new FloatField("Relief clearance · cm", 1000) { name = "brace-relief-clearance", isDelayed = true,
                tooltip = "Relief clearance (0.1–3 cm): horizontal braces cut around woofers and round/aero elbows and return legs; vertical and transverse braces cut around round/aero ports only." };
            _braceReliefClearance.RegisterValueChangedCallback(evt =>
            {
                if (_bindingBrace || _editingBrace < 0) return;
                // Input is in display units and storage is always in centimetres, so in Imperial
                // an entry of 0.5 is stored as 1.27 cm.
                Change(() => _project.Enclosure.BraceReliefClearanceCentimeter = evt.newValue * (_project.DisplayUnits == "Imperial" ? 2.54f : 1f));
                CommitChanges(); BindBraceChoices();
            });
            _braceEditor.Add(_braceReliefClearance);
            _rodControls = new VisualElement();
            _braceEditor.Add(_rodControls);
            // A local factory for the rod fields, each writing through its setter. The brace index
            // is read when the value is committed, so the edit goes to whichever brace is selected
            // at that moment. BraceGeometry.Enable runs before the setter writes into the
            // per-brace arrays.
            FloatField RodField(string title, Action<EnclosureInputData, int, float> setter)
            {
                var field = new FloatField(title, 1000) { isDelayed = true };
                _rodControls.Add(field);
                field.RegisterValueChangedCallback(evt =>
                {
                    if (_bindingBrace || _editingBrace < 0) return;
                    int index = _editingBrace;
                    Change(() => { BraceGeometry.Enable(_project.Enclosure); setter(_project.Enclosure, index, evt.newValue * (_project.DisplayUnits == "Imperial" ? 2.54f : 1f)); });
                    CommitChanges(); BindBraceChoices();
                });
                return field;
            }
            _rodDiameter = RodField("Diameter · cm", (e, i, v) => e.RodDiametersCentimeter[i] = v);
            // The height is converted from centimetres to metres, snapped by
            // BraceGeometry.SnapPosition and converted back. The verification below enters 5.2 and
            // expects a rod centre of 0.05 m.
            _rodY = RodField("Down / up · cm", (e, i, v) => e.RodYCentimeter[i] = (float)(BraceGeometry.SnapPosition(v / 100.0) * 100.0));
            _braceFeedback = new Label { style = { whiteSpace = WhiteSpace.Normal, fontSize = 10, minHeight = 25, flexShrink = 0f } };
            _braceEditor.Add(_braceFeedback);
            parent.Add(_braceEditor);
        }

        /// <summary>
        /// The model drawer opens even when the index is out of range; only the rest of the work is
        /// skipped. Closing the edge editor first keeps a single editor open, and the
        /// "brace-editing" class on the parent marks that state.
        /// </summary>
        private void SelectEditableBrace(int index)
        {
            OpenModelDrawer(true);
            if (index < 0 || index >= _project.Enclosure.BraceCount) return;
            CloseEdgeEditor();
            _editingBrace = index;
            _braceName.text = "Brace " + (index + 1);
            _braceEditor.style.display = DisplayStyle.Flex;
            _braceEditor.parent.AddToClassList("brace-editing");
            BindBraceChoices();
            _braceFeedback.text = BraceGeometry.Type(_project.Enclosure, index) == "Rod"
                ? "Drag to move · 1 cm grid · Position from cabinet centre; ends seat on the walls."
                : "Drag to move · 1 cm grid · Window braces may interlock.";
        }

        /// <summary>
        /// Rods and open windows flip between two orientations: axis 1 becomes "Longitudinal" and
        /// any other axis becomes "Horizontal". Other braces step through
        /// BraceGeometry.Orientations and wrap from the last entry back to the first. An
        /// orientation not found in the list gives IndexOf -1, so the step lands on entry 0.
        /// </summary>
        private void RotateBraceQuarterTurn()
        {
            if (_editingBrace < 0 || _editingBrace >= _project.Enclosure.BraceCount) return;
            if (BraceGeometry.Type(_project.Enclosure, _editingBrace) == "Rod")
                ApplyBraceChoice(null, BraceGeometry.Axis(_project.Enclosure, _editingBrace) == 1 ? "Longitudinal" : "Horizontal");
            else if (BraceGeometry.Type(_project.Enclosure, _editingBrace) == "Open window")
                ApplyBraceChoice(null, BraceGeometry.Axis(_project.Enclosure, _editingBrace) == 1 ? "Longitudinal" : "Horizontal");
            else
            {
                int next = (Array.IndexOf<string>(BraceGeometry.Orientations, BraceGeometry.Orientation(_project.Enclosure, _editingBrace)) + 1) % BraceGeometry.Orientations.Length;
                ApplyBraceChoice(null, BraceGeometry.Orientations[next]);
            }
        }

        /// <summary>
        /// ApplyBraceChoice already commits, so this call commits a second time.
        /// </summary>
        public void RotateBraceForVerification()
        {
            RotateBraceQuarterTurn(); CommitChanges();
        }

        public int BraceOrientationCountForVerification { get { return BraceGeometry.Orientations.Length; } }

        /// <summary>
        /// An index that no longer exists, for example after a removal or reload, closes the editor
        /// instead of binding stale data.
        /// </summary>
        private void BindBraceChoices()
        {
            if (_editingBrace < 0 || _editingBrace >= _project.Enclosure.BraceCount) { CloseBraceEditor(); return; }
            var enclosure = _project.Enclosure; int index = _editingBrace; bool rod = BraceGeometry.Type(enclosure, index) == "Rod";
            _bindingBrace = true;
            // Before licensing is ready, or at the higher edition, all types are offered, with
            // "Open window" only when BraceGeometry.OpenBracesAllowed is true. Otherwise only
            // "Window" is offered.
            _braceTypeChoice.choices = !_licensingReady || EffectiveEdition >= ZennoRoEdition.Pro
                ? (BraceGeometry.OpenBracesAllowed(enclosure) ? new List<string> { "Window", "Cross Window", "Open window" } : new List<string> { "Window", "Cross Window" })
                : new List<string> { "Window" };
            _braceTypeChoice.style.display = rod ? DisplayStyle.None : DisplayStyle.Flex;
            // The type row has a fixed height of 30, so hiding the dropdown alone would leave a
            // gap. For rods the row height is collapsed to 0.
            _braceTypeChoice.parent.style.height = rod ? 0 : 30; _braceTypeChoice.parent.style.minHeight = rod ? 0 : 30;
            _rodControls.style.display = rod ? DisplayStyle.Flex : DisplayStyle.None;
            // The backing choice is shown only for open windows whose axis is not 1.
            _braceBackingChoice.style.display = BraceGeometry.Type(enclosure, index) == "Open window" && BraceGeometry.Axis(enclosure, index) != 1
                ? DisplayStyle.Flex : DisplayStyle.None;
            _braceBackingChoice.SetValueWithoutNotify(BraceGeometry.Backing(enclosure, index) == "Bottom" ? "Bottom" : "Back");
            _braceReliefClearance.style.display = BraceGeometry.HasComponentRelief(enclosure, index) ? DisplayStyle.Flex : DisplayStyle.None;
            _braceReliefClearance.label = "Relief clearance · " + (LengthScale == 1f ? "cm" : "in");
            // The stored centimetre value is multiplied by LengthScale for display. The label unit
            // switches on whether LengthScale is 1.
            _braceReliefClearance.SetValueWithoutNotify(enclosure.BraceReliefClearanceCentimeter * LengthScale);
            var center = BraceGeometry.RodCenter(enclosure, index);
            _rodDiameter.SetValueWithoutNotify(BraceGeometry.RodDiameter(enclosure, index) * LengthScale);
            _rodY.SetValueWithoutNotify((float)center.Y * 100f * LengthScale);
            // Rods on axis 1 hide the down/up field, but it is still filled with the centre's Y
            // value.
            _rodY.style.display = BraceGeometry.Axis(enclosure, index) == 1 ? DisplayStyle.None : DisplayStyle.Flex;
            // Each label may currently end in either unit, so both suffixes are replaced with the
            // current one.
            foreach (var field in new[] { _rodDiameter, _rodY })
                field.label = field.label.Replace(" · cm", " · " + (LengthScale == 1f ? "cm" : "in")).Replace(" · in", " · " + (LengthScale == 1f ? "cm" : "in"));
            _braceTypeChoice.SetValueWithoutNotify(BraceGeometry.Type(enclosure, index) == "Cross window" ? "Cross Window"
                : BraceGeometry.Type(enclosure, index) == "Open window" ? "Open window" : "Window");
            _bindingBrace = false;
        }

        /// <summary>
        /// A null type or orientation leaves that property unchanged. Out-of-range selections close
        /// the editor as BindBraceChoices does.
        /// </summary>
        private void ApplyBraceChoice(string type, string orientation)
        {
            if (_editingBrace < 0 || _editingBrace >= _project.Enclosure.BraceCount) { CloseBraceEditor(); return; }
            int index = _editingBrace;
            Change(() => { BraceGeometry.Enable(_project.Enclosure); if (type != null) _project.Enclosure.BraceTypes[index] = type;
                // Turning a brace on axis 2 into an open window first rotates it to "Horizontal".
                // An explicit orientation, if one is given, is applied after that.
                if (type == "Open window" && BraceGeometry.Axis(_project.Enclosure, index) == 2) BraceGeometry.Rotate(_project.Enclosure, index, "Horizontal");
                if (orientation != null) BraceGeometry.Rotate(_project.Enclosure, index, orientation); });
            CommitChanges(); _dragSession = null; BindBraceChoices(); _braceFeedback.text = "Position from cabinet centre. Changes must clear the woofer, port and other braces.";
        }

        /// <summary>
        /// After removal the index points at a different brace or at none, so the editor is closed
        /// rather than rebound.
        /// </summary>
        private void RemoveSelectedBrace()
        {
            if (_editingBrace < 0) return;
            int selected = _editingBrace;
            Change(() => BraceGeometry.Remove(_project.Enclosure, selected));
            CommitChanges(); CloseBraceEditor();
        }


        private void AddWindowBrace()
        {
AddBrace("Window");
        }

        /// <summary>
        /// Pending settings are flushed first so that the copy includes them. The copy is made
        /// through JSON, so a rejected placement leaves _project untouched and the reason is shown
        /// in the viewport. The new brace's index is the count before the add, which assumes the
        /// brace is appended.
        /// </summary>
        private void AddOpenBrace(bool horizontal, bool transverse = false)
        {
            FlushPendingSettings();
            var candidate = SubwooferProjectFile.FromJson(_project.ToJson());
            int newIndex = candidate.Enclosure.BraceCount;
            string message;
            if (!PlacementRules.TryAddOpenBrace(candidate, horizontal, out message, transverse))
            {
                NotifyViewport(message);
                return;
            }
            Change(() => _project = candidate);
            CommitChanges();
            SelectEditableBrace(newIndex);
            BindOpenBraceCounts();
        }

        /// <summary>
        /// Counts open-window braces by axis: 1 is horizontal, 2 is transverse and anything else is
        /// vertical. Each kind is capped at 4 and all braces together at 8. With 4 horizontal
        /// braces and 5 in total, only the vertical and transverse buttons stay enabled. This
        /// returns early when the buttons were never built.
        /// </summary>
        private void BindOpenBraceCounts()
        {
            if (_addHorizontalOpenBrace == null) return;
            int horizontal = 0, vertical = 0, transverse = 0;
            var enclosure = _project.Enclosure;
            for (int i = 0; i < enclosure.BraceCount; i++) if (BraceGeometry.Type(enclosure, i) == "Open window") { if (BraceGeometry.Axis(enclosure, i) == 1) horizontal++; else if (BraceGeometry.Axis(enclosure, i) == 2) transverse++; else vertical++; }
            _addHorizontalOpenBrace.text = "Add horizontal brace · " + horizontal + " / 4";
            _addVerticalOpenBrace.text = "Add vertical brace · " + vertical + " / 4";
            _addTransverseOpenBrace.text = "Add transverse brace · " + transverse + " / 4";
            bool allowed = BraceGeometry.OpenBracesAllowed(enclosure);
            _addHorizontalOpenBrace.SetEnabled(allowed && horizontal < 4 && enclosure.BraceCount < 8);
            _addVerticalOpenBrace.SetEnabled(allowed && vertical < 4 && enclosure.BraceCount < 8);
            _addTransverseOpenBrace.SetEnabled(allowed && transverse < 4 && enclosure.BraceCount < 8);
            _addTransverseOpenBrace.tooltip = allowed ? "Left-to-right brace, supported by the bottom panel and open at the top." : "Available with sealed, round-port or aero-port cabinets.";
            _addHorizontalOpenBrace.tooltip = _addVerticalOpenBrace.tooltip = allowed ? "" : "Available with sealed, round-port or aero-port cabinets.";
        }

        private void AddRodBrace()
        {
            AddBrace("Rod");
        }

        /// <summary>
        /// Uses the same copy, validate and swap sequence as AddOpenBrace but leaves the open-brace
        /// counts unrefreshed.
        /// </summary>
        private void AddBrace(string type)
        {
            FlushPendingSettings();
            var candidate = SubwooferProjectFile.FromJson(_project.ToJson());
            int newIndex = candidate.Enclosure.BraceCount;
            string message;
            if (!PlacementRules.TryAddBrace(candidate, type, out message))
            {
                NotifyViewport(message);
                return;
            }
            Change(() => _project = candidate);
            CommitChanges();
            SelectEditableBrace(newIndex);
        }

        public void SelectBraceForVerification(int index) { SelectEditableBrace(index); }
        /// <summary>
        /// Setting the dropdown's value, rather than using SetValueWithoutNotify, fires the
        /// registered callback. That makes the type change go through ApplyBraceChoice as a user
        /// pick would.
        /// </summary>
        public void BraceChoiceForVerification(string type, string orientation)
        { if (type != null) _braceTypeChoice.value = type == "Cross window" ? "Cross Window" : type; if (orientation != null) ApplyBraceChoice(null, orientation); CommitChanges(); }
        public string BraceFeedbackForVerification { get { return _braceFeedback.text; } }

        public SubwooferProjectFile BracingProject27 { get { return _project; } }

        /// <summary>
        /// The sign-in fields are filled from two environment variables. The coroutine then yields
        /// once per frame while the account request is busy, for at most 25 seconds of real time.
        /// It throws unless the session ends signed in at the required edition.
        /// </summary>
        public IEnumerator SignInForBracingVerification27()
        {
            // The sign-in fields exist only while the account dialog is open.
            if (!SignedIn) ShowAccountDialog();
            _loginEmail.value = Environment.GetEnvironmentVariable("ZENNORO_STUDIO_TEST_EMAIL");
            _loginPassword.value = Environment.GetEnvironmentVariable("ZENNORO_STUDIO_TEST_PASSWORD");
            SubmitAccount(false);
            double until = Time.realtimeSinceStartupAsDouble + 25;
            while (_accountBusy && Time.realtimeSinceStartupAsDouble < until) yield return null;
            if (!SignedIn || _edition != ZennoRoEdition.Pro)
                throw new Exception("Bracing verification could not sign in to the local Pro test account.");
        }

        /// <summary>
        /// Checks that the layout contains no retired selectors or controls and that the editors
        /// sit under the expected foldouts. It then adds a window brace and expects exactly two
        /// type choices, switches it to a cross window and removes it. Finally it adds a rod and
        /// checks that the diameter of 2.5 and height of 5.2 land as 2.5 and 0.05 m, pass
        /// PlacementRules.Validate and survive a JSON round trip.
        /// </summary>
        public void VerifyBracing27Controls()
        {
            if (_appRoot.Query<DropdownField>().ToList().Any(d =>
                d.label == "Sources" || d.ClassListContains("viewport-size-selector")))
                throw new Exception("Retired selector remains.");
            if (_braceEditor.GetFirstAncestorOfType<Foldout>() != _selectionFold ||
                _edgeEditor.GetFirstAncestorOfType<Foldout>().text != "Cabinet Radii - PRO" || _selectionFold.text != "Bracing")
                throw new Exception("Editors are not merged into Bracing.");
            if (_selectionFold.Query<IntegerField>().ToList().Any(f => f.label == "Braces") ||
                _braceEditor.Query<Button>().ToList().Any(b => b.text == "Done"))
                throw new Exception("Retired brace controls remain.");
            AddWindowBrace();
            if (_project.Enclosure.BraceCount != 1 ||
                !_braceTypeChoice.choices.SequenceEqual(new[] { "Window", "Cross Window" }))
                throw new Exception("Window add/type controls failed.");
            _braceTypeChoice.value = "Cross Window"; CommitChanges();
            if (BraceGeometry.Type(_project.Enclosure, 0) != "Cross window") throw new Exception("Cross Window choice failed.");
            RemoveSelectedBrace();
            AddRodBrace();
            if (_braceTypeChoice.style.display.value != DisplayStyle.None)
                throw new Exception("Rod must not offer window types.");
            if (_project.Enclosure.BraceCount != 1 || BraceGeometry.Type(_project.Enclosure, 0) != "Rod")
                throw new Exception("Add rod failed.");
            _rodDiameter.value = 2.5f; _rodY.value = 5.2f;
            if (_rodControls.Query<FloatField>().ToList().Any(f => f.label.StartsWith("Left / right") || f.label.StartsWith("Front / back")))
                throw new Exception("Retired rod position controls remain.");
            if (Math.Abs(BraceGeometry.RodDiameter(_project.Enclosure, 0) - 2.5f) > .001 ||
                Math.Abs(BraceGeometry.RodCenter(_project.Enclosure, 0).Y - .05) > .0001)
                throw new Exception("Rod dimension controls lost their values.");
            string message;
            if (!PlacementRules.Validate(_project, out message)) throw new Exception(message);
            if (BraceGeometry.RodDiameter(SubwooferProjectFile.FromJson(_project.ToJson()).Enclosure, 0) != 2.5f)
                throw new Exception("Rod serialization failed.");
        }

        public void VerifyBraceEditorVisible27()
        {
            // The editor only has to overlap the scroll viewport, not lie fully inside it. The
            // message carries the bounds, scroll offset and pending reveal flag for diagnosis.
            if (!_braceEditor.worldBound.Overlaps(_modelDrawer.contentViewport.worldBound))
                throw new Exception("Selected brace controls were not brought into view. editor=" + _braceEditor.worldBound +
                    " choice=" + _braceTypeChoice.worldBound + " viewport=" + _modelDrawer.contentViewport.worldBound +
                    " scroll=" + _modelDrawer.scrollOffset + " index=" + _editingBrace + " pending=" + _revealModelSelection);
        }

        public void VerifyTopReset27()
        {
            // Mounting the driver on the top is expected to clear all braces and rod arrays and to
            // relabel the hide-panel toggle. The panel is then hidden and the model recalculated
            // without a full rebuild flag.
            _driverMountFace.value = "Top"; CommitChanges();
            if (_project.DriverPlacements[0].Face != "Top" || _project.Enclosure.BraceCount != 0 || _project.Enclosure.RodDiametersCentimeter.Length != 0)
                throw new Exception("Top mounting did not reset rods.");
            if (_hideTop.label != "Hide back panel")
                throw new Exception("Inspection caption did not follow top mounting.");
            _project.HideTopPanel = true; Recalculate(false);
        }

        public void VerifyPicker27()
        {
            // Two projects are written into the data directory so that the picker has entries to
            // list.
            ProjectStorage.Save(_project, Path.Combine(ProjectStorage.DataDirectory, "Corner design.json"));
            ProjectStorage.Save(Bracing27Acceptance.Cabinet(), Path.Combine(ProjectStorage.DataDirectory, "Rod design.json"));
            ShowProjectPicker(false, null);
        }

        public void VerifyPickerSize27()
        {
            // The resolved size must stay within 950 wide and 600 tall.
            if (_projectPicker.resolvedStyle.height > 600 || _projectPicker.resolvedStyle.width > 950)
                throw new Exception("Project picker is not compact.");
        }
    }
}
