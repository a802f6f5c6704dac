/*
 * Derives effective coil figures from one coil's values, the coil count and the wiring.
 */
namespace SubwooferPhysics.Core
{
    public sealed record VoiceCoilSet(
        int Count,
        double ResistancePerCoilOhm,
        double InductancePerCoilHenry,
        double ForceFactorPerCoilNewtonPerAmpere,
        CoilConnection Connection)
    {
        /// <summary>
        /// Series multiplies by the count and parallel divides, so two 4 ohm coils give 8 or 2
        /// ohms.
        /// </summary>
        public double EffectiveResistanceOhm => Connection == CoilConnection.Series
            ? Count * ResistancePerCoilOhm
            : ResistancePerCoilOhm / Count;

        public double EffectiveInductanceHenry => Connection == CoilConnection.Series
            ? Count * InductancePerCoilHenry
            : InductancePerCoilHenry / Count;

        /// <summary>
        /// Parallel keeps a single coil's force factor rather than dividing it.
        /// </summary>
        public double EffectiveForceFactorNewtonPerAmpere => Connection == CoilConnection.Series
            ? Count * ForceFactorPerCoilNewtonPerAmpere
            : ForceFactorPerCoilNewtonPerAmpere;
    }
}
