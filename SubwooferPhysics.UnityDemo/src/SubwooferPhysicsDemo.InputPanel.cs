/*
 * Builds the demo's scrollable input panel. Every control writes one value into `_project` through
 * a helper or a dropdown callback. Most edits are routed through `Change`, while the units
 * dropdown rebinds and recalculates on its own. The created controls are kept in fields so they
 * can be read and refreshed later. Some callbacks skip events while `_binding` is set, so values
 * pushed into a control during binding are not written back. Controls are added top to bottom,
 * except for a few that are created early and placed in later foldouts, and the wiring foldout,
 * which is moved up at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Returns the root `ScrollView`, but most of the work is the side effect of assigning the
        /// control fields. A second call would replace every stored reference with a new control.
        /// </summary>
        private VisualElement BuildInputPanel()
        {
            ScrollView panel = new ScrollView();
            panel.AddToClassList("input-panel");

            // The dropdown starts at index 0, Metric. Its callback does not use `Change`. It
            // stores the chosen text, calls `BindFromProject` so every control shows values in the
            // new units, and then calls `Recalculate(false)`.
            _units = new DropdownField("Units", new List<string> { "Metric", "Imperial" }, 0, null, null);
            _units.RegisterValueChangedCallback(evt =>
            {
                // Values set into controls while `_binding` is true would otherwise come back
                // through this callback. Returning here keeps a rebind from writing the old value
                // and starting another rebind.
                if (_binding)
                {
                    return;
                }
                _project.DisplayUnits = evt.newValue;
                BindFromProject();
                Recalculate(false);
            });
            panel.Add(_units);
            _units.tooltip = "Geometry units: cm/L or in/ft³. T/S, electrical and curve units remain explicitly labeled.";

            // `TextInput` takes no container, so these two fields are only created here. They are
            // added to the panel later, inside the driver foldout.
            _manufacturer = TextInput("Manufacturer", value => _project.Driver.Manufacturer = value);
            _model = TextInput("Model", value => _project.Driver.Model = value);
            AddDriverDatabaseControls(panel);

            // The initial index 1 selects the second design name. The callback turns the chosen
            // text back into a position with `Array.IndexOf` and hands that index to
            // `ApplyDesign`. As the label below says, only appearance changes.
            _driverPreset = new DropdownField("Driver appearance", new List<string>(DriverPresets.DesignNames), 1, null, null);
            _driverPreset.RegisterValueChangedCallback(evt =>
                Change(() => DriverPresets.ApplyDesign(_project.Driver, Array.IndexOf(DriverPresets.DesignNames, evt.newValue))));
            panel.Add(_driverPreset);
            AddDriverMountControls(panel);
            panel.Add(new Label("Design changes appearance only, never T/S or mounting dimensions. Select and drag directly in 3D.") { style = { whiteSpace = WhiteSpace.Normal } });

            panel.Add(SectionTitle("CABINET GEOMETRY"));
            // Each geometry slider gets only a setter and a centimeter range, for example 30–120
            // cm for width. The enclosure properties are always written in centimeters.
            _width = SliderInput("External width · cm", 30f, 120f, value => _project.Enclosure.ExternalWidthCentimeter = value);
            _height = SliderInput("External height · cm", 25f, 100f, value => _project.Enclosure.ExternalHeightCentimeter = value);
            _depth = SliderInput("External depth · cm", 20f, 100f, value => _project.Enclosure.ExternalDepthCentimeter = value);
            _wallThickness = SliderInput("Wall thickness · cm", 1.2f, 3.6f, value => _project.Enclosure.WallThicknessCentimeter = value);
            panel.Add(_width);
            panel.Add(_height);
            panel.Add(_depth);
            panel.Add(_wallThickness);

            // The finish is stored as the visible text itself, for example "Walnut", with no
            // mapping to an internal key.
            _finish = new DropdownField("Cabinet finish", new List<string> { "MDF", "Oak", "Honey Oak", "Smoked Oak", "Black Oak", "Walnut", "Plywood", "Piano Gloss Black" }, 0, null, null);
            _finish.RegisterValueChangedCallback(evt => Change(() => _project.Enclosure.Finish = evt.newValue));
            panel.Add(_finish);

            Foldout tintFoldout = new Foldout { text = "Finish color / tint", value = false };
            panel.Add(tintFoldout);
            // Unlike `SliderInput`, `AppearanceSlider` takes a getter as well as a setter and adds
            // itself to the given foldout. Hue runs 0–360 degrees, tint amount 0–1 and brightness
            // 0.25–2.
            AppearanceSlider(tintFoldout, "Tint hue · degrees", 0f, 360f, () => _project.Enclosure.FinishHue, v => _project.Enclosure.FinishHue = v);
            AppearanceSlider(tintFoldout, "Tint amount", 0f, 1f, () => _project.Enclosure.FinishTint, v => _project.Enclosure.FinishTint = v);
            AppearanceSlider(tintFoldout, "Brightness", 0.25f, 2f, () => _project.Enclosure.FinishBrightness, v => _project.Enclosure.FinishBrightness = v);
            tintFoldout.Add(new Label("Tint amount 0 = original wood color. Appearance only."));

            // `ToggleInput` adds the toggle to the container passed in and returns it, so no
            // separate `Add` follows.
            _feet = ToggleInput(panel, "Isolation feet", v => _project.Enclosure.Feet = v);
            _footModel = new DropdownField("Foot model", new List<string> { "Isolation feet", "Rubber caps" }, 0, null, null);
            _footModel.RegisterValueChangedCallback(evt => Change(() => _project.Enclosure.FootModel = evt.newValue));
            panel.Add(_footModel);
            AddCabinetRadiusSelector(panel);

            Foldout baffleFoldout = new Foldout { text = "Baffle construction", value = false };
            // The double and decorative baffle toggles live in a foldout that starts closed.
            _doubleBaffle = ToggleInput(baffleFoldout, "Double baffle", v => _project.Enclosure.DoubleBaffle = v);
            _decorativeBaffle = ToggleInput(baffleFoldout, "Decorative baffle / flush driver · PRO", v => _project.Enclosure.DecorativeBaffle = v);
            _decorativeThickness = FloatInput(baffleFoldout, "Decorative thickness · cm",
                () => _project.Enclosure.DecorativeBaffleThicknessCentimeter,
                v => _project.Enclosure.DecorativeBaffleThicknessCentimeter = v);
            // The getter shows a value derived from the current driver through
            // `DecorativeHoleDiameterCentimeter(_project.Driver)`. The setter writes the stored
            // `DecorativeBaffleHoleDiameterCentimeter`, so the displayed value can follow the
            // driver while the stored one is what the user typed.
            _decorativeHole = FloatInput(baffleFoldout, "Woofer opening · cm",
                () => _project.Enclosure.DecorativeHoleDiameterCentimeter(_project.Driver),
                v => _project.Enclosure.DecorativeBaffleHoleDiameterCentimeter = v);
            _outerRadius = new Slider();
            _slotRounded = new Toggle();
            baffleFoldout.Add(new Label("Cabinet radii: front/back perimeter together; four lengthwise corners separately. Slot-wall edges remain individually editable.") { style = { whiteSpace = WhiteSpace.Normal } });
            baffleFoldout.Add(new Label("External dimensions stay fixed. The decorative layer recesses only the driver flange; ports stay on the front surface.") { style = { whiteSpace = WhiteSpace.Normal } });
            panel.Add(baffleFoldout);

            // Both chips start with the "— L" placeholder. They show nothing real until a
            // calculation fills them.
            VisualElement volumeRow = new VisualElement();
            volumeRow.AddToClassList("volume-row");
            _grossVolume = VolumeChip(volumeRow, "INTERNAL", "— L");
            _netVolume = VolumeChip(volumeRow, "NET", "— L");
            panel.Add(volumeRow);

            Foldout bracingFoldout = new Foldout { name = "bracing-controls", text = "Bracing", value = false };
            bracingFoldout.AddToClassList("data-foldout");
            // Open area is limited to 50–90 percent. The label further down says it applies to
            // window braces.
            _braceOpenArea = SliderInput("Open area · %", 50f, 90f, value => _project.Enclosure.BraceOpenAreaPercent = value);
            bracingFoldout.Add(_braceOpenArea);

            // The window brace and round rod buttons are created and hidden at once with
            // `DisplayStyle.None`. They stay in the foldout but take no space.
            Button windowBraceButton = ActionButton("Add window brace", AddWindowBrace, "quiet-button");
            windowBraceButton.style.display = DisplayStyle.None;
            bracingFoldout.Add(windowBraceButton);
            // The two flags passed to `AddOpenBrace` pick the variant: (true, false) for
            // horizontal, (false, false) for vertical and (false, true) for transverse.
            _addHorizontalOpenBrace = ActionButton("Add horizontal brace", () => AddOpenBrace(true, false), "quiet-button");
            bracingFoldout.Add(_addHorizontalOpenBrace);
            _addVerticalOpenBrace = ActionButton("Add vertical brace", () => AddOpenBrace(false, false), "quiet-button");
            bracingFoldout.Add(_addVerticalOpenBrace);
            _addTransverseOpenBrace = ActionButton("Add transverse brace", () => AddOpenBrace(false, true), "quiet-button");
            // Of the add buttons, only this one gets an element name, so it is the one that can be
            // found by a name query.
            _addTransverseOpenBrace.name = "add-transverse-brace";
            bracingFoldout.Add(_addTransverseOpenBrace);
            Button rodBraceButton = ActionButton("Add round rod", AddRodBrace, "quiet-button");
            rodBraceButton.style.display = DisplayStyle.None;
            bracingFoldout.Add(rodBraceButton);
            // The three open-brace buttons are hidden as well. The brace controls added on the
            // next line follow all five hidden buttons in the foldout.
            _addHorizontalOpenBrace.style.display = DisplayStyle.None;
            _addVerticalOpenBrace.style.display = DisplayStyle.None;
            _addTransverseOpenBrace.style.display = DisplayStyle.None;
            AddNewBraceControls(bracingFoldout);

            // The selector is built into a throwaway `VisualElement`, so it exists and can be read
            // but is not shown in this panel.
            _selectedBrace = IntegerInput(new VisualElement(), "Selected brace", value =>
            {
                // The value is clamped to between 1 and `BraceCount`, with `BraceCount` treated as
                // at least 1. For example, typing 7 with three braces shows 3, and any input with
                // zero braces shows 1. `SetValueWithoutNotify` writes the clamped number back
                // without firing this callback again. Then `BindBracePosition` runs.
                _selectedBrace.SetValueWithoutNotify(Mathf.Clamp(value, 1, Mathf.Max(1, _project.Enclosure.BraceCount)));
                BindBracePosition();
            });
            // The slider works in percent from 5 to 95, but positions are stored as fractions. The
            // whole array is rebuilt from `DesignLayout.BracePosition`, so braces without an
            // explicit position get their current layout value.
            _bracePosition = SliderInput("Depth position · %", 5f, 95f, value =>
            {
                EnclosureInputData enclosure = _project.Enclosure;
                float[] positions = new float[enclosure.BraceCount];
                for (int index = 0; index < positions.Length; index++)
                {
                    positions[index] = DesignLayout.BracePosition(enclosure, index);
                }
                // With zero braces the empty array is still assigned, and nothing is indexed.
                if (positions.Length != 0)
                {
                    // The selected index is clamped again in case the brace count shrank after
                    // selection. For example, with three braces, brace 2 selected and the slider
                    // at 40, `positions[1]` becomes 0.4.
                    positions[Mathf.Clamp(_selectedBrace.value - 1, 0, positions.Length - 1)] = value / 100f;
                }
                enclosure.BracePositions = positions;
            });
            bracingFoldout.Add(new Label("Choose a brace variant, preview, rotate and place it. Click a placed brace to edit it. Green: fits. Red: collision. Open area applies to window braces.") { style = { whiteSpace = WhiteSpace.Normal } });
            _corners = ToggleInput(bracingFoldout, "45° corner supports", value => _project.Enclosure.CornerInserts = value);
            _cornerSummary = new Label { style = { whiteSpace = WhiteSpace.Normal } };
            bracingFoldout.Add(_cornerSummary);
            // The support leg slider covers 2–10 cm, and the foldout holding the bracing controls
            // is added to the panel next.
            _cornerSize = SliderInput("Support leg · cm", 2f, 10f, value => _project.Enclosure.CornerSizeCentimeter = value);
            panel.Add(bracingFoldout);

            _hideTop = ToggleInput(panel, "Hide top panel", value => _project.HideTopPanel = value);

            panel.Add(SectionTitle("ACOUSTIC LOAD"));
            // The dropdown shows readable names, but the model stores lowercase keys. "Sealed"
            // maps to "sealed", "Passive radiator" to "passive-radiator", and any other text to
            // "bass-reflex".
            _enclosureKind = new DropdownField("Enclosure type", new List<string> { "Bass-reflex", "Sealed", "Passive radiator" }, 0, null, null);
            _enclosureKind.RegisterValueChangedCallback(evt => Change(() =>
            {
                _project.Enclosure.Kind = evt.newValue == "Sealed" ? "sealed"
                    : evt.newValue == "Passive radiator" ? "passive-radiator"
                    : "bass-reflex";
                // Any kind other than "sealed" switches dual-opposed off. That option sits in
                // `_sealedControls`, and the mount-face callback ignores sealed boxes.
                if (_project.Enclosure.Kind != "sealed")
                {
                    _project.SetDualOpposed(false);
                }
                // Visibility is updated after `Kind` is assigned, so it reads the new enclosure
                // type.
                UpdateEnclosureVisibility();
            }));
            panel.Add(_enclosureKind);

            _sealedControls = new VisualElement();
            // This toggle goes through `SetDualOpposed` rather than setting a field, the same call
            // used to clear the option when the type changes.
            _dualOpposed = ToggleInput(_sealedControls, "Dual opposed · front + rear", value => _project.SetDualOpposed(value));
            _sealedControls.Add(new Label("Uses two identical drivers on opposite panels. The rear driver is locked directly opposite the front driver.") { style = { whiteSpace = WhiteSpace.Normal } });
            panel.Add(_sealedControls);

            _tuningControls = new VisualElement();
            // Tuning ranges from 15 to 50 Hz. It sits in `_tuningControls` together with the port
            // settings.
            _tuning = SliderInput("Tuning · Hz", 15f, 50f, value => _project.Enclosure.TuningHz = value);
            _tuningControls.Add(_tuning);

            _portShape = new DropdownField("Port shape", new List<string> { "Slot port", "Round", "Aero port" }, 0, null, null);
            _portShape.RegisterValueChangedCallback(evt => Change(() =>
            {
                // "Round" is stored as "circular", "Aero port" as "aero", and anything else as
                // "slot". Visibility is updated afterwards so the matching port controls show.
                _project.Enclosure.PortShape = evt.newValue == "Round" ? "circular"
                    : evt.newValue == "Aero port" ? "aero"
                    : "slot";
                UpdateEnclosureVisibility();
            }));
            _tuningControls.Add(_portShape);

            // The dropdown is filled from `MountFrame.PortFaces`, but the callback may accept the
            // wider `MountFrame.Faces` list when a shared slot is used.
            _mountFace = new DropdownField("Selected port · mounting face", new List<string>(MountFrame.PortFaces), 0, null, null);
            _mountFace.RegisterValueChangedCallback(evt =>
            {
                // Change events can reach this handler from child elements, so only events
                // targeting the dropdown itself count. Events raised during binding and events for
                // sealed boxes are ignored.
                if (evt.target != _mountFace || _binding || _project.Enclosure.Kind == "sealed")
                {
                    return;
                }
                // Any value outside the allowed face list is dropped before `Change` runs. That
                // list is `Faces` when `UsesSharedSlot` is true and `PortFaces` otherwise.
                if (Array.IndexOf(_project.Enclosure.UsesSharedSlot ? MountFrame.Faces : MountFrame.PortFaces, evt.newValue) < 0)
                {
                    return;
                }
                Change(() =>
                {
                    // A bass-reflex slot port keeps its face in two places, `SlotMountFace` and
                    // the first port placement, and both are written together.
                    if (_project.Enclosure.Kind == "bass-reflex" && _project.Enclosure.PortShape == "slot")
                    {
                        _project.Enclosure.SlotMountFace = evt.newValue;
                        _project.PortPlacements[0].Face = evt.newValue;
                    }
                    else
                    {
                        // Round, aero and passive-radiator ports change only the placement of the
                        // port selected in 3D.
                        PlacementData placement = _project.PortPlacements[_project.SelectedPort];
                        // When a passive radiator moves to a different face, its X and Y offsets
                        // are reset to 0. Offsets from the old face are not carried over.
                        if (_project.Enclosure.Kind == "passive-radiator" && placement.Face != evt.newValue)
                        {
                            placement.X = 0f;
                            placement.Y = 0f;
                        }
                        placement.Face = evt.newValue;
                    }
                    // Choosing Bottom also switches the feet on, and choosing Top sets
                    // `HideTopPanel` back to false.
                    if (evt.newValue == "Bottom")
                    {
                        _project.Enclosure.Feet = true;
                    }
                    if (evt.newValue == "Top")
                    {
                        _project.HideTopPanel = false;
                    }
                });
            });
            _tuningControls.Add(_mountFace);
            _tuningControls.Add(new Label("Click a port in 3D, then choose its mounting face. Each round/aero port can use a different face.") { style = { whiteSpace = WhiteSpace.Normal } });

            _circularPortControls = new VisualElement();
            _portDiameter = SliderInput("Port diameter · cm", 5f, 20f, value => _project.Enclosure.PortDiameterCentimeter = value);
            _circularPortControls.Add(_portDiameter);
            // The port count is clamped to between 1 and `MaximumPortCount` before it is stored.
            _portCount = IntegerInput(_circularPortControls, "Port count", value => _project.Enclosure.PortCount = Mathf.Clamp(value, 1, MaximumPortCount));
            _flareRadius = SliderInput("Flare radius · cm", 0.5f, 5f, value => _project.Enclosure.FlareRadiusCentimeter = value);
            _circularPortControls.Add(_flareRadius);
            _circularPortControls.Add(new Label("Automatic: straight while the port fits the available depth; otherwise at most one 90° bend per port. Impossible layouts are rejected.") { style = { whiteSpace = WhiteSpace.Normal } });
            _tuningControls.Add(_circularPortControls);

            _slotPortControls = new VisualElement();
            // The default index 1 selects "Right side". The stored keys are "side-left",
            // "side-right", "center", "dual-side" and "legacy".
            _slotLayout = new DropdownField("Slot layout · PRO", new List<string> { "Left side", "Right side", "Center", "Dual sides", "Free duct (legacy)" }, 1, null, null);
            _slotLayout.RegisterValueChangedCallback(evt =>
            {
                // Besides the target and binding checks, the value must be one of the dropdown's
                // current choices. The extra labels in the mapping below, "Bottom", "Top" and "Top
                // and bottom", are accepted only when they are among those choices.
                if (evt.target != _slotLayout || _binding || !_slotLayout.choices.Contains(evt.newValue))
                {
                    return;
                }
                Change(() =>
                {
                    _project.Enclosure.SlotLayout = evt.newValue == "Left side" || evt.newValue == "Bottom" ? "side-left"
                        : evt.newValue == "Right side" || evt.newValue == "Top" ? "side-right"
                        : evt.newValue == "Center" ? "center"
                        : evt.newValue == "Dual sides" || evt.newValue == "Top and bottom" ? "dual-side"
                        : "legacy";
                    // After the layout changes, `LimitWallRadii` is applied to the enclosure's
                    // slot wall radii before the dual-side face is enforced.
                    SlotMouthGeometry.LimitWallRadii(_project.Enclosure);
                    // A dual-side slot always uses the front face, so both copies of the face are
                    // set to "Front".
                    if (_project.Enclosure.UsesDualSideSlot)
                    {
                        _project.Enclosure.SlotMountFace = "Front";
                        _project.PortPlacements[0].Face = "Front";
                    }
                });
            });
            _slotPortControls.Add(_slotLayout);
            _horizontalSlot = ToggleInput(_slotPortControls, "Horizontal slot · PRO", value => _project.Enclosure.HorizontalSlot = value);
            _slotWidth = SliderInput("Slot width · cm", 2f, 50f, value => _project.Enclosure.SlotWidthCentimeter = value);
            _slotHeight = SliderInput("Slot height · cm", 2f, 15f, value => _project.Enclosure.SlotHeightCentimeter = value);
            // The fold count is clamped to between 0 and 2.
            _portFoldCount = IntegerInput(_slotPortControls, "Fold count", value => _project.Enclosure.PortFoldCount = Mathf.Clamp(value, 0, 2));
            _portClearance = SliderInput("Clearance · cm", 1f, 8f, value => _project.Enclosure.PortClearanceCentimeter = value);
            _slotInnerRadius = new Slider();
            // The slider is in centimeters, but the radii are stored in meters. `Enable` runs
            // before the write, and the value is capped at `SlotMouthGeometry.Maximum` for side 0.
            // For example, 12 cm becomes 0.12, or the maximum if that is smaller.
            _slotMouthA = SliderInput("Mouth side A radius · PRO · cm", 0f, 20f, value =>
            {
                SlotMouthGeometry.Enable(_project.Enclosure);
                _project.Enclosure.SlotMouthRadiiMeter[0] = (float)Math.Min(value / 100f, SlotMouthGeometry.Maximum(_project.Enclosure, 0));
            });
            // Side B follows the same steps at index 1 of `SlotMouthRadiiMeter`.
            _slotMouthB = SliderInput("Mouth side B radius · PRO · cm", 0f, 20f, value =>
            {
                SlotMouthGeometry.Enable(_project.Enclosure);
                _project.Enclosure.SlotMouthRadiiMeter[1] = (float)Math.Min(value / 100f, SlotMouthGeometry.Maximum(_project.Enclosure, 1));
            });
            _slotPortControls.Add(_slotWidth);
            _slotPortControls.Add(_slotHeight);
            _slotPortControls.Add(_portClearance);
            _slotPortControls.Add(_slotMouthA);
            _slotPortControls.Add(_slotMouthB);
            _slotPortControls.Add(new Label("Mouth side A/B creates a large, full-height transition from the front baffle into either or both slot walls. This is separate from small edge machining.") { style = { whiteSpace = WhiteSpace.Normal } });
            _tuningControls.Add(_slotPortControls);

            VisualElement portInfoRow = new VisualElement();
            portInfoRow.AddToClassList("volume-row");
            // The port length and path capacity chips start with "— cm" placeholders and sit
            // inside `_tuningControls`.
            _portLength = VolumeChip(portInfoRow, "PORT LENGTH", "— cm");
            _portPath = VolumeChip(portInfoRow, "PATH CAPACITY", "— cm");
            _tuningControls.Add(portInfoRow);
            panel.Add(_tuningControls);

            _radiatorControls = new VisualElement();
            Foldout radiatorFoldout = new Foldout { text = "Passive-radiator parameters", value = true };
            radiatorFoldout.AddToClassList("data-foldout");
            // Each radiator parameter field gets a getter and a setter and is also collected in
            // `_radiatorFields`, so the group can be handled through one list.
            _radiatorFields.Add(FloatInput(radiatorFoldout, "Mmp · g",
                () => _project.Enclosure.RadiatorMovingMassGram,
                value => _project.Enclosure.RadiatorMovingMassGram = value));
            _radiatorFields.Add(FloatInput(radiatorFoldout, "Cmp · mm/N",
                () => _project.Enclosure.RadiatorComplianceMillimeterPerNewton,
                value => _project.Enclosure.RadiatorComplianceMillimeterPerNewton = value));
            _radiatorFields.Add(FloatInput(radiatorFoldout, "Rmp · Ns/m",
                () => _project.Enclosure.RadiatorMechanicalResistanceNewtonSecondPerMeter,
                value => _project.Enclosure.RadiatorMechanicalResistanceNewtonSecondPerMeter = value));
            _radiatorFields.Add(FloatInput(radiatorFoldout, "Sd · cm²",
                () => _project.Enclosure.RadiatorAreaSquareCentimeter,
                value => _project.Enclosure.RadiatorAreaSquareCentimeter = value));
            _radiatorFields.Add(FloatInput(radiatorFoldout, "Xmax · mm",
                () => _project.Enclosure.RadiatorXmaxMillimeter,
                value => _project.Enclosure.RadiatorXmaxMillimeter = value));
            _radiatorFields.Add(FloatInput(radiatorFoldout, "Displacement per PR · L",
                () => _project.Enclosure.RadiatorDisplacementLiter,
                value => _project.Enclosure.RadiatorDisplacementLiter = value));
            // The radiator count is kept at 1 or more.
            _radiatorCount = IntegerInput(radiatorFoldout, "Radiator count", value => _project.Enclosure.RadiatorCount = Mathf.Max(1, value));
            _radiatorControls.Add(radiatorFoldout);
            panel.Add(_radiatorControls);

            Foldout lossesFoldout = new Foldout { text = "Losses · Qa / Ql / Qp", value = false };
            lossesFoldout.AddToClassList("data-foldout");
            // Qa, Ql and Qp sit in their own foldout, added straight to the panel, yet they are
            // collected in the same `_radiatorFields` list as the radiator parameters.
            _radiatorFields.Add(FloatInput(lossesFoldout, "Qa", () => _project.Enclosure.Qa, value => _project.Enclosure.Qa = value));
            _radiatorFields.Add(FloatInput(lossesFoldout, "Ql", () => _project.Enclosure.Ql, value => _project.Enclosure.Ql = value));
            _radiatorFields.Add(FloatInput(lossesFoldout, "Qp", () => _project.Enclosure.Qp, value => _project.Enclosure.Qp = value));
            panel.Add(lossesFoldout);

            panel.Add(SectionTitle("AMPLIFIER"));
            // The voltage slider starts at 0.001 V, not 0. Source resistance may be 0 Ω.
            _voltage = SliderInput("Source voltage · V RMS", 0.001f, 100f, value => _project.Amplifier.VoltageRms = value);
            _sourceResistance = SliderInput("Source resistance · Ω", 0f, 4f, value => _project.Amplifier.SourceResistanceOhm = value);
            panel.Add(_voltage);
            panel.Add(_sourceResistance);

            Foldout dspFoldout = new Foldout { text = "DSP filters", value = false };
            dspFoldout.AddToClassList("data-foldout");
            _highPassEnabled = ToggleInput(dspFoldout, "High-pass", value => _project.Dsp.HighPassEnabled = value);
            _highPassFrequency = SliderInput("HP frequency · Hz", 10f, 60f, value => _project.Dsp.HighPassFrequencyHz = value);
            dspFoldout.Add(_highPassFrequency);
            // The default index 1 selects 12 dB/oct.
            _highPassSlope = new DropdownField("HP slope", new List<string> { "6 dB/oct", "12 dB/oct", "18 dB/oct", "24 dB/oct" }, 1, null, null);
            _highPassSlope.tooltip = "Butterworth roll-off in decibels per octave. Cutoff frequency is the -3 dB point.";
            _highPassSlope.RegisterValueChangedCallback(evt => Change(() =>
            {
                // The slope is computed from the choice's position as (index + 1) × 6. For
                // example, "18 dB/oct" at index 2 gives 18. Q is always set to 1/√2, about 0.7071,
                // whichever slope is picked.
                _project.Dsp.HighPassSlopeDbPerOctave = (1 + _highPassSlope.choices.IndexOf(evt.newValue)) * 6;
                _project.Dsp.HighPassQ = (float)(1d / Math.Sqrt(2d));
            }));
            dspFoldout.Add(_highPassSlope);

            _lowPassEnabled = ToggleInput(dspFoldout, "Low-pass", value => _project.Dsp.LowPassEnabled = value);
            _lowPassFrequency = SliderInput("LP frequency · Hz", 40f, 160f, value => _project.Dsp.LowPassFrequencyHz = value);
            dspFoldout.Add(_lowPassFrequency);
            _lowPassSlope = new DropdownField("LP slope", new List<string> { "6 dB/oct", "12 dB/oct", "18 dB/oct", "24 dB/oct" }, 1, null, null);
            _lowPassSlope.tooltip = "Butterworth roll-off in decibels per octave. Cutoff frequency is the -3 dB point.";
            _lowPassSlope.RegisterValueChangedCallback(evt => Change(() =>
            {
                // The same computation as the high-pass slope. For example, "24 dB/oct" at index 3
                // gives 24, with Q fixed at 1/√2.
                _project.Dsp.LowPassSlopeDbPerOctave = (1 + _lowPassSlope.choices.IndexOf(evt.newValue)) * 6;
                _project.Dsp.LowPassQ = (float)(1d / Math.Sqrt(2d));
            }));
            dspFoldout.Add(_lowPassSlope);

            _peqEnabled = ToggleInput(dspFoldout, "Parametric EQ", value => _project.Dsp.PeakingEqEnabled = value);
            // Peaking EQ frequency runs 15–120 Hz, Q runs 0.3–8, and gain runs −12 to +12 dB.
            _peqFrequency = SliderInput("PEQ frequency · Hz", 15f, 120f, value => _project.Dsp.PeakingEqFrequencyHz = value);
            _peqQ = SliderInput("PEQ Q", 0.3f, 8f, value => _project.Dsp.PeakingEqQ = value);
            _peqGain = SliderInput("PEQ gain · dB", -12f, 12f, value => _project.Dsp.PeakingEqGainDb = value);
            dspFoldout.Add(_peqFrequency);
            dspFoldout.Add(_peqQ);
            dspFoldout.Add(_peqGain);
            panel.Add(dspFoldout);

            Foldout driverFoldout = new Foldout { text = "Driver and T/S parameters", value = false };
            driverFoldout.AddToClassList("data-foldout");
            // The manufacturer, model and database controls created near the top are placed here,
            // then `AddDriverFields` adds the rest of the driver fields.
            driverFoldout.Add(_manufacturer);
            driverFoldout.Add(_model);
            driverFoldout.Add(_databaseControls);
            driverFoldout.Add(new Label("Re, Le and BL: all coils in series. Geometry is an adjustable generic model.") { style = { whiteSpace = WhiteSpace.Normal } });
            AddDriverFields(driverFoldout);
            panel.Add(driverFoldout);

            Foldout wiringFoldout = new Foldout { text = "Driver count and wiring", value = true };
            wiringFoldout.AddToClassList("data-foldout");
            // The coil count is kept at 1 or more. The coil connection dropdown stores "parallel"
            // or "series".
            _coilCount = IntegerInput(wiringFoldout, "Voice coils", value => _project.Driver.CoilCount = Mathf.Max(1, value));
            _coilConnection = new DropdownField("Coil connection", new List<string> { "Series", "Parallel" }, 0, null, null);
            _coilConnection.RegisterValueChangedCallback(evt =>
                Change(() => _project.Driver.CoilConnection = evt.newValue == "Parallel" ? "parallel" : "series"));
            wiringFoldout.Add(_coilConnection);
            // The series count is capped at `MaximumDriverCount` divided by the parallel branch
            // count, using integer division. Series times parallel then stays within
            // `MaximumDriverCount`, except that at least one driver per branch is always allowed.
            _seriesDrivers = IntegerInput(wiringFoldout, "Drivers in series", value =>
                _project.Wiring.SeriesDrivers = Mathf.Clamp(value, 1, Math.Max(1, MaximumDriverCount / Math.Max(1, _project.Wiring.ParallelBranches))));
            // The mirror of the series rule. For example, with 3 drivers in series, the parallel
            // count is capped at `MaximumDriverCount` / 3.
            _parallelBranches = IntegerInput(wiringFoldout, "Parallel branches", value =>
                _project.Wiring.ParallelBranches = Mathf.Clamp(value, 1, Math.Max(1, MaximumDriverCount / Math.Max(1, _project.Wiring.SeriesDrivers))));
            panel.Add(wiringFoldout);
            // The wiring foldout was first added at the end of the panel. Inserting it again moves
            // it to the slot just below the driver appearance dropdown.
            panel.Insert(panel.IndexOf(_driverPreset) + 1, wiringFoldout);

            return panel;
        }
    }
}
