using static System.Math;
namespace SubwooferPhysics.Core;

/// <summary>One driver model: every unit of it shares the same Thiele-Small set and voice-coil set.</summary>
public sealed record Driver(string Id, string Manufacturer, string Model, ThieleSmallSet Parameters, VoiceCoilSet Coils)
{
}
