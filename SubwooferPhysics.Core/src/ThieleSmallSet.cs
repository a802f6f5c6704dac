/*
 * Groups one driver's Thiele-Small parameters, each paired with its own provenance, with SI units
 * spelled out in the field names.
 */
namespace SubwooferPhysics.Core
{
    /// <summary>
    /// Only excursion and power limits may be omitted, defaulting to null.
    /// </summary>
    public sealed record ThieleSmallSet(
        SourcedValue FsHz,
        SourcedValue ReOhm,
        SourcedValue LeHenry,
        SourcedValue Qms,
        SourcedValue Qes,
        SourcedValue Qts,
        SourcedValue VasCubicMeter,
        SourcedValue SdSquareMeter,
        SourcedValue MmsKilogram,
        SourcedValue CmsMeterPerNewton,
        SourcedValue RmsNewtonSecondPerMeter,
        SourcedValue BlNewtonPerAmpere,
        SourcedValue? XmaxMeter = null,
        SourcedValue? PeWatt = null);
}
