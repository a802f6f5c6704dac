/*
 * Builds the UI Toolkit trees for the results view and the insights sidebar, creates the driver
 * parameter inputs, and copies the current project into every control. The builders store the
 * labels, plots, fields and buttons they create in instance fields. BindFromProject later
 * dereferences those fields, so the builders must run before the first bind. The driver inputs go
 * into _tsFields, and each one's userData must hold a Func<float> getter, because the bind loop
 * reads it that way to refresh the field. Binding writes with SetValueWithoutNotify while _binding
 * is set, so refreshing controls does not feed values back into the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using UnityEngine;
using UnityEngine.UIElements;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Editor-like subwoofer workspace: a 3D model viewport with camera controls
    /// plus SPL / impedance / excursion responses, synchronized with a full set
    /// of enclosure, driver, and solver-backed DSP controls.
    /// </summary>
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Children are added top to bottom: toolbar, metric cards, viewport, frequency inspector,
        /// then the three graphs; the design comparison only on mobile, whose analysis page
        /// shows it (on the desktop it stays hidden in this version).
        /// </summary>
        private VisualElement BuildResultsPanel()
        {
            // The order of the Add calls below sets the vertical layout, so moving one of them
            // reorders the panel on screen.
            VisualElement results = new VisualElement();
            results.AddToClassList("results-panel");

            VisualElement toolbar = new VisualElement();
            toolbar.AddToClassList("results-toolbar");
            Label title = new Label("Live system response");
            title.AddToClassList("page-title");
            toolbar.Add(title);
            // The pill is kept in a field and starts as "CALCULATING" until other code changes its
            // text.
            _status = new Label("CALCULATING");
            _status.AddToClassList("status-pill");
            toolbar.Add(_status);
            results.Add(toolbar);

            VisualElement metrics = new VisualElement();
            metrics.AddToClassList("metric-row");
            // Each MetricCard call appends one card to the metrics row and returns an element that
            // is kept in a field; the dash strings are the initial text shown before any values
            // are written.
            _maxSpl = MetricCard(metrics, "MAX SPL", "— dB");
            _maxImpedance = MetricCard(metrics, "MAX |Z|", "— Ω");
            _maxExcursion = MetricCard(metrics, "MAX EXCURSION", "— mm");
            _maxSecondary = MetricCard(metrics, "SECONDARY", "—");
            results.Add(metrics);
            results.Add(BuildViewportCard());
            results.Add(BuildFrequencyInspector());

            VisualElement graphs = new VisualElement();
            graphs.AddToClassList("graph-row");
            // GraphCard appends a card to the graphs row; the second string is the card's
            // subtitle, and the returned element is stored as the plot for later drawing.
            _splPlot = GraphCard(graphs, "SPL RESPONSE", "10 — 200 Hz");
            _impedancePlot = GraphCard(graphs, "INPUT IMPEDANCE", "|Z|");
            _excursionPlot = GraphCard(graphs, "CONE EXCURSION", "peak");
            results.Add(graphs);
            // The comparison controls are created only on mobile, so desktop code must not assume
            // they exist.
            if (MobileExperience.Enabled) results.Add(BuildComparisonControls());
            return results;
        }

        private VisualElement BuildViewportCard()
        {
            VisualElement card = new VisualElement();
            card.AddToClassList("viewport-card");
            VisualElement header = new VisualElement();
            header.AddToClassList("viewport-header");
            Label title = new Label("PARAMETRIC 3D CABINET");
            title.AddToClassList("graph-title");
            header.Add(title);
            VisualElement tools = new VisualElement();
            tools.AddToClassList("viewport-tools");
            // The quality controls are added only on desktop, ahead of the size button, so on
            // mobile the fullscreen button is the only tool in the header.
            if (!MobileExperience.Enabled)
            {
                AddViewportQualityControls(tools);
            }
            _viewportSizeButton = ActionButton(
                "⛶",
                CycleViewportSize,
                "tool-button");
            _viewportSizeButton.name = "viewport-fullscreen";
            _viewportSizeButton.tooltip =
                "Expand viewport; click again for viewport-only fullscreen. Escape returns to normal.";
            tools.Add(_viewportSizeButton);
            header.Add(tools);
            card.Add(header);

            VisualElement viewCommands = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row }
            };
            viewCommands.AddToClassList("camera-views");
            viewCommands.style.flexWrap = Wrap.Wrap;
            // Each view button passes a fixed pair of floats to SetView, for example 0 and 85 for
            // the top view. Fit view delegates to FitView instead.
            viewCommands.Add(ActionButton("Perspective", () => _viewport.SetView(28f, 28f), "tool-button"));
            viewCommands.Add(ActionButton("Front view", () => _viewport.SetView(0f, 0f), "tool-button"));
            viewCommands.Add(ActionButton("Top view", () => _viewport.SetView(0f, 85f), "tool-button"));
            viewCommands.Add(ActionButton("Fit view", () => _viewport.FitView(), "tool-button"));
            VisualElement navigationCommands = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    flexWrap = Wrap.Wrap
                }
            };
            navigationCommands.AddToClassList("camera-controls");
            // Six pan buttons are built from three axes times two directions, giving labels X −, X
            // +, Y −, Y +, Z −, Z +.
            foreach (string axis in new[] { "X", "Y", "Z" })
            {
                foreach (int direction in new[] { -1, 1 })
                {
                    // delta is declared inside the inner loop, so each lambda captures its own
                    // vector. For "Y −", for example, Vector3.up * -1 * 0.05 gives (0, -0.05, 0).
                    // If one variable were shared outside the loops, every button would pan by the
                    // last value computed.
                    Vector3 delta = (axis == "X"
                        ? Vector3.right
                        : axis == "Y" ? Vector3.up : Vector3.forward)
                        * direction * 0.05f;
                    navigationCommands.Add(ActionButton(axis + (direction > 0 ? " +" : " −"),
                        () => _viewport.PanWorld(delta), "tool-button"));
                }
            }
            navigationCommands.Add(ActionButton("Camera reset",
                () => _viewport.ResetCamera(), "tool-button"));
            card.Add(viewCommands);
            card.Add(navigationCommands);
            // The metrics label is added as a child of the image and positioned absolutely, 10 px
            // from the left and 38 px from the top, so it overlays the rendered view.
            _viewportImage = new Image();
            _viewportImage.AddToClassList("viewport-image");
            card.Add(_viewportImage);
            // PickingMode.Ignore keeps the overlay from receiving pointer events, so clicks and
            // drags over it still reach the viewport image beneath.
            _viewportMetrics = new Label
            {
                name = "viewport-metrics",
                pickingMode = PickingMode.Ignore
            };
            _viewportMetrics.style.position = Position.Absolute;
            _viewportMetrics.style.left = 10f;
            _viewportMetrics.style.top = 38f;
            _viewportMetrics.style.color = new Color(0.80f, 0.94f, 1f);
            _viewportMetrics.style.backgroundColor = new Color(0.02f, 0.07f, 0.09f, 0.85f);
            _viewportMetrics.style.paddingLeft = 8f;
            _viewportMetrics.style.paddingRight = 8f;
            _viewportMetrics.style.paddingTop = 4f;
            _viewportMetrics.style.paddingBottom = 4f;
            _viewportMetrics.style.fontSize = 13f;
            _viewportImage.Add(_viewportMetrics);
            // The edge and brace editors are appended after the image, so they appear below the
            // view and above the hint line.
            AddEdgeEditor(card);
            AddBraceEditor(card);
            Label hint = new Label(
                "Click an edge to round · drag component · right = orbit · middle = pan");
            hint.AddToClassList("viewport-hint");
            card.Add(hint);
            return card;
        }

        private VisualElement BuildFrequencyInspector()
        {
            VisualElement inspector = new VisualElement();
            inspector.AddToClassList("analysis-strip");
            // Only the frequency entry passes true as the fourth argument; the other six entries
            // use the default. Their dash strings are the initial text.
            _analysisFrequency = AnalysisValue(inspector, "ANALYSIS FREQUENCY", "— Hz", true);
            _analysisSpl = AnalysisValue(inspector, "SPL", "— dB");
            _analysisPhase = AnalysisValue(inspector, "PHASE", "—°");
            _analysisImpedance = AnalysisValue(inspector, "IMPEDANCE", "— Ω");
            _analysisExcursion = AnalysisValue(inspector, "CONE", "— mm");
            _analysisSecondary = AnalysisValue(inspector, "PORT / PR", "—");
            _analysisDelay = AnalysisValue(inspector, "GROUP DELAY", "— ms");
            return inspector;
        }

        private VisualElement BuildInsightsPanel()
        {
            // The panel is a ScrollView, so a long diagnostic list and cut list scroll inside it
            // rather than growing the layout.
            VisualElement panel = new ScrollView();
            panel.AddToClassList("insights-panel");
            _diagnosticBadge = new Label("Not calculated yet");
            _diagnosticBadge.AddToClassList("diagnostic-badge");
            _diagnosticList = new VisualElement();
            panel.Add(_diagnosticBadge);
            panel.Add(_diagnosticList);
            panel.Add(SectionTitle("CUT LIST · CONCEPT"));
            _cutList = new VisualElement();
            _cutList.AddToClassList("cut-list");
            panel.Add(_cutList);
            panel.Add(ActionButton("Export printable construction report",
                ExportConstructionReport, "quiet-button"));
            panel.Add(SectionTitle("PROJECT FILE"));
            // With isDelayed set, the text field commits its value only when editing ends, not on
            // every keystroke. Both the field and the path label start from
            // ProjectStorage.DefaultPath.
            _filePath = new TextField { value = ProjectStorage.DefaultPath, isDelayed = true };
            panel.Add(_filePath);
            _projectPath = new Label(ProjectStorage.DefaultPath);
            _projectPath.AddToClassList("path-label");
            panel.Add(_projectPath);
            return panel;
        }

        /// <summary>
        /// Each FloatInput receives a label, a getter and a setter. The lambdas read the _project
        /// field when they are called, not when they are created, so they follow whichever project
        /// object is current. The list mixes driver properties with two enclosure displacement
        /// values, and every entry is refreshed by the _tsFields loop in BindFromProject.
        /// </summary>
        private void AddDriverFields(VisualElement parent)
        {
            _tsFields.Add(FloatInput(parent, "Frame diameter · cm",
                () => _project.Driver.FrameDiameterCentimeter,
                value => _project.Driver.FrameDiameterCentimeter = value));
            _tsFields.Add(FloatInput(parent, "Cutout diameter · cm",
                () => _project.Driver.CutoutDiameterCentimeter,
                value => _project.Driver.CutoutDiameterCentimeter = value));
            _tsFields.Add(FloatInput(parent, "Flange height · mm",
                () => _project.Driver.FlangeHeightMillimeter,
                value => _project.Driver.FlangeHeightMillimeter = value));
            _tsFields.Add(FloatInput(parent, "Mounting depth · cm",
                () => _project.Driver.MountingDepthCentimeter,
                value => _project.Driver.MountingDepthCentimeter = value));
            _tsFields.Add(FloatInput(parent, "Visual magnet diameter · ×",
                () => _project.Driver.MagnetDiameterScale,
                value => _project.Driver.MagnetDiameterScale = value));
            _tsFields.Add(FloatInput(parent, "Visual magnet length · ×",
                () => _project.Driver.MagnetLengthScale,
                value => _project.Driver.MagnetLengthScale = value));
            _tsFields.Add(FloatInput(parent, "Basket spoke thickness · ×",
                () => _project.Driver.BasketSpokeThicknessScale,
                value => _project.Driver.BasketSpokeThicknessScale = value));
            _tsFields.Add(FloatInput(parent, "Displacement per driver · L",
                () => _project.Enclosure.DriverDisplacementLiter,
                value => _project.Enclosure.DriverDisplacementLiter = value));
            _tsFields.Add(FloatInput(parent, "Inverted residual displacement · L",
                () => _project.Enclosure.InvertedDriverDisplacementLiter,
                value => _project.Enclosure.InvertedDriverDisplacementLiter = value));
            _tsFields.Add(FloatInput(parent, "Fs · Hz",
                () => _project.Driver.FsHz,
                value => _project.Driver.FsHz = value));
            _tsFields.Add(FloatInput(parent, "Re · Ω",
                () => _project.Driver.ReOhm,
                value => _project.Driver.ReOhm = value));
            _tsFields.Add(FloatInput(parent, "Le · mH",
                () => _project.Driver.LeMilliHenry,
                value => _project.Driver.LeMilliHenry = value));
            _tsFields.Add(FloatInput(parent, "Qms",
                () => _project.Driver.Qms,
                value => _project.Driver.Qms = value));
            _tsFields.Add(FloatInput(parent, "Qes",
                () => _project.Driver.Qes,
                value => _project.Driver.Qes = value));
            _tsFields.Add(FloatInput(parent, "Qts",
                () => _project.Driver.Qts,
                value => _project.Driver.Qts = value));
            _tsFields.Add(FloatInput(parent, "Vas · L",
                () => _project.Driver.VasLiter,
                value => _project.Driver.VasLiter = value));
            _tsFields.Add(FloatInput(parent, "Sd · cm²",
                () => _project.Driver.SdSquareCentimeter,
                value => _project.Driver.SdSquareCentimeter = value));
            _tsFields.Add(FloatInput(parent, "Mms · g",
                () => _project.Driver.MmsGram,
                value => _project.Driver.MmsGram = value));
            _tsFields.Add(FloatInput(parent, "Cms · mm/N",
                () => _project.Driver.CmsMillimeterPerNewton,
                value => _project.Driver.CmsMillimeterPerNewton = value));
            _tsFields.Add(FloatInput(parent, "Rms · Ns/m",
                () => _project.Driver.RmsNewtonSecondPerMeter,
                value => _project.Driver.RmsNewtonSecondPerMeter = value));
            _tsFields.Add(FloatInput(parent, "BL · Tm",
                () => _project.Driver.BlNewtonPerAmpere,
                value => _project.Driver.BlNewtonPerAmpere = value));
            _tsFields.Add(FloatInput(parent, "Xmax · mm",
                () => _project.Driver.XmaxMillimeter,
                value => _project.Driver.XmaxMillimeter = value));
        }

        private void BindFromProject()
        {
            // A pending new brace is kept only while the project's JSON still equals the snapshot
            // taken for it. Any other change to the project cancels the brace before the controls
            // are refreshed.
            if (_braceCandidate != null
                && _project.ToJson() != _braceCandidateSnapshot)
            {
                CancelNewBrace();
            }
            // The flag stays set while every control below gets its value; it is cleared before
            // BindConceptInterface, BindDesignImprovements and BindAutoDesignToolbar run.
            _binding = true;
            _sliderBindingFrame = Time.frameCount;
            // Every bind resets the corner selection mask to 15, which has the four lowest bits
            // set. This replaces any partial corner selection that the project carried.
            _project.Enclosure.CornerSelectionMask = 15;
            // Ranges are recomputed and applied before any slider value is written, so the values
            // set below are checked against the current bounds rather than stale ones.
            InvalidateSliderRanges();
            foreach (KeyValuePair<Slider, Tuple<float, float>> pair in _sliderBounds)
            {
                pair.Key.lowValue = pair.Value.Item1;
                pair.Key.highValue = pair.Value.Item2;
            }
            // Length sliders are opened to a range of 0 to 10000 here, whatever their earlier
            // bounds were.
            foreach (Slider slider in _lengthSliders)
            {
                slider.lowValue = 0f;
                slider.highValue = 10000f;
            }
            _units.SetValueWithoutNotify(_project.DisplayUnits);
            _finish.SetValueWithoutNotify(_project.Enclosure.Finish);
            _feet.SetValueWithoutNotify(_project.Enclosure.Feet);
            _footModel.SetValueWithoutNotify(_project.Enclosure.FootModel);
            // The foot model selector is enabled only while feet are turned on, but its value is
            // still written either way.
            _footModel.SetEnabled(_project.Enclosure.Feet);
            BindOpenBraceCounts();
            // The layout is prepared before the brace index is checked. If the edited brace index
            // is no longer below BraceCount, the editor closes; for example, editing index 3 with
            // three braces closes it.
            _project.PrepareLayout();
            if (_editingBrace >= _project.Enclosure.BraceCount)
            {
                CloseBraceEditor();
            }
            _driverPreset.SetValueWithoutNotify(DriverPresets.DesignName(_project.Driver.VisualModel));
            _doubleBaffle.SetValueWithoutNotify(_project.Enclosure.DoubleBaffle);
            _decorativeBaffle.SetValueWithoutNotify(_project.Enclosure.DecorativeBaffle);
            _decorativeThickness.SetValueWithoutNotify(
                _project.Enclosure.DecorativeBaffleThicknessCentimeter);
            _decorativeHole.SetValueWithoutNotify(
                _project.Enclosure.DecorativeHoleDiameterCentimeter(_project.Driver));
            _outerRadius.SetValueWithoutNotify(
                _project.Enclosure.ChamferMillimeter);
            _slotRounded.SetValueWithoutNotify(
                _project.Enclosure.SlotEdgeRoundoverMillimeter > 0f);
            // The five labels depend on slot orientation, but the index mapping is shared.
            // "side-left" maps to 0, "side-right" to 1, "center" to 2, "dual-side" to 3, and any
            // other string to 4. So a horizontal slot stored as "side-left" displays "Bottom".
            _slotLayout.choices = _project.Enclosure.HorizontalSlot
                ? new List<string> { "Bottom", "Top", "Center", "Top and bottom", "Free duct (legacy)" }
                : new List<string> { "Left side", "Right side", "Center", "Dual sides", "Free duct (legacy)" };
            _slotLayout.SetValueWithoutNotify(_slotLayout.choices[
                _project.Enclosure.SlotLayout == "side-left" ? 0
                : _project.Enclosure.SlotLayout == "side-right" ? 1
                : _project.Enclosure.SlotLayout == "center" ? 2
                : _project.Enclosure.SlotLayout == "dual-side" ? 3 : 4]);
            _dualOpposed.SetValueWithoutNotify(_project.Enclosure.DualOpposed);
            _horizontalSlot.SetValueWithoutNotify(_project.Enclosure.HorizontalSlot);
            _hideTop.SetValueWithoutNotify(_project.HideTopPanel);
            _corners.SetValueWithoutNotify(_project.Enclosure.CornerInserts);
            _cornerSize.SetValueWithoutNotify(
                _project.Enclosure.CornerSizeCentimeter);
            // The selected brace is kept within 1 and the brace count. With zero braces the upper
            // bound is Max(1, 0) = 1, so the selection stays at 1.
            _selectedBrace.SetValueWithoutNotify(Mathf.Clamp(
                _selectedBrace.value, 1, Mathf.Max(1, _project.Enclosure.BraceCount)));
            BindBracePosition();
            _portCount.SetValueWithoutNotify(_project.Enclosure.PortCount);
            _flareRadius.SetValueWithoutNotify(_project.Enclosure.FlareRadiusCentimeter);
            _projectName.SetValueWithoutNotify(_project.ProjectName);
            _manufacturer.SetValueWithoutNotify(_project.Driver.Manufacturer);
            _model.SetValueWithoutNotify(_project.Driver.Model);
            _enclosureKind.SetValueWithoutNotify(_project.Enclosure.Kind == "sealed"
                ? "Sealed"
                : _project.Enclosure.Kind == "passive-radiator" ? "Passive radiator"
                : "Bass-reflex");
            _width.SetValueWithoutNotify(_project.Enclosure.ExternalWidthCentimeter);
            _height.SetValueWithoutNotify(_project.Enclosure.ExternalHeightCentimeter);
            _depth.SetValueWithoutNotify(_project.Enclosure.ExternalDepthCentimeter);
            _wallThickness.SetValueWithoutNotify(_project.Enclosure.WallThicknessCentimeter);
            _braceOpenArea.SetValueWithoutNotify(
                _project.Enclosure.BraceOpenAreaPercent);
            // Open area is editable only if at least one brace is not of type "Rod". With zero
            // braces the range is empty, Any returns false, and the slider is disabled.
            _braceOpenArea.SetEnabled(Enumerable.Range(0, _project.Enclosure.BraceCount)
                .Any(i => BraceGeometry.Type(_project.Enclosure, i) != "Rod"));
            _tuning.SetValueWithoutNotify(_project.Enclosure.TuningHz);
            // Only "circular" and "aero" have their own labels; any other stored shape is shown as
            // "Slot port".
            _portShape.SetValueWithoutNotify(_project.Enclosure.PortShape == "circular" ? "Round"
                : _project.Enclosure.PortShape == "aero" ? "Aero port" : "Slot port");
            _portDiameter.SetValueWithoutNotify(_project.Enclosure.PortDiameterCentimeter);
            _slotWidth.SetValueWithoutNotify(_project.Enclosure.SlotWidthCentimeter);
            // The slot height maximum is at least 15 and is raised to the actual height when that
            // is larger. For example, an actual height of 22 sets the maximum to 22, so that value
            // is not cut off by the slider's range.
            _slotHeight.highValue = Mathf.Max(
                15f,
                _project.Enclosure.ActualSlotHeightCentimeter);
            _slotHeight.SetValueWithoutNotify(
                _project.Enclosure.ActualSlotHeightCentimeter);
            _portFoldCount.SetValueWithoutNotify(_project.Enclosure.PortFoldCount);
            _portClearance.SetValueWithoutNotify(_project.Enclosure.PortClearanceCentimeter);
            _slotInnerRadius.SetValueWithoutNotify(_project.Enclosure.SlotInnerRadiusCentimeter);
            // The mouth radii are stored in metres and shown in centimetres, so 0.03 m is
            // displayed as 3.
            _slotMouthA.SetValueWithoutNotify(
                (float)_project.Enclosure.SlotMouthRadiusMeter(0) * 100f);
            _slotMouthB.SetValueWithoutNotify(
                (float)_project.Enclosure.SlotMouthRadiusMeter(1) * 100f);
            UpdateSourcePower();
            _voltage.SetValueWithoutNotify(_project.Amplifier.VoltageRms);
            _sourceResistance.SetValueWithoutNotify(_project.Amplifier.SourceResistanceOhm);
            // Each field's userData is cast to Func<float> and called, so every entry in these
            // lists must carry that getter, or the cast throws.
            foreach (FloatField field in _tsFields)
            {
                field.SetValueWithoutNotify(((Func<float>)field.userData)());
            }
            foreach (FloatField field in _radiatorFields)
            {
                field.SetValueWithoutNotify(((Func<float>)field.userData)());
            }
            _radiatorCount.SetValueWithoutNotify(_project.Enclosure.RadiatorCount);
            _coilCount.SetValueWithoutNotify(_project.Driver.CoilCount);
            // Only "parallel" shows as Parallel; any other connection string is shown as "Series".
            _coilConnection.SetValueWithoutNotify(
                _project.Driver.CoilConnection == "parallel" ? "Parallel" : "Series");
            _seriesDrivers.SetValueWithoutNotify(_project.Wiring.SeriesDrivers);
            _parallelBranches.SetValueWithoutNotify(_project.Wiring.ParallelBranches);
            _highPassEnabled.SetValueWithoutNotify(_project.Dsp.HighPassEnabled);
            _highPassFrequency.SetValueWithoutNotify(_project.Dsp.HighPassFrequencyHz);
            // The slope choice is matched by its text, so a stored slope of 24 must appear as "24
            // dB/oct" among the dropdown's choices.
            _highPassSlope.SetValueWithoutNotify(_project.Dsp.HighPassSlopeDbPerOctave + " dB/oct");
            _lowPassEnabled.SetValueWithoutNotify(_project.Dsp.LowPassEnabled);
            _lowPassFrequency.SetValueWithoutNotify(_project.Dsp.LowPassFrequencyHz);
            _lowPassSlope.SetValueWithoutNotify(_project.Dsp.LowPassSlopeDbPerOctave + " dB/oct");
            _peqEnabled.SetValueWithoutNotify(_project.Dsp.PeakingEqEnabled);
            _peqFrequency.SetValueWithoutNotify(_project.Dsp.PeakingEqFrequencyHz);
            _peqQ.SetValueWithoutNotify(_project.Dsp.PeakingEqQ);
            _peqGain.SetValueWithoutNotify(_project.Dsp.PeakingEqGainDb);
            UpdateEnclosureVisibility();
            // After every value has been written, each bounded slider's current value is recorded
            // in _sliderModelValues as the value that came from the model.
            foreach (Slider slider in _sliderBounds.Keys)
            {
                _sliderModelValues[slider] = slider.value;
            }
            // The mount face and display units are applied last, after all values are set and
            // while _binding is still true.
            BindMountFace();
            ApplyDisplayUnits();
            _binding = false;
            BindConceptInterface();
            BindDesignImprovements();
            BindAutoDesignToolbar();
        }
    }
}
