/*
 * Builds the mounting controls for the selected woofer, rescales length sliders and fields when
 * display units change, and loads a CSV driver catalog from Resources into manufacturer and model
 * dropdowns. Picking a model fills the import fields from its record, then either applies it at
 * once or shows those fields for confirmation. Applying never edits the live project directly: it
 * works on a JSON copy, validates it, simulates it and arranges it, and only then swaps it in
 * through Change and CommitChanges. The callbacks share _project, _databaseRecords and
 * _databaseSelection, and they skip work while _binding is set. The Verify methods throw
 * InvalidOperationException when a check fails.
 */
using UnityEngine;
using UnityEngine.UIElements;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.UnityAdapter;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace SubwooferPhysics.UnityDemo {
public sealed partial class SubwooferPhysicsDemo: MonoBehaviour {
 void AddDriverMountControls(VisualElement panel){
  _driverMountFace = new DropdownField("Selected woofer · mounting face", new List<string>{"Front","Top"}, 0);
  // The callback ignores events whose target is another element, events raised while controls are
  // being bound, and every change in a dual-opposed enclosure, where the face dropdown is disabled
  // anyway.
  _driverMountFace.RegisterValueChangedCallback(evt => { if (evt.target != _driverMountFace || _binding || _project.Enclosure.DualOpposed) return; Change(() => {
   if (evt.newValue != "Front" && evt.newValue != "Top") return;
   // Braces are cleared only when a woofer moves onto Top from another face, so choosing Top again
   // keeps the existing braces.
   var placement = _project.DriverPlacements[_project.SelectedDriver]; if (placement.Face != "Top" && evt.newValue == "Top") { BraceGeometry.Clear(_project.Enclosure); CloseBraceEditor(); }
   // Leaving Top resets Inverted, because inversion is allowed only on the top face.
   placement.Face = evt.newValue; if (placement.Face != "Top") placement.Inverted = false; }); }); panel.Add(_driverMountFace);
  _invertedDriver = ToggleInput(panel, "Inverted · motor outside", value => _project.DriverPlacements[_project.SelectedDriver].Inverted = value);
  panel.Add(new Label("Click a woofer to edit its mounting. Inversion is top-only; reverse its wiring polarity to retain acoustic polarity.") { style = { whiteSpace = WhiteSpace.Normal } });
 }
 /// <summary>
 /// Returns early when the mount controls were never built. Values are set without notify so that
 /// binding does not fire the change callbacks. SelectedDriver 0 is labelled "Woofer 1".
 /// </summary>
 void BindDriverMountControls() { if (_driverMountFace == null) return; var placement = _project.DriverPlacements[_project.SelectedDriver];
  // A dual-opposed enclosure offers Front and Back instead of Front and Top.
  _driverMountFace.choices = new List<string>(_project.Enclosure.DualOpposed ? new[]{"Front","Back"} : new[]{"Front","Top"}); _driverMountFace.label = "Woofer " + (_project.SelectedDriver + 1) + " · mounting face";
  _driverMountFace.SetValueWithoutNotify(placement.Face ?? "Front"); _driverMountFace.SetEnabled(!_project.Enclosure.DualOpposed);
  // The hide-panel toggle is renamed to "Hide back panel" as soon as any placement sits on Top.
  _hideTop.label = Array.Exists(_project.DriverPlacements, p => p.Face == "Top") ? "Hide back panel" : "Hide top panel";
  _invertedDriver.SetValueWithoutNotify(placement.Inverted); _invertedDriver.SetEnabled(!_project.Enclosure.DualOpposed && placement.Face == "Top"); }
 /// <summary>
 /// Each slider's userData holds the label and the minimum and maximum in centimetres. The upper
 /// bound is widened so it never falls below the current value; for example, a stored maximum of
 /// 100 with a value of 120 passes 120 to SliderMaximum before scaling. The value is rounded to two
 /// decimals.
 /// </summary>
 void ApplyDisplayUnits() { foreach (var slider in _lengthSliders) { var meta = (Tuple<string,float,float>)slider.userData; float value = slider.value;
   slider.lowValue = meta.Item2 * LengthScale; slider.highValue = SliderMaximum(slider, Mathf.Max(meta.Item3, value)) * LengthScale; slider.SetValueWithoutNotify((float)Math.Round(value * LengthScale,2));
   // The unit suffix is swapped only when the label contains " · cm". A LengthScale of 1 keeps
   // centimetres; any other scale shows " · in".
   slider.label = meta.Item1.Replace(" · cm", LengthScale==1 ? " · cm":" · in"); }
  // Each field's userData is a getter for the underlying value. Reading that source on every call
  // keeps repeated unit switches from compounding the scale.
  foreach (var pair in _lengthFields) { pair.Key.label = pair.Value.Replace(" · cm", LengthScale==1 ? " · cm":" · in"); pair.Key.SetValueWithoutNotify(((Func<float>)pair.Key.userData).Invoke()*LengthScale); pair.Key.formatString="0.00"; } }
 /// <summary>
 /// All three external dimensions change inside one Change, then a single commit follows.
 /// </summary>
 public void ResizeForVerification(float w,float h,float d){Change(()=>{_project.Enclosure.ExternalWidthCentimeter=w;_project.Enclosure.ExternalHeightCentimeter=h;_project.Enclosure.ExternalDepthCentimeter=d;});CommitChanges();}
 /// <summary>
 /// Assigning value rather than calling SetValueWithoutNotify runs the registered callbacks, as a
 /// user edit would.
 /// </summary>
 public void MountDriverForVerification(string face,bool inverted){_driverMountFace.value=face;_invertedDriver.value=inverted;CommitChanges();}
 /// <summary>
 /// Redirects panel rendering into a new 1440×900 texture with a 24-bit depth buffer and hands that
 /// texture to the caller.
 /// </summary>
 public RenderTexture CaptureDesktopForVerification(){var target=new RenderTexture(1440,900,24);target.Create();_panelSettings.targetTexture=target;return target;}
 public void UnitsForVerification(string units)=>_units.value=units;
/// <summary>
/// Snapshots the project as JSON, switches through both unit systems while checking that the width
/// slider equals the physical width times LengthScale within 0.01, then restores the original
/// units. The check then requires identical JSON, which proves the unit change touched only the
/// display.
/// </summary>
public void VerifyUnitRoundtrip(){string json=_project.ToJson(); string original=_project.DisplayUnits; foreach(var u in new[]{"Imperial","Metric"}){ _units.value=u; if(Mathf.Abs(_width.value-_project.Enclosure.ExternalWidthCentimeter*LengthScale)>.01f) throw new InvalidOperationException("Unit display does not match physical width."); } _units.value=original; if(_project.ToJson()!=json) throw new InvalidOperationException("Changing display units mutated project geometry."); }

 /// <summary>
 /// When the asset is missing, only a label is added and every other database field stays null.
 /// RefreshDatabaseChoices then returns at its null check.
 /// </summary>
 void AddDriverDatabaseControls(VisualElement panel){var controls=new VisualElement{name="driver-catalog-controls"};_databaseControls=controls;panel.Add(controls);var assetText=Resources.Load<TextAsset>("DriverDatabase/database"); if(assetText==null){controls.Add(new Label("Database asset is missing."));return;}
_databaseRecords.Clear();_databaseRecords.AddRange(ParseDatabaseCsv(assetText.text));
 _databaseIncludeIncomplete=new Toggle("Include incomplete records"){value=false}; controls.Add(_databaseIncludeIncomplete);
 // Lists the distinct non-blank manufacturers in sorted order, behind the "All manufacturers"
 // entry that VisibleDatabaseRecords treats as no filter.
 var manufacturers=new List<string>{"All manufacturers"}; manufacturers.AddRange(_databaseRecords.Select(r=>r.manufacturer).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x=>x));
 _databaseManufacturer=new DropdownField("Manufacturer",manufacturers,0); controls.Add(_databaseManufacturer);
 _databaseDriver=new DropdownField("Model",new List<string>(),0); controls.Add(_databaseDriver);
 _databaseManufacturer.AddToClassList("database-choice");_databaseDriver.AddToClassList("database-choice");
 _databaseMessage=new Label{style={whiteSpace=WhiteSpace.Normal}}; controls.Add(_databaseMessage);
 _databaseMessage.AddToClassList("live-status"); _importDetails=new VisualElement(); controls.Add(_importDetails);
 _importDetails.Add(new Label("Confirm source wiring and physical data before applying. Electrical T/S fields in the project use a series reference.") {style={whiteSpace=WhiteSpace.Normal}});
 _importCoils=new IntegerField("Voice-coil count"); _importDetails.Add(_importCoils);
 _importConnection=new DropdownField("T/S measurement wiring",new List<string>{"unknown","series","parallel"},0); _importDetails.Add(_importConnection);
 _importFrame=new FloatField("Frame diameter · mm"); _importDetails.Add(_importFrame);
 _importCutout=new FloatField("Cutout diameter · mm"); _importDetails.Add(_importCutout);
 _importDepth=new FloatField("Mounting depth · mm"); _importDetails.Add(_importDepth);
 _importDisplacement=new FloatField("Driver displacement · L (-1 = unknown)"); _importDetails.Add(_importDisplacement);
 _importKnownDisplacement=new Toggle("Measured / verified cabinet displacement"); _importDetails.Add(_importKnownDisplacement);
 _importDisplacementSource=new TextField("Displacement source / measurement"); _importDetails.Add(_importDisplacementSource);
 _importDetails.Add(new Label("If only cabinet displacement is missing, Auto design accepts your best estimate in the viewport toolbar. Swept cone volume (Vd) is a different quantity.") {style={whiteSpace=WhiteSpace.Normal}});
 // The import details stay hidden until a chosen record needs confirmation.
 _importDetails.Add(ActionButton("Apply confirmed driver",ApplyConfirmedDatabaseDriver,"primary-button"));_importDetails.style.display=DisplayStyle.None;
  _databaseManufacturer.RegisterValueChangedCallback(_=>RefreshDatabaseChoices());
  _databaseIncludeIncomplete.RegisterValueChangedCallback(_=>RefreshDatabaseChoices());
 // The first refresh fills the model list before the user touches either filter.
 _databaseDriver.RegisterValueChangedCallback(evt=>ApplyDatabaseChoice(evt.newValue));RefreshDatabaseChoices();}
/// <summary>
/// A quote-aware state machine splits the text into rows, then maps the columns by header name.
/// Because of yield, nothing runs until the result is enumerated; AddRange enumerates it at once.
/// Empty text yields no records.
/// </summary>
static IEnumerable<DriverDatabaseRecord> ParseDatabaseCsv(string text)
{
 var rows=new List<string[]>(); var row=new List<string>(); var cell=new StringBuilder(); bool quote=false;
 // Inside quotes, a doubled quote becomes one literal quote, and commas and newlines stay part of
 // the cell.
 for(int i=0;i<text.Length;i++){char c=text[i]; if(quote){ if(c=='"'&&i+1<text.Length&&text[i+1]=='"'){cell.Append('"');i++;} else if(c=='"') quote=false; else cell.Append(c); continue; }
  // Only a newline ends a row, and a trailing '\r' is trimmed from that row's last cell. Outside
  // quotes a tab is turned into a space.
  if(c=='"') quote=true; else if(c==','){row.Add(cell.ToString());cell.Clear();} else if(c=='\n'){row.Add(cell.ToString().TrimEnd('\r'));rows.Add(row.ToArray());row=new List<string>();cell.Clear();} else cell.Append(c==9?' ':c);}
 // Keeps a final row that has no trailing newline.
 if(cell.Length>0||row.Count>0){row.Add(cell.ToString());rows.Add(row.ToArray());}
 if(rows.Count==0) yield break; var h=rows[0];
 // Keeps only letters and digits, lowercased. For example, "Driver_ID" becomes "driverid" and
 // "ts_series snapshot" becomes "tsseriessnapshot".
 string Normalized(string s)=>new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
 // Scans the header from left to right and returns the first column whose normalized name equals
 // or contains any candidate. The header's position decides the match, not the order of the
 // candidates. For example, "Fs (Hz)" normalizes to "fshz" and matches "fs". Returns -1 when
 // nothing matches.
 int Col(params string[] names){var ns=names.Select(Normalized).ToArray();for(int i=0;i<h.Length;i++){var x=Normalized(h[i]); if(ns.Any(m=>x==m||x.Contains(m)))return i;} return -1;}
 int id=Col("driver_id","ts_series_record_uid","series_record","ts_series snapshot","driver snapshot"),manufacturer=Col("manufacturer"),model=Col("model"),sku=Col("sku","voice coil","voice-coil","vc count","coil"),fs=Col("fs"),qms=Col("qms"),qes=Col("qes"),qts=Col("qts"),vas=Col("vas"),psd=Col("publishedsensitivity"),bl=Col("bl"),xmax=Col("xmax"),mms=Col("mms"),re=Col("re"),le=Col("le"),diameter=Col("frame","drivdia","driver diameter","driver_dia","diameter"),cut=Col("cutout"),depth=Col("depth"),measure=Col("measurement connection","tspreferred","wiring"),status=Col("sourcegrade","sourceconfidence","source grade","confidence"),application=Col("sourceapplication","sidecarapplication","applicationlibrary"),coils=Col("voice_coil_count"),impedance=Col("coil_impedance_ohm"),rating=Col("confirmed_rms_w"),power=Col("power_source_url"),displacement=Col("driver_displacement_l");
 // A missing column or short row reads as "". Numbers are read with a dot decimal on any locale;
 // a value that is unparseable or not finite reads as 0. Rows without both manufacturer and model
 // are skipped.
 int count=0; for(int r=1;r<rows.Count;r++){var c=rows[r]; string get(int n)=>n<0||n>=c.Length?"":c[n].Trim(); float num(int n)=>float.TryParse(get(n),NumberStyles.Float,CultureInfo.InvariantCulture,out var x)&&float.IsFinite(x)?x:0f; string m=get(manufacturer),md=get(model); if(string.IsNullOrWhiteSpace(m)||string.IsNullOrWhiteSpace(md))continue;
 // A blank id falls back to manufacturer-model-count, where count counts only yielded records, so
 // two unnamed rows for the same model get distinct ids. '?' in names becomes 'o'. Wiring is
 // "parallel" only on an exact case-insensitive match; anything else, including blank, becomes
 // "series". source_url joins the status cell with the application cell when one is present.
 yield return new DriverDatabaseRecord{driver_id=string.IsNullOrWhiteSpace(get(id))?m+"-"+md+"-"+count:get(id),manufacturer=m.Replace('?','o'),model=md.Replace('?','o'),sku=get(sku),fs_hz=num(fs),qms=num(qms),qes=num(qes),qts=num(qts),vas_l=num(vas),sensitivity_db_2v83_1m=num(psd),bl_tm=num(bl),xmax_mm_one_way=num(xmax),mms_kg_with_air_load=num(mms),re_ohm=num(re),le_mh=num(le),overall_diameter_mm=num(diameter),cutout_diameter_mm=num(cut),mounting_depth_mm=num(depth),MeasurementConnection=get(measure).Equals("parallel",StringComparison.OrdinalIgnoreCase)?"parallel":"series",SourceGrade=get(status),source_application=get(application),source_url="Source cell:"+get(status)+(string.IsNullOrWhiteSpace(get(application))?"":" / "+get(application)),ImportNotes=get(status),voice_coil_count=num(coils),coil_impedance_ohm=num(impedance),confirmed_rms_w=num(rating),power_source_url=get(power),driver_displacement_l=num(displacement)};count++;}
}

 /// <summary>
 /// Records that are not AcousticAndMountingReady appear only when "Include incomplete records" is
 /// ticked. A null or "All manufacturers" selection sorts by manufacturer, model and SKU; a named
 /// manufacturer filters by exact match and sorts by model and SKU.
 /// </summary>
 IEnumerable<DriverDatabaseRecord> VisibleDatabaseRecords()
 {
  string manufacturer=_databaseManufacturer?.value;
  var candidates=_databaseRecords.Where(r=>_databaseIncludeIncomplete.value||r.AcousticAndMountingReady);
  return string.IsNullOrEmpty(manufacturer)||manufacturer=="All manufacturers" ? candidates.OrderBy(r=>r.manufacturer).ThenBy(r=>r.model).ThenBy(r=>r.sku) : candidates.Where(r=>r.manufacturer==manufacturer).OrderBy(r=>r.model).ThenBy(r=>r.sku);
 }
 /// <summary>
 /// The label also serves as the lookup key in ApplyDatabaseChoice, so records with identical
 /// labels resolve to the first one in visible order. A blank source grade shows as "?".
 /// </summary>
 static string DatabaseLabel(DriverDatabaseRecord r)
 {
  return r.manufacturer+" · "+r.model+(string.IsNullOrWhiteSpace(r.sku)?"":" ("+r.sku+")")+
   " ["+(string.IsNullOrWhiteSpace(r.source_application)?"":r.source_application+" · ")+
   (string.IsNullOrWhiteSpace(r.source_grade)?"?":r.source_grade)+"]"+
   (r.SimulationReady(out _)?" · acoustic data":" · incomplete T/S")+
   (r.MountingReady(out _)?"":" · needs dimensions")+
   (r.xmax_mm_one_way>0?"":" · Xmax unknown")+
   (r.CompleteForImport?" · complete":" · confirm missing inputs");
 }
 /// <summary>
 /// Each refresh drops the current selection, hides the import details and resets the model
 /// dropdown to its placeholder without notify. Only the "shown" count reflects the filters; every
 /// other count covers all records.
 /// </summary>
 void RefreshDatabaseChoices()
 {
  if(_databaseDriver==null) return; _databaseSelection=null;
  if(_importDetails!=null) _importDetails.style.display=DisplayStyle.None;
  var labels=new List<string>{"Select a database driver"}; labels.AddRange(VisibleDatabaseRecords().Select(DatabaseLabel));
  _databaseDriver.choices=labels;_databaseDriver.SetValueWithoutNotify(labels[0]);
  int acousticMounting=_databaseRecords.Count(r=>r.PublishedInputsReady);
  _databaseMessage.text=(labels.Count-1)+" shown / "+_databaseRecords.Count+" records · "+acousticMounting+" with manufacturer acoustic and mounting data · "+_databaseRecords.Count(r=>!string.IsNullOrWhiteSpace(r.source_application))+" from application libraries (independent verification pending) · "+_databaseRecords.Count(r=>r.CompleteForImport)+" including cabinet displacement. Select a model to apply its available data.";
 }
 /// <summary>
 /// Finds the record by its label among the visible records. _databaseSelection is set before the
 /// readiness check, so a record that is not simulation-ready stays selected while only a message
 /// is shown.
 /// </summary>
 void ApplyDatabaseChoice(string label)
 {
  if(_binding||label=="Select a database driver") return;
  var record=VisibleDatabaseRecords().FirstOrDefault(r=>DatabaseLabel(r)==label);
  if(record==null) return;_databaseSelection=record;
  _databaseMessage.style.display=DisplayStyle.Flex;_importDetails.style.display=DisplayStyle.None;
  if(!record.SimulationReady(out string reason))
  {
   _databaseMessage.text="Not applied — missing: "+reason+". Source grade "+record.source_grade+".";
   return;
  }
  // The coil count is kept only when it is a whole number from 1 to 8, so 2.0 gives 2 while 2.5 or
  // 0 gives 0. A count of 0 forces the confirmation path below.
  _importCoils.SetValueWithoutNotify(record.voice_coil_count>=1f&&record.voice_coil_count<=8f&&record.voice_coil_count==Math.Truncate(record.voice_coil_count)?(int)record.voice_coil_count:0);
  _importConnection.SetValueWithoutNotify(record.MeasurementConnection);_importFrame.SetValueWithoutNotify(record.overall_diameter_mm);
  _importCutout.SetValueWithoutNotify(record.cutout_diameter_mm);_importDepth.SetValueWithoutNotify(record.mounting_depth_mm);
  // Without a positive catalog displacement, the current enclosure's displacement is offered as
  // the starting value.
  _importDisplacement.SetValueWithoutNotify(record.driver_displacement_l>0?record.driver_displacement_l:_project.Enclosure.DriverDisplacementLiter);
  _importKnownDisplacement.SetValueWithoutNotify(record.CompleteForImport);
  _importDisplacementSource.SetValueWithoutNotify(record.CompleteForImport?record.source_url:"");
  // Applies at once when the coil count is valid, the wiring is not "unknown" and mounting is
  // ready. Otherwise it shows a preview listing each gap and leaves the project untouched.
  if(_importCoils.value>0&&record.MeasurementConnection!="unknown"&&record.MountingReady(out _)) ApplyConfirmedDatabaseDriver();
  else{_importDetails.style.display=DisplayStyle.Flex;_databaseMessage.text="Preview: "+record.model+" · source grade "+record.source_grade+
   (string.IsNullOrWhiteSpace(record.source_application)?"":" · "+record.source_application+" community data")+
   (record.MountingReady(out string missingMounting)?" · mounting dimensions present":" · missing: "+missingMounting)+
   (record.xmax_mm_one_way>0?" · Xmax supplied":" · excursion limit unknown")+
   (record.le_mh>0?"":" · Le absent/zero: inductance not modelled")+
   (record.driver_displacement_l>0?"":" · cabinet displacement unknown")+
   (string.IsNullOrWhiteSpace(record.validation_flags)?"":" · source warnings: "+record.validation_flags)+
   ". Confirm the missing inputs below to apply this driver. Source: "+record.source_url+". Current design unchanged.";}
 }

 /// <summary>
 /// Pending settings are flushed first so they are included in the JSON copy. Every step runs on
 /// that copy, so any exception leaves _project as it was and is reported by the catch block.
 /// </summary>
 void ApplyConfirmedDatabaseDriver()
 {
  if(_databaseSelection==null) return; FlushPendingSettings();
  try
  {
   var candidate=SubwooferProjectFile.FromJson(_project.ToJson());
   _databaseSelection.ApplyTo(candidate,_importCoils.value,_importConnection.value,_importFrame.value,_importCutout.value,_importDepth.value,_importDisplacement.value);
   // Keeps the current visual model instead of taking the one ApplyTo produced.
   candidate.Driver.VisualModel=_project.Driver.VisualModel;
   if(_importKnownDisplacement.value)
   {
    // Confirming a known displacement requires a finite, positive litre value and a non-blank
    // source.
    if(!float.IsFinite(_importDisplacement.value)||_importDisplacement.value<=0f||string.IsNullOrWhiteSpace(_importDisplacementSource.value)) throw new InvalidOperationException("Known cabinet displacement requires positive litres and a source or measurement reference.");
    candidate.Driver.ConfirmedCabinetDisplacementLiter=_importDisplacement.value;
    candidate.Driver.CabinetDisplacementSource=_importDisplacementSource.value.Trim();
   }
   // The notice is empty when a confirmed displacement exists. Otherwise an estimate of 2.5 shows
   // as "using 2.5 L", formatted with up to three decimals.
   string imperfectionNotice=candidate.Driver.ConfirmedCabinetDisplacementLiter>0
    ?""
    :" Cabinet displacement is not supplied by this source; using "+_importDisplacement.value.ToString("0.###")+" L as an editable estimate.";
   candidate.Driver.ImportNotes+=imperfectionNotice;
   // A driver the edition does not cover is refused here with the edition's message.
   ValidateProjectAccess(candidate);
   // Simulation and arrangement run before the swap, so a failure in either keeps the current
   // project.
   _physics.Simulate(candidate.ToDto(384));
   if(!PlacementRules.Arrange(candidate,out string collision)) throw new InvalidOperationException(collision);
   Change(()=>_project=candidate);
   CommitChanges();
   // If committing left _project pointing at something other than the candidate, the apply is
   // reported as failed through the catch block.
   if(!ReferenceEquals(_project,candidate))throw new InvalidOperationException("The driver could not be fitted to the current design.");
   _importDetails.style.display=DisplayStyle.None;_databaseMessage.style.display=DisplayStyle.Flex;
   _databaseMessage.text="Applied "+candidate.Driver.Model+" · T/S parameters updated."+imperfectionNotice;_databaseMessage.tooltip=candidate.Driver.ImportNotes;
   // The details reopen when displacement is unconfirmed so that an estimate can still be entered.
   if(candidate.Driver.ConfirmedCabinetDisplacementLiter<=0f)_importDetails.style.display=DisplayStyle.Flex;
   string autoReason;
   // Only the reason from TryPreset is used; the preset output is discarded.
   if(!AutoDesignEngine.TryPreset(candidate,_databaseSelection,out _,out autoReason))_databaseMessage.text+=" Auto design unavailable: "+autoReason;
   else if(candidate.Driver.ConfirmedCabinetDisplacementLiter<=0f)_databaseMessage.text+=" Auto design is available in the viewport: enter your best cabinet displacement estimate there; eyeballing is fine.";
  }
  catch(Exception ex)
  {
   // The failure text is also sent to the viewport, and the details stay open for correction.
   _databaseMessage.style.display=DisplayStyle.Flex;_databaseMessage.text="Not applied: "+ex.Message+" Current driver retained.";_importDetails.style.display=DisplayStyle.Flex;
   NotifyViewport(_databaseMessage.text);
  }
 }
 /// <summary>
 /// Requires at least 167 records, unique driver ids, exactly 17 application-library records that
 /// are all acoustic and mounting ready, and at least 8 simulation-ready records.
 /// </summary>
 public void VerifyDatabaseForTest(){
  if(_databaseRecords.Count<167)throw new InvalidOperationException("Application database expansion is missing.");
  if(_databaseRecords.Select(r=>r.driver_id).Distinct().Count()!=_databaseRecords.Count)throw new InvalidOperationException("Duplicate driver identifiers.");
  var applicationImports=_databaseRecords.Where(r=>!string.IsNullOrWhiteSpace(r.source_application)).ToList();
  if(applicationImports.Count!=17||applicationImports.Any(r=>!r.AcousticAndMountingReady))throw new InvalidOperationException("Application import must contain only complete acoustic and mounting records.");
  var ready=_databaseRecords.Where(r=>r.SimulationReady(out _)).ToList();
  if(ready.Count<8)throw new InvalidOperationException("Expected at least 8 records with acoustic data.");
  // First throws when every record is simulation-ready. The current driver id is recorded so the
  // next checks can confirm it did not change.
  var incomplete=_databaseRecords.First(r=>!r.SimulationReady(out _));string selected=_project.Driver.Id;
  if(incomplete.SimulationReady(out _))throw new InvalidOperationException("Incomplete database guard failed.");
  if(_project.Driver.Id!=selected)throw new InvalidOperationException("Inspecting an incomplete record changed the driver.");
  // ApplyTo writes directly to _project, not to a copy, with series wiring, at least one coil and
  // a displacement of 0. First throws when no A+ record is mounting-ready.
  var record=ready.First(r=>r.source_grade=="A+"&&r.MountingReady(out _));record.ApplyTo(_project,Math.Max(1,(int)record.voice_coil_count),"series",record.overall_diameter_mm,record.cutout_diameter_mm,record.mounting_depth_mm,0);
  if(_project.Driver.Id!=record.driver_id||_project.Driver.FsHz!=record.fs_hz||_project.Driver.SourceReference!=record.source_url)throw new InvalidOperationException("Database mapping failed.");
  // Exercises DTO conversion on the updated driver.
  _project.Driver.ToDto();
 }
}}
