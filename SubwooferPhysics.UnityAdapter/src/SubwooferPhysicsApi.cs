/*
 * Converts a versioned project DTO into a core SimulationRequest, runs it through one
 * EnclosureSolver, and flattens the solver's result into arrays of plain DTOs. Simulate checks the
 * schema first, then Map builds the driver, enclosure, amplifier and optional DSP chain through
 * the smaller parse helpers. Each complex result value is split into separate real and imaginary
 * fields. Text selectors for enclosure kind, port shape, coil connection and filter kind are
 * trimmed and lower-cased before matching, and an unknown value throws ArgumentException.
 */
using System;
using System.Linq;
using SubwooferPhysics.Contracts;
using SubwooferPhysics.Core;

namespace SubwooferPhysics.UnityAdapter;

/// <summary>
/// Dependency-free shim that maps contract DTOs onto the core enclosure solver and maps the results back.
/// </summary>
public sealed class SubwooferPhysicsApi : ISubwooferPhysicsApi
{
    /// <summary>
    /// One solver is created per API instance and reused by every Simulate call.
    /// </summary>
    private readonly EnclosureSolver _solver = new();

    public SimulationResultDto Simulate(SimulationProjectDto dto)
    {
        // The check is an exact, case-sensitive string comparison with no trimming, so "1.00", "
        // 1.0" or a null version is rejected before any mapping runs.
        if (dto.SchemaVersion != "1.0")
        {
            throw new NotSupportedException($"Unsupported project schema '{dto.SchemaVersion}'.");
        }

        var result = _solver.Simulate(Map(dto));
        // Severity becomes its enum name in lower case, and the point sequences are materialised
        // into arrays here.
        return new SimulationResultDto
        {
            ModelVersion = result.ModelVersion,
            Assumptions = result.Assumptions.ToArray(),
            Diagnostics = result.Diagnostics.Select(x => new DiagnosticDto
            {
                Code = x.Code,
                Severity = x.Severity.ToString().ToLowerInvariant(),
                Message = x.Message,
                Parameter = x.Parameter,
            }).ToArray(),
            Points = result.Points.Select(x => new ResultPointDto
            {
                FrequencyHz = x.FrequencyHz,
                TransferRealPascalPerVolt = x.TransferPascalPerVolt.Real,
                TransferImaginaryPascalPerVolt = x.TransferPascalPerVolt.Imaginary,
                SplDb = x.SplDb,
                PhaseDegrees = x.PhaseDegrees,
                ImpedanceRealOhm = x.InputImpedanceOhm.Real,
                ImpedanceImaginaryOhm = x.InputImpedanceOhm.Imaginary,
                ConeExcursionPeakMeter = x.ConeExcursionPeakMeter,
                PortVelocityRmsMeterPerSecond = x.PortVelocityRmsMeterPerSecond,
                PassiveRadiatorExcursionPeakMeter = x.PassiveRadiatorExcursionPeakMeter,
                GroupDelaySecond = x.GroupDelaySecond,
                ConeDisplacementPeakRealMeter = x.ConeDisplacementPeakMeter.Real,
                ConeDisplacementPeakImaginaryMeter = x.ConeDisplacementPeakMeter.Imaginary,
                PortParticleDisplacementPeakRealMeter = x.PortParticleDisplacementPeakMeter.Real,
                PortParticleDisplacementPeakImaginaryMeter = x.PortParticleDisplacementPeakMeter.Imaginary,
                PassiveRadiatorDisplacementPeakRealMeter = x.PassiveRadiatorDisplacementPeakMeter.Real,
                PassiveRadiatorDisplacementPeakImaginaryMeter = x.PassiveRadiatorDisplacementPeakMeter.Imaginary,
            }).ToArray()
        };
    }

    private static SimulationRequest Map(SimulationProjectDto d)
    {
        // If ObservedAtIso8601 does not parse, the observation time becomes null instead of
        // throwing. DateTimeOffset.TryParse without a format provider uses the current culture.
        var source = new ParameterSource(d.Driver.Provenance.Kind, d.Driver.Provenance.Reference, DateTimeOffset.TryParse(d.Driver.Provenance.ObservedAtIso8601, out var observed) ? observed : null, d.Driver.Provenance.Method, d.Driver.Provenance.Notes);
        // Wraps a raw double with the single shared source, so every Thiele-Small value carries
        // the same provenance.
        SourcedValue V(double value) => new(value, source);
        // Xmax is optional: a null XmaxMeter stays null and is not wrapped.
        var ts = new ThieleSmallSet(V(d.Driver.FsHz), V(d.Driver.ReOhm), V(d.Driver.LeHenry), V(d.Driver.Qms), V(d.Driver.Qes), V(d.Driver.Qts), V(d.Driver.VasCubicMeter), V(d.Driver.SdSquareMeter), V(d.Driver.MmsKilogram), V(d.Driver.CmsMeterPerNewton), V(d.Driver.RmsNewtonSecondPerMeter), V(d.Driver.BlNewtonPerAmpere), d.Driver.XmaxMeter is { } x ? V(x) : null);
        var coils = new VoiceCoilSet(d.Driver.CoilCount, d.Driver.ResistancePerCoilOhm, d.Driver.InductancePerCoilHenry, d.Driver.ForceFactorPerCoilNewtonPerAmpere, ParseCoilConnection(d.Driver.CoilConnection));
        var driver = new Driver(d.Driver.Id, d.Driver.Manufacturer, d.Driver.Model, ts, coils);
        var enclosure = MapEnclosure(d.Enclosure);
        // A missing Dsp section gives a null chain. Filters keep their input order, and each kind
        // goes through ParseFilter, so one bad kind fails the whole request.
        var dsp = d.Dsp is null ? null : new DspChain(d.Dsp.SampleRateHz, d.Dsp.Filters.Select(x => new DspFilter(ParseFilter(x.Kind), x.FrequencyHz, x.Q, x.GainDb, x.Order)).ToArray());
        // The driver array is described by the series count and the number of parallel branches.
        // Frequencies are passed through unchanged.
        return new SimulationRequest(new DriverArray(driver, d.Wiring.SeriesDrivers, d.Wiring.ParallelBranches), enclosure, new Amplifier(d.Amplifier.OpenCircuitVoltageRms, d.Amplifier.SourceResistanceOhm), d.FrequenciesHz, dsp);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " Sealed " selects the sealed box. Fields
    /// that the chosen kind does not use are ignored. For passive radiators, RadiatorOrPortCount
    /// means the radiator count.
    /// </summary>
    private static Enclosure MapEnclosure(EnclosureDto x) => x.Kind.Trim().ToLowerInvariant() switch
    {
        "infinite-baffle" => new InfiniteBaffle(),
        "sealed" => new SealedBox(x.NetVolumeCubicMeter, x.Qa, x.Ql),
        "bass-reflex" => MapBassReflex(x),
        "passive-radiator" => new PassiveRadiatorBox(x.NetVolumeCubicMeter, new PassiveRadiator(x.RadiatorMovingMassKilogram, x.RadiatorComplianceMeterPerNewton, x.RadiatorMechanicalResistanceNewtonSecondPerMeter, x.RadiatorAreaSquareMeter, x.RadiatorOrPortCount, x.RadiatorXmaxMeter), x.Qa, x.Ql),
        _ => throw new ArgumentException($"Unknown enclosure kind '{x.Kind}'.")
    };

    private static BassReflexBox MapBassReflex(EnclosureDto x)
    {
        // "slot" and "rectangular" are aliases that both build a RectangularPort. Here
        // RadiatorOrPortCount is the number of ports.
        DuctPort port = x.PortShape.Trim().ToLowerInvariant() switch
        {
            "circular" => new CircularPort(x.PortRadiusMeter, x.PortEffectiveLengthMeter, x.RadiatorOrPortCount),
            "slot" or "rectangular" => new RectangularPort(x.PortWidthMeter, x.PortHeightMeter, x.PortEffectiveLengthMeter, x.RadiatorOrPortCount),
            _ => throw new ArgumentException($"Unknown port shape '{x.PortShape}'.")
        };
        return new BassReflexBox(x.NetVolumeCubicMeter, port, x.Qa, x.Ql, x.Qp);
    }

    /// <summary>
    /// The value is trimmed and lower-cased before matching. The exception message echoes the
    /// original, unnormalised text.
    /// </summary>
    private static CoilConnection ParseCoilConnection(string value) => value.Trim().ToLowerInvariant() switch { "series" => CoilConnection.Series, "parallel" => CoilConnection.Parallel, _ => throw new ArgumentException($"Unknown coil connection '{value}'.") };
    /// <summary>
    /// Same normalisation as the coil connection parser. The six accepted names each map to one
    /// FilterKind.
    /// </summary>
    private static FilterKind ParseFilter(string value) => value.Trim().ToLowerInvariant() switch { "gain" => FilterKind.Gain, "low-pass" => FilterKind.LowPass, "high-pass" => FilterKind.HighPass, "peaking-eq" => FilterKind.PeakingEq, "low-shelf" => FilterKind.LowShelf, "high-shelf" => FilterKind.HighShelf, _ => throw new ArgumentException($"Unknown filter kind '{value}'.") };
}
