/*
 * Checks a driver's Thiele/Small parameters and returns every finding as a list of diagnostics
 * instead of throwing. Each required value must first be finite and positive, which adds Error
 * entries. Then each supplied value is compared with one derived from the others, and a mismatch
 * beyond the relative tolerance adds a Warning.
 */
using System;
using System.Collections.Generic;

namespace SubwooferPhysics.Core;

public static class DriverValidation
{
    private const double TwoPi = 2 * Math.PI;

    public static IReadOnlyList<Diagnostic> Validate(Driver driver, EnvironmentParameters environment = null, double relativeTolerance = 0.05)
    {
        // A default-constructed EnvironmentParameters supplies the air density and speed of sound
        // used only by the Vas check.
        var env = environment ?? new EnvironmentParameters();
        var ts = driver.Parameters;
        var result = new List<Diagnostic>();

        Positive(ts.FsHz.Value, "Fs", result);
        Positive(ts.ReOhm.Value, "Re", result);
        Positive(ts.Qms.Value, "Qms", result);
        Positive(ts.Qes.Value, "Qes", result);
        Positive(ts.Qts.Value, "Qts", result);
        Positive(ts.VasCubicMeter.Value, "Vas", result);
        Positive(ts.SdSquareMeter.Value, "Sd", result);
        Positive(ts.MmsKilogram.Value, "Mms", result);
        Positive(ts.CmsMeterPerNewton.Value, "Cms", result);
        Positive(ts.RmsNewtonSecondPerMeter.Value, "Rms", result);
        Positive(ts.BlNewtonPerAmpere.Value, "Bl", result);

        // Le and Xmax are optional; unlike every other value, Le may be zero.
        if (ts.LeHenry != null)
        {
            if (!Numeric.IsFinite(ts.LeHenry.Value) || ts.LeHenry.Value < 0)
                result.Add(Error("INVALID_VALUE", "Le must be finite and nonnegative.", "Le"));
        }

        if (ts.XmaxMeter != null)
            Positive(ts.XmaxMeter.Value, "Xmax", result);

        if (driver.Coils.Count < 1)
            result.Add(Error("COIL_COUNT", "Voice-coil count must be at least one.", "Coils.Count"));

        var fs = ts.FsHz.Value;
        var mms = ts.MmsKilogram.Value;
        var cms = ts.CmsMeterPerNewton.Value;

        // Consistency checks run even after range errors. A non-finite derived value is skipped
        // rather than reported: a zero Mms makes the derived Fs infinite. Example: Mms 0.1 kg and
        // Cms 0.001 m/N give 1/(2π·0.01) ≈ 15.9 Hz.
        Check("TS_FS", "Fs", fs, 1 / (TwoPi * Math.Sqrt(mms * cms)), relativeTolerance, result);
        Check("TS_QMS", "Qms", ts.Qms.Value, TwoPi * fs * mms / ts.RmsNewtonSecondPerMeter.Value, relativeTolerance, result);
        Check("TS_QES", "Qes", ts.Qes.Value, TwoPi * fs * mms * ts.ReOhm.Value / Math.Pow(ts.BlNewtonPerAmpere.Value, 2), relativeTolerance, result);
        // Qts is compared with the parallel combination of Qms and Qes: Qms 4 and Qes 0.5 give
        // 2/4.5 ≈ 0.444.
        Check("TS_QTS", "Qts", ts.Qts.Value, ts.Qms.Value * ts.Qes.Value / (ts.Qms.Value + ts.Qes.Value), relativeTolerance, result);
        Check("TS_VAS", "Vas", ts.VasCubicMeter.Value,
            env.AirDensityKilogramPerCubicMeter * Math.Pow(env.SpeedOfSoundMeterPerSecond, 2) * Math.Pow(ts.SdSquareMeter.Value, 2) * cms,
            relativeTolerance, result);
        // Re and Bl are compared with the effective values reported by driver.Coils.
        Check("TS_RE_COILS", "Re/coils", ts.ReOhm.Value, driver.Coils.EffectiveResistanceOhm, relativeTolerance, result);
        Check("TS_BL_COILS", "Bl/coils", ts.BlNewtonPerAmpere.Value, driver.Coils.EffectiveForceFactorNewtonPerAmpere, relativeTolerance, result);

        return result;
    }

    /// <summary>
    /// NaN and infinities fail as well as zero and negatives, and the short label is used both in
    /// the message and as the parameter name.
    /// </summary>
    private static void Positive(double value, string name, List<Diagnostic> result)
    {
        if (!Numeric.IsFinite(value) || value <= 0)
            result.Add(Error("INVALID_VALUE", name + " must be finite and greater than zero.", name));
    }

    /// <summary>
    /// Adds a warning when |derived − supplied| / |supplied| exceeds the tolerance. For example,
    /// supplied 40 and derived 43 give 0.075, which is above the default 0.05. A zero supplied
    /// value is skipped because the ratio would divide by zero.
    /// </summary>
    private static void Check(string code, string parameter, double supplied, double derived, double tolerance, List<Diagnostic> result)
    {
        if (!Numeric.IsFinite(supplied) || !Numeric.IsFinite(derived) || supplied == 0)
            return;

        var difference = Math.Abs(derived - supplied) / Math.Abs(supplied);
        if (difference > tolerance)
        {
            result.Add(new Diagnostic(
                code,
                DiagnosticSeverity.Warning,
                string.Format("{0} is inconsistent: supplied {1:G6}, derived {2:G6} ({3:P1} difference).", parameter, supplied, derived, difference),
                parameter));
        }
    }

    private static Diagnostic Error(string code, string message, string parameter) =>
        new Diagnostic(code, DiagnosticSeverity.Error, message, parameter);
}
