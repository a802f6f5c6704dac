/*
 * Enclosure holding a net volume; Qa and Ql default to 1000.
 */
namespace SubwooferPhysics.Core;
public sealed record SealedBox(double NetVolumeCubicMeter, double Qa = 1e3, double Ql = 1e3) : Enclosure() {
	
}
