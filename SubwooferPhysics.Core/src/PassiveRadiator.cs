namespace SubwooferPhysics.Core;

/// <summary>A passive radiator (drone cone). Count is the number of matched radiators.</summary>
public sealed record PassiveRadiator(double MovingMassKilogram, double ComplianceMeterPerNewton, double MechanicalResistanceNewtonSecondPerMeter, double DiaphragmAreaSquareMeter, int Count = 1, double? XmaxMeter = null);

/// <summary>Passive-radiator loaded enclosure with net volume NetVolumeCubicMeter.</summary>
public sealed record PassiveRadiatorBox(double NetVolumeCubicMeter, PassiveRadiator Radiator, double Qa = 100.0, double Ql = 20.0) : Enclosure;
