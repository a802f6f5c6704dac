/*
 * Holds a serializable subwoofer project with driver, enclosure, amplifier, wiring and DSP inputs,
 * UI choices and per-component face placements. PrepareLayout validates counts and positions and
 * resizes the placement arrays. It then writes derived values such as driver count, inverted
 * count, baffle face and port mount thickness back into Enclosure. ToDto runs PrepareLayout and
 * then builds the simulation input over a log-spaced frequency grid. FromJson accepts only schema
 * 1.0, fills defaults for keys absent from the text, turns empty arrays back into null and runs
 * PrepareLayout, so a loaded project is already validated.
 */
using System;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    [Serializable]
    public sealed class SubwooferProjectFile
    {
        public string SchemaVersion = "1.0";
        public string ProjectName = "Default";
        public string ComparisonJson;
        public bool CompareAtCurrentDrive = true;
        public string AutoDesignGoal = "Deep Bass";
        public float AutoDesignWattsPerDriver;
        public string DesignMode = "Custom";
        public bool PrefabTemplate;
        public int PrefabDriverSize = 12;
        public string PrefabSlotPosition = "Center";
        public DriverInputData Driver = new DriverInputData();
        public EnclosureInputData Enclosure = new EnclosureInputData();
        public AmplifierInputData Amplifier = new AmplifierInputData();
        public WiringInputData Wiring = new WiringInputData();
        public DspInputData Dsp = new DspInputData();
        public bool HideTopPanel = true;
        public string DisplayUnits = "Metric";
        /// <summary>
        /// Index into DriverPlacements; PrepareLayout clamps it into range.
        /// </summary>
        public int SelectedDriver;
        public int SelectedPort;
        /// <summary>
        /// Start empty; PrepareLayout grows both arrays to the current driver and port counts.
        /// </summary>
        public PlacementData[] DriverPlacements = Array.Empty<PlacementData>();
        public PlacementData[] PortPlacements = Array.Empty<PlacementData>();

        /// <summary>
        /// Total drivers as a series-by-parallel grid, so 2 series by 3 branches gives 6.
        /// </summary>
        public int DriverCount => Wiring.SeriesDrivers * Wiring.ParallelBranches;

        /// <summary>
        /// Opposed-driver mode for sealed enclosures: two drivers, one on the
        /// front panel and one on the back panel.
        /// </summary>
        public void SetDualOpposed(bool enabled)
        {
            // Enabling sets one series driver in two parallel branches, one on the front and one
            // on the back; a non-sealed enclosure throws before anything changes.
            if (enabled)
            {
                if (Enclosure.Kind != "sealed")
                    throw new InvalidOperationException("Dual-opposed requires a sealed enclosure.");
                Wiring.SeriesDrivers = 1;
                Wiring.ParallelBranches = 2;
                DriverPlacements = new[] { new PlacementData { Face = "Front" }, new PlacementData { Face = "Back" } };
            }
            else if (Enclosure.DualOpposed)
            {
                // Disabling resets to a single front driver only when the mode was on, so an
                // existing layout is left alone when it was already off.
                Wiring.SeriesDrivers = 1;
                Wiring.ParallelBranches = 1;
                DriverPlacements = new[] { new PlacementData { Face = "Front" } };
                SelectedDriver = 0;
            }
            Enclosure.DualOpposed = enabled;
        }

        public void PrepareLayout()
        {
            Enclosure.RearTopInsetCentimeter = 0;
            // Enclosure gets a reference back to this project before the slot and brace helpers
            // run.
            Enclosure.BraceProject = this;
            SlotWallEdges.SeatInlets(Enclosure);
            // Each wiring factor and also their product must lie in 1–8, so 3 by 3 fails on the
            // product although both factors pass.
            if (Wiring.SeriesDrivers < 1 || Wiring.SeriesDrivers > 8 ||
                Wiring.ParallelBranches < 1 || Wiring.ParallelBranches > 8)
                throw new InvalidOperationException("Wiring counts must be between 1 and 8.");
            if (DriverCount < 1 || DriverCount > 8)
                throw new InvalidOperationException("Choose 1–8 drivers in total.");
            if (Enclosure.PortCount < 1 || Enclosure.PortCount > 8)
                throw new InvalidOperationException("Choose 1–8 ports.");
            // Enclosure receives the derived driver count before the brace helpers use it.
            Enclosure.DriverCount = DriverCount;
            if (Enclosure.HorizontalSlot && Enclosure.UsesSharedSlot)
                BraceGeometry.Enable(Enclosure);
            BraceGeometry.Prepare(Enclosure);
            DriverPlacements = ResizePlacements(DriverPlacements, DriverCount, 0.13f, -0.40f);
            // One placement per passive radiator, one for a slot port whatever the port count, and
            // otherwise one per port.
            int requestedRadiators = Enclosure.Kind == "passive-radiator"
                ? Enclosure.RadiatorCount
                : Enclosure.PortShape == "slot" ? 1 : Enclosure.PortCount;
            if (requestedRadiators < 1 || requestedRadiators > 8)
                throw new InvalidOperationException("Choose 1–8 radiators.");
            PortPlacements = ResizePlacements(PortPlacements, requestedRadiators, -0.70f, 0.40f);
            // Dual-opposed replaces any stored positions with centred front and back drivers.
            if (Enclosure.DualOpposed)
            {
                if (Enclosure.Kind != "sealed" || DriverCount != 2)
                    throw new InvalidOperationException("Dual-opposed requires a sealed enclosure with exactly two drivers.");
                DriverPlacements[0] = new PlacementData { Face = "Front", X = 0f, Y = 0f };
                DriverPlacements[1] = new PlacementData { Face = "Back", X = 0f, Y = 0f };
            }
            // Recounted from zero on each call, so repeated preparation does not accumulate.
            Enclosure.InvertedDriverCount = 0;
            foreach (PlacementData placement in DriverPlacements)
            {
                ValidatePlacement(placement);
                if (placement.Inverted && placement.Face != "Top")
                    throw new InvalidOperationException("Inverted woofers are supported only on the top panel.");
                if (Enclosure.RearTopInsetCentimeter > 0f && (placement.Face == "Left" || placement.Face == "Right"))
                    throw new InvalidOperationException("Side-mounted components are not yet supported together with a sloped rear panel.");
                if (placement.Inverted)
                    Enclosure.InvertedDriverCount++;
            }
            foreach (PlacementData port in PortPlacements)
            {
                ValidatePlacement(port);
                if (Enclosure.RearTopInsetCentimeter > 0f && (port.Face == "Left" || port.Face == "Right"))
                    throw new InvalidOperationException("Side-mounted components are not yet supported together with a sloped rear panel.");
            }
            // In a bass-reflex box, only slot ports may sit on the bottom panel.
            if (Enclosure.Kind == "bass-reflex" && Enclosure.PortShape != "slot")
                foreach (PlacementData port in PortPlacements)
                    if (port.Face == "Bottom")
                        throw new InvalidOperationException("Round and aero ports cannot mount on the bottom panel. Move the port to another face.");
            // One thickness per port, taken from the panel of the face it mounts on; a null face
            // is treated as Front.
            Enclosure.PortMountThicknessCentimeter = new float[PortPlacements.Length];
            // The top panel becomes the baffle only when a driver is already mounted there.
            Enclosure.BaffleMountFace = Array.Exists(DriverPlacements, p => p.Face == "Top") ? "Top" : "Front";
            if (Enclosure.BaffleMountFace == "Top" && Enclosure.BraceCount > 0)
                BraceGeometry.Enable(Enclosure);
            for (int i = 0; i < PortPlacements.Length; i++)
                Enclosure.PortMountThicknessCentimeter[i] =
                    Enclosure.PanelThicknessCentimeter(PortPlacements[i].Face ?? "Front");
            // The negated comparisons also reject NaN, because every comparison with NaN is false.
            if (!(Driver.FrameDiameterCentimeter > 0f) || !(Driver.FrameDiameterCentimeter <= 150f) ||
                !(Driver.MountingDepthCentimeter > 0f) || !(Driver.MountingDepthCentimeter <= 150f))
                throw new InvalidOperationException("Invalid physical driver dimensions.");
            // Clamps the selections into range, so SelectedDriver 5 with 2 drivers becomes 1 and a
            // negative index becomes 0.
            SelectedDriver = Math.Max(0, Math.Min(SelectedDriver, DriverCount - 1));
            SelectedPort = Math.Max(0, Math.Min(SelectedPort, requestedRadiators - 1));
        }

        static void ValidatePlacement(PlacementData p)
        {
            // Infinite coordinates fail the absolute-value test, so only finite values from -1 to
            // 1 pass.
            if (p == null || float.IsNaN(p.X) || float.IsNaN(p.Y) ||
                Math.Abs(p.X) > 1f || Math.Abs(p.Y) > 1f)
                throw new InvalidOperationException("Invalid component position; use values from -1 to 1.");
        }

        /// <summary>
        /// Returns the same array when the length already matches; otherwise it keeps existing
        /// entries by index, drops extras and creates defaults for new slots. New entries spread X
        /// evenly from -0.65 to 0.65 at height y, so count 3 gives -0.65, 0 and 0.65, and a lone
        /// entry uses singleX.
        /// </summary>
        static PlacementData[] ResizePlacements(PlacementData[] values, int count, float y, float singleX)
        {
            if (values != null && values.Length == count)
                return values;
            var result = new PlacementData[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = values != null && i < values.Length ? values[i] : new PlacementData
                {
                    X = count == 1 ? singleX : -0.65f + 1.30f * i / (count - 1),
                    Y = y
                };
            }
            return result;
        }

        /// <summary>
        /// New project with a right-side slot 4 cm wide and no braces; all other values come from
        /// the field initializers.
        /// </summary>
        public static SubwooferProjectFile CreateDefault()
        {
            var project = new SubwooferProjectFile();
            project.Enclosure.SlotLayout = "side-right";
            project.Enclosure.SlotWidthCentimeter = 4f;
            project.Enclosure.BraceCount = 0;
            return project;
        }

        /// <summary>
        /// Mutates this project through PrepareLayout and throws on an invalid layout; a pointCount
        /// below 2 makes LogSpace throw.
        /// </summary>
        public SimulationProjectDto ToDto(int pointCount = 384)
        {
            PrepareLayout();
            return new SimulationProjectDto
            {
                SchemaVersion = SchemaVersion,
                Driver = Driver.ToDto(),
                Wiring = new WiringDto { SeriesDrivers = Math.Max(1, Wiring.SeriesDrivers), ParallelBranches = Math.Max(1, Wiring.ParallelBranches) },
                Amplifier = new AmplifierDto { OpenCircuitVoltageRms = Amplifier.VoltageRms, SourceResistanceOhm = Amplifier.SourceResistanceOhm },
                Dsp = Dsp.ToDto(),
                FrequenciesHz = LogSpace(10.0, 200.0, pointCount),
                Enclosure = Enclosure.ToDto()
            };
        }

        /// <summary>
        /// Pretty-printed JSON of every public field.
        /// </summary>
        public string ToJson() => UnityEngine.JsonUtility.ToJson(this, true);
        public static SubwooferProjectFile FromJson(string json)
        {
            var project = UnityEngine.JsonUtility.FromJson<SubwooferProjectFile>(json);
            // A null result or any schema other than 1.0 is rejected.
            if (project == null || project.SchemaVersion != "1.0")
                throw new InvalidOperationException("Unsupported or empty project file.");
            if (project.Enclosure == null || project.Driver == null || project.Wiring == null || project.Amplifier == null)
                throw new InvalidOperationException("Project is missing required data.");
            // A missing DSP block gets default settings instead of failing the load.
            if (project.Dsp == null)
                project.Dsp = new DspInputData();
            // A missing JSON field defaults to pass-through, which would silently bypass an
            // older project's configured protection. Only omission receives the 12 dB default.
            if (!json.Contains("\"HighPassSlopeDbPerOctave\""))
                project.Dsp.HighPassSlopeDbPerOctave = 12;
            if (!json.Contains("\"LowPassSlopeDbPerOctave\""))
                project.Dsp.LowPassSlopeDbPerOctave = 12;
            // JsonUtility writes null arrays as empty ones, so empty arrays are set back to null
            // to restore the unset meaning.
            if (project.Enclosure.EdgeRadiiMeter != null && project.Enclosure.EdgeRadiiMeter.Length == 0) project.Enclosure.EdgeRadiiMeter = null;
            if (project.Enclosure.SlotWallRadiiMeter != null && project.Enclosure.SlotWallRadiiMeter.Length == 0) project.Enclosure.SlotWallRadiiMeter = null;
            if (project.Enclosure.SlotMouthRadiiMeter != null && project.Enclosure.SlotMouthRadiiMeter.Length == 0) project.Enclosure.SlotMouthRadiiMeter = null;
            if (project.Enclosure.BraceTypes != null && project.Enclosure.BraceTypes.Length == 0) project.Enclosure.BraceTypes = null;
            if (project.Enclosure.BraceOrientations != null && project.Enclosure.BraceOrientations.Length == 0) project.Enclosure.BraceOrientations = null;
            // A file without SlotLayout gets "legacy", while CreateDefault gives new projects
            // "side-right".
            if (!json.Contains("\"SlotLayout\"")) project.Enclosure.SlotLayout = "legacy";
            // A file without the clearance key gets 0.5 cm.
            if (!json.Contains("\"BraceReliefClearanceCentimeter\"")) project.Enclosure.BraceReliefClearanceCentimeter = 0.5f;
            // Wall radii are limited before PrepareLayout validates the loaded layout.
            SlotMouthGeometry.LimitWallRadii(project.Enclosure);
            project.PrepareLayout();
            return project;
        }

        /// <summary>
        /// Evenly spaced in log10 with exact endpoints; count 3 from 10 to 200 Hz has logStart 1
        /// and span log10(20) ≈ 1.301, giving 10, about 44.7 and 200 Hz.
        /// </summary>
        static double[] LogSpace(double startHz, double stopHz, int count)
        {
            if (count < 2)
                throw new ArgumentOutOfRangeException("count");
            var values = new double[count];
            double logStart = Math.Log10(startHz);
            double logSpan = Math.Log10(stopHz) - logStart;
            for (int i = 0; i < count; i++)
                values[i] = Math.Pow(10.0, logStart + logSpan * i / (count - 1));
            return values;
        }
    }

    /// <summary>
    /// X and Y are positions on a face, and ValidatePlacement keeps them within -1 to 1; Face names
    /// the panel, and PrepareLayout accepts Inverted only on Top.
    /// </summary>
    [Serializable]
    public sealed class PlacementData
    {
        public float X;
        public float Y;
        public bool Inverted;
        public string Face = "Front";
    }

    [Serializable]
    public sealed class DriverInputData
    {
        /// <summary>Visual magnet diameter multiplier, 0.5–1.6.</summary>
        public float MagnetDiameterScale = 1f;
        /// <summary>Visual magnet length multiplier, 0.5–2.5.</summary>
        public float MagnetLengthScale = 1f;
        /// <summary>Visual basket-spoke width multiplier, 0.5–2.5.</summary>
        public float BasketSpokeThicknessScale = 1f;
        public string Id = "dayton-umii12-22-series-demo";
        public string Manufacturer = "Dayton Audio";
        public string Model = "UMII12-22";
        public string VisualModel = "umii12";
        public string ImportNotes = "";
        public string PowerSourceReference = "";
        public string CabinetDisplacementSource = "";
        public float MaximumRmsWatts;
        public float NominalCoilImpedanceOhm;
        public float ConfirmedCabinetDisplacementLiter;
        public bool HasCabinetDisplacementEstimate;
        public float CabinetDisplacementEstimateLiter;
        public string SourceReference = "https://www.daytonaudio.com/images/resources/295-712--dayton-audio-UMII12-22-spec-sheet.pdf";
        public float CutoutDiameterCentimeter = 28.53f;
        public float FlangeHeightMillimeter = 7f;
        public float FsHz = 31f;
        // Electrical values refer to the coils in series; the dual-voice-coil UMII12-22 has two 2.1 Ω coils.
        public float ReOhm = 4.2f;
        public float LeMilliHenry = 0.66f;
        public float Qms = 2.75f;
        public float Qes = 0.71f;
        public float Qts = 0.5643519f;
        public float VasLiter = 53f;
        public float SdSquareCentimeter = 528f;
        public float MmsGram = 196.666f;
        public float CmsMillimeterPerNewton = 0.134008f;
        public float RmsNewtonSecondPerMeter = 13.9289f;
        public float BlNewtonPerAmpere = 15.0476f;
        public float XmaxMillimeter = 22f;
        public float FrameDiameterCentimeter = 32.14f;
        /// <summary>
        /// VisualMountingDepthCentimeter scales only the part beyond the motor start ratio, so a
        /// ratio of 0.6 and a length scale of 2 give 0.6 + 0.4 × 2 = 1.4 times this depth.
        /// </summary>
        public float MountingDepthCentimeter = 17.93f;
        /// <summary>Visual mounting depth after applying the magnet length scale to the motor.</summary>
        public float VisualMountingDepthCentimeter =>
            MountingDepthCentimeter * ((float)DriverPresets.MotorStartDepthRatio(DriverPresets.VisualStyle(VisualModel)) +
                (1f - (float)DriverPresets.MotorStartDepthRatio(DriverPresets.VisualStyle(VisualModel))) * MagnetLengthScale);
        /// <summary>
        /// ToDto treats values below 1 as 1.
        /// </summary>
        public int CoilCount = 2;
        /// <summary>
        /// Compared without regard to case; any value other than "series" is treated as parallel.
        /// </summary>
        public string CoilConnection = "series";

        /// <summary>
        /// Per-coil values divide the stored series totals by the coil count, giving 2.1 Ω, 0.33 mH
        /// and 7.52 N/A for the defaults. For parallel coils, the totals scale Re and Le by 1/n²
        /// and Bl by 1/n, so 4.2 Ω becomes 1.05 Ω.
        /// </summary>
        public DriverDto ToDto()
        {
            // Throws before any conversion when a dimension or visual scale is out of range.
            ValidateDimensions();
            int n = Math.Max(1, CoilCount);
            bool series = string.Equals(CoilConnection, "series", StringComparison.OrdinalIgnoreCase);
            float reOhm = ReOhm / n;
            double leHenry = LeMilliHenry / 1000.0 / n;
            float forcePerCoil = BlNewtonPerAmpere / n;
            double parallelScale = series ? 1.0 : 1.0 / (n * n);
            // A zero Xmax is sent as null.
            return new DriverDto
            {
                Id = Id,
                Manufacturer = Manufacturer,
                Model = Model,
                FsHz = FsHz,
                ReOhm = ReOhm * parallelScale,
                LeHenry = LeMilliHenry / 1000.0 * parallelScale,
                Qms = Qms,
                Qes = Qes,
                Qts = Qts,
                VasCubicMeter = VasLiter / 1000.0,
                SdSquareMeter = SdSquareCentimeter / 10000.0,
                MmsKilogram = MmsGram / 1000.0,
                CmsMeterPerNewton = CmsMillimeterPerNewton / 1000.0,
                RmsNewtonSecondPerMeter = RmsNewtonSecondPerMeter,
                BlNewtonPerAmpere = series ? BlNewtonPerAmpere : BlNewtonPerAmpere / n,
                XmaxMeter = XmaxMillimeter != 0f ? XmaxMillimeter / 1000.0 : (double?)null,
                CoilCount = n,
                ResistancePerCoilOhm = reOhm,
                InductancePerCoilHenry = leHenry,
                ForceFactorPerCoilNewtonPerAmpere = forcePerCoil,
                CoilConnection = series ? "series" : "parallel",
                Provenance = new ProvenanceDto
                {
                    Kind = "user-editable-preset",
                    Reference = SourceReference,
                    Method = "User-editable values; electrical inputs refer to series coils. Rms may be derived from Fs/Mms/Qms. Visual reconstruction is not certified manufacturer CAD. Default series-demo ID uses normalized reference T/S, not raw sheet values. " + ImportNotes
                }
            };
        }

        /// <summary>
        /// All four mounting sizes must be finite and positive, and each scale must lie in its
        /// documented range. NaN and infinity are tested explicitly because the range comparisons
        /// alone would let NaN through.
        /// </summary>
        public void ValidateDimensions()
        {
            float[] values = { FrameDiameterCentimeter, CutoutDiameterCentimeter,
                               MountingDepthCentimeter, FlangeHeightMillimeter };
            foreach (float v in values)
                if (float.IsNaN(v) || float.IsInfinity(v) || v <= 0f)
                    throw new InvalidOperationException("Invalid driver mounting dimensions.");
            // The defaults pass, with a cutout of 28.53 cm inside a frame of 32.14 cm.
            if (CutoutDiameterCentimeter >= FrameDiameterCentimeter)
                throw new InvalidOperationException("The cutout must be smaller than the outer driver flange.");
            if (float.IsNaN(MagnetDiameterScale) || float.IsInfinity(MagnetDiameterScale) ||
                MagnetDiameterScale < 0.5f || MagnetDiameterScale > 1.6f)
                throw new InvalidOperationException("Visual magnet diameter scale must be between 0.5 and 1.6.");
            if (float.IsNaN(MagnetLengthScale) || float.IsInfinity(MagnetLengthScale) ||
                MagnetLengthScale < 0.5f || MagnetLengthScale > 2.5f)
                throw new InvalidOperationException("Visual magnet length scale must be between 0.5 and 2.5.");
            if (float.IsNaN(BasketSpokeThicknessScale) || float.IsInfinity(BasketSpokeThicknessScale) ||
                BasketSpokeThicknessScale < 0.5f || BasketSpokeThicknessScale > 2.5f)
                throw new InvalidOperationException("Basket spoke thickness scale must be between 0.5 and 2.5.");
        }
    }
}
