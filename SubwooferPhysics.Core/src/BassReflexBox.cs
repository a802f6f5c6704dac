namespace SubwooferPhysics.Core;

/// <summary>Vented enclosure with its duct <paramref name="Port"/>.</summary>
public sealed record BassReflexBox(double NetVolumeCubicMeter, DuctPort Port, double Qa = 100.0, double Ql = 20.0, double Qp = 50.0) : Enclosure;
