/*
 * Drives the demo's edit, simulate and display cycle. Change stages edits against a JSON snapshot
 * and sets a due time one second ahead. CommitChanges then checks placement and simulation, and
 * rolls back to the snapshot on any failure. Recalculate refreshes volumes, the cut list, the
 * simulation result, plots and diagnostics. SelectFrequency snaps the chosen frequency to the
 * nearest simulated point and fills the analysis readouts. Load, reset, save and CSV export pass
 * edition checks and share the same bind-and-recalculate path, and the edit path uses the same
 * JSON snapshot restore.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using SubwooferPhysics.Contracts; using UnityEngine; using UnityEngine.UIElements;
namespace SubwooferPhysics.UnityDemo;
public sealed partial class SubwooferPhysicsDemo:MonoBehaviour{
    /// <summary>
    /// On failure this stores the exception message in _lastRecalculationError and resets every
    /// readout instead of rethrowing. LoadProjectAt reads that field to turn a failed recalculation
    /// into an exception of its own.
    /// </summary>
    private void Recalculate(bool inspectOnly=false){
        // The error is cleared first so a caller reading _lastRecalculationError afterwards sees
        // only this run's failure.
        InvalidateSliderRanges(); _lastRecalculationError=null;
        try{
            // Access is checked unless both inspectOnly and HasFreeAccess are true. LoadProjectAt
            // passes true, so with free access an opened file is only inspected.
            if(!inspectOnly||!HasFreeAccess) ValidateProjectAccess(_project);
            _project.PrepareLayout();
            _grossVolume.text=VolumeText(_project.Enclosure.CalculateGrossInternalVolumeLiter());_netVolume.text=VolumeText(_project.Enclosure.CalculateNetVolumeLiter());
            // The port length comes back in meters and is scaled by 100 before LengthText, so
            // 0.325 m shows as 32.5 cm. Enclosure kinds other than bass-reflex show N/A.
            _portLength.text=_project.Enclosure.Kind=="bass-reflex"?LengthText(_project.Enclosure.CalculatePortPhysicalLengthMeter()*100):"N/A";
            _portPath.text=_project.Enclosure.Kind=="bass-reflex"?LengthText(_project.Enclosure.CalculateAvailablePortPathLengthCentimeter()):"N/A";
            if(_viewport!=null)_viewport.UpdateProject(_project);RenderCutList();
            // RecordProjectState runs last, so only a run that simulated and rendered without
            // throwing is recorded.
            _status.text="CALCULATING";_result=_physics.Simulate(_project.ToDto(384));RenderResult();_status.text="LIVE · CORE "+_result.ModelVersion;_status.RemoveFromClassList("status-error");RecordProjectState();
        }catch(Exception exception){
            // Clearing _result makes SelectFrequency return early and makes ExportResults refuse
            // until a later run succeeds. Plots receive null data rather than the stale curves.
            _lastRecalculationError=exception.Message;_result=null;_viewport.SetResponsePoint(null);_portLength.text=_portPath.text=_netVolume.text="—";_cutList.Clear();_splPlot.SetData(null,point=>point.SplDb,false);_impedancePlot.SetData(null,ImpedanceMagnitude,true);_excursionPlot.SetData(null,point=>point.ConeExcursionPeakMeter,true);_maxSpl.text=_maxImpedance.text=_maxExcursion.text=_maxSecondary.text="—";_analysisFrequency.text="Invalid input";_analysisSpl.text=_analysisPhase.text=_analysisImpedance.text=_analysisExcursion.text=_analysisSecondary.text=_analysisDelay.text="—";_status.text="CHECK INPUT";_status.AddToClassList("status-error");RenderError(exception.Message);UpdateDesignAnalysis();UpdateComparison();
        }
    }
    private void RenderResult(){
        UpdateDesignGuide();
        // Excursions are multiplied by 1000 to give millimeters. Max throws on an empty Points
        // array, which lands in Recalculate's catch block.
        double maxSpl=_result.Points.Max(point=>point.SplDb),maxZ=_result.Points.Max(ImpedanceMagnitude),maxX=_result.Points.Max(point=>point.ConeExcursionPeakMeter)*1000,portV=_result.Points.Max(PortPeak),maxPr=_result.Points.Max(point=>point.PassiveRadiatorExcursionPeakMeter)*1000;
        // The secondary figure depends on the enclosure kind: sealed shows N/A, passive-radiator
        // shows peak radiator travel, and any other kind shows port air speed.
        _maxSpl.text=maxSpl.ToString("F1")+" dB";_maxImpedance.text=maxZ.ToString("F1")+" Ω";_maxExcursion.text=maxX.ToString("F2")+" mm";_maxSecondary.text=_project.Enclosure.Kind=="sealed"?"N/A":_project.Enclosure.Kind=="passive-radiator"?maxPr.ToString("F2")+" mm PR":portV.ToString("F2")+" m/s";
        _splPlot.SetData(_result.Points,point=>point.SplDb,false);_impedancePlot.SetData(_result.Points,ImpedanceMagnitude,true);_excursionPlot.SetData(_result.Points,point=>point.ConeExcursionPeakMeter*1000,true);UpdateComparison();
        // While no frequency has been picked (NaN), the marker defaults to the driver's Fs for
        // sealed boxes and to the tuning frequency otherwise. A previous pick is kept and snapped
        // again to the new result's points.
        double selected=double.IsNaN(_selectedFrequencyHz)?(_project.Enclosure.Kind=="sealed"?_project.Driver.FsHz:_project.Enclosure.TuningHz):_selectedFrequencyHz;SelectFrequency(selected);RenderDiagnostics(_result.Diagnostics);UpdateDesignAnalysis();
    }
    private void OnFrequencySelected(double frequencyHz){SelectFrequency(frequencyHz);}
    private void SelectFrequency(double frequencyHz){
        // Distance is |ln(point/target)|, so it is measured in octave-like ratios. For a 100 Hz
        // target, 50 Hz and 200 Hz are equally far (ln 2 ≈ 0.693).
        if(_result==null||_result.Points==null||_result.Points.Length==0)return;ResultPointDto nearest=_result.Points[0];double bestDistance=Math.Abs(Math.Log(nearest.FrequencyHz/frequencyHz));
        // The negated comparison replaces the candidate only when it is strictly closer, so ties
        // keep the earlier point. A NaN distance also counts as closer, because the comparison is
        // false.
        for(var index=1;index<_result.Points.Length;index++){double distance=Math.Abs(Math.Log(_result.Points[index].FrequencyHz/frequencyHz));if(!(distance>=bestDistance)){nearest=_result.Points[index];bestDistance=distance;}}
        // The stored frequency becomes the snapped point's frequency, not the requested one. Only
        // the port plot may be absent, hence the null-conditional call.
        _selectedFrequencyHz=nearest.FrequencyHz;_splPlot.SetSelectedFrequency(nearest.FrequencyHz);_impedancePlot.SetSelectedFrequency(nearest.FrequencyHz);_portPlot?.SetSelectedFrequency(nearest.FrequencyHz);_excursionPlot.SetSelectedFrequency(nearest.FrequencyHz);
        _viewport.SetResponsePoint(nearest);
        _analysisFrequency.text=nearest.FrequencyHz.ToString("F1")+" Hz";_analysisSpl.text=nearest.SplDb.ToString("F1")+" dB";_analysisPhase.text=nearest.PhaseDegrees.ToString("F0")+"°";_analysisImpedance.text=ImpedanceMagnitude(nearest).ToString("F1")+" Ω";_analysisExcursion.text=(nearest.ConeExcursionPeakMeter*1000).ToString("F2")+" mm";
        // The secondary readout follows the same kind rule as the maximum in RenderResult. The
        // text set here is reused in the viewport metrics below, so it must be written first.
        _analysisSecondary.text=_project.Enclosure.Kind=="sealed"?"N/A":_project.Enclosure.Kind=="passive-radiator"?(nearest.PassiveRadiatorExcursionPeakMeter*1000).ToString("F2")+" mm PR":PortPeak(nearest).ToString("F2")+" m/s";_analysisSecondary.tooltip="Peak port air speed (RMS × √2), or peak PR displacement. Port graph uses the same peak convention.";
        _analysisDelay.text=(nearest.GroupDelaySecond*1000).ToString("F1")+" ms";
        if(_viewportMetrics!=null){
            EnclosureInputData enclosure=_project.Enclosure;string portArea=enclosure.Kind=="bass-reflex"?(enclosure.CalculatePortAreaSquareMeter()*enclosure.EffectivePortCount*10000).ToString("F1")+" cm²":"N/A";
            // Dividing liters by 28.316846592 gives cubic feet, so 56.63 L shows as 2.00 ft³. The
            // port area is one port's m² times the effective port count times 10000 for cm².
            _viewportMetrics.text="Internal  "+(enclosure.CalculateGrossInternalVolumeLiter()/28.316846592).ToString("F2")+" ft³   ·   Net  "+(enclosure.CalculateNetVolumeLiter()/28.316846592).ToString("F2")+" ft³\nPort area  "+portArea+"   ·   Port / PR  "+_analysisSecondary.text;
        }
    }
    private void RenderDiagnostics(DiagnosticDto[] diagnostics){
        // The badge count adds the engine's diagnostics to the geometry warnings from
        // DesignLayout.Check.
        _diagnosticList.Clear();var geometry=GeometryDiagnostics();int count=diagnostics.Length+geometry.Count;
        if(count==0){
            _diagnosticBadge.text="✓ No warnings";_diagnosticBadge.RemoveFromClassList("has-warning");var ok=new Label("The T/S set and selected configuration are internally consistent within the v0.1 checks.");ok.AddToClassList("body-copy");_diagnosticList.Add(ok);return;
        }
        // A count of 1 gives "1 issue" and 3 gives "3 issues". The has-warning class stays until a
        // run with no issues removes it.
        _diagnosticBadge.text=count+" issue"+(count==1?"":"s");_diagnosticBadge.AddToClassList("has-warning");
        foreach(DiagnosticDto diagnostic in diagnostics){var label=new Label(diagnostic.Code+"  ·  "+diagnostic.Message);label.AddToClassList("diagnostic-item");_diagnosticList.Add(label);}
        foreach(string warning in geometry){var label=new Label("GEOMETRY  ·  "+warning);label.AddToClassList("diagnostic-item");_diagnosticList.Add(label);}
    }
    /// <summary>
    /// Each cut item becomes a row with its quantity and name above its width × height and notes.
    /// The list is cleared first so rows never accumulate.
    /// </summary>
    private void RenderCutList(){if(_cutList==null)return;_cutList.Clear();foreach(PanelCutItem item in _project.Enclosure.CalculateCutList()){var row=new VisualElement();row.AddToClassList("cut-item");var name=new Label(item.Quantity+"×  "+item.Name);name.AddToClassList("cut-name");var dimensions=new Label(LengthText(item.WidthCentimeter)+" × "+LengthText(item.HeightCentimeter)+"  ·  "+item.Notes);dimensions.AddToClassList("cut-dimensions");row.Add(name);row.Add(dimensions);_cutList.Add(row);}}
    private List<string>GeometryDiagnostics(){return DesignLayout.Check(_project);}
    /// <summary>
    /// The single message replaces all diagnostics and is also sent to the viewport notice and,
    /// when present, the mobile message.
    /// </summary>
    private void RenderError(string message){UpdateDesignGuide();NotifyViewport(message+" Review the input and restore a feasible value.");if(_mobileMessage!=null)_mobileMessage.text=message;_diagnosticList.Clear();_diagnosticBadge.text="Calculation stopped";_diagnosticBadge.AddToClassList("has-warning");var label=new Label(message);label.AddToClassList("diagnostic-item");_diagnosticList.Add(label);}
    /// <summary>
    /// On desktop with no active path, the project picker opens in save mode instead of saving.
    /// Otherwise the project is written to _activeProjectPath.
    /// </summary>
    private void SaveProject(){if(!RequireEdition(ZennoRoEdition.Free))return;if(!MobileExperience.Enabled&&string.IsNullOrWhiteSpace(_activeProjectPath)){ShowProjectPicker(true);return;}SaveCurrentProject(_activeProjectPath);}
    private void LoadProject(){if(!RequireEdition(ZennoRoEdition.Free))return;ShowProjectPicker(false);}
    /// <summary>
    /// The loaded project is simulated and arranged before it replaces _project, and a failed
    /// Recalculate is rethrown. The catch block can therefore restore the previous project. A
    /// recovery load skips the existence check and leaves _activeProjectPath null.
    /// _restoringHistory stays true until the finally block, including on the early returns.
    /// </summary>
    private void LoadProjectAt(string path,bool recovery=false){SubwooferProjectFile previous=_project;_restoringHistory=true;try{if(!recovery&&!ProjectStorage.Exists(path)){RenderError("No saved project exists at this location.");return;}string displayPath=path;var project=recovery?ProjectStorage.LoadRecovery(path,out displayPath):ProjectStorage.Load(path);if(!RequireEdition(ZennoRoEdition.Free))return;CabinetEdges.Enable(project.Enclosure);project.Enclosure.AutomaticRoundPortRouting=true;_physics.Simulate(project.ToDto(384));if(!PlacementRules.Arrange(project,out string arrangementError))throw new InvalidOperationException(arrangementError);CloseEdgeEditor();_changePending=false;_project=project;BindFromProject();Recalculate(true);if(_lastRecalculationError!=null)throw new InvalidOperationException(_lastRecalculationError);_activeProjectPath=recovery?null:path;_viewport.ResetCamera();_filePath.SetValueWithoutNotify(_activeProjectPath??ProjectStorage.DefaultPath);_history.Reset(_project.ToJson(),!recovery);UpdateSaveState();if(_mobileName!=null)_mobileName.SetValueWithoutNotify(_project.ProjectName);_projectPath.text="Opened: "+displayPath;UpdateAccountAccess();if(_mobileMessage!=null)_mobileMessage.text="Opened: "+_project.ProjectName;
    }catch(Exception exception){_project=previous;BindFromProject();Recalculate(false);RenderError("Open failed: "+exception.Message);}finally{_restoringHistory=false;UpdateSaveState();}
}
    /// <summary>
    /// The reset is passed to RequestProjectSwitch rather than run directly.
    /// </summary>
    private void ResetProject(){RequestProjectSwitch(ResetProjectNow);}
    private void ResetProjectNow(){
        // The default project gets exactly one driver at the front face origin, and low-pass
        // filtering starts disabled.
        _changePending=false;CloseEdgeEditor();_project=SubwooferProjectFile.CreateDefault();_project.DriverPlacements=new[]{new PlacementData{Face="Front",X=0,Y=0}};
        // Edge editing is closed and its selection cleared, so no edge index refers into the
        // discarded project.
        _project.Dsp.LowPassEnabled=false;CabinetEdges.Enable(_project.Enclosure);_editingEdge=-1;_edgeEditor.style.display=DisplayStyle.None;_viewport.ClearEdgeSelection();
        // A null active path means the next desktop save opens the picker.
        BindFromProject();Recalculate(false);_activeProjectPath=null;_filePath.SetValueWithoutNotify(ProjectStorage.DefaultPath);_viewport.ResetCamera();
        // The history baseline is the freshly built default project.
        _history.Reset(_project.ToJson(),true);UpdateSaveState();if(_mobileName!=null)_mobileName.SetValueWithoutNotify(_project.ProjectName);_projectPath.text="New project · not saved yet";
    }
    private void ExportResults(){
        // Pending slider settings are flushed before _result is checked, so the export reflects
        // them only once a recalculation has produced a result.
        if(!RequireEdition(ZennoRoEdition.Pro))return;FlushPendingSettings();if(_result==null){RenderError("Calculate a valid project first.");return;}
        try{
            // The extension is replaced, so "designs/box.json" exports as "designs/box.csv". Port
            // speed is written as RMS here, while the display shows peak values.
            string path=Path.ChangeExtension(string.IsNullOrWhiteSpace(_filePath.value)?ProjectStorage.DefaultPath:_filePath.value,".csv");var csv=new System.Text.StringBuilder("Frequency_Hz,SPL_dB,Phase_deg,Z_real_ohm,Z_imag_ohm,Cone_peak_m,Port_RMS_m_s,PR_peak_m,GroupDelay_s,Transfer_real_Pa_V,Transfer_imag_Pa_V\n");
            // G17 with the invariant culture writes round-trippable values with a dot decimal
            // separator, whatever the system locale.
            foreach(ResultPointDto point in _result.Points)csv.AppendLine(string.Join(",",new[]{point.FrequencyHz,point.SplDb,point.PhaseDegrees,point.ImpedanceRealOhm,point.ImpedanceImaginaryOhm,point.ConeExcursionPeakMeter,point.PortVelocityRmsMeterPerSecond,point.PassiveRadiatorExcursionPeakMeter,point.GroupDelaySecond,point.TransferRealPascalPerVolt,point.TransferImaginaryPascalPerVolt}.Select(v=>v.ToString("G17",System.Globalization.CultureInfo.InvariantCulture))));
            // The target folder is created first, so a fresh path does not fail. Any I/O error is
            // shown through RenderError.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);File.WriteAllText(path,csv.ToString());_projectPath.text="CSV: "+path;
        }catch(Exception exception){RenderError(exception.Message);}
    }
    /// <summary>
    /// The _binding guard stops control callbacks fired by BindFromProject from being recorded as
    /// edits.
    /// </summary>
    private void Change(Action change){
        if(_binding)return;if(!RequireEdition(ZennoRoEdition.Free)){BindFromProject();return;}if(!_changingSlider)InvalidateSliderRanges();
        // The snapshot is taken only on the first edit of a pending batch. Several quick edits
        // then roll back together to the state before the batch.
        if(!_changePending){_changeSnapshot=_project.ToJson();_changeGeometry=_project.Enclosure.Copy();}_changePending=true;
        // Free-edition edits are checked against the pre-batch snapshot, and any throw restores
        // that snapshot.
        try{change();if(_licensingReady&&EffectiveEdition==ZennoRoEdition.Free)ValidateFreeInputEdit(SubwooferProjectFile.FromJson(_changeSnapshot));ValidateProjectAccess(_project);}
        catch(Exception exception){_changePending=false;_project=SubwooferProjectFile.FromJson(_changeSnapshot);BindFromProject();UpdateSaveState();NotifyViewport(exception.Message+" Previous design retained.");return;}
        // Each edit moves _changeDue one second past the current time, so continued dragging keeps
        // postponing the commit.
        _changeDue=Time.realtimeSinceStartup+1f;if(_status!=null)_status.text="PENDING · previous results";UpdateDesignGuide();UpdateSourcePower();UpdateSaveState();
    }
    private void CommitChanges(){
        if(!_changePending)return;
        // _changePending is cleared before any work, and the snapshot is held locally for the
        // rollback in the catch block.
        _changePending=false;string snapshot=_changeSnapshot;var previousGeometry=_changeGeometry;
        try{
            // Geometry counts as changed only when an external width, height or depth differs from
            // the pre-batch copy.
            bool geometryChanged=previousGeometry.ExternalWidthCentimeter!=_project.Enclosure.ExternalWidthCentimeter||previousGeometry.ExternalHeightCentimeter!=_project.Enclosure.ExternalHeightCentimeter||previousGeometry.ExternalDepthCentimeter!=_project.Enclosure.ExternalDepthCentimeter;
            // Mounted parts keep their locations only after a resize. The simulation runs here as
            // a check, and its result is discarded.
            ValidateProjectAccess(_project);if(geometryChanged)MountFrame.PreserveLocations(_project,previousGeometry);_project.Enclosure.CornerSelectionMask=15;_physics.Simulate(_project.ToDto(384));
            // After a resize, placements are only validated, not moved. Other edits let
            // PlacementRules rearrange parts, and either failure rolls the batch back.
            bool arranged=geometryChanged?PlacementRules.Validate(_project,out string error):PlacementRules.Arrange(_project,out error);if(!arranged)throw new InvalidOperationException(error);
            // Recalculate without inspectOnly validates access again before rendering.
            BindFromProject();Recalculate();RefreshEdgeLimit();
        }catch(Exception exception){_project=SubwooferProjectFile.FromJson(snapshot);BindFromProject();Recalculate();_diagnosticBadge.text="Change rejected";NotifyViewport(exception.Message+" Try a smaller dimension, radius or component count, or clear space around the selected part. Previous design retained.");if(_mobileMessage!=null)_mobileMessage.text=exception.Message+" Previous design retained.";var label=new Label(exception.Message+" Previous design retained.");label.AddToClassList("diagnostic-item");_diagnosticList.Insert(0,label);}
    }
    private void UpdateEnclosureVisibility(){
        // For bass-reflex boxes the port's physical length feeds the corner mask, and other kinds
        // pass 0.
        if(_project.Enclosure.CornerInserts){int corners=CornerLayout.ActiveMask(_project.Enclosure,_project.Enclosure.Kind=="bass-reflex"?_project.Enclosure.CalculatePortPhysicalLengthMeter():0);_cornerSummary.text=CornerLayout.Count(corners)+" active corner supports. Corners overlapping the slot channel are skipped automatically.";}
        else _cornerSummary.text="Automatic corner supports. Slot-channel space is always kept clear.";
        // Series and parallel driver counts are locked while dual-opposed mounting is on.
        _tuningControls.style.display=_project.Enclosure.Kind=="bass-reflex"?DisplayStyle.Flex:DisplayStyle.None;_sealedControls.style.display=_project.Enclosure.Kind=="sealed"?DisplayStyle.Flex:DisplayStyle.None;_seriesDrivers.SetEnabled(!_project.Enclosure.DualOpposed);_parallelBranches.SetEnabled(!_project.Enclosure.DualOpposed);
        // The mount-face control moves into the radiator or tuning panel as the first child, and
        // it is reinserted only when its parent differs.
        _radiatorControls.style.display=_project.Enclosure.Kind=="passive-radiator"?DisplayStyle.Flex:DisplayStyle.None;_footModel.SetEnabled(_project.Enclosure.Feet);var priorityHost=_project.Enclosure.Kind=="passive-radiator"?_radiatorControls:_tuningControls;if(_mountFace.parent!=priorityHost)priorityHost.Insert(0,_mountFace);
        _circularPortControls.style.display=_project.Enclosure.Kind=="bass-reflex"&&_project.Enclosure.PortShape!="slot"?DisplayStyle.Flex:DisplayStyle.None;_flareRadius.SetEnabled(_project.Enclosure.PortShape=="aero");
        // The radius selector index is reset only when the baffle face changes: Top selects 2, and
        // any other face selects 0.
        _decorativeThickness.SetEnabled(_project.Enclosure.DecorativeBaffle);_doubleBaffle.label="Double baffle · "+_project.Enclosure.BaffleMountFace;_decorativeBaffle.label="Decorative baffle · "+_project.Enclosure.BaffleMountFace;if(_cabinetRadiusSelector!=null&&_radiusBaffleFace!=_project.Enclosure.BaffleMountFace){_radiusBaffleFace=_project.Enclosure.BaffleMountFace;_cabinetRadiusSelector.index=_radiusBaffleFace=="Top"?2:0;}_decorativeHole.SetEnabled(_project.Enclosure.DecorativeBaffle);
        _slotRounded.SetEnabled(_project.Enclosure.UsesSharedSlot);_slotInnerRadius.SetEnabled(_project.Enclosure.UsesSharedSlot);
        // Slot mouth limits convert meters to centimeters and apply LengthScale except while
        // binding. They have a floor of 0.1. The outer radius limit is 30 times the wall
        // thickness, and at least 1.
        _slotMouthA.SetEnabled(_project.Enclosure.UsesSharedSlot);_slotMouthB.SetEnabled(_project.Enclosure.UsesSharedSlot);_slotMouthA.highValue=Mathf.Max(.1f,(float)SlotMouthGeometry.Maximum(_project.Enclosure,0)*100*(_binding?1:LengthScale));_slotMouthB.highValue=Mathf.Max(.1f,(float)SlotMouthGeometry.Maximum(_project.Enclosure,1)*100*(_binding?1:LengthScale));_slotMouthA.tooltip=SlotMouthGeometry.WallSide(_project.Enclosure,0)?"Cabinet wall side · maximum 1 cm, including horizontal slots.":"Partition side · maximum 20 cm, further limited by available cabinet and port dimensions.";_slotMouthB.tooltip=SlotMouthGeometry.WallSide(_project.Enclosure,1)?"Cabinet wall side · maximum 1 cm, including horizontal slots.":"Partition side · maximum 20 cm, further limited by available cabinet and port dimensions.";_outerRadius.highValue=Mathf.Max(1,_project.Enclosure.WallThicknessCentimeter*30);_mountFace.SetEnabled(!_project.Enclosure.UsesDualSideSlot);_slotHeight.SetEnabled(!_project.Enclosure.UsesSharedSlot);_portFoldCount.style.display=_project.Enclosure.UsesSharedSlot?DisplayStyle.None:DisplayStyle.Flex;_slotPortControls.style.display=_project.Enclosure.Kind=="bass-reflex"&&_project.Enclosure.PortShape=="slot"?DisplayStyle.Flex:DisplayStyle.None;
        _highPassFrequency.SetEnabled(_project.Dsp.HighPassEnabled);_highPassSlope.SetEnabled(_project.Dsp.HighPassEnabled);
        _lowPassFrequency.SetEnabled(_project.Dsp.LowPassEnabled);_lowPassSlope.SetEnabled(_project.Dsp.LowPassEnabled);
        // Filter and EQ fields are enabled only while their stage is switched on.
        _peqFrequency.SetEnabled(_project.Dsp.PeakingEqEnabled);_peqQ.SetEnabled(_project.Dsp.PeakingEqEnabled);_peqGain.SetEnabled(_project.Dsp.PeakingEqEnabled);UpdateProConstructionAccess();
    }
    private void OnPlacementChanged(float x,float y,bool driver){
        if(!RequireEdition(ZennoRoEdition.Free))return;
        // When licensing is ready and the current edition does not cover what the project
        // requires, the drag is ignored without any notice.
        if(_licensingReady&&!EditionPolicy.Allows(EffectiveEdition,EditionPolicy.Required(_project)))return;
        if(_changePending){NotifyViewport("Finish the setting change before dragging. The model will update after one second.");return;}
        // One drag session is created lazily after PrepareLayout and reused for later moves.
        if(_dragSession==null){_project.PrepareLayout();_dragSession=new PlacementRules.DragSession(_project);}
        // A successful move only previews the placement in the viewport, and a blocked move leaves
        // the part where it was and shows a notice.
        int index=driver?_project.SelectedDriver:_project.SelectedPort;if(_dragSession.TryMove(driver,index,x,y))_viewport.PreviewPlacement(driver,index);
        else NotifyViewport("Placement blocked: the part touches another component or leaves the usable panel. Move it to clear space, reduce its size, or enlarge the cabinet.");
    }
}
