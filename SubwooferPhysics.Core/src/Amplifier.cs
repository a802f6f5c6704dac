namespace SubwooferPhysics.Core;

/// <summary>Voltage-mode amplifier: open-circuit RMS voltage behind SourceResistanceOhm. Zero = ideal driver.</summary>
public sealed record Amplifier(double OpenCircuitVoltageRms, double SourceResistanceOhm = 0.0);
