using static System.Math;
namespace SubwooferPhysics.Core;

/// <param name="Count">Default is 1</param>
public sealed record CircularPort(double RadiusMeter, double EffectiveLengthMeter, int Count = 1) : DuctPort(EffectiveLengthMeter, Count) {
	/// <summary>
	/// For example, a radius of 0.05 m gives π × 0.0025 ≈ 0.00785 m² per port.
	/// </summary>
	public override double CrossSectionAreaPerPortSquareMeter => PI * RadiusMeter * RadiusMeter;

	/// <summary> Used for Non Nullable Deep Copy. Don't forget to implement DuctPort Copy() overridden DuctPort in derived sealed record's. </summary>
	public override DuctPort Copy() => new CircularPort(this);
}
