/*
 * Models one driver repeated in series strings across parallel branches.
 */
namespace SubwooferPhysics.Core;

public sealed record DriverArray(Driver Driver, int SeriesDrivers, int ParallelBranches) {
	/// <summary>
	/// Example: 2 series drivers by 3 branches gives 6.
	/// </summary>
	public int Count => SeriesDrivers * ParallelBranches;
}
