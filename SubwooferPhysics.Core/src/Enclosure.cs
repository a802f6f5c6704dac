/*
 * Memberless abstract base record that InfiniteBaffle and SealedBox derive from.
 */
using static System.Math;
namespace SubwooferPhysics.Core;
public abstract record Enclosure {
	
}
