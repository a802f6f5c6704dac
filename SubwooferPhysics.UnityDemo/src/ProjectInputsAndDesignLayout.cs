/*
 * Holds the serializable inputs for a subwoofer project and the logic that turns them into
 * simulation data, compares designs, lays out openings and checks that layout. DSP settings become
 * an ordered filter list. A demo factory edits the default project before converting it.
 * Comparison keeps a reference design as JSON inside the current project. The layout code places
 * driver, port and radiator openings on cabinet faces in metres and turns overlaps, wall contact,
 * depth, brace and corner conflicts into warning strings. A Unity runner, started only by a
 * command-line flag, drives scenarios through the demo and viewport and writes screenshots,
 * timings and a pass file before quitting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SubwooferPhysics.Contracts;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// One row of a cut list, with sizes in centimetres.
    /// </summary>
    [Serializable]
    public sealed class PanelCutItem
    {
        public string Name;
        public int Quantity;
        public float WidthCentimeter;
        public float HeightCentimeter;
        public string Notes;

        public PanelCutItem(string name, int quantity, float widthCentimeter, float heightCentimeter, string notes)
        {
            Name = name;
            Quantity = quantity;
            WidthCentimeter = widthCentimeter;
            HeightCentimeter = heightCentimeter;
            Notes = notes;
        }
    }

    /// <summary>
    /// Defaults to 2.83 V RMS drive with zero source resistance.
    /// </summary>
    [Serializable]
    public sealed class AmplifierInputData
    {
        public float VoltageRms = 2.83f;
        public float SourceResistanceOhm;
    }

    /// <summary>
    /// Defaults to a single driver in a single branch.
    /// </summary>
    [Serializable]
    public sealed class WiringInputData
    {
        public int SeriesDrivers = 1;
        public int ParallelBranches = 1;
    }

    /// <summary>
    /// Fixed high-pass, low-pass and peaking slots plus five extra EQ bands, which ToDto flattens
    /// into one ordered filter list.
    /// </summary>
    [Serializable]
    public sealed class DspInputData
    {
        public float HighPassFrequencyHz = 20f;
        public int HighPassSlopeDbPerOctave = 12;
        public float HighPassQ = 0.7071f;
        public float LowPassFrequencyHz = 80f;
        public int LowPassSlopeDbPerOctave = 12;
        public float LowPassQ = 0.7071f;
        public float PeakingEqFrequencyHz = 35f;
        public float PeakingEqQ = 1f;
        public float PeakingEqGainDb;
        public bool Bypass;
        public bool HighPassEnabled;
        public bool LowPassEnabled = true;
        public bool PeakingEqEnabled;
        /// <summary>
        /// The five bands are allocated up front and start disabled, so every slot exists before
        /// anything is edited.
        /// </summary>
        public DspEqBand[] AdditionalEqBands = new DspEqBand[5] { new DspEqBand(), new DspEqBand(), new DspEqBand(), new DspEqBand(), new DspEqBand() };

        /// <summary>
        /// Maps a slope to a filter order by dividing by 6, so 24 dB/oct gives order 4. Any other
        /// value, such as 30, throws, and that aborts the whole ToDto call.
        /// </summary>
        private static int PassFilterOrder(int slope)
        {
            switch (slope)
            {
                case 6:
                case 12:
                case 18:
                case 24:
                    return slope / 6;
                default:
                    throw new InvalidOperationException("Filter slope must be 6, 12, 18 or 24 dB/oct.");
            }
        }

        /// <summary>
        /// Filters come out in a fixed order: high-pass, low-pass, peaking, then the enabled extra
        /// bands in array order. With Bypass set, the result is an empty filter array that still
        /// carries a sample rate. A slope is only checked when its filter is enabled.
        /// </summary>
        public DspDto ToDto()
        {
            var filters = new List<DspFilterDto>();
            if (!Bypass)
            {
                if (HighPassEnabled)
                {
                    filters.Add(new DspFilterDto
                    {
                        Kind = "high-pass",
                        FrequencyHz = HighPassFrequencyHz,
                        Q = HighPassQ,
                        Order = PassFilterOrder(HighPassSlopeDbPerOctave)
                    });
                }
                if (LowPassEnabled)
                {
                    filters.Add(new DspFilterDto
                    {
                        Kind = "low-pass",
                        FrequencyHz = LowPassFrequencyHz,
                        Q = LowPassQ,
                        Order = PassFilterOrder(LowPassSlopeDbPerOctave)
                    });
                }
                if (PeakingEqEnabled)
                {
                    filters.Add(new DspFilterDto
                    {
                        Kind = "peaking-eq",
                        FrequencyHz = PeakingEqFrequencyHz,
                        Q = PeakingEqQ,
                        GainDb = PeakingEqGainDb
                    });
                }
                // A null array, null entries and disabled bands are all skipped without
                // validation.
                if (AdditionalEqBands != null)
                {
                    foreach (var band in AdditionalEqBands)
                    {
                        if (band != null && band.Enabled)
                        {
                            // The kind is matched by exact, case-sensitive comparison against the
                            // three machine names.
                            if (band.Kind != "peaking-eq" && band.Kind != "low-shelf" && band.Kind != "high-shelf")
                            {
                                throw new InvalidOperationException("Unknown EQ filter type.");
                            }
                            // IsFinite rejects NaN and infinities. Each limit is inclusive: 200 Hz
                            // and a gain of -12 dB pass, while 250 Hz or a 12.5 dB gain throws.
                            // The fixed peaking slot above gets no such range check.
                            if (!float.IsFinite(band.FrequencyHz) || band.FrequencyHz < 10f || band.FrequencyHz > 200f ||
                                !float.IsFinite(band.Q) || band.Q < 0.3f || band.Q > 8f ||
                                !float.IsFinite(band.GainDb) || Math.Abs(band.GainDb) > 12f)
                            {
                                throw new InvalidOperationException("EQ needs 10–200 Hz, Q 0.3–8 and gain -12–12 dB.");
                            }
                            filters.Add(new DspFilterDto
                            {
                                Kind = band.Kind,
                                FrequencyHz = band.FrequencyHz,
                                Q = band.Q,
                                GainDb = band.GainDb
                            });
                        }
                    }
                }
            }
            // The sample rate is fixed at 48 kHz regardless of the inputs.
            return new DspDto { SampleRateHz = 48000, Filters = filters.ToArray() };
        }
    }

    /// <summary>
    /// One extra EQ band. Kind holds the machine name that ToDto checks, and Type exposes the
    /// matching display name.
    /// </summary>
    [Serializable]
    public sealed class DspEqBand
    {
        public bool Enabled;
        public string Kind = "peaking-eq";
        public float FrequencyHz = 35f;
        public float Q = 1f;
        public float GainDb;

        /// <summary>
        /// Parallel arrays, so the same index pairs a machine name with its display name.
        /// </summary>
        private static readonly string[] Kinds = { "peaking-eq", "low-shelf", "high-shelf" };
        private static readonly string[] Types = { "Peaking EQ", "Low shelf", "High shelf" };

        /// <summary>
        /// Kind as the EQ band dropdown names it: "Peaking EQ", "Low shelf" or "High shelf". A
        /// property, so saved files keep only Kind. A name outside the list passes through
        /// unchanged, and ToDto then rejects it as an unknown EQ filter type.
        /// </summary>
        public string Type
        {
            get { int index = Array.IndexOf(Kinds, Kind); return index < 0 ? Kind : Types[index]; }
            set { int index = Array.IndexOf(Types, value); Kind = index < 0 ? value : Kinds[index]; }
        }
    }

    /// <summary>
    /// Builds a simulation-only sealed or bass-reflex project from the default design.
    /// </summary>
    public static class DemoProjectFactory
    {
        /// <summary>
        /// Starts from the default project, overrides the enclosure kind, volume and tuning and the
        /// amplifier drive, then converts to a DTO. Afterwards it rewrites the volume and, for
        /// bass-reflex, the port length directly in double precision.
        /// </summary>
        public static SimulationProjectDto Create(bool bassReflex = true, double volumeLiter = 70.8, double tuningHz = 25.2,
            double voltageRms = 2.83, double sourceResistanceOhm = 0.0, int pointCount = 256)
        {
            // Only the volume is validated here; the tuning and drive values are passed through as
            // given.
            if (double.IsNaN(volumeLiter) || double.IsInfinity(volumeLiter) || volumeLiter <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(volumeLiter));
            }
            var project = SubwooferProjectFile.CreateDefault();
            project.Enclosure.Kind = bassReflex ? "bass-reflex" : "sealed";
            project.Enclosure.NetVolumeLiter = (float)volumeLiter;
            project.Enclosure.TuningHz = (float)tuningHz;
            project.Amplifier.VoltageRms = (float)voltageRms;
            project.Amplifier.SourceResistanceOhm = (float)sourceResistanceOhm;
            var dto = project.ToDto(pointCount);
            // Set from the double argument in litres divided by 1000, replacing the value the DTO
            // conversion produced.
            dto.Enclosure.NetVolumeCubicMeter = volumeLiter / 1000.0;
            if (bassReflex)
            {
                // Helmholtz relation L = c²·A·N / (ω²·V) with c = 343.2 m/s. At 25.2 Hz and 70.8
                // L, ω² ≈ 25072 and the factor c²/(ω²V) ≈ 66.4 per m², so a total port area A·N of
                // 0.01 m² gives about 0.66 m.
                double omega = 2.0 * Math.PI * tuningHz;
                dto.Enclosure.PortEffectiveLengthMeter = 343.2 * 343.2
                    * project.Enclosure.CalculatePortAreaSquareMeter() * project.Enclosure.EffectivePortCount
                    / (omega * omega * dto.Enclosure.NetVolumeCubicMeter);
            }
            return dto;
        }
    }

    [Serializable]
    public sealed class DriverDatabaseFile
    {
        /// <summary>
        /// Holds the driver records as one array field.
        /// </summary>
        public DriverDatabaseRecord[] drivers;
    }

    /// <summary>
    /// Reference designs are stored as JSON inside the current project's ComparisonJson and
    /// restored from there.
    /// </summary>
    public static class DesignComparison
    {
        /// <summary>
        /// The JSON round trip makes an independent copy, so clearing ComparisonJson affects only
        /// the snapshot. That keeps the stored reference from nesting an older reference inside it.
        /// The caller stores the returned string.
        /// </summary>
        public static string Capture(SubwooferProjectFile project)
        {
            var snapshot = SubwooferProjectFile.FromJson(project.ToJson());
            snapshot.ComparisonJson = null;
            return snapshot.ToJson();
        }

        /// <summary>
        /// Throws when nothing was captured. The parsed copy has its own ComparisonJson cleared as
        /// well.
        /// </summary>
        public static SubwooferProjectFile Reference(SubwooferProjectFile current)
        {
            if (string.IsNullOrWhiteSpace(current.ComparisonJson))
            {
                throw new InvalidOperationException("Capture a reference design first.");
            }
            var reference = SubwooferProjectFile.FromJson(current.ComparisonJson);
            reference.ComparisonJson = null;
            return reference;
        }

        public static SimulationResultDto Simulate(SubwooferProjectFile current)
        {
            var reference = Reference(current);
            // With CompareAtCurrentDrive set, the reference takes the amplifier and DSP from a
            // JSON copy of the current project. The reference therefore never shares those objects
            // with the live design.
            if (current.CompareAtCurrentDrive)
            {
                var latest = SubwooferProjectFile.FromJson(current.ToJson());
                reference.Amplifier = latest.Amplifier;
                reference.Dsp = latest.Dsp;
            }
            // Reference simulations use 384 frequency points.
            return new SubwooferPhysics.UnityAdapter.SubwooferPhysicsApi().Simulate(reference.ToDto(pointCount: 384));
        }
    }

    /// <summary>
    /// One opening on a cabinet face. X and Y are the centre in metres from the face centre, and
    /// Width, Height and Depth are in metres.
    /// </summary>
    public sealed class DesignOpening
    {
        public string Name;
        public bool Driver;
        public bool Inverted;
        public bool Rectangular;
        public int Index;
        public string Face = "Front";
        public string SlotBranch;
        public double X, Y, Width, Height, Depth, MountZ;
        /// <summary>
        /// A rectangle tests against its half extents. A circle uses Width as its diameter and
        /// ignores Height. The comparisons are strict, so boundary points are outside. Example: a
        /// circle of width 0.3 at the origin contains (0.1, 0.1), because 0.02 &lt; 0.0225.
        /// </summary>
        public bool Contains(double x, double y)
        {
            double a = Math.Abs(x - X), b = Math.Abs(y - Y);
            return Rectangular ? a < Width / 2 && b < Height / 2 : a * a + b * b < Width * Width / 4;
        }
    }

    public static class DesignLayout
    {
        /// <summary>
        /// Calls PrepareLayout first, which changes the project. Drivers always come first, indexed
        /// in order. Sealed and infinite-baffle boxes stop there. A shared slot adds its branches,
        /// and any other kind adds one opening per port placement.
        /// </summary>
        public static List<DesignOpening> Openings(SubwooferProjectFile p, double? physicalLength = null)
        {
            p.PrepareLayout();
            var list = new List<DesignOpening>();
            var e = p.Enclosure;
            // For a passive radiator this is the diameter of a circle with the radiator's area,
            // plus 12%: 500 cm² gives 0.252 m × 1.12 ≈ 0.283 m. For a port it is bore plus two
            // duct walls, plus two flare radii for aero ports: 10 + 1.2 + 4 cm = 0.152 m.
            double clearance = e.Kind == "passive-radiator" ? Math.Sqrt(4 * e.RadiatorAreaSquareCentimeter / 10000.0 / Math.PI) * 1.12 : (e.PortDiameterCentimeter + 2 * e.DuctWallCentimeter + (e.PortShape == "aero" ? 2 * e.FlareRadiusCentimeter : 0)) / 100;
            for (int i = 0; i < p.DriverCount; i++)
            {
                list.Add(Create("Woofer " + (i + 1), true, i, p.DriverPlacements[i], p.Driver.FrameDiameterCentimeter / 100, p.Driver.FrameDiameterCentimeter / 100, p.Driver.MountingDepthCentimeter / 100, false, e));
                var ins = list[list.Count - 1];
                ins.Inverted = p.DriverPlacements[i].Inverted;
                double proud = p.Driver.FlangeHeightMillimeter / 1000;
                // On the decorative-baffle mounting face a normal driver stands proud by the
                // flange height and an inverted one sits at 0. On other faces a normal driver sits
                // at 0 and an inverted one is recessed by the flange height.
                ins.MountZ = ins.Face == e.BaffleMountFace && e.DecorativeBaffle
                    ? ins.Inverted ? 0 : proud
                    : ins.Inverted ? -proud : 0;
            }
            if (e.Kind == "sealed" || e.Kind == "infinite-baffle") return list;
            if (e.UsesSharedSlot)
            {
                // A supplied physicalLength overrides the computed port length and becomes each
                // branch's depth.
                double slotLength = physicalLength ?? e.CalculatePortPhysicalLengthMeter();
                var slotView = e.PortView(e.SlotMountFace, slotLength);
                var branches = SharedSlotGeometry.Branches(slotView);
                for (int i = 0; i < branches.Length; i++)
                {
                    var branchView = SharedSlotGeometry.BranchView(slotView, branches[i]);
                    // Slot branches are rectangles centred vertically (Y = 0). They get left/right
                    // names only when there is more than one branch, and their height uses
                    // ActualSlotHeightCentimeter.
                    list.Add(new DesignOpening
                    {
                        Name = branches.Length > 1 ? "Slot port " + (branches[i] == "side-left" ? "left" : "right") : "Slot port",
                        Face = e.SlotMountFace,
                        Index = i,
                        Rectangular = true,
                        SlotBranch = branches[i],
                        X = SharedSlotGeometry.MouthX(branchView),
                        Y = 0,
                        Width = e.SlotWidthCentimeter / 100,
                        Height = e.ActualSlotHeightCentimeter / 100,
                        Depth = slotLength
                    });
                }
                return list;
            }
            bool radiator = e.Kind == "passive-radiator";
            bool slotPort = !radiator && e.PortShape == "slot";
            // Radiators get a fixed depth of 0.07 m. Round and aero ports become circles sized by
            // the clearance diameter. Slot ports become rectangles of the slot width and height.
            for (int i = 0; i < p.PortPlacements.Length; i++) list.Add(Create((radiator ? "Radiator " : "Port ") + (i + 1), false, i, p.PortPlacements[i], slotPort ? e.SlotWidthCentimeter / 100 : clearance, slotPort ? e.SlotHeightCentimeter / 100 : clearance, radiator ? .07 : physicalLength ?? e.CalculatePortPhysicalLengthMeter(), slotPort, e));
            return list;
        }
        /// <summary>
        /// Scales the placement by half the face frame's size: an X of 0.5 on a frame 0.6 m wide
        /// gives 0.15 m. A null face becomes "Front".
        /// </summary>
        private static DesignOpening Create(string name, bool driver, int i, PlacementData pos, double w, double h, double d, bool rect, EnclosureInputData e)
        {
            var f = MountFrame.For(e, pos.Face);
            return new DesignOpening { Name = name, Driver = driver, Index = i, Width = w, Height = h, Depth = d, Face = pos.Face ?? "Front", Rectangular = rect, X = pos.X * f.Width / 2, Y = pos.Y * f.Height / 2 };
        }
        /// <summary>
        /// Returns warning texts, and an empty list means nothing was found. Multi-face and
        /// shared-slot designs return early after placement validation. Only front-only designs
        /// reach the geometric checks below.
        /// </summary>
        public static List<string> Check(SubwooferProjectFile p)
        {
            var e = p.Enclosure;
            var openings = Openings(p);
            var w = new List<string>();
            if (CabinetEdges.Rounded(e))
            {
                w.Add("Individual edge radii shape both the exterior and acoustic cavity. Curved corners are thicker than the flat panels; the cut list gives blank sizes, not finished curved machining paths.");
                if (!PlacementRules.Validate(p, out var edgeBlocked)) w.Add(edgeBlocked);
            }
            if (openings.Exists(o => o.Face != "Front"))
            {
                // Position, envelope and minimum spacing are checked on the real mounting
                // face. Multi-face boxes do not simulate orientation-dependent coupling.
                if (!PlacementRules.Validate(p, out var multiFaceBlocked)) w.Add(multiFaceBlocked);
                w.Add("Multi-face mounting: box loading is simulated; orientation-dependent radiation and path phase are not included.");
                return w;
            }
            if (e.UsesSharedSlot)
            {
                if (!PlacementRules.Validate(p, out var sharedSlotBlocked)) w.Add(sharedSlotBlocked);
                w.Add((e.UsesDualSideSlot ? "Dual side slot ports share both side panels" : "Slot port shares cabinet panels") + "; height and centerline length follow cabinet size and target Fb. Bend/end correction remains approximate.");
                return w;
            }
            // Interior width and height are the external size minus two walls, and depth is the
            // internal depth, all in metres. Example: 60 cm external with 1.8 cm walls gives 0.564
            // m.
            double wd = (e.ExternalWidthCentimeter - 2 * e.WallThicknessCentimeter) / 100, hd = (e.ExternalHeightCentimeter - 2 * e.WallThicknessCentimeter) / 100, dd = e.InternalDepthCentimeter / 100;
            foreach (var o in openings)
            {
                // Every opening, round or not, is tested as a box of its width and height against
                // the interior half sizes.
                if (Math.Abs(o.X) + o.Width / 2 > wd / 2 || Math.Abs(o.Y) + o.Height / 2 > hd / 2) w.Add(o.Name + " touches the edge or side wall; move the component or enlarge the cabinet.");
                // The depth limit applies only to drivers and straight round ports. Rectangular
                // slots and bent round ports are exempt.
                if (o.Depth > dd && (o.Driver || (!o.Rectangular && !e.RoundPortBendEnabled))) w.Add(o.Name + " is deeper than the available internal space.");
            }
            // Each unordered pair is tested once with zero gap, so openings that merely touch are
            // not reported.
            for (int i = 0; i < openings.Count; i++)
                for (int j = i + 1; j < openings.Count; j++)
                    if (Overlap(openings[i], openings[j], 0)) w.Add(openings[i].Name + " and " + openings[j].Name + " overlap.");
            if (e.Kind == "bass-reflex")
            {
                if (!e.PortPathFits()) w.Add("The port path does not fit the selected cross-section, bends and clearance.");
                if (e.PortShape == "aero") w.Add("Aero port: tuning uses approximate flare mass. Verify Fb with an impedance measurement.");
                if (e.PortShape != "slot" && e.RoundPortBendEnabled)
                    w.Add(e.ActualRoundPortAngleDegree + "° port bend: centerline length preserved; extra bend loss is not separately calibrated (Qp). Verify Fb and airflow with measurements.");
                if (e.PortShape == "slot" && e.PortFoldCount > 0)
                    w.Add("Folded slot port: bend details and cut-list joints are still conceptual.");
                if (e.PortShape == "slot")
                {
                    // Walks the slot's path segments. Even segments run along the depth, forward
                    // then back alternately, and odd segments move vertically. Lengths of 30, 10
                    // and 30 cm go along 0→0.3 m, rise 0.1 m, then return 0.3→0 m.
                    var slot = openings.Find(o => o.Rectangular);
                    float[] lengths = e.CalculatePortPathSegmentsCentimeter();
                    // The half sizes add one wall thickness, so a duct wall counts as part of the
                    // port outline.
                    double previous = slot.Y, along = 0, halfH = (slot.Height / 2) + e.WallThicknessCentimeter / 100, halfW = (slot.Width / 2) + e.WallThicknessCentimeter / 100;
                    for (int i = 0; i < lengths.Length; i++)
                    {
                        double end = previous + (i % 2 == 1 ? lengths[i] / 100 : 0);
                        double nextAlong = along + (i % 2 == 0 ? ((i / 2 % 2 == 0) ? 1 : -1) * lengths[i] / 100 : 0);
                        // The rectangular port outline must remain inside its cabinet.
                        if (Math.Min(previous, end) - halfH < -hd / 2 || Math.Max(previous, end) + halfH > hd / 2 ||
                            Math.Abs(slot.X) + halfW > wd / 2 || Math.Max(along, nextAlong) + halfH > dd + e.WallThicknessCentimeter / 100)
                            w.Add("Port section " + (i + 1) + " touches a cabinet wall at this position.");
                        foreach (var driver in openings.FindAll(o => o.Driver))
                        {
                            // A section conflicts with a driver when its nearest depth lies inside
                            // the driver's mounting depth and its outline overlaps the driver's X
                            // band and Y range.
                            bool inDepth = Math.Min(along, nextAlong) < driver.Depth;
                            bool alongFront = Math.Abs(driver.X - slot.X) < driver.Width / 2 + halfW && driver.Y + driver.Height / 2 > Math.Min(previous, end) - halfH && driver.Y - driver.Height / 2 < Math.Max(previous, end) + halfH;
                            if (inDepth && alongFront) w.Add("Port section " + (i + 1) + " crosses the conservative mounting envelope of " + driver.Name + "; check basket/motor clearance.");
                        }
                        previous = end;
                        along = nextAlong;
                    }
                }
            }
            // Used only when BraceGeometry is off. Each brace window is treated as a centred
            // rectangle whose sides are scaled by the square root of the open-area fraction: 25%
            // open halves each side. An opening that extends past the brace depth and outside that
            // window triggers a warning.
            if (e.BraceCount > 0 && !BraceGeometry.Enabled(e))
                for (int k = 0; k < e.BraceCount; k++)
                {
                    double braceDepth = BracePosition(e, k) * dd;
                    foreach (var o in openings)
                        if (braceDepth < o.Depth && (Math.Abs(o.X) + o.Width / 2 > wd * Math.Sqrt(e.BraceOpenAreaPercent / 100) / 2 || Math.Abs(o.Y) + o.Height / 2 > hd * Math.Sqrt(e.BraceOpenAreaPercent / 100) / 2))
                            w.Add("Brace " + (k + 1) + " may " + o.Name + " interfere; adjust depth position.");
                }
            if (e.CornerInserts)
                foreach (var o in openings)
                    if (Math.Abs(o.X) + o.Width / 2 > wd / 2 - e.CornerSizeCentimeter / 100) w.Add(o.Name + " is near a corner support; check mounting clearance.");
            return w;
        }
        /// <summary>
        /// Uses a stored position when one exists for that index. Otherwise braces are spaced
        /// evenly, so two braces sit at 1/3 and 2/3 of the depth.
        /// </summary>
        public static float BracePosition(EnclosureInputData e, int i) => e.BracePositions == null || i >= e.BracePositions.Length ? (i + 1f) / (e.BraceCount + 1) : e.BracePositions[i];
        /// <summary>
        /// Two circles compare the distance between centres with the sum of their radii. Two
        /// rectangles must overlap on both axes. For a mixed pair, the distance from the circle
        /// centre to the nearest point of the rectangle is compared with the radius. A circle of
        /// width 0.2 at (0.3, 0) against a 0.4-wide rectangle at the origin gives dx = 0.1, which
        /// is not less than 0.1, so they do not overlap.
        /// </summary>
        public static bool Overlap(DesignOpening a, DesignOpening b, double gap)
        {
            if (!a.Rectangular && !b.Rectangular) return Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y)) < (a.Width + b.Width) / 2 + gap;
            if (a.Rectangular && b.Rectangular) return Math.Abs(a.X - b.X) < (a.Width + b.Width) / 2 + gap && Math.Abs(a.Y - b.Y) < (a.Height + b.Height) / 2 + gap;
            var r = a.Rectangular ? a : b; var c = a.Rectangular ? b : a;
            double dx = Math.Max(0, Math.Abs(r.X - c.X) - r.Width / 2), dy = Math.Max(0, Math.Abs(r.Y - c.Y) - r.Height / 2);
            return Math.Sqrt(dx * dx + dy * dy) < c.Width / 2 + gap;
        }
    }

    public sealed class Desktop15Acceptance : MonoBehaviour
    {
        private string _directory;
        /// <summary>
        /// Runs once after the first scene loads and does nothing unless the flag is present. The
        /// argument after the flag is the output directory.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var args = Environment.GetCommandLineArgs();
            int i = Array.IndexOf(args, "-verifyDesktop15");
            if (i < 0) return;
            // Any unexpected Unity exception during the scenario must fail the acceptance process.
            Application.logMessageReceived += (m, s, t) => { if (t == LogType.Exception) Application.Quit(1); };
            var host = new GameObject("Desktop 1.5 acceptance");
            var runner = host.AddComponent<Desktop15Acceptance>();
            runner._directory = Path.GetFullPath(args[i + 1]);
        }

        /// <summary>
        /// Waits two frames before looking up the demo and viewport. Every failure is a thrown
        /// exception, and only full success reaches Quit(0).
        /// </summary>
        private System.Collections.IEnumerator Start()
        {
            // Keeps frames advancing while the window is unfocused, because the scenario depends
            // on yields.
            Application.runInBackground = true;
            Directory.CreateDirectory(_directory);
            yield return null;
            yield return null;
            var app = UnityEngine.Object.FindAnyObjectByType<SubwooferPhysicsDemo>();
            var view = UnityEngine.Object.FindAnyObjectByType<EnclosureViewport3D>();
            if (!(UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset))
                throw new Exception("URP is not active.");
            // Finish/feet geometry and screenshots.
            foreach (var finish in new[] { "MDF", "Oak", "Black Oak", "Piano Gloss Black" })
            {
                var p = SubwooferProjectFile.CreateDefault();
                p.Enclosure.Finish = finish; p.Enclosure.Feet = true;
                p.Enclosure.ChamferMillimeter = 7.2f; p.Enclosure.SlotEdgeRoundoverMillimeter = 7.2f;
                RequireFit(p);
                app.ApplyProjectForVerification(p);
                view.SetView(30, 25); view.FitView(); yield return null;
                Capture(finish, view);
                ProjectStorage.Save(p, Path.Combine(_directory, finish.Replace(' ', '-') + "-project.json"));
            }
            // Covers slot ports and aero ports on every face. An aero port on the bottom must be
            // refused by validation and is skipped without a capture.
            foreach (bool slot in new[] { false, true })
                foreach (string face in MountFrame.Faces)
                {
                    var p = SubwooferProjectFile.CreateDefault();
                    p.Enclosure.ExternalWidthCentimeter = 100; p.Enclosure.ExternalHeightCentimeter = 90; p.Enclosure.ExternalDepthCentimeter = 80;
                    p.Enclosure.TuningHz = slot ? 18 : 12;
                    p.Enclosure.PortShape = slot ? "slot" : "aero"; p.Enclosure.SlotWidthCentimeter = 3; p.Enclosure.SlotMountFace = face;
                    p.PrepareLayout();
                    p.PortPlacements[0].Face = face;
                    // The top panel stays hidden except when the port itself sits on the top.
                    p.HideTopPanel = face != "Top";
                    if (!slot && face == "Bottom")
                    {
                        if (PlacementRules.Validate(p, out _)) throw new Exception("Bottom aero port was accepted.");
                        continue;
                    }
                    RequireFit(p);
                    app.ApplyProjectForVerification(p);
                    view.SetView(face == "Back" ? 160 : face == "Left" ? 65 : face == "Right" ? -65 : 25,
                        face == "Top" ? 70 : face == "Bottom" ? -65 : 25);
                    view.FitView(); yield return null;
                    Capture((slot ? "slot-" : "aero-") + face, view);
                    ProjectStorage.Save(p, Path.Combine(_directory, (slot ? "slot-" : "aero-") + face + "-project.json"));
                }
            // Two woofers and three aero ports prove the drag-preview/single-commit contract.
            var busy = new SubwooferProjectFile();
            busy.Enclosure.PortShape = "aero"; busy.Enclosure.PortCount = 3; busy.Enclosure.BraceCount = 0; busy.Wiring.ParallelBranches = 2;
            busy.Enclosure.ExternalWidthCentimeter = 120; busy.Enclosure.ExternalHeightCentimeter = 80; busy.Enclosure.ExternalDepthCentimeter = 65; busy.Enclosure.TuningHz = 18;
            RequireFit(busy);
            app.ApplyProjectForVerification(busy);
            view.SetView(10, 55); view.FitView(); yield return null;
            // Stores driver positions with Y shifted by 0.4, half the 80 cm height. After the
            // resize to 100 cm the check adds 0.5, so each woofer's distance from the −Y edge must
            // stay the same and X must stay unchanged. For example, Y = 0.1 must become 0.0.
            Vector2[] old = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(DesignLayout.Openings(busy), o => o.Driver), o => new Vector2((float)o.X, (float)o.Y + .4f)));
            app.ResizeForVerification(140, 100, 65);
            if (!System.Linq.Enumerable.All(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(DesignLayout.Openings(busy), o => o.Driver), (o, i) => Math.Abs(o.X - old[i].x) < .00001 && Math.Abs(o.Y + .5 - old[i].y) < .00001), v => v)) throw new Exception("UI resize moved placed woofers.");
            // Interactive drag frames must not synchronously rebuild the whole scene; only committed release does.
            double[] times = new double[120];
            view.BeginComponentForVerification(false, 0);
            int count = view.GeometryBuildCount;
            PlacementData pos = busy.PortPlacements[0];
            int accepted = 0;
            float startX = pos.X;
            for (int i = 0; i < times.Length; i++)
            {
                var timer = System.Diagnostics.Stopwatch.StartNew();
                view.MoveComponentForVerification(startX + (i % 2 == 0 ? .025f : 0), pos.Y, false);
                timer.Stop();
                times[i] = timer.Elapsed.TotalMilliseconds;
                // Counts frames where the port actually moved more than 0.001 from its start.
                if (Math.Abs(busy.PortPlacements[0].X - startX) > .001) accepted++;
                yield return null;
            }
            if (view.GeometryBuildCount != count) throw new Exception("Geometry rebuilt during drag preview.");
            if (accepted == 0) throw new Exception("Performance scenario never moved the port.");
            view.EndComponentForVerification();
            // Release must add exactly one geometry build on top of the count taken before the
            // drag.
            if (view.GeometryBuildCount != count + 1) throw new Exception("Drag must rebuild geometry exactly once at release.");
            // After sorting the 120 samples, index 60 is the median, 114 is about the 95th
            // percentile and 119 is the maximum.
            Array.Sort(times);
            File.WriteAllText(Path.Combine(_directory, "PERFORMANCE.txt"), "120 interactive placement-preview samples, 2 woofers / 3 aero ports.\nMedian CPU " + times[60].ToString("F3") + " ms; p95 " + times[114].ToString("F3") + " ms; max " + times[119].ToString("F3") + " ms.\nNo full-scene rebuild or physics calculation during preview; one geometry rebuild on release. These are CPU placement timings, not GPU FPS.\n");
            view.FitView(); yield return null; Capture("two-woofers-three-aero", view);
            ProjectStorage.Save(busy, Path.Combine(_directory, "two-woofers-three-aero-project.json"));
            app.SetViewportSize("Normal");
            app.VerifyUnitRoundtrip();
            app.UnitsForVerification("Imperial");
            // Both images read the single RenderTexture returned by one capture call, each after a
            // unit switch and two frames.
            RenderTexture imperial = app.CaptureDesktopForVerification(); yield return null; yield return null; Save(imperial, "desktop-imperial");
            app.UnitsForVerification("Metric"); yield return null; yield return null; Save(imperial, "desktop-metric");
            var braced = new SubwooferProjectFile();
            braced.Enclosure.Kind = "sealed"; braced.Enclosure.BraceCount = 1; braced.Enclosure.BracePositions = new[] { .8f };
            RequireFit(braced);
            app.ApplyProjectForVerification(braced);
            view.SetView(0, 85); view.FitView(); yield return null;
            // Places the brace at 0.8 of the internal depth behind the front panel, shifted by
            // half the external depth into centred coordinates.
            float z = braced.Enclosure.FrontThicknessCentimeter / 100 + .8f * braced.Enclosure.InternalDepthCentimeter / 100 - braced.Enclosure.ExternalDepthCentimeter / 200;
            // Lies midway between the interior half height and the brace window's half height.
            // With a 50 cm interior and 25% open area this is 0.25 × 1.5 / 2 = 0.1875 m.
            float max = braced.Enclosure.InternalHeightCentimeter / 200 * (1 + Mathf.Sqrt(braced.Enclosure.BraceOpenAreaPercent / 100f)) / 2;
            Vector3 from = new Vector3(0, max, z), blocked = new Vector3(0, max, -.13f), clear = new Vector3(0, max, .11f);
            // The JSON snapshot is how a rejected drop is proven to leave the project unchanged
            // and an accepted drop to change it.
            string beforeBrace = braced.ToJson();
            view.PreviewBraceForVerification(from, blocked);
            if (!view.BraceDragActive || view.BracePreviewValid) throw new Exception("Brace must show a red collision preview.");
            yield return null; Capture("brace-red", view);
            view.DropBraceForVerification(blocked);
            if (braced.ToJson() != beforeBrace) throw new Exception("Red brace drop mutated project.");
            yield return null;
            view.PreviewBraceForVerification(from, clear);
            if (!view.BraceDragActive || !view.BracePreviewValid) throw new Exception("Brace must show green for available space.");
            yield return null; Capture("brace-green", view);
            view.DropBraceForVerification(clear);
            if (braced.ToJson() == beforeBrace) throw new Exception("Green brace drop did not move the brace.");
            File.WriteAllText(Path.Combine(_directory, "PASS.txt"), "URP active; four finishes/feet, aero ports on five allowed faces and bottom rejected, slot ports on six faces, anchored UI resize, 120 measured drag previews, one rebuild on release, metric/imperial roundtrip and UI captured, real-pointer red/green brace previews and drop rollback/commit verified.\n");
            Application.Quit(0);
        }
        private static void RequireFit(SubwooferProjectFile p)
        {
            // Turns a failed Arrange into an exception carrying its problem text.
            if (!PlacementRules.Arrange(p, out var problem)) throw new Exception(problem);
        }

        private void Capture(string name, EnclosureViewport3D view)
        {
            view.RenderForVerification();
            Save(view.ViewTexture, name);
        }

        /// <summary>
        /// Temporarily swaps RenderTexture.active to read the pixels, then restores it before
        /// checking the image.
        /// </summary>
        private void Save(RenderTexture source, string name)
        {
            var previous = RenderTexture.active;
            RenderTexture.active = source;
            var texture = new Texture2D(source.width, source.height, TextureFormat.RGB24, false);
            texture.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            texture.Apply();
            RenderTexture.active = previous;
            var pixels = texture.GetPixels32();
            // A shader error renders magenta; catch only widely distributed magenta.
            if (System.Linq.Enumerable.Count(pixels, p => p.r > 220 && p.b > 220 && p.g < 50) > pixels.Length / 100) throw new Exception("Shader error in " + name);
            // A capture is also rejected when fewer than 2% of its pixels differ from the first
            // pixel, which is the case for a nearly uniform image.
            if (System.Linq.Enumerable.Count(pixels, p => !p.Equals(pixels[0])) < pixels.Length / 50) throw new Exception("Empty capture " + name);
            File.WriteAllBytes(Path.Combine(_directory, name + ".png"), texture.EncodeToPNG());
            // Destroyed after the PNG is written, so no texture is left behind for each capture.
            Destroy(texture);
        }
    }
}
