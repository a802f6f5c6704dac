/*
 * Models a rectangular or slot duct by giving its per-port area from width and height, while the
 * base record holds length and count.
 */
namespace SubwooferPhysics.Core;

/// <summary>A rectangular or slot port cross-section.</summary>
public sealed record RectangularPort(double WidthMeter, double HeightMeter, double EffectiveLengthMeter, int Count = 1) : DuctPort(EffectiveLengthMeter, Count)
{
    /// <summary>
    /// Per port, so 0.1 m by 0.05 m gives 0.005 m².
    /// </summary>
    public override double CrossSectionAreaPerPortSquareMeter => WidthMeter * HeightMeter;

    /// <summary>
    /// Builds a new instance with this port's values through the record copy constructor.
    /// </summary>
    public override DuctPort Copy() => new RectangularPort(this);
}
