/*
 * Bundles air, reference-pressure and radiation-geometry constants; defaults mean half-space (2π
 * sr) radiation at one meter.
 */
using static System.Math;
namespace SubwooferPhysics.Core;

public sealed record EnvironmentParameters(double AirDensityKilogramPerCubicMeter = 1.2041, double SpeedOfSoundMeterPerSecond = 343.2, double ReferencePressurePascal = 20e-6, double RadiationDistanceMeter = 1, double RadiationSolidAngleSteradian = 2 * PI) {
}
