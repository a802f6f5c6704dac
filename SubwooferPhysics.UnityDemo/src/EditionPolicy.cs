using System;
using System.Linq;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Which edition a project needs, read off the edition gates of the interface: a project
    /// needs the lowest edition whose controls can produce every feature it uses.
    /// </summary>
    public static class EditionPolicy
    {
        static readonly string[] FreeFinishes = { "MDF", "Oak", "Plywood" };
        static readonly string[] FreePortFaces = { "Front", "Right", "Left", "Top" };
        static readonly string[] FreeSlotLayouts = { "side-left", "side-right", "center" };
        /// <summary>Driver fields Free may change: the fixed first driver's mounting, coils and design.</summary>
        static readonly string[] FreeDriverFields =
        {
            nameof(DriverInputData.FrameDiameterCentimeter), nameof(DriverInputData.CutoutDiameterCentimeter), nameof(DriverInputData.FlangeHeightMillimeter),
            nameof(DriverInputData.CoilCount), nameof(DriverInputData.CoilConnection), nameof(DriverInputData.VisualModel),
            nameof(DriverInputData.MagnetDiameterScale), nameof(DriverInputData.MagnetLengthScale), nameof(DriverInputData.BasketSpokeThicknessScale)
        };
        /// <summary>Designs past this count are offered only to Pro.</summary>
        const int FreeDesignCount = 3;

        /// <summary>Editions rank Free &lt; Basic &lt; Pro; a value that is no edition allows nothing.</summary>
        public static bool Allows(ZennoRoEdition have, ZennoRoEdition required) =>
            Enum.IsDefined(typeof(ZennoRoEdition), have) && have >= required;

        public static ZennoRoEdition Required(SubwooferProjectFile project)
        {
            if (UsesPro(project)) return ZennoRoEdition.Pro;
            if (UsesBasic(project)) return ZennoRoEdition.Basic;
            return ZennoRoEdition.Free;
        }

        /// <summary>
        /// Pro: more than two drivers; more than two ports (three with an aero port is Basic);
        /// passive radiators; dual-opposed, inverted or non-front drivers; flare radius; horizontal
        /// or non-default slot layouts; decorative baffle; any rounded edge, chamfer or slot
        /// radius; brace variants other than a transverse window; finish tint; DSP filters;
        /// driver designs past the first three and visual magnet / spoke scales.
        /// </summary>
        static bool UsesPro(SubwooferProjectFile p)
        {
            EnclosureInputData e = p.Enclosure, defaults = new EnclosureInputData();
            DriverInputData d = p.Driver, driverDefaults = new DriverInputData();
            if (p.DriverCount > 2 || e.Kind == "passive-radiator" || e.DualOpposed) return true;
            if ((p.DriverPlacements ?? Array.Empty<PlacementData>()).Any(x => x.Inverted || x.Face != "Front")) return true;
            if (e.PortCount > 3 || (e.PortCount > 2 && e.PortShape != "aero")) return true;
            if (e.PortShape == "aero" && e.FlareRadiusCentimeter != defaults.FlareRadiusCentimeter) return true;
            if (e.HorizontalSlot || (e.Kind == "bass-reflex" && e.PortShape == "slot" && Array.IndexOf(FreeSlotLayouts, e.SlotLayout) < 0)) return true;
            if (e.DecorativeBaffle) return true;
            if (CabinetEdges.Rounded(e) || e.ChamferMillimeter > 0 || e.SlotEdgeRoundoverMillimeter > 0 || e.SlotInnerRadiusCentimeter > 0 ||
                (e.SlotWallRadiiMeter ?? Array.Empty<float>()).Any(r => r > 0) || (e.SlotMouthRadiiMeter ?? Array.Empty<float>()).Any(r => r > 0)) return true;
            for (int i = 0; i < e.BraceCount; i++)
                if (BraceGeometry.Type(e, i) != "Window" || BraceGeometry.Orientation(e, i) != "Transverse") return true;
            if (e.FinishTint != defaults.FinishTint || e.FinishHue != defaults.FinishHue || e.FinishBrightness != defaults.FinishBrightness) return true;
            DspInputData dsp = p.Dsp;
            if (dsp != null && (dsp.HighPassEnabled || dsp.LowPassEnabled || dsp.PeakingEqEnabled ||
                (dsp.AdditionalEqBands ?? Array.Empty<DspEqBand>()).Any(b => b != null && b.Enabled))) return true;
            int design = Array.IndexOf(DriverPresets.DesignIds, d.VisualModel);
            if (design < 0 || design >= FreeDesignCount) return true;
            return d.MagnetDiameterScale != driverDefaults.MagnetDiameterScale || d.MagnetLengthScale != driverDefaults.MagnetLengthScale ||
                d.BasketSpokeThicknessScale != driverDefaults.BasketSpokeThicknessScale;
        }

        /// <summary>
        /// Basic: bracing and corner supports, double baffle, feet, aero ports and a third port,
        /// folds and slot height, ports on the back or bottom, finishes past MDF / Oak / Plywood,
        /// prefab designs, and driver T/S, amplifier or loss values other than the defaults.
        /// </summary>
        static bool UsesBasic(SubwooferProjectFile p)
        {
            EnclosureInputData e = p.Enclosure, defaults = new EnclosureInputData();
            if (e.BraceCount > 0 || e.CornerInserts || e.DoubleBaffle || e.Feet) return true;
            if (e.PortShape == "aero" || e.PortCount > 2 || e.PortFoldCount != defaults.PortFoldCount || e.SlotHeightCentimeter != defaults.SlotHeightCentimeter) return true;
            if (Array.IndexOf(FreePortFaces, e.SlotMountFace) < 0 ||
                (p.PortPlacements ?? Array.Empty<PlacementData>()).Any(x => Array.IndexOf(FreePortFaces, x.Face) < 0)) return true;
            if (Array.IndexOf(FreeFinishes, e.Finish) < 0) return true;
            if (p.DesignMode == "Prefab" || p.PrefabTemplate) return true;
            if (e.Qa != defaults.Qa || e.Ql != defaults.Ql || e.Qp != defaults.Qp) return true;
            var amplifier = new AmplifierInputData();
            if (p.Amplifier.VoltageRms != amplifier.VoltageRms || p.Amplifier.SourceResistanceOhm != amplifier.SourceResistanceOhm) return true;
            var driverDefaults = new DriverInputData();
            foreach (var field in typeof(DriverInputData).GetFields())
                if (Array.IndexOf(FreeDriverFields, field.Name) < 0 && !Equals(field.GetValue(p.Driver), field.GetValue(driverDefaults))) return true;
            return false;
        }
    }
}
