/*
 * Enclosure variant with no parameters, so all its instances compare equal.
 */
namespace SubwooferPhysics.Core;
public sealed record InfiniteBaffle() : Enclosure() {
	
}
