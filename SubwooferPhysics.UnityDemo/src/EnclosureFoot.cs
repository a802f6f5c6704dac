using System;
using System.Collections.Generic;
using System.Globalization;
using SubwooferPhysics.Contracts;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Foot geometry a foot model gives for a cabinet's outer size, as a result whose diagnostics
    /// carry an error when there is none (check it with SimulationResultDto.IsValid).
    /// </summary>
    public static class EnclosureFoot
    {
        static readonly string[] Kinds = { "sealed", "bass-reflex", "passive-radiator", "infinite-baffle" };
        static readonly string[] FootModels = { "Isolation feet", "Rubber caps" };

        /// <summary>
        /// The four foot centres follow FootLayout on a flat bottom of w × d centimetres, with the
        /// model's foot size (Rubber caps Ø32 mm × 14 mm, Isolation feet Ø64 mm × 45 mm). An unknown
        /// enclosure kind or foot model, or a bottom without four separate positions, gives an error.
        /// </summary>
        public static SimulationResultDto SuggestedGeometry(string kind, string footModel, float w, float h, float d)
        {
            var diagnostics = new List<DiagnosticDto>();
            var assumptions = new List<string>();
            if (Array.IndexOf(Kinds, kind) < 0)
                diagnostics.Add(Error("UNKNOWN_KIND", "Unknown enclosure type.", "Kind"));
            if (Array.IndexOf(FootModels, footModel) < 0)
                diagnostics.Add(Error("UNKNOWN_FOOT_MODEL", "Choose a foot model: " + string.Join(" or ", FootModels) + ".", "FootModel"));
            else
            {
                var e = new EnclosureInputData { Kind = kind, FootModel = footModel, Feet = true, ExternalWidthCentimeter = w, ExternalHeightCentimeter = h, ExternalDepthCentimeter = d };
                if (!FootLayout.TryGet(e, out SpatialPoint[] centers, out string reason))
                    diagnostics.Add(Error("FOOT_LAYOUT", reason, "FootModel"));
                else
                {
                    CultureInfo c = CultureInfo.InvariantCulture;
                    assumptions.Add("4 × " + footModel + ", Ø" + (e.FootDiameterCentimeter * 10).ToString("0", c) + " mm, " + (e.FootHeightMeter * 1000).ToString("0", c) + " mm high.");
                    assumptions.Add("Foot centres at ±" + (Math.Abs(centers[0].X) * 1000).ToString("0.#", c) + " mm across and ±" + (Math.Abs(centers[0].Z) * 1000).ToString("0.#", c) + " mm deep from the bottom centre.");
                    assumptions.Add("Overall height with feet " + (h + e.FootHeightMeter * 100).ToString("0.#", c) + " cm.");
                }
            }
            return new SimulationResultDto { ModelVersion = "foot-layout", Assumptions = assumptions.ToArray(), Diagnostics = diagnostics.ToArray(), Points = Array.Empty<ResultPointDto>() };
        }

        static DiagnosticDto Error(string code, string message, string parameter) =>
            new DiagnosticDto { Code = code, Severity = "error", Message = message, Parameter = parameter };
    }
}
