/*
 * Adds the design-analysis and interface extras to the demo screen. InitializeDesignImprovements
 * builds every extra control: a port or passive-radiator card gated by edition, an interface-scale
 * choice, DSP bypass, presets and five extra EQ bands, and a foot-model guard. It also moves the
 * impedance plot into a collapsed foldout. BindDesignImprovements copies the project into those
 * controls, and UpdateDesignAnalysis redraws the port card and writes a text summary with an
 * amplifier-load estimate. Constrained sliders probe each candidate value on a JSON snapshot of
 * the project with PlacementRules, keeping the largest value that still validates. Bind and update
 * calls return early until their controls exist.
 */
using System;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;
using SubwooferPhysics.UnityAdapter;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Complex = System.Numerics.Complex;

namespace SubwooferPhysics.UnityDemo
{
    public sealed partial class SubwooferPhysicsDemo : MonoBehaviour
    {
        /// <summary>
        /// Builds every extra control once and wires its callbacks to the shared _project; it ends
        /// by binding values and drawing the first analysis.
        /// </summary>
        private void InitializeDesignImprovements()
        {
            // Moving the impedance card's existing layout parent preserves its
            // interactions and CSS.
            var design = new Foldout{text = "Design analysis", value = false, name = "design-analysis"};
            _customInputs.Add(design);
            // The design foldout starts hidden; it holds the summary label and the relocated
            // impedance panel.
            design.style.display = DisplayStyle.None;
            _analysisSummary = new Label{style = { whiteSpace = WhiteSpace.Normal }, name = "analysis-summary"};
            design.Add(_analysisSummary);
            var impedancePanel = _impedancePlot.parent;
            var impedanceSlot = impedancePanel.parent;
            // The panel's index is read before the move so the port card can be inserted at the
            // same position afterwards.
            int impedanceIndex = impedanceSlot.IndexOf(impedancePanel);
            // Re-parenting moves the existing element rather than copying it, so its callbacks and
            // style classes stay attached.
            design.Add(impedancePanel);
            impedancePanel.style.height = 180;
            impedancePanel.style.minHeight = 180;

            // Compact port-risk card in the impedance card's former place.
            _portPlot = GraphCard(impedanceSlot, "PORT / PR", "peak");
            impedanceSlot.Insert(impedanceIndex, _portPlot.parent);
            _portGuidance = new Label
            {
                style = { whiteSpace = WhiteSpace.Normal, fontSize = 9 },
                name = "port-guidance"
            };
            var portHeader = _portPlot.parent.Q(null, "graph-header");
            // Index 1 places the details link just after the header's first child.
            portHeader.Insert(1, ActionButton("ⓘ Details", ShowDesignHelp,
                "help-link"));
            // The overlay is absolutely positioned to cover the whole card. While it is displayed
            // it sits over the graph, whose header and plot are also disabled and blurred by
            // UpdatePortGraphAccess.
            _portUpgradeOverlay = new VisualElement
            {
                name = "port-upgrade-overlay",
                style = {
                    position = Position.Absolute,
                    left = 0, right = 0, top = 0, bottom = 0,
                    alignItems = Align.Center,
                    justifyContent = Justify.Center,
                    backgroundColor = new Color(0.02f, 0.06f, 0.08f, 0.25f)
                }
            };
            // The label ignores picking so pointer events land on the overlay behind it rather
            // than on the text.
            _portUpgradeOverlay.Add(new Label("Upgrade to Pro")
            {
                pickingMode = PickingMode.Ignore,
                style = { fontSize = 18, unityFontStyleAndWeight = FontStyle.Bold,
                    color = new Color(0.88f, 1, 1),
                    backgroundColor = new Color(0.03f, 0.09f, 0.12f, 0.92f),
                    paddingLeft = 18, paddingRight = 18, paddingTop = 10,
                    paddingBottom = 10,
                    borderTopLeftRadius = 8, borderTopRightRadius = 8,
                    borderBottomLeftRadius = 8, borderBottomRightRadius = 8 }
            });
            _portPlot.parent.Add(_portUpgradeOverlay);
            // Applies the current sign-in and edition state to the new card straight away.
            UpdatePortGraphAccess();

            // Interface sizing is deliberately live: 85–130% leaves the
            // selected discrete value saved across launches.
            var interfaceSettings = new Foldout
            {
                text = "Interface",
                value = false,
                name = "interface-settings"
            };
            _modelDrawer.Insert(0, interfaceSettings);
            _interfaceScale = new DropdownField("Interface scale",
                new List<string> { "85%", "100%", "115%", "130%" },
                Mathf.Clamp(PlayerPrefs.GetInt(InterfaceScaleKey, 1), 0, 3));
            interfaceSettings.Add(_interfaceScale);
            _interfaceScale.RegisterValueChangedCallback(_ => ApplyInterfaceScale(true));
            // Passing false applies the loaded scale without writing it back to PlayerPrefs.
            ApplyInterfaceScale(false);
            // The bypass, preset and extra bands are all added to the foldout that already
            // contains the high-pass toggle.
            var dspSections = _highPassEnabled.GetFirstAncestorOfType<Foldout>();
            _dspBypass = new Toggle("Bypass all DSP");
            _dspBypass.RegisterValueChangedCallback(e =>
            {
                Change(() => _project.Dsp.Bypass = e.newValue);
                ScheduleDraw();
            });
            dspSections.Insert(0, _dspBypass);
            _dspPreset = new DropdownField("Preset", new List<string>
            {
                "Custom", "Flat", "Protection 20 / 80 Hz",
                "Deep bass 15 / 80 Hz"
            }, 0);
            dspSections.Insert(1, _dspPreset);
            // The preset is applied by index, so the order of the choices above must match the
            // cases in ApplyDspPreset.
            _dspPreset.RegisterValueChangedCallback(e =>
                ApplyDspPreset(_dspPreset.index));
            // The existing peaking EQ is labelled as the first of the EQ bands.
            _peqEnabled.label = "EQ band 1 · Peaking EQ";
            for (int band = 0; band < 5; band++)
            {
                // The loop variable is copied because all the closures below would otherwise share
                // the one band counter and read its final value.
                int index = band;
                var foldout = new Foldout
                {
                    text = "EQ band " + (band + 2),
                    value = false
                };
                dspSections.Add(foldout);
                var enabled = new Toggle("Enabled");
                var type = new DropdownField("Filter", new List<string>
                {
                    "Peaking EQ", "Low shelf", "High shelf"
                }, 0);
                // Delayed fields report a value only when the edit is committed, not on each
                // keystroke, so the model is not changed once per typed character.
                var frequency = new FloatField("Frequency · Hz") { isDelayed = true };
                var q = new FloatField("Q") { isDelayed = true };
                var gain = new FloatField("Gain · dB") { isDelayed = true };
                foldout.Add(enabled);
                foldout.Add(type);
                foldout.Add(frequency);
                foldout.Add(q);
                foldout.Add(gain);
                enabled.RegisterValueChangedCallback(e =>
                {
                    Change(() => _project.Dsp.AdditionalEqBands[index].Enabled = e.newValue);
                    ScheduleDraw();
                });
                type.RegisterValueChangedCallback(e =>
                {
                    Change(() => _project.Dsp.AdditionalEqBands[index].Type = e.newValue);
                    ScheduleDraw();
                });
                frequency.RegisterValueChangedCallback(e =>
                {
                    Change(() => _project.Dsp.AdditionalEqBands[index].FrequencyHz = e.newValue);
                    ScheduleDraw();
                });
                q.RegisterValueChangedCallback(e =>
                {
                    Change(() => _project.Dsp.AdditionalEqBands[index].Q = e.newValue);
                    ScheduleDraw();
                });
                gain.RegisterValueChangedCallback(e =>
                {
                    Change(() => _project.Dsp.AdditionalEqBands[index].GainDb = e.newValue);
                    ScheduleDraw();
                });
                // Each band gets a bind action that pushes model values into its five controls
                // without raising change events, so binding never writes back into the project.
                _bindEqBands.Add(() =>
                {
                    var eqBand = _project.Dsp.AdditionalEqBands[index];
                    enabled.SetValueWithoutNotify(eqBand.Enabled);
                    type.SetValueWithoutNotify(eqBand.Type);
                    frequency.SetValueWithoutNotify(eqBand.FrequencyHz);
                    q.SetValueWithoutNotify(eqBand.Q);
                    gain.SetValueWithoutNotify(eqBand.GainDb);
                });
            }

            // If the chosen foot model gives no valid geometry for the current outer dimensions,
            // it is reset to the default model, "Isolation feet", before the dropdown opens. Mouse
            // and keyboard submit take the same check.
            _footModel.RegisterCallback<PointerDownEvent>(evt =>
            {
                // The suggested geometry for the stored foot model is checked against the current
                // outer size; a valid result leaves the choice alone.
                if (SimulationResultDto.IsValid(EnclosureFoot.SuggestedGeometry(
                    _project.Enclosure.Kind, _project.Enclosure.FootModel,
                    _project.Enclosure.ExternalWidthCentimeter,
                    _project.Enclosure.ExternalHeightCentimeter,
                    _project.Enclosure.ExternalDepthCentimeter))) return;
                _project.Enclosure.FootModel = "Isolation feet";
                ManualChange();
            }, TrickleDown.NoTrickleDown);
            // Keyboard or gamepad submit opens the dropdown without a pointer press, so the same
            // reset is repeated here.
            _footModel.RegisterCallback<NavigationSubmitEvent>(evt =>
            {
                if (SimulationResultDto.IsValid(EnclosureFoot.SuggestedGeometry(
                    _project.Enclosure.Kind, _project.Enclosure.FootModel,
                    _project.Enclosure.ExternalWidthCentimeter,
                    _project.Enclosure.ExternalHeightCentimeter,
                    _project.Enclosure.ExternalDepthCentimeter))) return;
                _project.Enclosure.FootModel = "Isolation feet";
                ManualChange();
            }, TrickleDown.NoTrickleDown);
            BindDesignImprovements();
            UpdateDesignAnalysis();
        }

        /// <summary>
        /// A larger scale gives a smaller reference resolution, so the panel draws its elements
        /// larger. For example, index 2 gives 1.15, so the resolution becomes 1252 × 783 after
        /// rounding 1440/1.15 and 900/1.15.
        /// </summary>
        private void ApplyInterfaceScale(bool save)
        {
            float scale = new[] { .85f, 1f, 1.15f, 1.3f }[_interfaceScale.index];
            _panelSettings.referenceResolution = new Vector2Int(
                Mathf.RoundToInt(1440 / scale), Mathf.RoundToInt(900 / scale));
            if (save)
            {
                PlayerPrefs.SetInt(InterfaceScaleKey, _interfaceScale.index);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Guarantees exactly five non-null extra EQ bands, because the band controls index
        /// positions 0 to 4 directly.
        /// </summary>
        private void EnsureEqBands()
        {
            var bands = _project.Dsp.AdditionalEqBands;
            // On a wrong length, existing non-null bands keep their positions, extras beyond five
            // are dropped and gaps get new default bands.
            if (bands == null || bands.Length != 5)
            {
                var resized = new DspEqBand[5];
                for (int index = 0; index < 5; index++)
                    resized[index] = bands != null && index < bands.Length &&
                        bands[index] != null ? bands[index] : new DspEqBand();
                _project.Dsp.AdditionalEqBands = resized;
            }
            // This second pass catches null entries in an array that already had length five,
            // which the resize branch skips.
            for (int index = 0; index < 5; index++)
                if (_project.Dsp.AdditionalEqBands[index] == null)
                    _project.Dsp.AdditionalEqBands[index] = new DspEqBand();
        }

        private void BindDesignImprovements()
        {
            // A null bypass toggle means the controls have not been built yet, so there is nothing
            // to bind.
            if (_dspBypass == null) return;
            EnsureEqBands();
            _dspBypass.SetValueWithoutNotify(_project.Dsp.Bypass);
            // The preset shows "Custom" after every bind because stored DSP settings are not
            // matched back to a preset.
            _dspPreset.SetValueWithoutNotify("Custom");
            foreach (var bind in _bindEqBands) bind();
        }

        /// <summary>
        /// Indices 2 and 3 enable both high-pass and low-pass filters at 20 or 15 Hz and 80 Hz.
        /// Indices 0 and 1 leave both filters off. Every choice turns off bypass, the peaking EQ
        /// and all extra bands.
        /// </summary>
        private void ApplyDspPreset(int preset)
        {
            Change(() =>
            {
                var dsp = _project.Dsp;
                dsp.Bypass = false;
                dsp.HighPassEnabled = preset > 1;
                dsp.LowPassEnabled = preset > 1;
                dsp.HighPassFrequencyHz = preset == 3 ? 15 : 20;
                dsp.LowPassFrequencyHz = 80;
                dsp.LowPassSlopeDbPerOctave =
                    dsp.HighPassSlopeDbPerOctave = 24;
                // A Q of 0.7071 (1/√2) is the Butterworth value, giving a maximally flat passband.
                dsp.HighPassQ = dsp.LowPassQ = .7071f;
                dsp.PeakingEqEnabled = false;
                EnsureEqBands();
                foreach (var band in dsp.AdditionalEqBands)
                    band.Enabled = false;
            });
            CommitChanges();
        }

        // sqrt(2)*RMS velocity at the port, converted by this adapter.
        private static double PortPeak(ResultPointDto point) =>
            Math.Sqrt(2) * point.PortVelocityRmsMeterPerSecond;

        /// <summary>
        /// Unlocks the port card only for a signed-in user on the Pro edition. Styles are touched
        /// only when that state flips, and the early return covers calls made before the card
        /// exists.
        /// </summary>
        private void UpdatePortGraphAccess()
        {
            if (_portUpgradeOverlay == null) return;
            bool unlocked = SignedIn &&
                EffectiveEdition == ZennoRoEdition.Pro;
            if (_portGraphUnlocked == unlocked) return;
            _portGraphUnlocked = unlocked;
            var header = _portPlot.parent.Q(null, "graph-header");
            foreach (var child in new VisualElement[] { header, _portPlot })
            {
                child.SetEnabled(unlocked);
                // Unlocked children have any filter cleared; locked ones get the brand blur behind
                // the overlay.
                child.style.filter = unlocked
                    ? new StyleList<FilterFunction>(StyleKeyword.None)
                    : BrandBlur(2);
            }
            _portUpgradeOverlay.style.display =
                unlocked ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>
        /// Refreshes the excursion guide, the port or radiator card, and the text summary from the
        /// latest _result. A sealed enclosure plots no data, and a missing or empty result leaves
        /// only the unavailable message.
        /// </summary>
        private void UpdateDesignAnalysis()
        {
            if (_portPlot == null) return;
            // The driver's Xmax is the reference for the cone excursion graph.
            _excursionPlot.SetGuides(_project.Driver.XmaxMillimeter > 0
                    ? new double[] { _project.Driver.XmaxMillimeter } : Array.Empty<double>(),
                true);
            bool radiator=_project.Enclosure.Kind=="passive-radiator";
            bool ported=_project.Enclosure.Kind=="bass-reflex";
            var presentedPoints=_result?.Points;
            _portPlot.parent.Q<Label>(null, "graph-title")
                .text=radiator?"PR EXCURSION":"PORT VELOCITY";
            _portPlot.parent.Q<Label>(null, "graph-detail")
                .text=radiator?"peak · mm":"peak · m/s";
            // Bass-reflex designs get velocity guides at 17 and 34 m/s. A radiator with a positive
            // Xmax gets that single guide, and every other case gets none.
            _portPlot.SetGuides(ported ? new[] { 17d, 34d }
                : radiator&&_project.Enclosure.RadiatorXmaxMillimeter>0
                ? new[]{(double)_project.Enclosure.RadiatorXmaxMillimeter} : Array.Empty<double>(), false);
            // The non-short-circuit OR only combines the two flags; a sealed cabinet passes null
            // so the card shows no curve. Radiator excursion is converted from metres to
            // millimetres.
            _portPlot.SetData(ported | radiator?presentedPoints:null,
                radiator?p=>p.PassiveRadiatorExcursionPeakMeter*1000:(Func<ResultPointDto,double>)PortPeak,
                true);
            _portGuidance.text=ported?"Goal <17 · 17–34: rising noise risk · ≥34: high risk"
                : radiator?"Guide: PR Xmax":"N/A · sealed cabinet has no port or PR";
            _portGuidance.tooltip="Peak speed, not RMS. 17 and 34 m/s are conservative design guides, "
                +"not measured turbulence thresholds or a silence guarantee. Edge shape, flares, bends, "
                +"clearance, frequency and programme material affect noise. Enlarge port area or reduce drive; "
                +"preserve tuning. PR uses displacement, not air-speed guides.";
            // The summary label can be absent, in which case only the card is updated.
            if (_analysisSummary == null) return;
            if (presentedPoints == null || presentedPoints.Length == 0)
            {
                _analysisSummary.text = "Analysis unavailable · complete a valid design.";
                return;
            }
            // Sorting descending and taking First picks the maximum; on ties the lower-index point
            // wins because the LINQ ordering is stable.
            var peakExcursion = presentedPoints
                .OrderByDescending(p => p.ConeExcursionPeakMeter).First();
            var lowImpedance = presentedPoints
                .OrderBy(ImpedanceMagnitude).First();
            var peakPort = presentedPoints.OrderByDescending(PortPeak).First();
            float xmax = _project.Driver.XmaxMillimeter;
            double peakMillimeter = peakExcursion.ConeExcursionPeakMeter * 1000;
            // Current amplifier-load check over the analysis band.
            var dtoDspForCurrent = _project.Dsp.ToDto();
            var dspForCurrent = new DspChain(dtoDspForCurrent.SampleRateHz,
                dtoDspForCurrent.Filters.Select(f => new DspFilter(
                    (FilterKind)Enum.Parse(typeof(FilterKind),
                        f.Kind.Replace("-", ""), true), f.FrequencyHz, f.Q, f.GainDb, f.Order)).ToArray());
            double maximumCurrent = 0, maximumPower = 0;
            foreach (var point in presentedPoints)
            {
                // Linear source/load model: DSP gain, driver impedance and
                // amplifier source resistance.
                var impedance = new Complex(point.ImpedanceRealOhm,
                    point.ImpedanceImaginaryOhm);
                // Current is the amplifier voltage times the DSP gain at that frequency, divided
                // by the magnitude of load plus source resistance. For example, 10 V, gain 1, Z =
                // 4 + 0j Ω and 0 Ω source give 2.5 A and 25 W.
                double current = _project.Amplifier.VoltageRms *
                    Dsp.Response(dspForCurrent, point.FrequencyHz).Magnitude /
                    (impedance + _project.Amplifier.SourceResistanceOhm).Magnitude;
                maximumCurrent = Math.Max(maximumCurrent, current);
                maximumPower = Math.Max(maximumPower,
                    current * current * Math.Max(0, impedance.Real));
            }
            // Port risk bands match the plot guides: below 17 m/s, 17 up to 34, and 34 or more.
            // The radiator line shows the largest radiator excursion over all points.
            _analysisSummary.text=$"Cone peak {peakMillimeter:F2} mm at {peakExcursion.FrequencyHz:F1} Hz · "
                + (xmax>0?$"Xmax {xmax:F1} mm · {(peakMillimeter>xmax?"EXCEEDED":"within guide")}":"Xmax unknown")+"\n"
                + (ported?$"Port peak {PortPeak(peakPort):F2} m/s at {peakPort.FrequencyHz:F1} Hz · "
                +$"{(PortPeak(peakPort)<17?"below design guide":PortPeak(peakPort)<34?"rising noise risk":"HIGH noise risk")}"
                : radiator?$"PR peak {presentedPoints.Max(p=>p.PassiveRadiatorExcursionPeakMeter)*1000:F2} mm · Xmax {_project.Enclosure.RadiatorXmaxMillimeter:F1} mm"
                : "Port / PR: N/A")+"\n"
                +$"Minimum |Z| {ImpedanceMagnitude(lowImpedance):F2} Ω at {lowImpedance.FrequencyHz:F1} Hz\n"
                +$"Electrical peak across band: {maximumCurrent:F2} A RMS · {maximumPower:F0} W total\n"
                +"Linear model including DSP and source resistance. Amplifier current rating and thermal "
                +"limits unknown; compare with manufacturer specifications.";
        }

        /// <summary>
        /// Uses the same signed-in Pro test as the port card. It returns quietly when the root or
        /// button is not present yet.
        /// </summary>
        private void UpdateProAccountButton()
        {
            var upgradeButton = _appRoot?.Q<Button>(null,
                "studio-upgrade-button");
            if (upgradeButton == null) return;
            bool active = SignedIn &&
                EffectiveEdition == ZennoRoEdition.Pro;
            upgradeButton.text = active
                ? "✓  PRO active" : "✦  Upgrade";
            upgradeButton.tooltip = active
                ? _accountStatus.text
                : "View Basic / Pro upgrades";
        }

        // Slot mouth positions take their maximum from the current enclosure.
        private float SliderMaximum(Slider slider, float fallback)
        {
            // Each slot mouth slider takes its maximum from the current enclosure, multiplied by
            // 100 for the slider range. Any other slider keeps the fallback it passed in.
            if (slider == _slotMouthA)
                return (float)SlotMouthGeometry.Maximum(_project.Enclosure, 0) * 100;
            if (slider == _slotMouthB)
                return (float)SlotMouthGeometry.Maximum(_project.Enclosure, 1) * 100;
            return fallback;
        }

        /// <summary>
        /// Increasing the revision means the revision stored by the prepare action no longer
        /// matches, and clearing the owner ends any slider's hold on the ranges.
        /// </summary>
        private void InvalidateSliderRanges()
        {
            _sliderRangeRevision++;
            _sliderRangeOwner = null;
        }

        // Construction-time validation is not enough during pointer capture:
        // another slider can widen the container and invalidate a limit
        // already installed by this one.
        private void RegisterConstrainedSlider(Slider slider, float minimum,
            float maximum, bool length, Action<float> setter)
        {
            // Each slider may be registered only once, because adding an existing key to the
            // bounds map throws.
            _sliderBounds.Add(slider, Tuple.Create(minimum, maximum));
            // Length sliders show inches in imperial units; the setter stores centimetres.
            if (length) { var centimetres = setter; setter = value => centimetres(value / LengthScale); }
            // This flag blocks re-entry while the slider's own value-changed handler is running.
            bool updating = false;
            _prepareSliderRange[slider] = () =>
            {
                _project.Enclosure.NormalizeFootRemovalForModel();
                // The boundary search tries candidates on this snapshot until the ranges are
                // invalidated again.
                _projectJson = _project.ToJson();
                _preparedSliderRevision = _sliderRangeRevision;
            };
            // A pointer press from any button other than the primary one is ignored unless it
            // comes from touch. A valid press makes this slider the range owner, starts tracking
            // moves and pauses the schedule. Propagation stops only when capture succeeded on an
            // attached slider.
            slider.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button != 0 && evt.pointerType != "touch") return;
                _sliderRangeOwner = slider;
                slider.RegisterCallback<PointerMoveEvent>(ScheduleSliderMove,
                    TrickleDown.TrickleDown);
                schedule?.Pause();
                bool captured = slider.CapturePointer(evt.pointerId);
                if (captured && slider.panel != null)
                    evt.StopPropagation();
            }, TrickleDown.TrickleDown);
            // Release and loss of capture both undo the press: move tracking ends and the schedule
            // is released.
            slider.RegisterCallback<PointerUpEvent>(evt =>
            {
                slider.UnregisterCallback<PointerMoveEvent>(ScheduleSliderMove, TrickleDown.TrickleDown);
                schedule?.Release();
            }, TrickleDown.TrickleDown);
            slider.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                slider.UnregisterCallback<PointerMoveEvent>(ScheduleSliderMove, TrickleDown.TrickleDown);
                schedule?.Release();
            });
            // Keyboard/scroll support: ownership begins at the edit boundary,
            // before the value-changed application resolves the final limit.
            slider.RegisterCallback<FocusInEvent>(_ => _sliderRangeOwner = slider);
            slider.RegisterValueChangedCallback(evt =>
            {
                // An event raised during a correction, or one that TryGetNormalizedMotion rejects,
                // is not processed. Only events aimed at the slider itself, not bubbled from its
                // children, clear ownership.
                if (updating || !TryGetNormalizedMotion(evt, out _))
                {
                    if (evt.target == slider)
                    {
                        _sliderRangeOwner = null;
                        schedule?.Release();
                    }
                    return;
                }
                updating = true;
                _sliderRangeOwner = slider;
                float current = evt.newValue;
                // The previous, known-good value is passed as current and the new value as target.
                // The result is written back without notification, so the correction raises no
                // further change event. A drag stops at the boundary; any other edit is applied
                // whole, and its commit refuses it when it does not fit.
                float accepted =
                    FindSliderBoundary(evt.previousValue, current,
                        _projectJson, setter);
                slider.SetValueWithoutNotify(accepted);
                Change(() => setter(_sliderDragActive ? accepted : current));
                updating = false;
            });
        }

        /// <summary>
        /// Walks from the last accepted value toward the target in 12 equal steps, keeping each
        /// step that fits. At the first step that fails it bisects 16 times between the last good
        /// value and that failure. For example, 10 → 22 with 15 failing bisects between 14 and 15
        /// to about 1/65536 precision.
        /// </summary>
        private float FindSliderBoundary(float current, float target,
            string snapshot, Action<float> setter)
        {
            float accepted = current;
            const int samples = 12;
            for (int sample = 1; sample <= samples; sample++)
            {
                float candidate = Mathf.Lerp(current, target,
                    sample / (float)samples);
                if (SliderCandidateFits(snapshot, setter, candidate))
                {
                    accepted = candidate;
                    continue;
                }
                // Bisect between the last accepted and the first rejected value.
                float low = candidate;
                for (int step = 0; step < 16; step++)
                {
                    float middle = (accepted + low) * .5f;
                    if (SliderCandidateFits(snapshot, setter, middle))
                        accepted = middle; else low = middle;
                }
                // Step a hair back toward the current value to stay inside.
                return Mathf.MoveTowards(accepted, current, .0001f);
            }
            return accepted;
        }

        private bool SliderCandidateFits(string snapshot, Action<float> setter,
            float value)
        {
            // The setter writes into _project, so the field is swapped for a fresh copy of the
            // snapshot and restored in finally, whatever the outcome.
            var previousProject = _project;
            try
            {
                _project = SubwooferProjectFile.FromJson(snapshot);
                // While a change is pending, geometry is compared against the geometry recorded
                // for that change rather than the snapshot's own.
                var enclosureBefore = _changePending ? _changeGeometry
                    : _project.Enclosure.Copy();
                // Only this slider edit is simulated on the snapshot.
                setter(value);
                var enclosure = _project.Enclosure;
                // Mount locations are re-anchored only when one of the three outer dimensions
                // actually changed.
                if (enclosureBefore.ExternalWidthCentimeter !=
                        enclosure.ExternalWidthCentimeter ||
                    enclosureBefore.ExternalHeightCentimeter !=
                        enclosure.ExternalHeightCentimeter ||
                    enclosureBefore.ExternalDepthCentimeter !=
                        enclosure.ExternalDepthCentimeter)
                    MountFrame.PreserveLocations(_project, enclosureBefore);
                // Validate the candidate with every corner available.
                enclosure.CornerSelectionMask = 15;
                return PlacementRules.Validate(_project, out _);
            }
            catch (Exception) { return false; }
            finally { _project = previousProject; }
        }

        /// <summary>
        /// The factor converts centimetres to display units; in imperial, 25.4 cm shows as 10.00
        /// in.
        /// </summary>
        private float LengthScale => _project.DisplayUnits == "Imperial"
            ? 1f / 2.54f : 1;
        private string LengthText(double cm) =>
            (cm * LengthScale).ToString("F2") +
            (_project.DisplayUnits == "Imperial" ? " in" : " cm");
        /// <summary>
        /// One cubic foot is 28.316846592 litres, so 56.63 L shows as 2.00 ft³.
        /// </summary>
        private string VolumeText(double liter) =>
            ((_project.DisplayUnits == "Imperial" ? liter / 28.316846592 : liter).ToString("F2") +
             (_project.DisplayUnits == "Imperial" ? " ft³" : " L"));

        /// <summary>
        /// Rebinds the mount-face dropdown for the selected port or radiator. It first binds driver
        /// mount controls and stops for sealed enclosures.
        /// </summary>
        private void BindMountFace()
        {
            if (_mountFace == null) return;
            BindDriverMountControls();
            // Sealed projects have no port field.
            if (_project.Enclosure.Kind == "sealed") return;
            bool radiator=_project.Enclosure.Kind=="passive-radiator";
            bool shared=_project.Enclosure.UsesSharedSlot;
            // Basic limits port placement to four faces; other editions get
            // the complete set.
            _mountFace.choices = new List<string>(
                _licensingReady &&
                    EffectiveEdition == ZennoRoEdition.Basic
                ? new[]{"Front", "Right", "Left", "Top"} : shared ? MountFrame.Faces : MountFrame.PortFaces);
            _mountFace.label = radiator ?
                $"Radiator {_project.SelectedPort + 1} · mounting face"
                : shared ? "Slot port · mounting face" :
                $"Port {_project.SelectedPort + 1} · mounting face";
            // A port with no stored face is shown as "Front".
            _mountFace.SetValueWithoutNotify(shared ? _project.Enclosure.SlotMountFace
                : (_project.PortPlacements[_project.SelectedPort].Face ?? "Front"));
        }
    }
}
