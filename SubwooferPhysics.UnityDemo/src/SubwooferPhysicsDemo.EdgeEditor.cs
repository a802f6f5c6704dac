using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        void AddCabinetRadiusSelector(VisualElement parent)
        {
            var box = new Foldout
            {
                text = "Cabinet Radii - PRO",
                name = "cabinet-radii-controls",
                value = false
            };
            int[] ids = { 0, 4, CabinetEdges.TopPerimeterControl, 8, 9, 10, 11 };
            var names = new List<string>();
            foreach (int id in ids) names.Add(CabinetEdges.ControlName(id));
            var choice = new DropdownField("Panel / corner", names, 0) { name = "cabinet-radius-selector" };
            _cabinetRadiusSelector = choice;
            box.Add(choice);
            box.Add(ActionButton("Edit radius", () => SelectEditableEdge(ids[choice.index], choice.value), "tool-button"));
            box.Add(new Label("Front/back: all four edges · 0–10 mm. Four lengthwise corners: independently 0–50 mm, where space allows.")
            { style = { whiteSpace = WhiteSpace.Normal } });
            parent.Add(box);
        }

        void CloseEdgeEditor()
        {
            CloseBraceEditor();
            if (_edgePending != null) _edgePending.Pause();
            _editingEdge=-1; if(_edgeEditor!=null){_edgeEditor.style.display=DisplayStyle.None;_edgeEditor.parent?.RemoveFromClassList("edge-editing");} if (_viewport != null) _viewport.ClearEdgeSelection();
        }

        void AddEdgeEditor(VisualElement parent)
        {
            _edgeEditor = new VisualElement { name="edge-editor", style={display=DisplayStyle.None,
                height=132,minHeight=132,flexShrink=0,paddingLeft=12,paddingRight=12,paddingTop=5,paddingBottom=5,backgroundColor=new Color(.055f,.105f,.15f)}};
            var header = new VisualElement { style = { flexDirection = FlexDirection.Row,
                height=44,minHeight=44,flexShrink=0,alignItems=Align.Center } };
            _edgeName = new Label { style = { flexGrow=1, flexShrink=1, minWidth=0, height=40, maxHeight=40,
                marginTop=0, marginBottom=0, fontSize=11, whiteSpace=WhiteSpace.Normal,
                unityTextAlign = TextAnchor.MiddleLeft } };
            header.Add(_edgeName);
            header.Add(ActionButton("Square", delegate { _edgeRequested=0;
                if(_edgePending!=null)_edgePending.Pause(); _edgePending=_edgeSlider.schedule.Execute(() => ApplyEdgeRadius(0)).StartingIn(1000); },
                "tool-button"));
            header.Add(ActionButton("Done", CloseEdgeEditor, "tool-button"));
            _edgeEditor.Add(header);
            _edgeSlider = new Slider("Radius · PRO · mm", 0, 100, SliderDirection.Horizontal, 0) {
                showInputField = true, name="selected-edge-radius", style={height=30,minHeight=30,flexShrink=0}};
            _edgeSlider.AddToClassList("value-slider");
            _edgeSlider.RegisterValueChangedCallback(evt =>
            {
                if (_bindingEdge || _editingEdge < 0) return;
                _edgeRequested = evt.newValue / (_project.DisplayUnits == "Imperial"
                    ? 39.37008f : 1000f);
                if (_edgePending != null) _edgePending.Pause();
                _edgePending = _edgeSlider.schedule.Execute(() => ApplyEdgeRadius(_edgeRequested)).StartingIn(1000);
            });
            _edgeEditor.Add(_edgeSlider);
            _edgeLimit = new Label { style = { whiteSpace = WhiteSpace.Normal, minHeight=25, flexShrink=0, fontSize=10 } };
            _edgeEditor.Add(_edgeLimit);
            parent.Add(_edgeEditor);
        }

        float Radius(EnclosureInputData e, int id)
        {
            if (id == CabinetEdges.TopPerimeterControl) return e.EdgeRadiiMeter[2];
            if (id >= 12) return e.SlotWallRadiiMeter == null ? 0 : e.SlotWallRadiiMeter[id - 12];
            return e.EdgeRadiiMeter[id];
        }
        void StoreRadius(EnclosureInputData e, int id, float value)
        {
            if (id < 12 || id == CabinetEdges.TopPerimeterControl) { CabinetEdges.SetControlRadius(e, id, value); return; }
            if (e.SlotWallRadiiMeter == null) e.SlotWallRadiiMeter = new float[12];
            e.SlotWallRadiiMeter[id - 12] = value;
        }
        double EdgeDimensionLimit(int id)
        {
            var e = _project.Enclosure; if(id < 12 || id == CabinetEdges.TopPerimeterControl) return CabinetEdges.ControlMaximum(e, id);
            if(!e.UsesSharedSlot) return 0;
            var raw = SharedSlotGeometry.RawWalls(e.PortView(e.SlotMountFace,e.CalculatePortPhysicalLengthMeter()), e.CalculatePortPhysicalLengthMeter());
            int wall = (id-12)/6, corner=(id-12)%6;
            if(wall>=raw.Count) return 0;
            if(SlotWallEdges.IsInlet(corner)) return 0;
            for(int i=0;i<raw[wall].Count;i++) if(SlotWallEdges.CornerId(raw[wall].Count,i)==corner) return SlotWallEdges.Maximum(e,raw[wall],i);
            return 0;
        }
        bool RadiusFits(int id, float radius, out string reason)
        {
            var original=_project.Enclosure; var copy=original.Copy(); StoreRadius(copy,id,radius); _project.Enclosure=copy;
            try { return PlacementRules.Validate(_project,out reason); } finally { _project.Enclosure=original; }
        }
        void SelectEditableEdge(int id, string name)
        {
            if (_licensingReady && (!SignedIn || EffectiveEdition != ZennoRoEdition.Pro)) return;
            CloseBraceEditor();
            OpenModelDrawer(false);
            if (_edgePending != null) _edgePending.Pause();
            _editingEdge = id; CabinetEdges.Enable(_project.Enclosure);
            _edgeName.text = id < 12 || id == CabinetEdges.TopPerimeterControl ? CabinetEdges.ControlName(id) : name;
            _edgeEditor.style.display = DisplayStyle.Flex;
            _edgeEditor.parent.AddToClassList("edge-editing");
            OpenModelDrawer(true);
            _viewport.HighlightRadiusControl(id);
            RefreshEdgeLimit();
        }
        void RefreshEdgeLimit()
        {
            if (_editingEdge < 0 || _edgeSlider == null) return;
            float available=(float)EdgeDimensionLimit(_editingEdge), permitted=available;
            if(!RadiusFits(_editingEdge,available,out _))
            {
                float low=0,high=available;
                for(int i=0;i<13;i++){float mid=(low+high)/2;if(RadiusFits(_editingEdge,mid,out _))low=mid;else high=mid;}
                permitted=Mathf.Floor(low*10000)/10000;
                if((_editingEdge<12||_editingEdge==CabinetEdges.TopPerimeterControl)&&available>=.01f&&RadiusFits(_editingEdge,.01f,out _))
                    permitted=Mathf.Max(permitted,.01f);
            }
            float scale = _project.DisplayUnits == "Imperial" ? 39.37008f : 1000f;
            _bindingEdge = true;
            _edgeSlider.label = _project.DisplayUnits == "Imperial" ? "Radius · PRO · in" : "Radius · PRO · mm";
            _edgeSlider.lowValue = 0; _edgeSlider.highValue = Mathf.Max(.0001f, permitted * scale);
            _edgeRequested = Radius(_project.Enclosure, _editingEdge);
            _edgeSlider.SetValueWithoutNotify(_edgeRequested * scale);
            _edgeSlider.SetEnabled(permitted > 5e-05f);
            _bindingEdge = false;
            _edgeLimit.text = "0 = square · max " + (permitted*scale).ToString("F2") +
                (_project.DisplayUnits=="Imperial" ? " in" : " mm") +
                (permitted < available-1e-4 ? " · Limited by existing parts, wall thickness or the air channel." : " · Limited by the cabinet / wall dimensions.");
        }
        void ApplyEdgeRadius(float radius)
        {
            if (_editingEdge >= 0 && !RequireEdition(ZennoRoEdition.Pro)) return;
            if (_editingEdge < 0) return;
            float scale = _project.DisplayUnits == "Imperial" ? 39.37008f : 1000f;
            radius = Mathf.Clamp(radius,0f,_edgeSlider.highValue/scale);
            string reason;
            if(!RadiusFits(_editingEdge,radius,out reason)){_edgeLimit.text=reason;NotifyViewport(reason+" Reduce the radius or move the obstructing component.");return;}
            StoreRadius(_project.Enclosure, _editingEdge, radius);
            _dragSession = null; Recalculate(false);
            _bindingEdge = true; _edgeSlider.SetValueWithoutNotify(radius * scale); _edgeRequested=radius; _bindingEdge=false;
        }
        public void EnableEdgesForVerification() { CabinetEdges.Enable(_project.Enclosure); _viewport.UpdateProject(_project); }
        public void EdgeRadiusForVerification(float meter) { if(_editingEdge<0) throw new InvalidOperationException("No edge selected."); _edgeSlider.value=meter*(_project.DisplayUnits=="Imperial"?39.37008f:1000f); if(_edgePending!=null)_edgePending.Pause();ApplyEdgeRadius(meter); }
        public float EdgeMaximumForVerification { get { return _edgeSlider.highValue/(_project.DisplayUnits=="Imperial"?39.37008f:1000f); } }
        public SubwooferProjectFile ProjectForVerification { get { return _project; } }

        public void VerifyEdgeEditorLayout()
        {
            if (_edgeName.worldBound.yMax > _edgeSlider.worldBound.yMin + 1f ||
                _edgeSlider.worldBound.yMax > _edgeLimit.worldBound.yMin + 1f ||
                _edgeLimit.worldBound.yMax > _edgeEditor.worldBound.yMax + 1f)
                throw new InvalidOperationException("Edge editor rows overlap or extend beyond the panel: name=" + _edgeName.worldBound +
                    " slider=" + _edgeSlider.worldBound + " limit=" + _edgeLimit.worldBound + " editor=" + _edgeEditor.worldBound);
        }

        void AddExplodedControl(VisualElement tools)
        {
            _explodeButton = ActionButton("Explode", () =>
            {
                CancelNewBrace();
                _viewport.SetExploded(!_viewport.ExplodeRequested,true);
                _explodeButton.text = _viewport.ExplodeRequested ? "Assemble" : "Explode";
                _explodeButton.EnableInClassList("active-tool", _viewport.ExplodeRequested);
            }, "tool-button");
            _explodeButton.name="viewport-explode";
            _explodeButton.tooltip="Animate cabinet separation or assembly. Click again to reverse the motion. Baffle layers remain an assembly.";
            tools.Insert(2, _explodeButton);
        }

        public string MeasureInteraction26()
        {
            if (!PlacementRules.Validate(_project, out _))
            {
                _project.Enclosure.TuningHz = 28f;
                BindFromProject();
                Recalculate(false);
                string error;
                if (!PlacementRules.Validate(_project, out error)) throw new InvalidOperationException(error);
            }
            string original = _project.ToJson();
            Stopwatch timer = Stopwatch.StartNew();
            float startValue = _project.Enclosure.SlotMouthRadiiMeter[0] * 100;
            _prepareSliderRange[_slotMouthA]();
            timer.Stop();
            string report = "Cold mouth-slider range: " + timer.Elapsed.TotalMilliseconds.ToString("F2") + " ms";

            _sliderBindingFrame = -1;
            timer.Restart();
            for (int i = 0; i < 20; i++) _slotMouthA.value = startValue - i * .002f;
            timer.Stop();
            report += "\n20 mouth-slider events: " + timer.Elapsed.TotalMilliseconds.ToString("F2") + " ms";
            if (timer.Elapsed.TotalMilliseconds > 100d) throw new InvalidOperationException("Cached slider events took more than 100 ms.");
            CommitChanges();
            if(Math.Abs(_project.Enclosure.SlotMouthRadiiMeter[0]*100 - (startValue-.038f)) > .002f)
                throw new InvalidOperationException("Cached drag reverted or lost its final value: " + (_project.Enclosure.SlotMouthRadiiMeter[0]*100) + " / " + (startValue-.038f));
            _changePending=false;
            _project = SubwooferProjectFile.FromJson(original);
            BindFromProject();

            timer.Restart();
            FindSliderBoundary(startValue, 0, original,
                value => _project.Enclosure.SlotMouthRadiiMeter[0] = value / 100);
            FindSliderBoundary(startValue, 30, original,
                value => _project.Enclosure.SlotMouthRadiiMeter[0] = value / 100);
            timer.Stop();
            report += "\nMouth range calculation: " + timer.Elapsed.TotalMilliseconds.ToString("F2") + " ms";
            return report;
        }

        public void VerifyDatabaseSelection26()
        {
            void Require(bool condition, string text){ if(!condition) throw new InvalidOperationException(text); }
            var p=SubwooferProjectFile.CreateDefault();
            p.Enclosure.Kind="sealed"; p.Enclosure.ExternalWidthCentimeter=120; p.Enclosure.ExternalHeightCentimeter=100;
            p.Enclosure.ExternalDepthCentimeter=100; p.Enclosure.DecorativeBaffle=false; p.Enclosure.CornerInserts=false;
            ApplyProjectForVerification(p); _history.Reset(_project.ToJson(),true);
            var record=_databaseRecords.First(r=>r.AcousticAndMountingReady&&r.voice_coil_count>=1&&r.MeasurementConnection!="unknown"
                && r.fs_hz != p.Driver.FsHz && r.overall_diameter_mm<400&&r.mounting_depth_mm<350&&r.driver_displacement_l<=0);
            float original=_project.Enclosure.DriverDisplacementLiter;
            _databaseManufacturer.SetValueWithoutNotify("All manufacturers"); RefreshDatabaseChoices(); _databaseDriver.value=DatabaseLabel(record);
            Require(_project.Driver.Id==record.driver_id && _project.Driver.FsHz==record.fs_hz,"Selecting the model did not apply its acoustic data.");
            Require(_tsFields.Any(f=>f.label=="Fs · Hz" && Math.Abs(f.value-record.fs_hz)<.001f),"Displayed T/S fields are stale.");
            Require(_project.Enclosure.DriverDisplacementLiter==original && _databaseMessage.text.Contains("estimate"),"Unknown displacement was not identified as an estimate.");
            Require(_databaseMessage.style.display!=DisplayStyle.None,"Database feedback is hidden by section help.");
            Require(_history.IsDirty,"Database selection was not added to project history.");
            var selectedId=_project.Driver.Id;
            _databaseIncludeIncomplete.value=true;
            var incomplete=_databaseRecords.First(r=>!r.SimulationReady(out _));
            _databaseDriver.value=DatabaseLabel(incomplete);
            Require(_project.Driver.Id==selectedId && _databaseMessage.text.StartsWith("Not applied"),"Incomplete record did not produce a visible failure.");
        }
        public void OpenProjectPickerForVerification() { ShowProjectPicker(false, null); }
        void VerifyInterfaceWorkflow(string directory)
        {
            void Require(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
            var baseline=SubwooferProjectFile.CreateDefault(); baseline.Enclosure.Kind="sealed"; ApplyProjectForVerification(baseline);
            if(_viewportNotice!=null)_viewportNotice.style.display=DisplayStyle.None;
            string snapshot=_project.ToJson();
            float startWidth=_project.Enclosure.ExternalWidthCentimeter;
            Action<float> widthSetter=value=>_project.Enclosure.ExternalWidthCentimeter=value;
            var boundaryTimer=Stopwatch.StartNew();
            float widthLimit=FindSliderBoundary(startWidth,1,snapshot,widthSetter);
            Require(widthLimit>1 && widthLimit<startWidth,"Width did not stop at a geometry boundary.");
            Require(SliderCandidateFits(snapshot,widthSetter,widthLimit),"Slider boundary is invalid.");
            Require(!SliderCandidateFits(snapshot,widthSetter,widthLimit-.02f),"Width boundary is too conservative.");
            Require(_project.ToJson()==snapshot,"Slider probing changed the actual project.");
            _sliderBindingFrame=-1;
            _width.value=1; CommitChanges();
            Require(_project.Enclosure.ExternalWidthCentimeter==startWidth,"Invalid slider edit did not restore the previous design.");
            _sliderBindingFrame=-1;
            _width.value=startWidth-1f; CommitChanges();
            Require(_project.Enclosure.ExternalWidthCentimeter<startWidth,"Valid slider edit was not committed.");
            boundaryTimer.Stop();
            float committedWidth=_project.Enclosure.ExternalWidthCentimeter;
            Require(PlacementRules.Validate(_project,out _),"Committed slider produced invalid geometry.");

            string firstPath=Path.Combine(directory,"first-design.json");
            string secondPath=Path.Combine(directory,"second-design.json");
            Require(SaveCurrentProject(firstPath),"First project save failed.");
            Change(()=>{_project.ProjectName="Second design";}); CommitChanges();
            Require(SaveCurrentProject(secondPath),"Second project save failed.");
            LoadProjectAt(firstPath,false);
            Require(_project.ProjectName!="Second design","Opening first project loaded the last saved project.");
            LoadProjectAt(secondPath,false); Require(_project.ProjectName=="Second design","Second project did not reopen.");
            ShowProjectPicker(false,null);
            Require(_projectPicker.Query<Button>().ToList().Any(b=>b.text=="first-design.json") &&
                    _projectPicker.Query<Button>().ToList().Any(b=>b.text=="second-design.json"),"Project picker does not list both projects.");
            _projectPicker.RemoveFromHierarchy();

            _project.DisplayUnits="Imperial"; BindFromProject();
            _sliderBindingFrame=-1;
            float metricWidth=_project.Enclosure.ExternalWidthCentimeter;
            _width.value=.1f; CommitChanges();
            Require(Math.Abs(_project.Enclosure.ExternalWidthCentimeter-metricWidth)<.01f, "Invalid imperial width did not restore the valid design.");
            NotifyViewport("");
            _sliderBindingFrame=-1;
            _width.value=(metricWidth-1f)*LengthScale; CommitChanges();
            Require(Math.Abs(_project.Enclosure.ExternalWidthCentimeter-(metricWidth-1f))<.01f,
                "Valid imperial width was not converted correctly.");
            Require(PlacementRules.Validate(_project,out _),"Imperial slider produced invalid geometry.");
            Require(_project.Enclosure.ExternalWidthCentimeter <= committedWidth + .01f,
                "Imperial slider changed scale incorrectly.");
            _project.DisplayUnits="Metric"; BindFromProject();

            Require(!_appRoot.Query<Foldout>().ToList().Any(f=>f.text=="Compare designs"),"Comparison section is visible.");
            Require(_databaseDriver.label=="Model","Database model label was not updated.");
            if (!MobileExperience.Enabled)
                foreach(var title in new[]{"Driver & T/S parameters","Driver count & wiring"})
                    Require(_appRoot.Query<Foldout>().ToList().Single(f=>f.text==title).Q(null,"section-heading-row")?.Q<Button>() != null,"Missing header help: "+title);
            UnityEngine.Debug.Log("Interface workflow passed; boundary and interaction checks: "+boundaryTimer.ElapsedMilliseconds+" ms.");
        }

        string MobileFolder { get { return Path.Combine(ProjectStorage.DataDirectory, "MobileProjects"); } }
    }
}
