/*
 * Provides a finiteness test that rejects NaN and both infinities.
 */
namespace SubwooferPhysics.Core;

internal static class Numeric
{
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}
