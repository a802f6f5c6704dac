/*
 * Generates a complete prefab cabinet from a small selection: an 8, 10 or 12 size, one or two
 * drivers, and a slot position. It also checks whether a saved project still matches what that
 * generator would produce. Build validates the selection and copies tuning and finish from the
 * existing enclosure into a fresh EnclosureInputData with fixed construction values. It then sizes
 * the front panel from the driver frame diameter, gap and slot allowance, and places the drivers
 * and port in normalized face coordinates. Finally it deepens the box in 0.25 cm steps until net
 * volume, port routing and PlacementRules all pass. Matches rebuilds a reference project with
 * current and legacy sizing and compares enclosure fields and placements against the saved ones,
 * using tolerances.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>Three-click dimensions, common driver spacing, and an automatic external speaker-hole layout.</summary>
    public static class PrefabDesign
    {
        /// <summary>
        /// The only accepted values of PrefabSlotPosition. Build also tests these strings by
        /// content ("horizontal", "Bottom", "Center"), so renaming an entry changes the layout, not
        /// just the label.
        /// </summary>
        public static readonly string[] Positions =
        {
            "Left", "Center", "Right", "Top (horizontal)", "Bottom (horizontal)", "Left + Right", "Top + Bottom"
        };

        public static void Build(SubwooferProjectFile p)
        {
            // The public path always uses the current sizing model; legacy sizing is reached only
            // through Matches.
            Build(p, false);
        }

        /// <summary>Recalculates the one-click dimensions with the revised consistent spacing and recessed-slot sizing model.</summary>
        private static void Build(SubwooferProjectFile p, bool legacySizing)
        {
            p.Driver.ValidateDimensions();
            if (!float.IsFinite(p.Enclosure.DriverDisplacementLiter) || p.Enclosure.DriverDisplacementLiter < 0f) throw new InvalidOperationException("Enter a non-negative driver displacement estimate.");
            // Only 8, 10 or 12 sizes and one or two drivers pass; any other combination fails
            // before anything in p is replaced.
            if (Array.IndexOf(Positions, p.PrefabSlotPosition) < 0 || (p.PrefabDriverSize != 8 && p.PrefabDriverSize != 10 && p.PrefabDriverSize != 12) || (p.DriverCount != 1 && p.DriverCount != 2)) throw new InvalidOperationException("Unsupported prefab selection.");
            var source = p.Enclosure;
            // A new enclosure replaces the old one, so only the fields copied here survive. Any
            // Kind other than "sealed" becomes "bass-reflex", and walls, braces, folds and
            // clearances are reset to fixed prefab values.
            var e = new EnclosureInputData
            {
                Kind = source.Kind == "sealed" ? "sealed" : "bass-reflex",
                PortShape = source.PortShape,
                TuningHz = source.TuningHz,
                Finish = source.Finish,
                FinishHue = source.FinishHue,
                FinishTint = source.FinishTint,
                FinishBrightness = source.FinishBrightness,
                DriverDisplacementLiter = source.DriverDisplacementLiter,
                WallThicknessCentimeter = 1.8f,
                BraceCount = 0,
                CornerInserts = false,
                SlotMountFace = source.SlotMountFace ?? "Front",
                PortFoldCount = 0,
                PortClearanceCentimeter = 2f,
                SlotLayout = "side-right",
                PortCount = 1,
                FlareRadiusCentimeter = 1.5f
            };
            // NaN is tested explicitly because both range comparisons are false for NaN.
            if (e.TuningHz < 20f || e.TuningHz > 60f || float.IsNaN(e.TuningHz)) throw new InvalidOperationException("Prefab tuning must be between 20 and 60 Hz.");
            bool slotOutput = e.Kind == "bass-reflex" && e.PortShape == "slot";
            if (Array.IndexOf(MountFrame.Faces, e.SlotMountFace) < 0) throw new InvalidOperationException("Unsupported slot mounting face.");
            // True for both "(horizontal)" entries, "Top + Bottom" and "Center"; it decides
            // whether slot space is added to height or to width.
            bool horizontalLayout = p.PrefabSlotPosition.Contains("horizontal") || p.PrefabSlotPosition == "Top + Bottom" || p.PrefabSlotPosition == "Center";
            bool dualSlot = p.PrefabSlotPosition == "Left + Right" || p.PrefabSlotPosition == "Top + Bottom";
            e.HorizontalSlot = slotOutput && horizontalLayout;
            // "Left" and "Bottom (horizontal)" map to side-left; "Right" and "Top (horizontal)"
            // map to side-right. Without a slot port the initial "side-right" value is kept but
            // has no effect.
            if (slotOutput)
                e.SlotLayout = dualSlot ? "dual-side" : p.PrefabSlotPosition == "Center" ? "center" :
                    p.PrefabSlotPosition == "Left" || p.PrefabSlotPosition.StartsWith("Bottom") ? "side-left" : "side-right";
            const float wall = 1.8f;
            float driver = p.Driver.FrameDiameterCentimeter;
            // Example with a 30 cm frame: driverGap = max(1.5, 1.2) = 1.5 cm and slotWidth =
            // max(2.5, 4.2) = 4.2 cm.
            float driverGap = Math.Max(1.5f, driver * 0.04f);
            float slotWidth = Math.Max(2.5f, driver * 0.14f);
            // For the 30 cm frame a side slot reserves 4.2 + 1.8 = 6.0 cm; a center slot has a
            // wall on both sides, so 7.8 cm. Without a slot port nothing is reserved.
            float slotAllowance = slotOutput ? slotWidth + wall * (e.SlotLayout == "center" ? 2 : 1) : 0f;
            float dualVerticalExtra = slotAllowance * (dualSlot ? 2 : 1);
            // Two drivers are stacked one above the other only when a slot runs horizontally;
            // otherwise they sit side by side.
            bool stacked = p.DriverCount == 2 && slotOutput && horizontalLayout;
            // Side by side, two 30 cm drivers give a width of 60 + 3 × 1.5 + 3.6 = 68.1 cm and a
            // height of 30 + 2 × 1.5 + 3.6 = 36.6 cm.
            e.ExternalWidthCentimeter = driver * (p.DriverCount == 2 && !stacked ? 2 : 1) + driverGap * (p.DriverCount == 2 && !stacked ? 3 : 2) + 2 * wall;
            e.ExternalHeightCentimeter = driver * (stacked ? 2 : 1) + driverGap * (stacked ? 3 : 2) + 2 * wall;
            if (slotOutput)
            {
                // A horizontal slot adds its allowance to the height, and a vertical slot adds it
                // to the width.
                if (horizontalLayout) e.ExternalHeightCentimeter += dualVerticalExtra;
                else e.ExternalWidthCentimeter += dualVerticalExtra;
            }
            if (p.DriverCount == 1)
            {
                // With one driver and a center slot, the height is recomputed as if for two
                // stacked drivers plus the slot. It then becomes the square side below.
                if (slotOutput && e.SlotLayout == "center") e.ExternalHeightCentimeter = driver * 2f + driverGap * 3f + 2 * wall + dualVerticalExtra;
                // A single-driver prefab always has a square front panel.
                e.ExternalWidthCentimeter = e.ExternalHeightCentimeter = Math.Max(e.ExternalWidthCentimeter, e.ExternalHeightCentimeter);
            }
            if (e.Kind == "bass-reflex" && !slotOutput)
            {
                // The round-port diameter follows the nominal size: 8 gives 5.2 cm, 10 gives 6.5
                // cm and 12 gives 7.8 cm.
                e.PortDiameterCentimeter = Math.Max(5f, p.PrefabDriverSize * 0.65f);
                // A strip for the port is added below the driver. For size 12 with a 1.5 cm gap it
                // is 7.8 + 2 × 1.5 + 1.5 = 12.3 cm.
                e.ExternalHeightCentimeter += e.PortDiameterCentimeter + 2f * e.FlareRadiusCentimeter + driverGap;
                if (p.DriverCount == 1) e.ExternalWidthCentimeter = e.ExternalHeightCentimeter;
            }
            e.SlotWidthCentimeter = slotWidth;
            // From here e is p.Enclosure, so the depth and width changes in the sizing loop act
            // directly on the project passed to PrepareLayout and PlacementRules.
            p.Enclosure = e;

            /* Speaker hole centers follow the same outer wall plus equal driver-to-driver spacing.
               No retained recommendation is applied to output holes here because prefab holes are derived or mounted on another face. */
            p.DriverPlacements = new PlacementData[p.DriverCount];
            // offset and topOffset shift the whole driver group in centimeters, horizontally and
            // vertically.
            float offset = 0f;
            float topOffset = 0f;
            // A single driver over a front center slot is raised by half of the driver, gap and
            // slot allowance, so the lower part of the panel is left for the slot.
            if (slotOutput && e.SlotMountFace == "Front" && e.SlotLayout == "center" && p.DriverCount == 1) topOffset = (driver + driverGap + slotAllowance) / 2f;
            bool mountedSlot = e.SlotMountFace == "Front" ||
                               ((e.SlotMountFace == "Top" || e.SlotMountFace == "Bottom") && !horizontalLayout) ||
                               ((e.SlotMountFace == "Left" || e.SlotMountFace == "Right") && horizontalLayout);
            // A single side slot shifts the drivers by half its allowance: positive for side-left,
            // negative for side-right. Dual and center slots are symmetric and need no shift.
            if (slotOutput && mountedSlot && !dualSlot && e.SlotLayout != "center")
            {
                int sign = e.SlotLayout == "side-left" ? 1 : -1;
                if (horizontalLayout) topOffset = sign * slotAllowance / 2f;
                else offset = sign * slotAllowance / 2f;
            }
            // For a round port the drivers are raised by half of the strip added for the port.
            // Without a slot, topOffset is still 0 at this point.
            if (e.Kind == "bass-reflex" && !slotOutput)
                topOffset = (e.PortDiameterCentimeter + 2f * e.FlareRadiusCentimeter + driverGap) / 2f;
            for (int i = 0; i < p.DriverCount; i++)
            {
                // Center-to-center pitch. A center slot with two drivers inserts its allowance
                // between them.
                float pitch = driver + driverGap + (slotOutput && e.SlotLayout == "center" ? slotAllowance : 0f);
                // With two drivers the first sits at +pitch/2 and the second at −pitch/2; a single
                // driver stays centered.
                float displacement = p.DriverCount == 1 ? 0f : (i == 0 ? 1 : -1) * pitch / 2f;
                // Positions are normalized so that −1 and 1 are the panel edges. For two
                // side-by-side 30 cm drivers, pitch/2 = 15.75 cm on a 68.1 cm panel gives X =
                // ±0.4626.
                p.DriverPlacements[i] = new PlacementData
                {
                    Face = "Front",
                    X = 2f * (offset + (stacked ? 0f : displacement)) / e.ExternalWidthCentimeter,
                    Y = 2f * (topOffset + (stacked ? displacement : 0f)) / e.ExternalHeightCentimeter
                };
            }
            // There is exactly one port placement, centered horizontally near the lower edge. Its
            // height clears the wall, a gap, half the port diameter and the flare.
            p.PortPlacements = new[]
            {
                new PlacementData
                {
                    Face = slotOutput ? e.SlotMountFace : "Front",
                    X = 0f,
                    Y = -1f + 2f * (wall + driverGap + e.PortDiameterCentimeter / 2f + e.FlareRadiusCentimeter) / e.ExternalHeightCentimeter
                }
            };
            // The enclosure's driver count is set only after the placements array is sized from
            // p.DriverCount.
            e.DriverCount = p.DriverCount;

            /* A closed-box prefab is first scaled from displacement, then its depth is raised until the routed net volume
               reaches the driver-referenced target. The bass-reflex target is at least the equivalent sealed volume. */
            float driverDepth = p.Driver.VisualMountingDepthCentimeter + 2f * e.WallThicknessCentimeter + 3f;
            // The target volume scales with the cube of size/12. One 12 sealed gives 24 L, one 10
            // bass-reflex gives 45 × 0.579 ≈ 26.0 L, and two 8 sealed give 24 × 2 × 0.296 ≈ 14.2
            // L.
            double targetLiter = Math.Pow(p.PrefabDriverSize / 12.0, 3) * p.DriverCount * (e.Kind == "sealed" ? 24 : 45);
            /* Restore only the tuning-volume correction from pre-0.7.0 saves. New prefabs do not suddenly grow LP/mini cabinets. */
            if (legacySizing && e.Kind != "sealed") targetLiter *= Math.Pow(32f / e.TuningHz, 1.35);
            // The inner cross-section in cm² is the outer size minus two 1.8 cm walls per side.
            double sectionArea = (e.ExternalWidthCentimeter - 3.6) * (e.ExternalHeightCentimeter - 3.6);
            // Starting depth: liters × 1000 cm³ divided by the inner area, plus walls. For 24 L in
            // a 36.6 cm square: 24000 / 1089 ≈ 22.0, plus 3.6 gives about 25.6 cm.
            e.ExternalDepthCentimeter = (float)Math.Max(driverDepth, targetLiter * 1000d / sectionArea + 3.6);
            // Keeps the most recent failure reason so the final exception can report it.
            string lastError = "";
            // Up to 800 tries, each 0.25 cm deeper than the last, so the depth grows by at most
            // 199.75 cm before giving up.
            for (int attempts = 0; attempts < 800; attempts++, e.ExternalDepthCentimeter += 0.25f)
            {
                /* Recessed slot sides must clear their air ducts and 20 mm port mount frames; widen only those pockets. */
                if (slotOutput && e.SlotMountFace != "Front" && e.SlotMountFace != "Back" && attempts > 0 && attempts % 4 == 0)
                {
                    // Every fourth try, a slot recessed into a side, top or bottom face also
                    // widens that face's dimension by 0.5 cm.
                    if (e.SlotMountFace == "Left" || e.SlotMountFace == "Right") e.ExternalWidthCentimeter += .5f;
                    else e.ExternalHeightCentimeter += .5f;
                    // The square single-driver front is kept while widening.
                    if (p.DriverCount == 1) e.ExternalWidthCentimeter = e.ExternalHeightCentimeter = Math.Max(e.ExternalWidthCentimeter, e.ExternalHeightCentimeter);
                }
                try
                {
                    // The layout is prepared before the volume and port checks read the enclosure.
                    p.PrepareLayout();
                    float net = e.CalculateNetVolumeLiter();
                    // Only sealed boxes and legacy sizing must reach the target volume; current
                    // bass-reflex prefabs need a positive net volume and a port path that fits.
                    if (net <= 0 || ((legacySizing || e.Kind == "sealed") && net < targetLiter)) continue;
                    if (e.Kind == "bass-reflex" && !e.PortPathFits()) continue;
                    // Returns on the first try that passes every check; a rule failure leaves its
                    // message in lastError and the loop continues deeper.
                    if (PlacementRules.Validate(p, out lastError)) return;
                }
                catch (InvalidOperationException ex) { lastError = ex.Message; }
            }
            // Reached only after all 800 tries fail. The message names the selection and the last
            // error seen.
            throw new InvalidOperationException("This prefab combination needs a custom cabinet: " + p.PrefabDriverSize + " / " + p.DriverCount + " / " + p.PrefabSlotPosition + " / " + e.SlotMountFace + " · " + lastError);
        }

        /// <summary>Selects a supported prefab only when the recalculated package still reproduces its saved geometry.</summary>
        public static bool Matches(SubwooferProjectFile p)
        {
            // The current sizing model is tried first, then the legacy one for older saves.
            return Matches(p, false) || Matches(p, true);
        }

        private static bool Matches(SubwooferProjectFile p, bool legacySizing)
        {
            // Projects that are not prefab templates or that have more than two drivers never
            // match.
            if (!p.PrefabTemplate || p.DriverCount > 2) return false;
            try
            {
                // Build reads the source fields from this copy and then replaces it, so the saved
                // enclosure in p is left untouched.
                var reference = new SubwooferProjectFile
                {
                    Driver = p.Driver,
                    Wiring = p.Wiring,
                    PrefabDriverSize = p.PrefabDriverSize,
                    PrefabSlotPosition = p.PrefabSlotPosition,
                    Enclosure = p.Enclosure.Copy()
                };
                // An unsupported selection throws here and ends up as false through the catch
                // below.
                Build(reference, legacySizing);
                EnclosureInputData a = p.Enclosure, b = reference.Enclosure;
                // Every public instance field takes part, so any field added to EnclosureInputData
                // is compared automatically unless it is listed just below.
                foreach (FieldInfo field in typeof(EnclosureInputData).GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    // These four fields are excluded from the comparison.
                    if (field.Name == nameof(EnclosureInputData.CornerSelectionMask) ||
                        field.Name == nameof(EnclosureInputData.SlotWallOffset) ||
                        field.Name == nameof(EnclosureInputData.PortMountThicknessCentimeter) ||
                        field.Name == nameof(EnclosureInputData.NetVolumeLiter)) continue;
                    object expected = field.GetValue(a), actual = field.GetValue(b);
                    if (field.Name == nameof(EnclosureInputData.EdgeRadiiMeter))
                    {
                        // Edge radii that are null or twelve zeros count as the same "no
                        // rounding".
                        bool expectedEmpty = expected == null || (expected is float[] expectedEdges && expectedEdges.Length == 12 && Array.TrueForAll(expectedEdges, v => v == 0f));
                        bool actualEmpty = actual == null || (actual is float[] actualEdges && actualEdges.Length == 12 && Array.TrueForAll(actualEdges, v => v == 0f));
                        if (expectedEmpty && actualEmpty) continue;
                    }
                    // A null array and an empty array are treated as equal, in either direction.
                    if (expected == null && actual is Array actualArray && actualArray.Length == 0) continue;
                    if (actual == null && expected is Array expectedArray && expectedArray.Length == 0) continue;
                    // Floats match within 0.0001; float elements inside arrays are compared
                    // exactly.
                    if (expected is float e && actual is float r && Math.Abs(e - r) < 0.0001f) continue;
                    if (expected is Array ea && actual is Array ra)
                    {
                        if (ea.Length != ra.Length) return false;
                        for (int i = 0; i < ea.Length; i++)
                            if (!Equals(ea.GetValue(i), ra.GetValue(i))) return false;
                        continue;
                    }
                    // All remaining fields must be equal by object.Equals.
                    if (!Equals(expected, actual)) return false;
                }
                for (int i = 0; i < p.DriverCount; i++)
                {
                    PlacementData saved = p.DriverPlacements[i], generated = reference.DriverPlacements[i];
                    // Each saved driver must be on the generated face, not inverted, and within
                    // 1e-5 in X and Y.
                    if (saved.Face != generated.Face || saved.Inverted || Math.Abs(saved.X - generated.X) > 1e-5f || Math.Abs(saved.Y - generated.Y) > 1e-5f) return false;
                }
                // The saved project must have exactly one port, matching the generated one in the
                // same way.
                return p.PortPlacements.Length == 1 && p.PortPlacements[0].Face == reference.PortPlacements[0].Face && !p.PortPlacements[0].Inverted &&
                       Math.Abs(p.PortPlacements[0].X - reference.PortPlacements[0].X) < 1e-5f &&
                       Math.Abs(p.PortPlacements[0].Y - reference.PortPlacements[0].Y) < 1e-5f;
            }
            catch { return false; }
        }
    }
}
