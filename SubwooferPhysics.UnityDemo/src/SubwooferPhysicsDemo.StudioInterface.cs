/*
 * Builds the desktop studio layout and runs a scripted acceptance session against it in
 * development builds. ConfigureStudioInterface moves the existing input controls into a docked
 * inspector, regroups them into titled foldouts, and adds a navigation rail, header and camera
 * buttons and an amplifier power field. VerifyStudioSession is a coroutine that drives sign-in,
 * design edits, a slider, brace drags and save/open through the live UI, yielding frames so layout
 * settles and saving renders into the given directory. VerifyStudioAppearance checks that the
 * finishing stylesheet changes only looks, not layout or project data. SourcePowerWatts and
 * UpdateSourcePower convert amplifier voltage and wiring into a reference-load power estimate, and
 * the power field converts it back into voltage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Coroutine whose steps depend on the state left by the steps before it, so their order
        /// matters; each Require names the condition that must hold at that point.
        /// </summary>
        public IEnumerator VerifyStudioSession(string directory)
        {
            if (!UnityEngine.Debug.isDebugBuild) throw new InvalidOperationException("Development verification only.");
            // Precondition: the session must begin signed out, with the licensed workspace
            // disabled.
            Require(!SignedIn && !_licensedWorkspace.enabledSelf, "Startup must require sign-in.");
            // The sign-in fields exist only while the account dialog is open; a development build
            // starts without it.
            ShowAccountDialog();
            // The two empty yields give UI Toolkit frames to lay out the dialog before the
            // capture; the same double yield follows each later project or view change.
            var target = PrepareZennoRoCapture(); yield return null; yield return null;
            StudioAcceptance.Capture(target, directory, "01-sign-in");
            // Credentials are read from environment variables at run time rather than being kept
            // in the project.
            _loginEmail.value = Environment.GetEnvironmentVariable("ZENNORO_STUDIO_TEST_EMAIL");
            _loginPassword.value = Environment.GetEnvironmentVariable("ZENNORO_STUDIO_TEST_PASSWORD");
            SubmitAccount(false);
            // Polls for at most 25 real-time seconds while the account request is busy. Because
            // the clock ignores time scale, a paused game cannot stall the wait. After a timeout
            // the checks below report the failure.
            var until = Time.realtimeSinceStartupAsDouble + 25; while (_accountBusy && Time.realtimeSinceStartupAsDouble < until) yield return null;
            Require(SignedIn && _edition == ZennoRoEdition.Pro, "Real service sign-in did not return Pro.");
            Require(_licensedWorkspace.enabledSelf, "Workspace not enabled after sign-in.");
            // Plain design with no braces and the top panel shown; it is reapplied later for the
            // analysis, save/open and sign-out checks.
            var design = SubwooferProjectFile.CreateDefault(); design.ProjectName = "Studio test enclosure"; design.Enclosure.BraceCount = 0; design.HideTopPanel = false;
            // Animation is off and the view is fixed so captures are repeatable between runs.
            ApplyProjectForVerification(design); _viewport.SetAnimationEnabled(false); _viewport.SetView(28, 28); _viewport.FitView();
            yield return null; yield return null;
            // Layout rules: the inspector is a child of the workspace, its right edge is no
            // further right than the viewport's left edge plus 1 px, and the viewport is taller
            // than 180 px.
            Require(_modelDrawer.parent == _appRoot.Q(null,"workspace"), "Inspector is not docked.");
            Require(_modelDrawer.worldBound.xMax <= _viewportImage.worldBound.xMin + 1, "Inspector overlaps viewport.");
            Require(_viewportImage.worldBound.height > 180, "Viewport too short.");
            _viewport.RenderForVerification(); yield return null;
            StudioAcceptance.Capture(target, directory, "02-studio-design");
            yield return VerifyStudioAppearance(target, directory, "design");
            yield return VerifyStudioRevisionSession(target, directory);
            yield return VerifyDspSlopeSession(target, directory);
            yield return VerifyCornerBlendSession(target, directory);
            Require(_appRoot.Q("brace-orientation")==null, "Direction dropdown must be removed.");
            // For flange heights of 7 and 30 mm, the flange mesh must span z from −height/1000 to
            // 0, and the cone's local z must equal −height/1000, with a 0.00001 tolerance. For 30
            // mm that is −0.03, so millimetres become metres and the flange grows toward negative
            // z.
            foreach (var flangeHeight in new float[]{7,30}) { var flangeDesign=SubwooferProjectFile.CreateDefault(); flangeDesign.Enclosure.Kind="sealed"; flangeDesign.Enclosure.BraceCount=0; flangeDesign.Enclosure.DecorativeBaffle=false; flangeDesign.Driver.FlangeHeightMillimeter=flangeHeight; flangeDesign.HideTopPanel=true; ApplyProjectForVerification(flangeDesign); _viewport.SetView(28,28); _viewport.FitView(); yield return null; yield return null; var flange=Array.Find(_viewport.GetComponentsInChildren<MeshFilter>(true),f=>f.name=="Fixed mounting flange"); Require(flange!=null,"Flange mesh is missing."); Require(Mathf.Abs(flange.sharedMesh.bounds.min.z+flangeHeight/1000)<0.00001f&&Mathf.Abs(flange.sharedMesh.bounds.max.z)<0.00001f,"Flange must grow outward from the seating face."); var cone=Array.Find(_viewport.GetComponentsInChildren<Transform>(true),t=>t.name=="Moving cone and dustcap"); Require(cone!=null&&Mathf.Abs(cone.localPosition.z+flangeHeight/1000)<0.00001f,"Cone must follow the outward flange face."); _viewport.RenderForVerification(); yield return null; StudioAcceptance.Capture(target, directory, "flange-"+flangeHeight+"mm"); }
            // Wide bass-reflex cabinet with a 5 cm slot on the right side and one longitudinal
            // cross-window brace anchored at −0.35, so the slot, the brace and a later rod must
            // share space.
            var offset = SubwooferProjectFile.CreateDefault(); var box = offset.Enclosure; box.ExternalWidthCentimeter = 100; box.ExternalHeightCentimeter = 60; box.ExternalDepthCentimeter = 65; box.Kind = "bass-reflex"; box.PortShape = "slot"; box.SlotLayout = "side-right"; box.SlotWidthCentimeter = 5; box.TuningHz = 22;
            box.BraceCount = 1; box.CornerInserts = true; BraceGeometry.Enable(box); box.BraceTypes[0] = "Cross window"; box.BraceOrientations[0] = "Longitudinal"; BraceGeometry.SetAnchor(box, 0, -.35);
            // The layout must be accepted by Arrange; its rejection text becomes the failure
            // message.
            Require(PlacementRules.Arrange(offset, out var rejection), rejection);
            ApplyProjectForVerification(offset); yield return null; yield return null;
            // The timer starts before the slider's range preparation, so the measured time
            // includes that focus work and not only the value events.
            _sliderBindingFrame = -1; var timer = Stopwatch.StartNew(); _prepareSliderRange[_slotWidth]();
            // Twenty steps of 0.01 end at 5 + 20 × 0.01 = 5.2 cm. These are value events only, and
            // the commit is timed separately below.
            for (var step = 1; step <= 20; step++) _slotWidth.value = 5 + step * .01f;
            // Budgets are 200 ms for the twenty events and 2000 ms for the commit that rebuilds
            // geometry, physics and UI.
            var eventMs = timer.Elapsed.TotalMilliseconds; Require(eventMs < 200, "Slot slider events stalled the UI."); timer.Restart(); CommitChanges(); var commitMs = timer.Elapsed.TotalMilliseconds;
            // The 0.001 tolerance absorbs float rounding from the accumulated steps.
            Require(Mathf.Abs(_project.Enclosure.SlotWidthCentimeter - 5.2f) < .001f, "Slot slider did not retain its final value.");
            Require(_lastRecalculationError == null, "Slot rebuild failed: " + _lastRecalculationError);
            Require(commitMs < 2000, "Slot commit stalled the UI.");
            _viewport.SetView(0, 80); _viewport.FitView(); yield return null; yield return null;
            SelectBraceForVerification(0); yield return null; yield return null;
            // The drag starts at the brace's current anchor on x and moves 0.02 in the negative
            // direction. After the drop, the anchor must have fallen by more than 0.01.
            var previousAnchor = (float)BraceGeometry.Anchor(_project.Enclosure, 0); var start=new Vector3(previousAnchor,0,0); var end=start+new Vector3(-.02f,0,0);
            timer.Restart(); _viewport.PreviewBraceForVerification(start,end); var dragMs=timer.Elapsed.TotalMilliseconds;
            Require(_viewport.BraceDragActive && _viewport.BracePreviewValid,"Side-brace pointer preview failed: active="+_viewport.BraceDragActive+", valid="+_viewport.BracePreviewValid);
            Require(dragMs<200,"Side-brace pointer preview stalled the UI.");
            _viewport.DropBraceForVerification(end); yield return null;
            Require(BraceGeometry.Anchor(_project.Enclosure,0)<previousAnchor-.01,"Side brace did not move on drop.");
            // A second drag of −0.8 leaves the cabinet. The preview must stay active but invalid,
            // and the drop must leave the project JSON identical to the snapshot taken here.
            var savedBraceProject=_project.ToJson(); start=new Vector3((float)BraceGeometry.Anchor(_project.Enclosure,0),0,0); end=start+new Vector3(-.8f,0,0);
            _viewport.PreviewBraceForVerification(start,end); Require(_viewport.BraceDragActive && !_viewport.BracePreviewValid,"Out-of-cabinet brace preview must be rejected without throwing.");
            _viewport.DropBraceForVerification(end); yield return null; Require(_project.ToJson()==savedBraceProject,"Invalid brace drop changed the project.");
            // Adding a rod must raise the brace count to two, and the full placement validation
            // must still pass with the slot present.
            AddRodBrace(); Require(_project.Enclosure.BraceCount==2, "Add rod beside slot failed."); Require(PlacementRules.Validate(_project, out rejection), rejection);
            _viewport.RenderForVerification(); yield return null;
            StudioAcceptance.Capture(target, directory, "slot-brace-rod");
            // Timings are written with two decimals so a run can be compared with the budgets
            // above.
            File.WriteAllText(Path.Combine(directory,"interaction-timings.txt"), "20 slot slider events including focus: "+eventMs.ToString("F2")+" ms\nSlot commit including geometry, physics and UI: "+commitMs.ToString("F2")+" ms\nSide-brace pointer preview: "+dragMs.ToString("F2")+" ms");
            ApplyProjectForVerification(design); yield return null; yield return null;
            SetStudioAnalysis(true); yield return null; yield return null;
            Require(_appRoot.ClassListContains("studio-analysis"), "Analyse navigation failed."); StudioAcceptance.Capture(target, directory, "03-studio-analysis"); yield return VerifyStudioAppearance(target, directory, "analyse");
            SetStudioAnalysis(false); var projectFile = Path.Combine(directory, "studio-project.json");
            // Saves, then reopens the same file; the restored project name shows the roundtrip
            // worked.
            Require(SaveCurrentProject(projectFile), "Save failed."); LoadProjectAt(projectFile, false);
            Require(_project.ProjectName == "Studio test enclosure", "Project roundtrip failed."); ShowManufacturing(); yield return null; yield return null;
            Require(_manufacturing.resolvedStyle.display != DisplayStyle.None, "Build navigation failed."); StudioAcceptance.Capture(target, directory, "04-studio-build"); yield return VerifyStudioAppearance(target, directory, "build");
            // The manufacturing view is hidden directly, without navigation, before sign-out is
            // tested.
            _manufacturing.style.display = DisplayStyle.None;
            // Sign-out must lock the workspace while leaving the project JSON unchanged. PASS.txt
            // is written only when every earlier check has passed.
            var beforeSignOut = _project.ToJson(); SignOut();
            Require(!SignedIn && !_licensedWorkspace.enabledSelf, "Sign-out must lock workspace."); Require(beforeSignOut == _project.ToJson(), "Sign-out changed project data."); File.WriteAllText(Path.Combine(directory,"PASS.txt"),"Studio: required sign-in, live Pro account, docked inspector, viewport bounds, Design/Analyse/Build navigation, save/open, sign-out and project preservation passed.");
        }

        /// <summary>
        /// Takes the finishing stylesheet off and records the world bounds of each visible element
        /// with a non-zero size, then puts it back. Each recorded element may then move or resize
        /// by at most 0.25 px, and the project must be unchanged. The width slider's dragger must
        /// also show the finish's 4 px corner radius.
        /// </summary>
        IEnumerator VerifyStudioAppearance(RenderTexture target, string directory, string view)
        {
            var finish = Resources.Load<StyleSheet>("StudioFinish");
            if (finish == null) throw new InvalidOperationException("Studio finish stylesheet is missing.");
            var projectBefore = _project.ToJson();
            // Three frames let styles and layout resolve before bounds are read; the same wait
            // follows re-adding the sheet.
            _appRoot.styleSheets.Remove(finish); yield return null; yield return null; yield return null;
            var bounds = new Dictionary<VisualElement, Rect>();
            // ToList takes a snapshot of the query. Hidden or zero-size elements are skipped
            // because their bounds carry no layout to compare.
            foreach (var element in _appRoot.Query<VisualElement>().ToList())
                if (element.resolvedStyle.display != DisplayStyle.None && element.worldBound.width > 0 && element.worldBound.height > 0) bounds[element] = element.worldBound;
            StudioAcceptance.Capture(target, directory, "appearance-" + view + "-before"); _appRoot.styleSheets.Add(finish);
            yield return null; yield return null; yield return null;
            foreach (var item in bounds)
            {
                // Here a is the bound with the finish applied and b is the bound recorded without
                // it.
                var a = item.Key.worldBound; var b = item.Value;
                if (Mathf.Abs(a.x - b.x) > .25f || Mathf.Abs(a.y - b.y) > .25f || Mathf.Abs(a.width - b.width) > .25f || Mathf.Abs(a.height - b.height) > .25f)
                    throw new InvalidOperationException("Appearance changed layout: " + view + " / " + item.Key.name + " / " + string.Join(" ", item.Key.GetClasses()) + " / " + b + " -> " + a);
            }
            if (_project.ToJson() != projectBefore) throw new InvalidOperationException("Appearance changed project data.");
            // A 4 px top-left radius (±0.1) on the slider dragger shows the finish rules actually
            // resolved, and were not just added.
            var slider = _width.Q(null, "unity-base-slider__dragger");
            if (slider == null || Mathf.Abs(slider.resolvedStyle.borderTopLeftRadius - 4) > .1f) throw new InvalidOperationException("Rounded slider finish was not applied.");
            // Appends rather than overwrites, so each of the design, analyse and build views adds
            // its own line.
            StudioAcceptance.Capture(target, directory, "appearance-" + view + "-after"); File.AppendAllText(Path.Combine(directory, "appearance-layout.txt"), view + ": " + bounds.Count + " element bounds unchanged (0.25 px tolerance); project unchanged.\n");
        }

        /// <summary>
        /// Load = Re × coil factor × series drivers ÷ parallel branches, and coil counts below one
        /// count as one. With two coils wired in parallel the factor is 1/(2×2) = 1/4; any other
        /// connection uses 1. Power is V² × load ÷ (load + source)². For example, 40 V into 4 Ω
        /// with no source resistance gives 1600 × 4 ÷ 16 = 400 W. A non-positive load, negative
        /// source or negative voltage returns NaN, but loadOhm is still set.
        /// </summary>
        static double SourcePowerWatts(SubwooferProjectFile project, out double loadOhm)
        {
            var coils = Math.Max(1, project.Driver.CoilCount);
            var paralleledFactor = string.Equals(project.Driver.CoilConnection, "parallel", StringComparison.OrdinalIgnoreCase) ? 1.0 / (coils * coils) : 1;
            loadOhm = project.Driver.ReOhm * paralleledFactor * project.Wiring.SeriesDrivers / project.Wiring.ParallelBranches;
            var source = project.Amplifier.SourceResistanceOhm; var voltage = project.Amplifier.VoltageRms;
            if (loadOhm <= 0 || source < 0 || voltage < 0) return double.NaN;
            return voltage * voltage * loadOhm / ((loadOhm + source) * (loadOhm + source));
        }

        /// <summary>
        /// The voltage slider's upper limit is the voltage that gives 1500 W per woofer, from
        /// inverting the power formula: (load + source) × √(1500 × woofers ÷ load). One woofer on 4
        /// Ω with no source resistance gives 4 × √375 ≈ 77.5 V. Taking the maximum with the current
        /// voltage keeps the present value inside the range, and 100 V is used when the load is not
        /// positive.
        /// </summary>
        void UpdateSourcePower()
        {
            // Does nothing until the label exists; ConfigureStudioInterface creates it, and that
            // method returns early on mobile.
            if (_sourcePower == null) return;
            double loadOhm; var total = SourcePowerWatts(_project, out loadOhm);
            var woofers = Math.Max(1, _project.DriverCount);
            var source = _project.Amplifier.SourceResistanceOhm;
            var voltageFor1500W = loadOhm > 0 ? Math.Sqrt(1500.0 * woofers / loadOhm) * (loadOhm + source) : 100;
            _voltage.highValue = (float)Math.Max(voltageFor1500W, _project.Amplifier.VoltageRms);
            _voltage.tooltip = "Range up to 1500 W per woofer at the Re reference load and current wiring. Actual AC power varies with frequency and DSP.";
            // SetValueWithoutNotify stops the field's change callback from converting this display
            // value back into a voltage.
            if (_powerPerWoofer != null) _powerPerWoofer.SetValueWithoutNotify((float)(total / woofers));
            // A NaN or infinite total shows a dash instead of a number.
            _sourcePower.text = double.IsNaN(total) || double.IsInfinity(total) ? "Power · W RMS: —" : string.Format("Power ≈ {0:F1} W RMS\n{1:F1} W / woofer · Re load {2:F2} Ω\nBefore DSP · adjustable up to {3} W total", total, total / woofers, loadOhm, 1500 * woofers);
        }

        void ConfigureStudioInterface()
        {
            // The restructuring below assumes the input panel, the model drawer and the controls
            // referenced through fields already exist. It is skipped entirely for the mobile
            // experience.
            if (MobileExperience.Enabled) return; _appRoot.AddToClassList("studio-test");
            var styles = Resources.Load<StyleSheet>("StudioInterface"); if (styles != null) _appRoot.styleSheets.Add(styles);
            var finish = Resources.Load<StyleSheet>("StudioFinish"); if (finish != null) _appRoot.styleSheets.Add(finish);
            var workspace = _appRoot.Q(null, "workspace"); var panel = _appRoot.Q<ScrollView>(null, "input-panel"); var viewportCard = _appRoot.Q(null, "viewport-card"); var viewportHeader = viewportCard.Q(null, "viewport-header");
            // Buttons whose text contains "Model" go, since the inspector below is docked rather
            // than opened as a drawer.
            foreach (var button in viewportHeader.Query<Button>().ToList()) if ((button.text ?? "").Contains("Model")) button.RemoveFromHierarchy();
            _modelDrawer.RemoveFromHierarchy(); _modelDrawer.RemoveFromClassList("model-drawer"); _modelDrawer.AddToClassList("studio-inspector"); _modelDrawer.AddToClassList("input-panel"); _modelDrawer.name = "studio-inspector"; _modelDrawer.style.display = DisplayStyle.Flex;
            _modelDrawer.Insert(0, new Label("DESIGN INPUTS") { name = "studio-inspector-kicker" });
            // ToArray takes a snapshot because each Add reparents a child out of the collection
            // being enumerated.
            foreach (var child in panel.contentContainer.Children().ToArray()) _modelDrawer.Add(child);
            panel.RemoveFromHierarchy();
            workspace.Insert(0, _modelDrawer);
            // Studio sections need plainer names. The inspector remains the existing editing controls.
            var cabinet=_width.GetFirstAncestorOfType<Foldout>(); cabinet.text="Cabinet & construction"; cabinet.Insert(0,_units);
            // Old section headings are removed; when a heading sits in a heading row, the whole
            // row is removed with it.
            foreach (var old in _modelDrawer.Query<Label>(null,"section-title").ToList().Where(l=>l.text=="ACOUSTIC LOAD"||l.text=="AMPLIFIER")) if(old.parent.ClassListContains("section-heading-row")) old.parent.RemoveFromHierarchy(); else old.RemoveFromHierarchy();
            // Single throws unless exactly one foldout title starts with "Losses".
            var acoustic=new Foldout(){text="Acoustic Load",name="acoustic-load-controls"}; acoustic.Add(_enclosureKind); acoustic.Add(_sealedControls); var losses=_modelDrawer.Query<Foldout>().ToList().Single(f=>f.text.StartsWith("Losses")); acoustic.Add(losses);
            var driver=_databaseControls.GetFirstAncestorOfType<Foldout>(); driver.text="Driver & T/S parameters"; var coils=_coilCount.GetFirstAncestorOfType<Foldout>(); coils.text="Driver count & wiring";
            var tuning=_tuningControls.GetFirstAncestorOfType<Foldout>(); tuning.text="Ports & Tuning"; tuning.Add(_radiatorControls);
            // The power field converts entered watts per woofer back into voltage as (load +
            // source) × √(watts × woofers ÷ load); 500 W on one 4 Ω woofer with no source
            // resistance gives about 44.7 V. Values that are not finite, not above zero or above
            // 1500 are refused, the display is restored and a notice is shown. Pending settings
            // are flushed first so the load reflects current wiring, and a non-positive load
            // changes nothing. The _binding check ignores updates made by code.
            var amplifier=new Foldout(){text="Amplifier",name="amplifier-controls"}; amplifier.Add(_voltage); _sourcePower=new Label{name="source-power",tooltip="Estimated total power delivered to the drivers using their DC resistance (Re), coil/driver wiring and source resistance: P = V RMS² × Re / (Re + Rs)². Actual AC power depends on frequency, enclosure impedance and DSP. This is not the driver power rating."}; _sourcePower.style.whiteSpace=WhiteSpace.Normal; _powerPerWoofer=new FloatField("Power / woofer · W RMS",1000){isDelayed=true,tooltip="Reference-load estimate using Re, coil/driver wiring and source resistance. 1500 W per woofer maximum; actual frequency-dependent power is different."}; _powerPerWoofer.RegisterValueChangedCallback(evt=>{ if(_binding)return; if(!float.IsFinite(evt.newValue)||evt.newValue<=0||evt.newValue>1500){UpdateSourcePower();NotifyViewport("Enter positive power up to 1500 W RMS per woofer.");return;} FlushPendingSettings(); SourcePowerWatts(_project,out var load); if(load<=0)return; var value=(float)(Math.Sqrt(evt.newValue*Math.Max(1,_project.DriverCount)/load)*(load+_project.Amplifier.SourceResistanceOhm)); Change(()=>_project.Amplifier.VoltageRms=value); CommitChanges(); }); amplifier.Add(_powerPerWoofer); amplifier.Add(_sourcePower); amplifier.Add(_sourceResistance); UpdateSourcePower();
            var dsp=_highPassEnabled.GetFirstAncestorOfType<Foldout>(); dsp.text="DSP filters - PRO"; var appearance=_driverPreset.GetFirstAncestorOfType<Foldout>(); appearance.text="Driver Appearance - PRO";
            var dividedSections = new[] { acoustic, driver, coils, cabinet, tuning, amplifier, dsp, appearance };
            foreach (var section in dividedSections) section.RemoveFromHierarchy();
            // Sections go in from index 1 so they follow the kicker label at index 0; only the
            // first section and the cabinet section start expanded.
            for (var i = 0; i < dividedSections.Length; i++) { _modelDrawer.Insert(i + 1, dividedSections[i]); dividedSections[i].value = i == 0 || dividedSections[i] == cabinet; dividedSections[i].AddToClassList("studio-section"); }
            _studioRail = new VisualElement { name = "studio-rail" }; _studioDesign = ActionButton("Design", () => SetStudioAnalysis(false), "studio-nav"); _studioAnalyse = ActionButton("Analyse", () => SetStudioAnalysis(true), "studio-nav");
            _studioRail.Add(_studioDesign); _studioRail.Add(ActionButton("Build", ShowManufacturing, "studio-nav")); _studioRail.Add(ActionButton("Help", () => ShowHelp("Studio workspace", "Design: cabinet and driver settings on the left, live 3D above the response graphs. Build: engineering checks, cut list and exports. Save and open projects using the header controls. Click an edge or brace for contextual settings. Right-drag to orbit; middle-drag to pan."), "studio-nav"));
            // Inserted at index 0 after the inspector was, so the rail comes first in the
            // workspace.
            workspace.Insert(0, _studioRail);
            var actions=_appRoot.Q(null,"header-actions"); foreach(var old in actions.Query<Button>().ToList()) if(old.text=="Export CSV"||old.text=="Cut List"||old.text=="Editions") old.RemoveFromHierarchy();
            actions.Add(ActionButton("Account",ShowAccountDialog,"quiet-button"));
            _projectName.RemoveFromHierarchy(); _appRoot.Q(null, "results-toolbar").Q<Label>(null, "page-title").text = "Design workspace";
            viewportHeader.Insert(0, new Label("MODEL VIEW") { name = "studio-model-label" }); viewportCard.Add(_designGuide);
            _appRoot.Q(null, "graph-row").Children().Last().AddToClassList("studio-last-graph");
            var camera = viewportHeader.Q(null, "viewport-tools");
            camera.Insert(0, ActionButton("Perspective", () => { _viewport.SetView(-28, 18); _viewport.FitView(); }, "tool-button"));
            camera.Insert(1, ActionButton("Front", () => _viewport.SetView(0, 0), "tool-button"));
            camera.Insert(2, ActionButton("Fit", () => _viewport.FitView(), "tool-button"));
            // Cutaway toggles the top-panel switch only when RequireEdition passes.
            camera.Insert(3, ActionButton("Cutaway", () => { if (!RequireEdition(ZennoRoEdition.Free)) return; _hideTop.value = !_hideTop.value; }, "tool-button"));
            var hint = viewportCard.Q<Label>(null, "viewport-hint"); hint.text = "Click an edge or brace to edit  ·  Right-drag: orbit  ·  Middle-drag: pan"; hint.style.display = DisplayStyle.Flex;
            // The workspace starts in design mode, not analysis.
            SetStudioAnalysis(false);
        }
    }
}
