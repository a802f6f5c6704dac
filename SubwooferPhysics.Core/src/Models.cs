/*
 * Plain data types that carry a simulation's inputs and outputs: a SimulationRequest bundles
 * drivers, enclosure, amplifier and the frequencies to evaluate, and a SimulationResult returns
 * one response point per evaluated frequency together with diagnostics, a model version string and
 * assumption notes.
 */
using System.Collections.Generic;

namespace SubwooferPhysics.Core;

public enum CoilConnection
{
    Series,
    Parallel
}

public enum DriverConnection
{
    /// <summary>
    /// Only one member is declared, so every value of this type is SeriesParallel.
    /// </summary>
    SeriesParallel
}

public enum FilterKind
{
    Gain,
    LowPass,
    HighPass,
    PeakingEq,
    LowShelf,
    HighShelf
}

public enum DiagnosticSeverity
{
    Information,
    Warning,
    Error
}

/// <summary>
/// Dsp and Environment default to null, so callers may leave them out.
/// </summary>
public sealed record SimulationRequest(
    DriverArray Drivers,
    Enclosure Enclosure,
    Amplifier Amplifier,
    IReadOnlyList<double> FrequenciesHz,
    DspChain? Dsp = null,
    EnvironmentParameters? Environment = null
);

/// <summary>
/// Each point pairs scalar values with complex ones that keep phase as well as magnitude.
/// </summary>
public sealed record ResponsePoint(
    double FrequencyHz,
    System.Numerics.Complex TransferPascalPerVolt,
    double SplDb,
    double PhaseDegrees,
    System.Numerics.Complex InputImpedanceOhm,
    double ConeExcursionPeakMeter,
    double PortVelocityRmsMeterPerSecond,
    double PassiveRadiatorExcursionPeakMeter,
    double GroupDelaySecond,
    System.Numerics.Complex ConeDisplacementPeakMeter,
    System.Numerics.Complex PortParticleDisplacementPeakMeter,
    System.Numerics.Complex PassiveRadiatorDisplacementPeakMeter
);

public sealed record SimulationResult(
    IReadOnlyList<ResponsePoint> Points,
    IReadOnlyList<Diagnostic> Diagnostics,
    string ModelVersion,
    IReadOnlyList<string> Assumptions
);

/// <summary>
/// Parameter is optional and defaults to null when no single input is named.
/// </summary>
public sealed record Diagnostic(
    string Code,
    DiagnosticSeverity Severity,
    string Message,
    string? Parameter = null
);
