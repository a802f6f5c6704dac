/*
 * Computes the small-signal frequency response of one or more identical drivers in an enclosure,
 * one frequency at a time. Simulate validates the request and the driver diagnostics, then calls
 * SolvePoint for each frequency. SolvePoint combines the electrical, mechanical and acoustic
 * impedances, taking the acoustic part from AcousticLoad for the enclosure kind, and derives
 * current, cone velocity, pressure, SPL and displacements. Once every point is solved, the phases
 * are unwrapped and differentiated into group delay, which is why the frequencies must be strictly
 * increasing. Excursion-limit warnings are appended last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SubwooferPhysics.Core;

/// <summary>Small-signal lumped-element electro-mechanical-acoustic-radiation solver.</summary>
public sealed class EnclosureSolver
{
    /// <summary>Numerical model version.</summary>
    public const string Version = "0.1.0";
    /// <summary>
    /// Converts RMS amplitudes to peak amplitudes for a sinusoid; SolvePoint applies it to every
    /// displacement.
    /// </summary>
    private const double Sqrt2 = 1.4142135623730951;

    public SimulationResult Simulate(SimulationRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // Structural checks run before DriverValidation, so the driver validator only sees wiring,
        // coil and environment values that passed these checks.
        ValidateRequest(request);
        var env = request.Environment ?? new EnvironmentParameters();
        var diagnostics = DriverValidation.Validate(request.Drivers.Driver, env).ToList();
        // All error messages are joined into one exception; warnings are kept and returned with
        // the result.
        if (diagnostics.Any(d => d.Severity == DiagnosticSeverity.Error)) throw new ArgumentException(string.Join(" ", diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Select(d => d.Message)));
        var raw = request.FrequenciesHz.Select(f => SolvePoint(request, env, f)).ToArray();
        // Complex.Phase stays within ±π, so unwrapping must come before GroupDelay; otherwise a
        // wrap jump would show up as a huge delay spike.
        var phases = Unwrap(raw.Select(p => p.PhaseRadians).ToArray());
        var delay = GroupDelay(request.FrequenciesHz, phases);
        // The phase is converted to degrees after unwrapping, so it can go beyond ±180.
        var points = raw.Select((p, i) => new ResponsePoint(p.FrequencyHz, p.Transfer, p.SplDb, phases[i] * 180 / Math.PI, p.InputImpedance, p.ConeExcursionPeak, p.PortVelocityRms, p.PrExcursionPeak, delay[i], p.ConeDisplacementPeak, p.PortParticleDisplacementPeak, p.PrDisplacementPeak)).ToArray();
        // Limit warnings go into the same list that the result returns.
        AddLimitDiagnostics(request, points, diagnostics);
        return new SimulationResult(points, diagnostics, Version, new[] { "Linear, time-invariant, small-signal lumped-parameter model.", "Rigid enclosure; net acoustic volume is supplied by the caller.", "Half-space monopole radiation by default; no baffle step, cabin gain or room modes.", "Qa and Ql are equivalent parallel box-loss conductances referenced to the loaded system/tuning resonance.", "Port flow is plug flow with lumped acoustic mass; no turbulence/compression model in v0.1.", "Peak displacement equals sqrt(2) times RMS displacement for a sinusoid." });
    }

    private static RawPoint SolvePoint(SimulationRequest r, EnvironmentParameters env, double f)
    {
        var ts = r.Drivers.Driver.Parameters;
        double w = 2 * Math.PI * f;
        // s = jω; every reactance below is written as s times an inductance, mass or acoustic
        // compliance.
        var s = new Complex(0, w);
        int n = r.Drivers.Count;
        var coils = r.Drivers.Driver.Coils;
        var ze = coils.EffectiveResistanceOhm + s * coils.EffectiveInductanceHenry;
        var zm = ts.RmsNewtonSecondPerMeter.Value + s * ts.MmsKilogram.Value + 1 / (s * ts.CmsMeterPerNewton.Value);
        // For a sealed box, losses are referenced to the raised system resonance; for example, Fs
        // 30 Hz with n·Vas equal to the net volume gives 30·√2 ≈ 42.4 Hz.
        double lossReferenceHz = r.Enclosure is SealedBox sealed_ ? ts.FsHz.Value * Math.Sqrt(1 + n * ts.VasCubicMeter.Value / sealed_.NetVolumeCubicMeter) : ts.FsHz.Value;
        var load = AcousticLoad(r.Enclosure, env, s, lossReferenceHz);
        // All n cones share one box node, so one cone's force is Sd times the pressure produced by
        // n·Sd·u, which gives n·Sd² times the node impedance.
        var zmTotal = zm + n * Math.Pow(ts.SdSquareMeter.Value, 2) * load.NodeImpedance;
        double bl = coils.EffectiveForceFactorNewtonPerAmpere;
        // The mechanical side is reflected into the electrical side as the motional impedance
        // Bl²/Zm.
        var zDriver = ze + bl * bl / zmTotal;
        // Example: 2 drivers in series in each of 2 parallel branches, each driver 4 Ω, gives
        // 2·4/2 = 4 Ω.
        var zIn = r.Drivers.SeriesDrivers * zDriver / r.Drivers.ParallelBranches;
        var dsp = Dsp.Response(r.Dsp, f);
        // A divider against the source resistance gives the terminal voltage, scaled by the
        // complex DSP factor; dividing by the series count gives the voltage across each driver,
        // and dividing by zDriver gives the current through it.
        var current = r.Amplifier.OpenCircuitVoltageRms * dsp * zIn / (zIn + r.Amplifier.SourceResistanceOhm) / r.Drivers.SeriesDrivers / zDriver;
        var velocity = bl * current / zmTotal;
        var volumeVelocity = n * ts.SdSquareMeter.Value * velocity;
        // The sign makes box pressure oppose the cones' forward volume velocity.
        var boxPressure = -load.NodeImpedance * volumeVelocity;
        // Port or radiator volume velocity driven by the box pressure; it is zero when the
        // admittance is zero (sealed box, infinite baffle).
        var secondaryVelocity = load.SecondaryAdmittance * boxPressure;
        var netVolumeVelocity = volumeVelocity + secondaryVelocity;
        // Monopole pressure ρ·s·U/(Ω·r); there is no propagation-delay factor, so the phase
        // excludes travel time.
        var pressure = env.AirDensityKilogramPerCubicMeter * s * netVolumeVelocity / (env.RadiationSolidAngleSteradian * env.RadiationDistanceMeter);
        var transfer = pressure / r.Amplifier.OpenCircuitVoltageRms;
        // The floor stops a zero pressure from producing negative infinity; the result is then
        // about −6000 dB.
        double spl = 20 * Math.Log10(Math.Max(pressure.Magnitude / env.ReferencePressurePascal, 1e-300));
        // Displacement is velocity divided by jω, made peak by √2 because the inputs are RMS.
        var coneDisplacement = velocity / s * Sqrt2;
        // Particle velocity is volume velocity over the total port area and stays RMS; without a
        // port it is zero.
        var portVelocity = load.PortArea > 0 ? secondaryVelocity / load.PortArea : Complex.Zero;
        var portDisplacement = load.PortArea > 0 ? portVelocity / s * Sqrt2 : Complex.Zero;
        var prDisplacement = load.PassiveArea > 0 ? secondaryVelocity / (s * load.PassiveArea) * Sqrt2 : Complex.Zero;
        return new RawPoint(f, transfer, spl, transfer.Phase, zIn, coneDisplacement.Magnitude, portVelocity.Magnitude, prDisplacement.Magnitude, coneDisplacement, portDisplacement, prDisplacement);
    }

    /// <summary>
    /// Areas are zero when the enclosure has no port or radiator, and SolvePoint uses that to zero
    /// the matching outputs.
    /// </summary>
    private sealed record AcousticState(Complex NodeImpedance, Complex SecondaryAdmittance, double PortArea, double PassiveArea);
    private static AcousticState AcousticLoad(Enclosure enclosure, EnvironmentParameters e, Complex s, double lossReferenceHz)
    {
        if (enclosure is InfiniteBaffle) return new(Complex.Zero, Complex.Zero, 0, 0);
        // Volume divided by ρc² is the box's acoustic compliance, stored here in fields named
        // mas/mab.
        double rho = e.AirDensityKilogramPerCubicMeter, c = e.SpeedOfSoundMeterPerSecond, rhoc2 = rho * c * c;
        if (enclosure is SealedBox sealed_)
        {
            // Parallel loss conductance G = ωC·(1/Qa + 1/Ql) at the reference frequency; infinite
            // Qs make it zero, which is lossless.
            double mas = sealed_.NetVolumeCubicMeter / rhoc2, rb = 2 * Math.PI * lossReferenceHz * mas * ((1 / sealed_.Qa) + (1 / sealed_.Ql));
            return new(1 / (s * mas + rb), Complex.Zero, 0, 0);
        }
        if (enclosure is BassReflexBox bass)
        {
            double mab = bass.NetVolumeCubicMeter / rhoc2; var p = bass.Port;
            // Total port area across all ports; the acoustic mass is ρL/S.
            double sp = p.CrossSectionAreaPerPortSquareMeter * p.Count, map = rho * p.EffectiveLengthMeter / sp;
            // w0 is the Helmholtz tuning 1/√(M·C); rp is the port's series loss w0·M/Qp, and rb is
            // the box loss conductance at the tuning.
            double w0 = Math.Sqrt(1.0 / (map * mab)), rp = w0 * map / bass.Qp, rb = w0 * mab * ((1 / bass.Qa) + (1 / bass.Ql));
            var zp = rp + s * map;
            // Box compliance, loss conductance and port admittance in parallel form the node
            // impedance.
            return new(1 / (s * mab + rb + 1 / zp), 1 / zp, sp, 0);
        }
        if (enclosure is PassiveRadiatorBox pb)
        {
            double mab = pb.NetVolumeCubicMeter / rhoc2; var pr = pb.Radiator; double sa = pr.DiaphragmAreaSquareMeter * pr.Count;
            // Divides one radiator's mechanical impedance by A²·Count to get the acoustic
            // impedance of all radiators in parallel.
            var zr = (pr.MechanicalResistanceNewtonSecondPerMeter + s * pr.MovingMassKilogram + 1 / (s * pr.ComplianceMeterPerNewton)) / (pr.DiaphragmAreaSquareMeter * pr.DiaphragmAreaSquareMeter * pr.Count);
            // The tuning adds the box stiffness Count·A²/C to the radiator's own stiffness 1/Cms
            // before dividing by the moving mass.
            double w0 = Math.Sqrt((1 / pr.ComplianceMeterPerNewton + pr.Count * pr.DiaphragmAreaSquareMeter * pr.DiaphragmAreaSquareMeter / mab) / pr.MovingMassKilogram), rb = w0 * mab * ((1 / pb.Qa) + (1 / pb.Ql));
            return new(1 / (s * mab + rb + 1 / zr), 1 / zr, 0, sa);
        }
        throw new NotSupportedException($"Unsupported enclosure {enclosure.GetType().Name}.");
    }

    private static void ValidateRequest(SimulationRequest r)
    {
        // Two points are needed because GroupDelay differences neighbouring samples.
        if (r.FrequenciesHz.Count < 2) throw new ArgumentException("At least two frequency points are required.");
        if (r.FrequenciesHz.Any(f => !Numeric.IsFinite(f) || f <= 0)) throw new ArgumentException("Frequencies must be finite and positive.");
        // Strict increase keeps f[n] − f[p] positive in GroupDelay, so it never divides by zero.
        if (r.FrequenciesHz.Zip(r.FrequenciesHz.Skip(1), (a, b) => b > a).Any(increasing => !increasing)) throw new ArgumentException("Frequencies must be strictly increasing.");
        if (r.Drivers.SeriesDrivers < 1 || r.Drivers.ParallelBranches < 1) throw new ArgumentException("Driver wiring counts must be positive.");
        Positive(r.Amplifier.OpenCircuitVoltageRms, "Source voltage"); Nonnegative(r.Amplifier.SourceResistanceOhm, "Source resistance");
        // Uses the same default as Simulate, so the values checked here are the ones later used.
        var env = r.Environment ?? new EnvironmentParameters(); Positive(env.AirDensityKilogramPerCubicMeter, "Air density"); Positive(env.SpeedOfSoundMeterPerSecond, "Speed of sound"); Positive(env.RadiationDistanceMeter, "Distance"); Positive(env.ReferencePressurePascal, "Reference pressure"); Positive(env.RadiationSolidAngleSteradian, "Solid angle");
        var c = r.Drivers.Driver.Coils; if (c.Count < 1 || !Enum.IsDefined(typeof(CoilConnection), c.Connection)) throw new ArgumentException("Invalid voice coils."); Positive(c.ResistancePerCoilOhm, "Coil resistance"); Nonnegative(c.InductancePerCoilHenry, "Coil inductance"); Positive(c.ForceFactorPerCoilNewtonPerAmpere, "Coil force factor");
        if (r.Enclosure is InfiniteBaffle) return;
        if (r.Enclosure is SealedBox sealed_) { Positive(sealed_.NetVolumeCubicMeter, "Volume"); Quality(sealed_.Qa); Quality(sealed_.Ql); return; }
        if (r.Enclosure is BassReflexBox bass)
        {
            Positive(bass.NetVolumeCubicMeter, "Volume"); Quality(bass.Qa); Quality(bass.Ql); Quality(bass.Qp); Positive(bass.Port.EffectiveLengthMeter, "Port length"); Positive(bass.Port.CrossSectionAreaPerPortSquareMeter, "Port area"); if (bass.Port.Count < 1) throw new ArgumentException("Port count must be positive."); if (bass.Port is CircularPort cp) Positive(cp.RadiusMeter, "Port radius"); if (bass.Port is RectangularPort rp) { Positive(rp.WidthMeter, "Port width"); Positive(rp.HeightMeter, "Port height"); } return;
        }
        if (r.Enclosure is PassiveRadiatorBox pr) { Positive(pr.NetVolumeCubicMeter, "Volume"); Quality(pr.Qa); Quality(pr.Ql); Positive(pr.Radiator.MovingMassKilogram, "PR mass"); Positive(pr.Radiator.ComplianceMeterPerNewton, "PR compliance"); Positive(pr.Radiator.DiaphragmAreaSquareMeter, "PR area"); Nonnegative(pr.Radiator.MechanicalResistanceNewtonSecondPerMeter, "PR resistance"); if (pr.Radiator.Count < 1) throw new ArgumentException("PR count must be positive."); if (pr.Radiator.XmaxMeter is { } x) Positive(x, "PR Xmax"); return; }
        throw new ArgumentException("Unknown enclosure.");
    }
    private static void Positive(double x, string name) { if (!Numeric.IsFinite(x) || x <= 0) throw new ArgumentException($"{name} must be finite and positive."); }
    private static void Nonnegative(double x, string name) { if (!Numeric.IsFinite(x) || x < 0) throw new ArgumentException($"{name} must be finite and nonnegative."); }
    /// <summary>
    /// Allows +∞ (1/∞ = 0, lossless) and rejects NaN, zero and negative values, including −∞.
    /// </summary>
    private static void Quality(double x) { if (double.IsNaN(x) || x <= 0) throw new ArgumentException("Loss Q must be positive (or +infinity for lossless)."); }

    /// <summary>
    /// Adds one warning for each limit if any frequency exceeds it; a missing or non-positive Xmax
    /// skips the check.
    /// </summary>
    private static void AddLimitDiagnostics(SimulationRequest request, ResponsePoint[] points, List<Diagnostic> diagnostics)
    {
        if (request.Drivers.Driver.Parameters.XmaxMeter is { } xmax && xmax.Value > 0 && points.Any(x => x.ConeExcursionPeakMeter > xmax.Value)) diagnostics.Add(new("LIMIT_XMAX", DiagnosticSeverity.Warning, "Predicted peak cone excursion exceeds Xmax.", "Xmax"));
        if (request.Enclosure is PassiveRadiatorBox pb && pb.Radiator?.XmaxMeter is { } pxmax && pxmax > 0 && points.Any(x => x.PassiveRadiatorExcursionPeakMeter > pxmax)) diagnostics.Add(new("LIMIT_PR_XMAX", DiagnosticSeverity.Warning, "Predicted passive-radiator excursion exceeds its Xmax.", "PassiveRadiator.Xmax"));
    }
    /// <summary>
    /// Shifts each sample by multiples of 2π until its step from the already corrected previous
    /// sample lies within ±π; for example, 3.0 then −3.0 becomes 3.0 then 3.283.
    /// </summary>
    private static double[] Unwrap(double[] phase)
    {
        var result = (double[])phase.Clone();
        for (int i = 1; i < result.Length; i++)
        {
            double d = result[i] - result[i - 1];
            while (d > Math.PI) { result[i] -= 2 * Math.PI; d -= 2 * Math.PI; }
            while (d < -Math.PI) { result[i] += 2 * Math.PI; d += 2 * Math.PI; }
        }
        return result;
    }
    /// <summary>
    /// Computes −Δφ/(2πΔf) with central differences in the interior and one-sided differences at
    /// both ends; for example, a 0.1 rad drop over 1 Hz gives about 15.9 ms.
    /// </summary>
    private static double[] GroupDelay(IReadOnlyList<double> f, IReadOnlyList<double> phase)
    {
        var d = new double[f.Count];
        for (int i = 0; i < f.Count; i++)
        {
            int p = i == 0 ? 0 : i - 1, n = i == f.Count - 1 ? f.Count - 1 : i + 1;
            d[i] = -(phase[n] - phase[p]) / (2 * Math.PI * (f[n] - f[p]));
        }
        return d;
    }
    /// <summary>
    /// Per-frequency values before unwrapping; PhaseRadians here is the phase wrapped to ±π.
    /// </summary>
    private sealed record RawPoint(double FrequencyHz, Complex Transfer, double SplDb, double PhaseRadians, Complex InputImpedance, double ConeExcursionPeak, double PortVelocityRms, double PrExcursionPeak, Complex ConeDisplacementPeak, Complex PortParticleDisplacementPeak, Complex PrDisplacementPeak);
}
