/*
 * Plain data carriers for one loudspeaker simulation call: a project object goes into
 * ISubwooferPhysicsApi.Simulate and a result object comes back with per-frequency points and
 * diagnostics. Every member is a public get/set property with no checks, so any field may arrive
 * null, zero or out of range. The only logic is SimulationResultDto.IsValid, which accepts or
 * rejects a result based on its diagnostics. Units are carried in the property names, and nothing
 * here converts between them.
 */
using System;
using System.Linq;

namespace SubwooferPhysics.Contracts;

/// <summary>Simulates one contract project and returns its response and diagnostics.</summary>
public interface ISubwooferPhysicsApi
{
    SimulationResultDto Simulate(SimulationProjectDto dto);
}

/// <summary>
/// Setters store what they are given, so the FrequenciesHz array and the nested objects are shared
/// with whoever built them, not copied.
/// </summary>
public sealed class SimulationProjectDto
{
    public string SchemaVersion { get; set; }
    public DriverDto Driver { get; set; }
    public EnclosureDto Enclosure { get; set; }
    /// <summary>May be null: the project then runs with no filter chain.</summary>
    public DspDto Dsp { get; set; }
    public WiringDto Wiring { get; set; }
    public AmplifierDto Amplifier { get; set; }
    public double[] FrequenciesHz { get; set; }
}

/// <summary>
/// IsValid treats a missing Diagnostics array as empty, so a non-null result with null Diagnostics
/// is valid. Severity must equal "error" exactly, so a diagnostic marked "Error" or "fatal" does
/// not make a result invalid. For example, severities "warning" and "info" give true, and adding
/// one "error" gives false.
/// </summary>
public sealed class SimulationResultDto
{
    public string ModelVersion { get; set; }
    public string[] Assumptions { get; set; }
    public DiagnosticDto[] Diagnostics { get; set; }
    public ResultPointDto[] Points { get; set; }

    /// <summary>A result is valid when it exists and none of its diagnostics is an error.</summary>
    public static bool IsValid(SimulationResultDto result) => result is not null && (result.Diagnostics ?? Array.Empty<DiagnosticDto>()).All(x => x.Severity != "error");
}

/// <summary>
/// Complex quantities are split into paired real and imaginary properties: the transfer in pascal
/// per volt, the impedance and the three peak displacements. Scalar fields such as SplDb and
/// PhaseDegrees sit beside them, and nothing here keeps the scalar and complex fields consistent
/// with each other.
/// </summary>
public sealed class ResultPointDto
{
    public double FrequencyHz { get; set; }
    public double TransferRealPascalPerVolt { get; set; }
    public double TransferImaginaryPascalPerVolt { get; set; }
    public double SplDb { get; set; }
    public double PhaseDegrees { get; set; }
    public double ImpedanceRealOhm { get; set; }
    public double ImpedanceImaginaryOhm { get; set; }
    public double ConeExcursionPeakMeter { get; set; }
    public double PortVelocityRmsMeterPerSecond { get; set; }
    public double PassiveRadiatorExcursionPeakMeter { get; set; }
    public double GroupDelaySecond { get; set; }
    public double ConeDisplacementPeakRealMeter { get; set; }
    public double ConeDisplacementPeakImaginaryMeter { get; set; }
    public double PortParticleDisplacementPeakRealMeter { get; set; }
    public double PortParticleDisplacementPeakImaginaryMeter { get; set; }
    public double PassiveRadiatorDisplacementPeakRealMeter { get; set; }
    public double PassiveRadiatorDisplacementPeakImaginaryMeter { get; set; }
}

public sealed class DriverDto
{
    public string Id { get; set; }
    public string Manufacturer { get; set; }
    public string Model { get; set; }
    public ProvenanceDto Provenance { get; set; }
    public double FsHz { get; set; }
    public double ReOhm { get; set; }
    public double LeHenry { get; set; }
    public double Qms { get; set; }
    public double Qes { get; set; }
    public double Qts { get; set; }
    public double VasCubicMeter { get; set; }
    public double SdSquareMeter { get; set; }
    public double MmsKilogram { get; set; }
    public double CmsMeterPerNewton { get; set; }
    public double RmsNewtonSecondPerMeter { get; set; }
    public double BlNewtonPerAmpere { get; set; }
    /// <summary>
    /// Nullable so that an unknown excursion limit stays distinct from a limit of zero. The total
    /// and per-coil electrical fields around it are separate properties that nothing in these
    /// classes reconciles.
    /// </summary>
    public double? XmaxMeter { get; set; }
    public int CoilCount { get; set; }
    public double ResistancePerCoilOhm { get; set; }
    public double InductancePerCoilHenry { get; set; }
    public double ForceFactorPerCoilNewtonPerAmpere { get; set; }
    public string CoilConnection { get; set; }
}

public sealed class ProvenanceDto
{
    public string Kind { get; set; }
    public string Reference { get; set; }
    public string ObservedAtIso8601 { get; set; }
    public string Method { get; set; }
    public string Notes { get; set; }
}

public sealed class EnclosureDto
{
    /// <summary>
    /// Kind, PortShape and CoilConnection are free strings, and no enum or check in these classes
    /// limits their values.
    /// </summary>
    public string Kind { get; set; }
    public double NetVolumeCubicMeter { get; set; }
    public double Qa { get; set; }
    public double Ql { get; set; }
    public double Qp { get; set; }
    public string PortShape { get; set; }
    public int RadiatorOrPortCount { get; set; }
    public double PortRadiusMeter { get; set; }
    public double PortWidthMeter { get; set; }
    public double PortHeightMeter { get; set; }
    public double PortEffectiveLengthMeter { get; set; }
    public double RadiatorMovingMassKilogram { get; set; }
    public double RadiatorComplianceMeterPerNewton { get; set; }
    public double RadiatorMechanicalResistanceNewtonSecondPerMeter { get; set; }
    public double RadiatorAreaSquareMeter { get; set; }
    public double? RadiatorXmaxMeter { get; set; }
}

public sealed class DspDto
{
    public double SampleRateHz { get; set; }
    public DspFilterDto[] Filters { get; set; }
}

public sealed class DspFilterDto
{
    public string Kind { get; set; }
    public double FrequencyHz { get; set; }
    public double Q { get; set; }
    public double GainDb { get; set; }
    public int Order { get; set; }
}

public sealed class WiringDto
{
    public int SeriesDrivers { get; set; }
    public int ParallelBranches { get; set; }
}

public sealed class AmplifierDto
{
    public double OpenCircuitVoltageRms { get; set; }
    public double SourceResistanceOhm { get; set; }
}

public sealed class DiagnosticDto
{
    public string Code { get; set; }
    /// <summary>
    /// IsValid compares this with an exact, case-sensitive match against "error", and any other
    /// text, including null, counts as not an error.
    /// </summary>
    public string Severity { get; set; }
    public string Message { get; set; }
    public string Parameter { get; set; }
}
