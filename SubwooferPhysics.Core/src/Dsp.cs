/*
 * Computes the complex response of a DSP chain at one frequency by multiplying its filters'
 * responses. Each filter is evaluated as a digital transfer function at z⁻¹ = e^(−j2πf/fs). A Gain
 * filter is a flat real gain. A first-order pass filter is a bilinear-transform section, and
 * orders three and four cascade a first-order section with Butterworth biquads. Every other case
 * uses second-order biquad coefficients. Invalid rates, frequencies, gains, Q values or orders
 * throw ArgumentOutOfRangeException.
 */
using System;
using System.Numerics;

namespace SubwooferPhysics.Core;

public static class Dsp
{
    private const double TwoPi = 2 * Math.PI;

    public static Complex Response(DspChain chain, double frequencyHz)
    {
        // A null chain acts as a pass-through with unity response.
        if (chain is null)
            return Complex.One;

        // The frequency must lie below Nyquist: at 48 kHz, 24000 Hz and above throw. An empty
        // filter list returns Complex.One.
        if (!Numeric.IsFinite(chain.SampleRateHz) || !Numeric.IsFinite(frequencyHz) || chain.SampleRateHz <= 0 ||
            frequencyHz < 0 || frequencyHz >= chain.SampleRateHz / 2)
            throw new ArgumentOutOfRangeException(nameof(frequencyHz), "Frequency must lie in [0, Nyquist). ");

        var response = Complex.One;
        foreach (var filter in chain.Filters)
            response *= FilterResponse(filter, chain.SampleRateHz, frequencyHz);
        return response;
    }

    public static Complex FilterResponse(DspFilter f, double sampleRateHz, double frequencyHz)
    {
        // Gain is validated for every kind, including pass filters that ignore it, so a NaN gain
        // throws even for a low-pass.
        if (!Numeric.IsFinite(sampleRateHz) || sampleRateHz <= 0 || !Numeric.IsFinite(frequencyHz) || frequencyHz < 0 ||
            frequencyHz >= sampleRateHz / 2 || !Numeric.IsFinite(f.GainDb) || Math.Abs(f.GainDb) > 300)
            throw new ArgumentOutOfRangeException(nameof(f), "Invalid DSP values.");

        // Gain ignores frequency, Q and order and returns the real linear gain: +6 dB gives
        // about 1.995.
        if (f.Kind == FilterKind.Gain)
            return Complex.FromPolarCoordinates(Math.Pow(10, f.GainDb / 20), 0);

        // This check applies only to non-Gain kinds, and the corner frequency must also lie below
        // Nyquist.
        if (!Numeric.IsFinite(f.FrequencyHz) || !Numeric.IsFinite(f.Q) || f.FrequencyHz <= 0 ||
            f.FrequencyHz >= sampleRateHz / 2 || f.Q <= 0)
            throw new ArgumentOutOfRangeException(nameof(f), "Filter frequency and Q must be valid.");

        if (f.Kind == FilterKind.LowPass || f.Kind == FilterKind.HighPass)
        {
            if (f.Order < 1 || f.Order > 4)
                throw new ArgumentOutOfRangeException(nameof(f), "Pass-filter order must be 1, 2, 3 or 4 (6–24 dB/oct).");

            if (f.Order == 1)
            {
                // k = tan(π·fc/fs) prewarps the corner. At fc = fs/4, k = 1 and the denominator
                // becomes 2, so the low-pass is (1+z⁻¹)/2: 1 at DC and 0 at Nyquist. The high-pass
                // is (1−z⁻¹)/2, which is the reverse.
                var k = Math.Tan(Math.PI * f.FrequencyHz / sampleRateHz);
                var z1 = Complex.Exp(new Complex(0, -TwoPi * frequencyHz / sampleRateHz));
                var numerator = f.Kind == FilterKind.LowPass ? k * (Complex.One + z1) : Complex.One - z1;
                return numerator / (new Complex(1 + k, 0) + (k - 1) * z1);
            }

            // Orders three and four use Butterworth pole Q values, and the filter's own Q is
            // discarded; order two falls through and keeps its own Q. Order 4 uses Q ≈ 1.307 and ≈
            // 0.541. Order 3 uses a first-order section and one biquad with Q = 1/(2·sin(π/6)) =
            // 1.
            if (f.Order > 2)
            {
                var cascade = f.Order % 2 == 1
                    ? FilterResponse(f with { Order = 1 }, sampleRateHz, frequencyHz)
                    : Complex.One;
                for (var section = 0; section < f.Order / 2; section++)
                {
                    var sectionQ = 1 / (2 * Math.Sin((2 * section + 1) * Math.PI / (2 * f.Order)));
                    cascade *= FilterResponse(f with { Order = 2, Q = sectionQ }, sampleRateHz, frequencyHz);
                }
                return cascade;
            }
        }

        var omega = TwoPi * f.FrequencyHz / sampleRateHz;
        var alpha = Math.Sin(omega) / (2 * f.Q);
        var cos = Math.Cos(omega);
        // amp is 10^(gain/40), the square root of the linear gain, and only the peaking and shelf
        // kinds use it; +6 dB gives about 1.413.
        var amp = Math.Pow(10, f.GainDb / 40);

        double b0, b1, b2, a0, a1, a2;
        switch (f.Kind)
        {
            case FilterKind.LowPass:
                b0 = (1 - cos) / 2;
                b1 = 1 - cos;
                b2 = b0;
                a0 = 1 + alpha;
                a1 = -2 * cos;
                a2 = 1 - alpha;
                break;
            case FilterKind.HighPass:
                b0 = (1 + cos) / 2;
                b1 = -(1 + cos);
                b2 = b0;
                a0 = 1 + alpha;
                a1 = -2 * cos;
                a2 = 1 - alpha;
                break;
            // With 0 dB gain, amp is 1, so the numerator equals the denominator and the filter is
            // flat.
            case FilterKind.PeakingEq:
                b0 = 1 + alpha * amp;
                b1 = -2 * cos;
                b2 = 1 - alpha * amp;
                a0 = 1 + alpha / amp;
                a1 = -2 * cos;
                a2 = 1 - alpha / amp;
                break;
            case FilterKind.LowShelf:
            {
                var shelf = 2 * Math.Sqrt(amp) * alpha;
                b0 = amp * (amp + 1 - (amp - 1) * cos + shelf);
                b1 = 2 * amp * (amp - 1 - (amp + 1) * cos);
                b2 = amp * (amp + 1 - (amp - 1) * cos - shelf);
                a0 = amp + 1 + (amp - 1) * cos + shelf;
                a1 = -2 * (amp - 1 + (amp + 1) * cos);
                a2 = amp + 1 + (amp - 1) * cos - shelf;
                break;
            }
            case FilterKind.HighShelf:
            {
                var shelf = 2 * Math.Sqrt(amp) * alpha;
                b0 = amp * (amp + 1 + (amp - 1) * cos + shelf);
                b1 = -2 * amp * (amp - 1 + (amp + 1) * cos);
                b2 = amp * (amp + 1 + (amp - 1) * cos - shelf);
                a0 = amp + 1 - (amp - 1) * cos + shelf;
                a1 = 2 * (amp - 1 - (amp + 1) * cos);
                a2 = amp + 1 - (amp - 1) * cos - shelf;
                break;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(f));
        }

        // The coefficients are not normalised by a0; dividing the full polynomials gives the same
        // ratio.
        var z = Complex.Exp(new Complex(0, -TwoPi * frequencyHz / sampleRateHz));
        return (b0 + b1 * z + b2 * z * z) / (a0 + a1 * z + a2 * z * z);
    }
}
