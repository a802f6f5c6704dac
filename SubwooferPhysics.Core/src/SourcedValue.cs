/*
 * Attaches provenance to numbers: a required kind and reference, plus optional observation time,
 * method and notes.
 */
using System;

namespace SubwooferPhysics.Core
{
    public sealed record ParameterSource(
        string Kind,
        string Reference,
        DateTimeOffset? ObservedAt = null,
        string? Method = null,
        string? Notes = null);

    public sealed record SourcedValue(double Value, ParameterSource Source);
}
