using System;
using static System.Math;
namespace SubwooferPhysics.Core;

public abstract record DuctPort(double EffectiveLengthMeter, int Count) :IEquatable<DuctPort>
{
	/// <summary>
	/// This is the area of one port only, with the port count kept separately in Count.
	/// </summary>
	public abstract double CrossSectionAreaPerPortSquareMeter { get; }
	/// <summary> Used for Non Nullable Deep Copy. Don't forget to implement DuctPort Copy() overridden DuctPort in derived sealed record's. </summary>
	public abstract DuctPort Copy();
}
