/*
 * Holds the editable, serializable description of a subwoofer cabinet and derives from it the
 * panel thicknesses, the inner dimensions, the gross and net air volume, the port length, checks
 * that the port path fits, a cut list, and the data object sent to the acoustic model. Net volume
 * and port length depend on each other. For bass-reflex cabinets they are solved together in a
 * fixed-point loop, and the result is cached against a snapshot of every public field. PortView
 * builds a resized, front-facing copy that pins the port length, so geometry helpers can run on it
 * without starting the volume solve again. Validation runs inside every fresh net-volume
 * computation and throws on the first bad input.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Fields marked NonSerialized are left out of serialization. Copy still carries their values
    /// over through MemberwiseClone.
    /// </summary>
    [Serializable]
    public sealed class EnclosureInputData
    {
        /// <summary>
        /// This field is internal, so it is not among the public fields snapshotted by the volume
        /// cache, and changing it does not invalidate the cache by itself.
        /// </summary>
        [NonSerialized]
        internal SubwooferProjectFile BraceProject;
        /// <summary>
        /// ValidateGeometry accepts only 0, 45 or 90. The value takes effect only when
        /// AutomaticRoundPortRouting is false.
        /// </summary>
        public int RoundPortBendAngleDegree;
        public float RoundPortBendStartCentimeter;
        public bool DoubleBaffle;
        public bool DecorativeBaffle;
        public float DecorativeBaffleHoleDiameterCentimeter;
        public float ChamferMillimeter;
        /// <summary>
        /// Copy clones this array, and the other per-edge and per-side arrays, so that editing a
        /// copy does not change the original.
        /// </summary>
        public float[] EdgeRadiiMeter;
        public float[] SlotWallRadiiMeter;
        public float[] SlotMouthRadiiMeter;
        /// <summary>
        /// It is public, so it takes part in the volume-cache comparison even though it is not
        /// serialized.
        /// </summary>
        [NonSerialized]
        public int SlotWallOffset;
        public float FinishTint;
        public bool Feet;
        public float RearTopInsetCentimeter;
        public bool DualOpposed;
        public bool HorizontalSlot;
        /// <summary>
        /// Read by index in PortDisplacementLiter. A null array, or an index past its end, falls
        /// back to FrontThicknessCentimeter for that port.
        /// </summary>
        public float[] PortMountThicknessCentimeter;
        /// <summary>
        /// Returns 0 when no bend is active and 90 under automatic routing. Otherwise it returns
        /// the manual angle; for example, manual routing with 45 yields 45.
        /// </summary>
        public int ActualRoundPortAngleDegree =>
            !RoundPortBendEnabled ? 0 : AutomaticRoundPortRouting ? 90 : RoundPortBendAngleDegree;

        /// <summary>
        /// With manual routing, any nonzero angle enables the bend. With automatic routing, a bend
        /// is used only for a round or aero bass-reflex port whose physical length exceeds the
        /// depth RoundPortPath reports as available. Reading this can therefore trigger the full
        /// net-volume solve.
        /// </summary>
        public bool RoundPortBendEnabled => !AutomaticRoundPortRouting ? RoundPortBendAngleDegree != 0 : Kind == "bass-reflex" && PortShape != "slot" && CalculatePortPhysicalLengthMeter() > RoundPortPath.AvailableDepthMeter(this);
        /// <summary>
        /// Set only by PortView on the copies it returns. While it is positive,
        /// CalculatePortPhysicalLengthMeter returns it directly. It is private, so the volume cache
        /// ignores it.
        /// </summary>
        private float _fixedPortLength;
        public float SlotEdgeRoundoverMillimeter;
        public float SlotInnerRadiusCentimeter;
        public int InvertedDriverCount;
        public bool CornerInserts;
        public string[] BraceTypes;
        public string[] BraceOrientations;
        public string[] BraceBackings;
        public float[] RodDiametersCentimeter;
        public float[] RodXCentimeter;
        public float[] RodYCentimeter;
        public float[] RodZCentimeter;
        /// <summary>
        /// Zero without feet, 0.014 m for "Rubber caps" and 0.045 m for any other model. The cut
        /// list converts this to centimetres.
        /// </summary>
        public float FootHeightMeter => !Feet ? 0f : FootModel == "Rubber caps" ? .014f : .045f;
        public float FootDiameterCentimeter => FootModel == "Rubber caps" ? 3.2f : 6.4f;
        public float BraceReliefClearanceCentimeter = .5f;
        /// <summary>
        /// ValidateGeometry accepts only "sealed", "bass-reflex", "passive-radiator" and
        /// "infinite-baffle", with exact case.
        /// </summary>
        public string Kind = "bass-reflex";
        public float NetVolumeLiter = 70.8f;
        public float TuningHz = 25.2f;
        /// <summary>
        /// Must be "slot", "circular" or "aero". Only "aero" gets flares, and ToDto reports "aero"
        /// as "circular".
        /// </summary>
        public string PortShape = "slot";
        public float PortDiameterCentimeter = 10f;
        public int PortCount = 1;
        public float FlareRadiusCentimeter = 2f;
        public bool AutomaticRoundPortRouting = true;
        public float RoundPortBendDirectionDegree = 90f;
        public float DecorativeBaffleThicknessCentimeter = 1.8f;
        public string Finish = "MDF";
        public float FinishHue = 30f;
        public float FinishBrightness = 1f;
        public string FootModel = "Isolation feet";
        public string SlotMountFace = "Front";
        /// <summary>
        /// "legacy" selects the folded slot model. Any other accepted layout switches to the
        /// shared-slot geometry (see UsesSharedSlot).
        /// </summary>
        public string SlotLayout = "legacy";
        public string BaffleMountFace = "Front";
        public float DuctWallCentimeter = .3f;
        public float EndCorrectionDiameterFactor = .85f;
        public int DriverCount = 1;
        public float InvertedDriverDisplacementLiter = .15f;
        public int CornerSelectionMask = 15;
        public float CornerSizeCentimeter = 4f;
        public float[] BracePositions = new[] { .65f };
        public float SlotWidthCentimeter = 25f * 2f * (float)Math.PI / 8f;
        public float SlotHeightCentimeter = 4f;
        public int PortFoldCount = 1;
        public float PortClearanceCentimeter = 2f;
        public float ExternalWidthCentimeter = 82f;
        public float ExternalHeightCentimeter = 48f;
        public float ExternalDepthCentimeter = 38.706f;
        public float WallThicknessCentimeter = 1.8f;
        public float DriverDisplacementLiter = 3.5f;
        public int BraceCount = 1;
        public float BraceOpenAreaPercent = 75f;
        public float DriverPositionY = .8f;
        public float SecondaryPositionY = -.9f;
        public float RadiatorMovingMassGram = 200f;
        public float RadiatorComplianceMillimeterPerNewton = .2f;
        public float RadiatorMechanicalResistanceNewtonSecondPerMeter = 2f;
        public float RadiatorAreaSquareCentimeter = 528f;
        public float RadiatorXmaxMillimeter = 30f;
        public float RadiatorDisplacementLiter = 1f;
        public int RadiatorCount = 1;
        /// <summary>
        /// Passed unchanged to the EnclosureDto. Qp is sent only for bass-reflex cabinets.
        /// </summary>
        public float Qa = 100f, Ql = 10f, Qp = 100f;
        public float DriverPositionX, SecondaryPositionX;
        /// <summary>
        /// Gathered once per type. The same array drives both the snapshot and the comparison, so
        /// the indices in _volumeInputs always match. Only public instance fields are included;
        /// properties and private or internal fields are not.
        /// </summary>
        private static readonly System.Reflection.FieldInfo[] VolumeFields = typeof(EnclosureInputData).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        /// <summary>
        /// Snapshot of the VolumeFields values taken after the last successful computation, with
        /// arrays cloned. MemberwiseClone hands it to copies as well, so a copy with unchanged
        /// inputs reuses the cached volume.
        /// </summary>
        private object[] _volumeInputs;
        private string _volumeReliefKey;
        private float _cachedNetVolume;

        /// <summary>
        /// MemberwiseClone copies every field, then each array reassigned here is replaced with its
        /// own clone. A null array stays null.
        /// </summary>
        public EnclosureInputData Copy()
        {
            var c = (EnclosureInputData)MemberwiseClone();
            c.EdgeRadiiMeter = EdgeRadiiMeter == null ? null : (float[])EdgeRadiiMeter.Clone();
            c.SlotWallRadiiMeter = SlotWallRadiiMeter == null ? null : (float[])SlotWallRadiiMeter.Clone();
            c.SlotMouthRadiiMeter = SlotMouthRadiiMeter == null ? null : (float[])SlotMouthRadiiMeter.Clone();
            c.BraceTypes = BraceTypes == null ? null : (string[])BraceTypes.Clone();
            c.BraceOrientations = BraceOrientations == null ? null : (string[])BraceOrientations.Clone();
            c.BraceBackings = BraceBackings == null ? null : (string[])BraceBackings.Clone();
            c.BracePositions = BracePositions == null ? null : (float[])BracePositions.Clone();
            c.RodDiametersCentimeter = Clone(RodDiametersCentimeter);
            c.RodXCentimeter = Clone(RodXCentimeter);
            c.RodYCentimeter = Clone(RodYCentimeter);
            c.RodZCentimeter = Clone(RodZCentimeter);
            return c;
        }
        /// <summary>
        /// Null passes through; otherwise the result is a shallow copy of the float values.
        /// </summary>
        private static float[] Clone(float[] a) => a == null ? null : (float[])a.Clone();

        /// <summary>
        /// A positive override wins. Zero means the hole follows the driver's frame diameter.
        /// </summary>
        public float DecorativeHoleDiameterCentimeter(DriverInputData driver) =>
            DecorativeBaffleHoleDiameterCentimeter > 0 ? DecorativeBaffleHoleDiameterCentimeter : driver.FrameDiameterCentimeter;

        /// <summary>
        /// The foot model must be one of the two the interface offers. Any other name (for
        /// example an empty one) becomes the default "Isolation feet", the model FootHeightMeter,
        /// FootDiameterCentimeter and the viewport already assume for it.
        /// </summary>
        public void NormalizeFootRemovalForModel()
        {
            if (FootModel != "Isolation feet" && FootModel != "Rubber caps") FootModel = "Isolation feet";
        }

        /// <summary>
        /// Returns a copy sized to the mount frame of the given face (frame sizes in metres,
        /// converted back to centimetres) and turned so that face acts as the front. Extra baffle
        /// layers are kept only if the face is the baffle face. A positive length pins the copy's
        /// physical port length. Passing 0 leaves the copy free to compute its own length if asked.
        /// </summary>
        public EnclosureInputData PortView(string face, double length)
        {
            MountFrame frame = UsesSharedSlot && face == SlotMountFace ? MountFrame.ForSlot(this) : MountFrame.For(this, face);
            EnclosureInputData c = Copy();
            c.ExternalWidthCentimeter = (float)(frame.Width * 100); c.ExternalHeightCentimeter = (float)(frame.Height * 100);
            c.ExternalDepthCentimeter = (float)(frame.Depth * 100);
            if (face != BaffleMountFace) { c.DoubleBaffle = false; c.DecorativeBaffle = false; }
            c.BaffleMountFace = "Front"; c.HorizontalSlot = false;
            c.SlotMountFace = "Front"; c._fixedPortLength = (float)length;
            return c;
        }

        /// <summary>
        /// Circular roundover profile: the offset is r − √(r² − (r − d)²). For a 10 mm roundover,
        /// depth 0 gives 0.01 m, depth 0.005 gives about 0.00134 m, and any depth at or beyond the
        /// radius gives 0. It is always zero for cabinets without a shared slot.
        /// </summary>
        public double SlotMouthExpansionMeter(double depth)
        {
            if (!UsesSharedSlot) return 0;
            double radius = SlotEdgeRoundoverMillimeter / 1000d;
            return depth < radius && radius > 0 ? radius - Math.Sqrt(Math.Max(0, radius * radius - (radius - depth) * (radius - depth))) : 0;
        }

        /// <summary>
        /// A null array, a negative side or an index out of range yields 0, which means no rounding
        /// on that side.
        /// </summary>
        public double SlotMouthRadiusMeter(int side) => SlotMouthRadiiMeter != null && side >= 0 && side < SlotMouthRadiiMeter.Length ? SlotMouthRadiiMeter[side] : 0;

        /// <summary>
        /// Uses the same profile as the shared-slot version but with the per-side radius. It has no
        /// shared-slot check, so a positive radius for that side is the only condition.
        /// </summary>
        public double SlotMouthExpansionMeter(double depth, int side)
        {
            double radius = SlotMouthRadiusMeter(side);
            return radius > 0 && depth < radius ? radius - Math.Sqrt(Math.Max(0, radius * radius - (radius - depth) * (radius - depth))) : 0;
        }

        /// <summary>
        /// Only a bass-reflex cabinet with a slot port and a non-legacy layout uses the shared-slot
        /// model.
        /// </summary>
        public bool UsesSharedSlot => Kind == "bass-reflex" && PortShape == "slot" && SlotLayout != "legacy";
        public bool UsesDualSideSlot => UsesSharedSlot && SlotLayout == "dual-side";
        /// <summary>
        /// Example: wall 1.8 cm, a double baffle and a 1.8 cm decorative layer give 1.8 × 2 + 1.8 =
        /// 5.4 cm.
        /// </summary>
        public float BaffleThicknessCentimeter => WallThicknessCentimeter * (DoubleBaffle ? 2 : 1) + (DecorativeBaffle ? DecorativeBaffleThicknessCentimeter : 0f);
        /// <summary>
        /// Only the face named by BaffleMountFace gets the thick baffle; every other face is a
        /// single wall.
        /// </summary>
        public float PanelThicknessCentimeter(string face) => face == BaffleMountFace ? BaffleThicknessCentimeter : WallThicknessCentimeter;
        public float FrontThicknessCentimeter => PanelThicknessCentimeter("Front");
        public float TopThicknessCentimeter => PanelThicknessCentimeter("Top");
        /// <summary>
        /// The cabinet is centred on the origin, and dividing centimetres by 200 gives half the
        /// height in metres. With a 48 cm height and a 1.8 cm wall, the inner bottom is −0.24 +
        /// 0.018 = −0.222 m.
        /// </summary>
        public double InnerBottomMeter => -ExternalHeightCentimeter / 200d + WallThicknessCentimeter / 100d;
        public double InnerTopMeter => ExternalHeightCentimeter / 200d - TopThicknessCentimeter / 100d;
        public double InnerCenterYMeter => (InnerBottomMeter + InnerTopMeter) / 2d;
        /// <summary>
        /// The rear panel is flat: RearOuterZMeter ignores the height argument, so the inner depth
        /// is the same at every height.
        /// </summary>
        public bool HasRearSlant => false;
        public float RearPanelAngleDegree => 0;
        public float RearPanelLengthCentimeter => ExternalHeightCentimeter;
        public double RearOuterZMeter(double worldYMeter) => ExternalDepthCentimeter / 200d;
        public double RearInteriorZMeter(double worldYMeter) => RearOuterZMeter(worldYMeter) - WallThicknessCentimeter / 100d;
        /// <summary>
        /// The fraction is clamped to [0, 1] and turned into a height in centimetres. The method
        /// then subtracts the inner face of the front panel from the inner face of the rear. With
        /// the defaults (depth 38.706, wall 1.8, front baffle 1.8): 17.553 − (−17.553) = 35.106 cm.
        /// </summary>
        public float InternalDepthAtHeightCentimeter(float bottomToTop)
        {
            bottomToTop = Math.Max(0, Math.Min(1, bottomToTop));
            float internalHeight = Math.Max(.001f, ExternalHeightCentimeter);
            float y = -internalHeight / 2 + WallThicknessCentimeter + bottomToTop * Math.Max(0, internalHeight - 2 * WallThicknessCentimeter);
            float rear = (float)(RearInteriorZMeter(y / 100d) * 100d);
            float front = -ExternalDepthCentimeter / 2 + FrontThicknessCentimeter;
            return rear - front;
        }
        public float InternalDepthCentimeter => InternalDepthAtHeightCentimeter(1);
        /// <summary>
        /// Averages the top and bottom depths. This equals InternalDepthCentimeter while the rear
        /// panel is flat.
        /// </summary>
        public float AverageInternalDepthCentimeter => (InternalDepthAtHeightCentimeter(0) + InternalDepthAtHeightCentimeter(1)) / 2;
        /// <summary>
        /// Subtracts the top thickness, which grows when the baffle is on top, and a single bottom
        /// wall.
        /// </summary>
        public float InternalHeightCentimeter => ExternalHeightCentimeter - TopThicknessCentimeter - WallThicknessCentimeter;
        /// <summary>
        /// A shared slot spans its mount frame's height minus two walls. Otherwise the slot height
        /// comes from the field.
        /// </summary>
        public float ActualSlotHeightCentimeter => UsesSharedSlot ? (float)(MountFrame.ForSlot(this).Height * 100) - 2 * WallThicknessCentimeter : SlotHeightCentimeter;

        /// <summary>
        /// Rounded cabinets delegate to CabinetEdges. Otherwise the result is a plain box with each
        /// inner dimension floored at 1 cm, and cm³/1000 gives litres. Defaults: 78.4 × 44.4 ×
        /// 35.106 / 1000 ≈ 122.2 L.
        /// </summary>
        public float CalculateGrossInternalVolumeLiter()
        {
            if (CabinetEdges.Rounded(this)) return (float)CabinetEdges.Get(this).VolumeLiter;
            float w = Math.Max(1f, ExternalWidthCentimeter - 2 * WallThicknessCentimeter), ht = Math.Max(1f, InternalHeightCentimeter), d = Math.Max(1f, AverageInternalDepthCentimeter);
            return w * ht * d / 1000f;
        }

        /// <summary>
        /// Returns the cached result only if the brace relief key is unchanged and every public
        /// field still equals its snapshot, with arrays compared element by element. If
        /// ComputeNetVolumeLiter throws, the previous cache is left untouched. NetVolumeLiter is
        /// itself a compared field, so the assignment in ToDto makes the next call recompute once.
        /// </summary>
        public float CalculateNetVolumeLiter()
        {
            string reliefKey = BraceGeometry.ComponentKey(this);
            if (_volumeInputs != null && _volumeReliefKey == reliefKey)
            {
                bool unchanged = true;
                for (int i = 0; unchanged && i < VolumeFields.Length; i++)
                {
                    object value = VolumeFields[i].GetValue(this);
                    Array array = value as Array;
                    unchanged = array == null ? object.Equals(value, _volumeInputs[i]) : StructuralComparisons.StructuralEqualityComparer.Equals(array, _volumeInputs[i]);
                }
                if (unchanged) return _cachedNetVolume;
            }
            float net = ComputeNetVolumeLiter();
            var inputs = new object[VolumeFields.Length];
            // Arrays are cloned so that later in-place edits to an input array are noticed as
            // changes.
            for (int i = 0; i < inputs.Length; i++) { object value = VolumeFields[i].GetValue(this); inputs[i] = value is Array array ? array.Clone() : value; }
            _volumeInputs = inputs; _volumeReliefKey = reliefKey;
            return _cachedNetVolume = net;
        }

        /// <summary>
        /// Computes the gross volume, validates, and subtracts drivers, braces and radiators.
        /// Non-bass-reflex cabinets then subtract the corner supports at port length 0 and return.
        /// Bass-reflex cabinets iterate: net volume gives the effective and then physical port
        /// length, that length sets the port, brace and corner volumes, and those give a new net.
        /// The loop stops when the change is below 0.00001 L and throws after 100 rounds.
        /// </summary>
        private float ComputeNetVolumeLiter()
        {
            float gross = CalculateGrossInternalVolumeLiter();
            ValidateGeometry();
            float braceVolume = BraceGeometry.Enabled(this) ? (float)BraceGeometry.VolumeLiter(this, 0) : CalculateBraceDisplacementLiter();
            // Upright drivers count as DriverCount − InvertedDriverCount. Defaults give 3.5 L × 1
            // plus the brace volume. Radiator displacement is included only for passive-radiator
            // cabinets.
            float displacement = DriverDisplacementLiter * (DriverCount - InvertedDriverCount) + InvertedDriverDisplacementLiter * InvertedDriverCount + braceVolume + (Kind == "passive-radiator" ? RadiatorDisplacementLiter * RadiatorCount : 0);
            float net = gross - displacement;
            if (net <= 0) throw new InvalidOperationException("No air volume remains after subtracting components.");
            if (!string.Equals(Kind, "bass-reflex", StringComparison.OrdinalIgnoreCase)) { net -= CornerLayout.VolumeLiter(this, 0); if (net <= 0) throw new InvalidOperationException("Corner supports leave no usable air volume."); return net; }
            // The area covers every effective port. The tuning frequency is floored at 1 Hz before
            // conversion to angular frequency.
            double area = CalculatePortAreaSquareMeter() * EffectivePortCount, w = 2 * Math.PI * Math.Max(1, TuningHz);
            for (int iteration = 0; iteration < 100; iteration++)
            {
                // The effective length is inversely proportional to the net volume, so doubling
                // the net volume halves the required length.
                double effective = 117786.24 * area / (w * w * (net / 1000d));
                double physical = PhysicalLengthFromEffective(effective);
                double port = PortDisplacementLiter(physical);
                double braces = BraceGeometry.Enabled(this) ? BraceGeometry.VolumeLiter(this, physical) : braceVolume;
                // Adding braceVolume back cancels its earlier subtraction inside displacement, so
                // the brace volume at the current port length replaces it.
                float refined = (float)(gross - displacement + braceVolume - braces - port - CornerLayout.VolumeLiter(this, physical));
                if (refined <= 0) throw new InvalidOperationException("The port and components fill the cabinet. Enlarge the cabinet or reduce port size.");
                if (Math.Abs(refined - net) < .00001) return refined;
                net = refined;
            }
            throw new InvalidOperationException("No stable combination of port length and cabinet volume.");
        }
        /// <summary>
        /// Slots count as 1, or 2 for the dual-side layout, whatever PortCount says. Round and aero
        /// ports use PortCount.
        /// </summary>
        public int EffectivePortCount => PortShape == "slot" ? (UsesDualSideSlot ? 2 : 1) : PortCount;
        public float CalculateCornerDisplacementLiter() => CornerLayout.VolumeLiter(this, Kind == "bass-reflex" ? CalculatePortPhysicalLengthMeter() : 0);
        /// <summary>
        /// Runs the component validators first, then checks each field constraint in turn and
        /// throws InvalidOperationException on the first failure. The reflection loop rejects NaN
        /// or infinity in any public float field.
        /// </summary>
        public void ValidateGeometry()
        {
            CabinetEdges.Validate(this); SlotWallEdges.Validate(this); SlotMouthGeometry.Validate(this);
            BraceGeometry.Validate(this);
            if (InvertedDriverCount < 0 || InvertedDriverCount > DriverCount || float.IsNaN(InvertedDriverDisplacementLiter) || float.IsInfinity(InvertedDriverDisplacementLiter) || InvertedDriverDisplacementLiter < 0) throw new InvalidOperationException("Invalid inverted driver displacement or count.");
            foreach (System.Reflection.FieldInfo field in typeof(EnclosureInputData).GetFields())
                if (field.FieldType == typeof(float)) { float v=(float)field.GetValue(this); if(float.IsNaN(v)||float.IsInfinity(v)) throw new InvalidOperationException("Non-finite input: "+field.Name); }
            string[] kinds = {"sealed","bass-reflex","passive-radiator","infinite-baffle"}; if (Array.IndexOf(kinds, Kind) < 0) throw new InvalidOperationException("Unknown enclosure type.");
            string[] ports = {"slot","circular","aero"}; if (Array.IndexOf(ports, PortShape) < 0) throw new InvalidOperationException("Unknown port shape.");
            if (RoundPortBendAngleDegree != 0 && RoundPortBendAngleDegree != 45 && RoundPortBendAngleDegree != 90) throw new InvalidOperationException("Unsupported legacy port angle.");
            string[] layouts = {"legacy","side-left","side-right","center","dual-side"}; if (Array.IndexOf(layouts, SlotLayout) < 0) throw new InvalidOperationException("Unknown slot-port layout.");
            // The roundover is in millimetres and the wall in centimetres, so ×5 means half the
            // wall. With a 1.8 cm wall the limit is 9 mm.
            if (float.IsNaN(SlotEdgeRoundoverMillimeter) || float.IsInfinity(SlotEdgeRoundoverMillimeter) || SlotEdgeRoundoverMillimeter < 0 || SlotEdgeRoundoverMillimeter > WallThicknessCentimeter * 5) throw new InvalidOperationException("Slot inlet roundover must be between zero and half the wall thickness.");
            // The chamfer in millimetres is capped at wall × 30, which is three wall thicknesses;
            // with a 1.8 cm wall that is 54 mm.
            if (RoundPortBendStartCentimeter < 0 || DecorativeBaffleThicknessCentimeter <= 0 || DecorativeBaffleHoleDiameterCentimeter < 0 || InternalDepthCentimeter <= 0 || InternalHeightCentimeter <= 0 || ChamferMillimeter < 0 || ChamferMillimeter > WallThicknessCentimeter * 30)
                throw new InvalidOperationException("Check bend start, baffle layers and outer radius (maximum three wall thicknesses).");
            // The inset must stay below the inner depth and may not exceed the cabinet height.
            if (RearTopInsetCentimeter < 0 || RearTopInsetCentimeter >= ExternalDepthCentimeter - 2 * WallThicknessCentimeter || RearTopInsetCentimeter > ExternalHeightCentimeter) throw new InvalidOperationException("Rear top inset must leave a usable top depth and cannot exceed cabinet height.");
            if (SlotInnerRadiusCentimeter < 0 || SlotInnerRadiusCentimeter > 50) throw new InvalidOperationException("Slot inner bend radius must be between 0 and 50 cm.");
            if (DualOpposed && (Kind != "sealed" || DriverCount != 2)) throw new InvalidOperationException("Dual-opposed requires a sealed enclosure with exactly two drivers.");
            if (HasRearSlant && UsesSharedSlot && (SlotMountFace != "Front")) throw new InvalidOperationException("With a sloped rear panel, shared slot ports currently mount on the front only.");
            // The open area is limited to 0–95 %, matching the clamp in
            // CalculateBraceDisplacementLiter, and each outer dimension is capped at 300 cm.
            if (FlareRadiusCentimeter < 0 || DriverDisplacementLiter < 0 || RadiatorDisplacementLiter < 0 || EndCorrectionDiameterFactor < 0 || BraceOpenAreaPercent < 0 || BraceOpenAreaPercent > 95 || CornerSizeCentimeter <= 0 || ExternalWidthCentimeter > 300 || ExternalHeightCentimeter > 300 || ExternalDepthCentimeter > 300) throw new InvalidOperationException("Check material, flare and cabinet dimensions (maximum 300 cm).");
            if (BracePositions != null) foreach(float p in BracePositions) if(float.IsNaN(p)||p<0||p>1) throw new InvalidOperationException("Invalid brace position.");
            // Each outer dimension must exceed two walls, so that every inner span is positive.
            if (WallThicknessCentimeter <= 0 || ExternalWidthCentimeter <= 2 * WallThicknessCentimeter || ExternalHeightCentimeter <= 2 * WallThicknessCentimeter || ExternalDepthCentimeter <= 2 * WallThicknessCentimeter)
                throw new InvalidOperationException("Wall thickness and cabinet dimensions leave no valid internal volume.");
            // Ports and drivers must be 1–8, braces 0–8 and folds 0–2, and every size and the
            // tuning must be positive.
            if (PortCount < 1 || PortCount > 8 || DriverCount < 1 || DriverCount > 8 || PortDiameterCentimeter <= 0 || SlotWidthCentimeter <= 0 || SlotHeightCentimeter <= 0 || DuctWallCentimeter <= 0 || TuningHz <= 0 || BraceCount < 0 || BraceCount > 8 || PortFoldCount < 0 || PortFoldCount > 2 || PortClearanceCentimeter <= 0)
                throw new InvalidOperationException("Invalid port or bracing data.");
        }
        /// <summary>
        /// For a shared slot, this is the slot width plus one wall (two for "center") across the
        /// full inner height. For a legacy slot, it is the outer rectangle framed by a wall on each
        /// side. For a round port, it is a circle widened by the duct wall; a 10 cm bore with a 0.3
        /// cm duct wall gives π × 0.053² ≈ 0.00883 m².
        /// </summary>
        public double PortOccupiedAreaSquareMeter() { if (UsesSharedSlot) return (SlotWidthCentimeter + (SlotLayout == "center" ? 2 : 1) * WallThicknessCentimeter) * InternalHeightCentimeter / 10000d; double frame = PortShape == "slot" ? WallThicknessCentimeter / 100d : DuctWallCentimeter / 100d; if (PortShape == "slot") return (SlotWidthCentimeter / 100d + 2 * frame) * (SlotHeightCentimeter / 100d + 2 * frame); double r = PortDiameterCentimeter / 200d + frame; return Math.PI * r * r; }
        /// <summary>
        /// A shared slot delegates to SharedSlotGeometry on the port view. For other ports, each
        /// port displaces its occupied area over the length beyond its mount panel, since the part
        /// inside the panel takes no air. The flare bulge is added and the flare part lying inside
        /// the panel is removed. The result is converted from m³ to litres.
        /// </summary>
        public double PortDisplacementLiter(double length)
        {
            if (UsesSharedSlot) return SharedSlotGeometry.DisplacementCubicMeter(PortView(SlotMountFace, length), length) * 1000;
            double v = 0;
            for (int i = 0; i < EffectivePortCount; i++)
            {
                double t = (PortMountThicknessCentimeter != null && i < PortMountThicknessCentimeter.Length ? PortMountThicknessCentimeter[i] : FrontThicknessCentimeter) / 100d;
                v += PortOccupiedAreaSquareMeter() * Math.Max(0, length - t) + FlareExtraVolumeCubicMeter() - FlareIntegral(true, Math.Min(t, length));
            }
            return 1000 * v;
        }
        /// <summary>
        /// Subtracts the end correction (factor × equivalent diameter). For aero ports it adds back
        /// twice the flare radius minus the flare's area-weighted length. Example: a circular 10 cm
        /// port with factor 0.85 turns 0.6 m effective into 0.515 m physical.
        /// </summary>
        public double PhysicalLengthFromEffective(double effective)
        {
            double flare = PortShape == "aero" ? FlareRadiusCentimeter / 100d : 0d;
            double length = effective - EndCorrectionDiameterFactor * CalculateEquivalentPortDiameterMeter() + 2 * (flare - FlareIntegral(false));
            // Physical effective length cannot be lower than the two complete quarter flares.
            if (length <= 0 || length < 2 * flare) throw new InvalidOperationException("The calculated port is too short for end corrections/flares. Lower Fb or change cross-section.");
            return length;
        }
        /// <summary>
        /// Same circular profile as the slot mouth: zero beyond the flare radius or for non-aero
        /// ports, and a negative distance counts as the port end.
        /// </summary>
        public double FlareOffsetMeter(double distanceFromEndMeter) { double r = PortShape == "aero" ? FlareRadiusCentimeter / 100d : 0; if (r <= 0 || distanceFromEndMeter >= r) return 0; double c = Math.Max(0, distanceFromEndMeter); return r - Math.Sqrt(Math.Max(0, r * r - (r - c) * (r - c))); }
        /// <summary>
        /// Midpoint rule with 128 samples over the flare length, clamped to maximumLength. In
        /// volume mode it sums the ring area between the duct's outer radius and that radius plus
        /// the offset. Otherwise it sums the bore-to-flared-area ratio. For non-aero ports the span
        /// is 0, so the result is 0.
        /// </summary>
        private double FlareIntegral(bool volume, double maximumLength = double.PositiveInfinity) { const int n=128; double r=Math.Min(PortShape=="aero"?FlareRadiusCentimeter/100d:0,maximumLength), a=PortDiameterCentimeter/200d, b=a+DuctWallCentimeter/100d, s=0; for(int i=0;i<n;i++){ double o=FlareOffsetMeter(r*(i+.5)/n); s+=volume?Math.PI*((b+o)*(b+o)-b*b):a*a/((a+o)*(a+o));} return r*s/n; }
        /// <summary>
        /// One flare at each end of the port.
        /// </summary>
        public double FlareExtraVolumeCubicMeter() { return 2*FlareIntegral(true); }
        /// <summary>
        /// Returns zero without braces and uses BraceGeometry when it is enabled. Otherwise each
        /// brace is treated as a wall-thick panel over the inner width and height, scaled by its
        /// closed fraction. Defaults: 1.8 × 78.4 × 44.4 × 0.25 / 1000 ≈ 1.57 L.
        /// </summary>
        public float CalculateBraceDisplacementLiter()
        {
            if (BraceCount < 1) return 0;
            if (BraceGeometry.Enabled(this)) return (float)BraceGeometry.VolumeLiter(this, Kind == "bass-reflex" ? CalculatePortPhysicalLengthMeter() : 0);
            float w = Math.Max(1, ExternalWidthCentimeter - 2 * WallThicknessCentimeter), h = Math.Max(1, ExternalHeightCentimeter - 2 * WallThicknessCentimeter);
            double obstruction = 1 - Math.Max(0, Math.Min(95, BraceOpenAreaPercent)) / 100d;
            return (float)(BraceCount * WallThicknessCentimeter * w * h * obstruction / 1000);
        }
        /// <summary>
        /// Slot area is the width times the actual slot height, converted from cm² to m² and
        /// floored at 1 mm². A round bore is floored at 1 mm in diameter; 10 cm gives about 0.00785
        /// m².
        /// </summary>
        public double CalculatePortAreaSquareMeter()
        {
            if (string.Equals(PortShape, "slot", StringComparison.OrdinalIgnoreCase))
                return Math.Max(.000001, SlotWidthCentimeter * ActualSlotHeightCentimeter / 10000d);
            double diameter = Math.Max(.001, PortDiameterCentimeter / 100d);
            return Math.PI * diameter * diameter / 4;
        }
        /// <summary>
        /// The diameter of a circle with the same area. For round ports this is simply the bore
        /// diameter.
        /// </summary>
        public double CalculateEquivalentPortDiameterMeter() { return 2 * Math.Sqrt(CalculatePortAreaSquareMeter() / Math.PI); }
        /// <summary>
        /// Zero for anything but bass-reflex. Otherwise it uses the cached net volume, which may
        /// run the full solve.
        /// </summary>
        public float CalculatePortEffectiveLengthMeter()
        {
            if (!string.Equals(Kind, "bass-reflex", StringComparison.OrdinalIgnoreCase))
                return 0f;
            double area = CalculatePortAreaSquareMeter() * EffectivePortCount, w=2*Math.PI*Math.Max(1,TuningHz), net=CalculateNetVolumeLiter()/1000d;
            return (float)(117786.24 * area / (w*w*net));
        }
        /// <summary>
        /// A length pinned by PortView comes first, then zero for non-bass-reflex cabinets, then
        /// the length converted from the effective length.
        /// </summary>
        public float CalculatePortPhysicalLengthMeter()
        {
            if (_fixedPortLength > 0) return _fixedPortLength;
            if (Kind != "bass-reflex") return 0;
            return (float)PhysicalLengthFromEffective(CalculatePortEffectiveLengthMeter());
        }
        /// <summary>
        /// A shared slot asks SharedSlotGeometry for the maximum length on the port view. Otherwise
        /// one straight run is the inner depth minus clearance at both ends and, for slots, half
        /// the slot height plus a wall. Slots get PortFoldCount + 1 runs (1–3) joined by turns.
        /// Example: 27.306 × 2 + 9.6 = 64.212 cm.
        /// </summary>
        public float CalculateAvailablePortPathLengthCentimeter()
        {
            if (UsesSharedSlot) return (float)(SharedSlotGeometry.MaximumLengthMeter(PortView(SlotMountFace, 0)) * 100);
            float depth = Math.Max(1, InternalDepthCentimeter);
            float usable = Math.Max(1, depth - 2 * PortClearanceCentimeter - (PortShape=="slot"?SlotHeightCentimeter/2+WallThicknessCentimeter:0));
            int folds = string.Equals(PortShape, "slot", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, Math.Min(3, PortFoldCount + 1)) : 1;
            return (float)(usable * folds + (folds - 1) * (SlotHeightCentimeter + 2f * WallThicknessCentimeter + PortClearanceCentimeter));
        }
        public bool PortPathFits()
        {
            // For a shared slot, the length must fit the maximum, with a tiny tolerance. It must
            // also either end before the bend depth or run past it by at least half the slot width
            // plus a wall.
            if (!string.Equals(Kind, "bass-reflex", StringComparison.OrdinalIgnoreCase)) return true; if (UsesSharedSlot) { float l=CalculatePortPhysicalLengthMeter(); EnclosureInputData view=PortView(SlotMountFace,l); double z=SharedSlotGeometry.BendZ(view); return l <= SharedSlotGeometry.MaximumLengthMeter(view) + .000001 && (l <= z || l - z >= (SlotWidthCentimeter/2 + WallThicknessCentimeter)/100d); }
            // Builds the round or aero route, and any InvalidOperationException means the port
            // does not fit. The deepest reach adds each station's radius scaled by √(1 − Tz²). The
            // X and Y extents must fit within the inner width and height.
            if (PortShape != "slot") { try { List<PortStation> route = RoundPortPath.Build(this, 0, 0, -1); double plan = 0, minX = 0, maxX = 0, minY = 0, maxY = 0; foreach (PortStation station in route) { plan = Math.Max(plan, station.Z + station.Radius * Math.Sqrt(Math.Max(0, 1 - station.Tz * station.Tz))); minX = Math.Min(minX, station.X - station.Radius); maxX = Math.Max(maxX, station.X + station.Radius); minY = Math.Min(minY, station.Y - station.Radius); maxY = Math.Max(maxY, station.Y + station.Radius); } return plan <= RoundPortPath.RoutedDepthMeter(this) + .0000001 && (maxX-minX)*100 <= ExternalWidthCentimeter - 2*WallThicknessCentimeter && (maxY-minY)*100 <= ExternalHeightCentimeter - 2*WallThicknessCentimeter; } catch(InvalidOperationException) { return false; } }
            bool fits = CalculatePortPhysicalLengthMeter() * 100 <= CalculateAvailablePortPathLengthCentimeter();
            if (!string.Equals(PortShape, "slot", StringComparison.OrdinalIgnoreCase)) return fits;
            float width = ExternalWidthCentimeter - 2f * WallThicknessCentimeter, height = ExternalHeightCentimeter - 2f * WallThicknessCentimeter;
            int folds = Math.Max(0, Math.Min(2, PortFoldCount));
            // Stacked runs and clearances must fit the inner height. With one fold: 2 × (4 + 3.6)
            // + 3 × 2 = 21.2 cm.
            float requiredDepth = (folds + 1) * (SlotHeightCentimeter + 2f * WallThicknessCentimeter) + (folds + 2) * PortClearanceCentimeter;
            float run = SlotHeightCentimeter + 2f * WallThicknessCentimeter + PortClearanceCentimeter;
            // The length must also exceed the turns plus one slot height per run, and the framed
            // slot width plus clearances must fit the inner width.
            return fits && CalculatePortPhysicalLengthMeter() * 100 > folds * run + (folds + 1) * SlotHeightCentimeter && SlotWidthCentimeter + 2f * WallThicknessCentimeter + 2f * PortClearanceCentimeter <= width && requiredDepth <= height;
        }
        /// <summary>
        /// Returns straight runs alternating with fixed turns, 2 × folds − 1 entries in all. Each
        /// run is capped at maxRun and keeps one slot height per later run in reserve, and the
        /// remainder goes to the last run. Example: 70 cm, two runs, maxRun 27.306 and turn 9.6
        /// give [27.306, 9.6, 33.094].
        /// </summary>
        public float[] CalculatePortPathSegmentsCentimeter()
        {
            if (!string.Equals(Kind, "bass-reflex", StringComparison.OrdinalIgnoreCase)) return Array.Empty<float>(); if (UsesSharedSlot) { float l=CalculatePortPhysicalLengthMeter(); return SharedSlotGeometry.SegmentLengthsCentimeter(PortView(SlotMountFace,l), l); }
            int folds = string.Equals(PortShape, "slot", StringComparison.OrdinalIgnoreCase) ? Math.Max(1, Math.Min(3, PortFoldCount + 1)) : 1;
            float depth = Math.Max(1f, InternalDepthCentimeter), maxRun = Math.Max(1f, depth - 2 * PortClearanceCentimeter - (PortShape=="slot"?SlotHeightCentimeter/2+WallThicknessCentimeter:0)), turn = SlotHeightCentimeter + 2f * WallThicknessCentimeter + PortClearanceCentimeter;
            float total = CalculatePortPhysicalLengthMeter() * 100 - (folds - 1) * turn;
            float[] segments = new float[folds * 2 - 1];
            for (int i = 0; i < folds; i++) {
                float fitting = (folds - i - 1) * SlotHeightCentimeter;
                segments[2*i] = Math.Max(0, Math.Min(total-fitting, maxRun)); total = Math.Max(0, total-segments[2*i]);
                if (i < folds - 1) segments[2*i+1] = turn;
            }
            if (total > 0) segments[segments.Length - 1] += total;
            return segments;
        }
        /// <summary>
        /// Lists parts in centimetres. The five cabinet panels change with whether the baffle is on
        /// top. Braces come next: one row per brace when BraceGeometry is enabled, otherwise one
        /// shared row. Corners, round tubes, extra baffle layers, slot partitions or legacy slot
        /// sections, and feet follow when present.
        /// </summary>
        public PanelCutItem[] CalculateCutList()
        {
            float innerWidth = Math.Max(1, ExternalWidthCentimeter - 2 * WallThicknessCentimeter), innerHeight = Math.Max(1, ExternalHeightCentimeter - 2 * WallThicknessCentimeter), depthAtTop = Math.Max(1, InternalDepthAtHeightCentimeter(1)), depthAtBottom = Math.Max(1, InternalDepthAtHeightCentimeter(0));
            var c = new List<PanelCutItem>();
            bool topFace = BaffleMountFace == "Top";
            // With a top baffle, the vertical panels stop under it; for example 48 − 1.8 = 46.2
            // cm.
            float frontLength = topFace ? ExternalHeightCentimeter - TopThicknessCentimeter : ExternalHeightCentimeter;
            c.Add(new PanelCutItem("Front panel", 1, ExternalWidthCentimeter, frontLength, topFace ? "between bottom edge and top baffle" : "external dimensions"));
            c.Add(new PanelCutItem("Rear panel", 1, ExternalWidthCentimeter, HasRearSlant ? RearPanelLengthCentimeter : frontLength, HasRearSlant ? "sloped " + RearPanelAngleDegree.ToString("F1") + "°; verify saw angles" : "external dimensions"));
            c.Add(new PanelCutItem("Side panels", 2, depthAtBottom, frontLength, HasRearSlant ? "trapezoid; top depth " + depthAtTop.ToString("F2") + " cm, bottom depth " + depthAtBottom.ToString("F2") + " cm" : "between front/rear"));
            c.Add(new PanelCutItem("Top panel", 1, topFace ? ExternalWidthCentimeter : innerWidth, topFace ? ExternalDepthCentimeter : depthAtTop, topFace ? "structural driver baffle; covers vertical panels" : "between side panels"));
            c.Add(new PanelCutItem("Bottom panel", 1, innerWidth, depthAtBottom, "between side panels"));
            if (BraceGeometry.Enabled(this))
            {
                for (int i = 0; i < BraceCount; ++i)
                {
                    if (BraceGeometry.Type(this, i) == "Rod")
                    {
                        BraceGeometry.Solid rod = BraceGeometry.BuildOne(this, i, 0d)[0];
                        int a = BraceGeometry.Axis(this, i);
                        // The rod's cut length is its bounding-box extent along the brace axis: 0
                        // is X, 1 is Y and 2 is Z.
                        double length = a == 0 ? rod.Max.X - rod.Min.X : a == 1 ? rod.Max.Y - rod.Min.Y : rod.Max.Z - rod.Min.Z;
                        c.Add(new PanelCutItem("Round rod brace " + (i + 1).ToString(), 1, (float)(length * 100), BraceGeometry.RodDiameter(this, i), "Round stock; maximum length × diameter; scribe ends to cabinet walls"));
                        continue;
                    }
                    int axis = BraceGeometry.Axis(this, i);
                    double frontInner = -ExternalDepthCentimeter / 200d + FrontThicknessCentimeter / 100d;
                    double rearInner = RearInteriorZMeter(axis == 1 ? BraceGeometry.Anchor(this, i) : -InternalHeightCentimeter / 200d);
                    double acrossCabinet = (rearInner - frontInner) * 100d;
                    // Axis 0 uses the front-to-rear span as the width, axis 1 uses it as the
                    // height, and axis 2 is inner width by inner height. The note text records
                    // orientation, opening, reliefs and template checks.
                    c.Add(new PanelCutItem(BraceGeometry.Type(this, i) +" brace " + (i + 1), 1, (float)(axis == 0 ? acrossCabinet : innerWidth), (float)(axis == 1 ? acrossCabinet : innerHeight), (BraceGeometry.BottomBacked(this, i) ? "Transverse / left to right" : BraceGeometry.Orientation(this,i)) + "; outer-frame opening " + BraceOpenAreaPercent.ToString("F0") + "%" + (BraceGeometry.Type(this, i) == "Cross window" ? "; centre cross / four windows" : BraceGeometry.Type(this, i) == "Open window" ? (BraceGeometry.BottomBacked(this, i) ? "; top-open U shape; bottom backing; rounded opening; half-lap joints at crossings" : "; front-open U shape; back backing; rounded opening; half-lap joints at crossings") : "") + (BraceGeometry.HasComponentRelief(this,i) ? (BraceGeometry.HasWooferRelief(this,i) ? "; automatic woofer and round/aero elbow/return through-cuts; no straight port inlet cuts; clearance " : "; automatic round-port through-cuts; no woofer cuts; clearance ") + BraceReliefClearanceCentimeter.ToString("F1") + " cm; verify final template" : "") + (UsesSharedSlot ? "; relief around slot air channel and walls" : "") + (HasRearSlant ? "; rear edge follows sloped panel; verify template" : "")));
                }
            }
            else if (BraceCount > 0) c.Add(new PanelCutItem("Window brace", BraceCount, innerWidth, innerHeight, BraceOpenAreaPercent.ToString("F0")+"% open"+(UsesSharedSlot?"; cut around shared slot channel at each brace depth":"")));
            // The count comes from the corners still active at the current port length.
            if (CornerInserts) c.Add(new PanelCutItem("45° triangular corner support", CornerLayout.Count(CornerLayout.ActiveMask(this, Kind == "bass-reflex" ? CalculatePortPhysicalLengthMeter() : 0)), CornerSizeCentimeter, innerHeight, "solid triangle; both legs " + CornerSizeCentimeter.ToString("F1") + " cm"));
            if (Kind == "bass-reflex" && PortShape != "slot") c.Add(new PanelCutItem("Round tube / aero port", PortCount, PortDiameterCentimeter, CalculatePortPhysicalLengthMeter() * 100, "inside diameter × centerline length; flares included" + (RoundPortBendEnabled ? "; " + ActualRoundPortAngleDegree + "° bend, centerline radius = inside diameter" : "")));
            if (DoubleBaffle) c.Add(new PanelCutItem("Second structural baffle", 1, ExternalWidthCentimeter, topFace ? ExternalDepthCentimeter : ExternalHeightCentimeter, BaffleMountFace + " mounting; thickness " + WallThicknessCentimeter.ToString() + " cm"));
            if (DecorativeBaffle) c.Add(new PanelCutItem("Decorative baffle with driver recess", 1, ExternalWidthCentimeter, topFace ? ExternalDepthCentimeter : ExternalHeightCentimeter, BaffleMountFace + " mounting; thickness " + DecorativeBaffleThicknessCentimeter.ToString() + " cm; do not recess round ports"));
            // One partition per wall polygon, each as long as that wall's longest edge and as tall
            // as the slot.
            if (UsesSharedSlot) { float length=CalculatePortPhysicalLengthMeter(); foreach (List<SlotPoint> wall in SharedSlotGeometry.Walls(PortView(SlotMountFace,length), length)) c.Add(new PanelCutItem("Slot-port partition", 1, ActualSlotHeightCentimeter, (float)(SharedSlotGeometry.LongestEdge(wall)*100), SlotMountFace + " mounting; " + (SlotInnerRadiusCentimeter>0?"curved bend radius " + SlotInnerRadiusCentimeter.ToString("F1") + " cm":"polygonal joint/bend needs detailing"))); }
            if (!UsesSharedSlot && string.Equals(Kind, "bass-reflex", StringComparison.OrdinalIgnoreCase) && string.Equals(PortShape, "slot", StringComparison.OrdinalIgnoreCase))
            {
                float[] s = CalculatePortPathSegmentsCentimeter();
                for (int i = 0; i < s.Length; ++i)
                {
                    // Each section needs two panels spanning the slot width plus walls and two
                    // side walls of slot height.
                    c.Add(new PanelCutItem("Port section " + (i + 1) + " panel", 2, SlotWidthCentimeter + 2 * WallThicknessCentimeter, s[i], "rough size; miter/joint needs detailing"));
                    c.Add(new PanelCutItem("Port segment " + (i + 1) + " side wall", 2, SlotHeightCentimeter, s[i], "bend detail not finalized"));
                }
            }
            // Always four feet. A null model name falls back to the label "Isolation feet".
            if (Feet) c.Add(new PanelCutItem(FootModel ?? "Isolation feet", 4, FootDiameterCentimeter, FootHeightMeter * 100, "hardware diameter × installed height; not a panel cut"));
            return c.ToArray();
        }
        /// <summary>
        /// An infinite baffle carries no volume. Every other kind refreshes NetVolumeLiter first,
        /// which can throw. Units are converted to SI, and the radiator count is floored at 1.
        /// </summary>
        public EnclosureDto ToDto()
        {
            if (Kind == "infinite-baffle") return new EnclosureDto{ Kind = "infinite-baffle" };
            NetVolumeLiter=CalculateNetVolumeLiter();
            double net=NetVolumeLiter/1000d;
            if(string.Equals(Kind,"sealed",StringComparison.OrdinalIgnoreCase)) return new EnclosureDto{Kind="sealed",NetVolumeCubicMeter=net,Qa=Qa,Ql=Ql};
            if(string.Equals(Kind,"passive-radiator",StringComparison.OrdinalIgnoreCase)) return new EnclosureDto{Kind="passive-radiator",NetVolumeCubicMeter=net,Qa=Qa,Ql=Ql,RadiatorOrPortCount=Math.Max(1,RadiatorCount),RadiatorMovingMassKilogram=RadiatorMovingMassGram/1000d,RadiatorComplianceMeterPerNewton=RadiatorComplianceMillimeterPerNewton/1000d,RadiatorMechanicalResistanceNewtonSecondPerMeter=RadiatorMechanicalResistanceNewtonSecondPerMeter,RadiatorAreaSquareMeter=RadiatorAreaSquareCentimeter/10000d,RadiatorXmaxMeter=RadiatorXmaxMillimeter/1000d};
            // The radius and the slot sizes are both sent whatever the shape. The port count is
            // EffectivePortCount, and "aero" is reported as "circular".
            double radius=PortDiameterCentimeter/200d,len=CalculatePortEffectiveLengthMeter();
            return new EnclosureDto{Kind="bass-reflex",NetVolumeCubicMeter=net,Qa=Qa,Ql=Ql,Qp=Qp,RadiatorOrPortCount=EffectivePortCount,PortShape=string.Equals(PortShape,"slot",StringComparison.OrdinalIgnoreCase)?"slot":"circular",PortRadiusMeter=radius,PortWidthMeter=SlotWidthCentimeter/100d,PortHeightMeter=ActualSlotHeightCentimeter/100d,PortEffectiveLengthMeter=len};
        }
    }
}
