using System.Collections.Generic;

namespace SubwooferPhysics.Core;

/// <summary>One parametric filter section.</summary>
public sealed record DspFilter(FilterKind Kind, double FrequencyHz, double Q = 0.7071067811865476, double GainDb = 0.0, int Order = 2);

/// <summary>The ordered DSP signal chain.</summary>
public sealed record DspChain(double SampleRateHz, IReadOnlyList<DspFilter> Filters);
