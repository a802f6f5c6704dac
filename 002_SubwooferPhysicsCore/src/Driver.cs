using static System.Math;
namespace SubwooferPhysics.Core;

/// <summary>Driver ayni TS ve VC setine sahip drivera karsilik gelir.</summary>
public sealed record Driver(string Id, string Manufacturer, string Model, ThieleSmallSet Parameters, VoiceCoilSet Coils)
{
}
