using System;
using System.Collections.Generic;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>One straight port connector or one continuously bent round-tube part.</summary>
    public struct PortStation
    {
        public double X, Y, Z;        // meters from the inner-panel/port-axis origin
        public double Tx, Ty, Tz;     // unit outward tangent
        public double Radius;         // local port radius, including aero flare
        public double Distance;       // along-axis distance from inner panel
    }

    /// <summary>Shared geometry used by solver, mesh and placement checks. All returned positions are in meters.</summary>
    public static class RoundPortPath
    {
        /// <summary>
        /// Automatic routing reserves at least a full port diameter behind the tube. The result is
        /// converted from centimetres to metres.
        /// </summary>
        public static double AvailableDepthMeter(EnclosureInputData e) =>
            (e.ExternalDepthCentimeter - e.WallThicknessCentimeter -
             Math.Max(e.PortClearanceCentimeter, e.AutomaticRoundPortRouting ? e.PortDiameterCentimeter : 0f)) / 100.0;

        /// <summary>Available path after adding the 5 mm transition length of the widest selectable port to diagonal arc solutions.</summary>
        public static double RoutedDepthMeter(EnclosureInputData e) =>
            e.AutomaticRoundPortRouting && e.RoundPortBendEnabled
                ? (e.ExternalDepthCentimeter - e.WallThicknessCentimeter - 1f) / 100.0
                : AvailableDepthMeter(e);

        /// <summary>Ports route toward the mouth location's dominant outward direction: up, right, down or left.</summary>
        public static int DirectionIndex(EnclosureInputData e, double mouthX, double mouthY)
        {
            // The horizontal half-span uses the outer width minus one wall. The vertical half-span
            // uses the inner height.
            double halfX = (e.ExternalWidthCentimeter / 2f - e.WallThicknessCentimeter) / 100.0;
            double halfY = e.InternalHeightCentimeter / 200.0;
            // The entries are the room toward +X, +Y, −X and −Y. The chosen index × 90° becomes
            // the bend direction below. Ties keep the lower index.
            double[] disp = { halfX - mouthX, halfY - mouthY, halfX + mouthX, halfY + mouthY };
            int best = 0;
            for (int i = 1; i < 4; i++) if (disp[i] > disp[best]) best = i;
            return best;
        }

        public static List<PortStation> Build(EnclosureInputData e, double mouthX = 0.0, double mouthY = 0.0, int directionOverride = -1)
        {
            float L = e.CalculatePortPhysicalLengthMeter();
            bool bend = e.RoundPortBendEnabled;
            double radius = e.PortDiameterCentimeter / 200.0, d = 2.0 * radius;
            // The arc length of a bend whose centreline radius equals the bore diameter.
            // A 10 cm port bent 90° gives 0.1 × π/2 ≈ 0.157 m.
            double arcLength = d * (e.AutomaticRoundPortRouting ? 90 : e.RoundPortBendAngleDegree) * Math.PI / 180.0;
            double flange = e.PortShape == "aero" ? e.FlareRadiusCentimeter / 100.0 : 0;
            double straight = flange + (e.AutomaticRoundPortRouting ? 0 : radius);
            // The entry straight must be at least the front panel thickness.
            double safeStraight = Math.Max(straight, e.FrontThicknessCentimeter / 100.0);
            if (bend && L + 1e-9 < arcLength + safeStraight + straight)
                throw new InvalidOperationException("Port is too short for a " + e.RoundPortBendAngleDegree + "° bend, straight connectors and flares.");
            // With no explicit start, the bend is centred along the port length.
            double bendStart = e.RoundPortBendStartCentimeter > 0 ? e.RoundPortBendStartCentimeter / 100.0 : (L - arcLength) / 2.0;
            if (e.AutomaticRoundPortRouting)
                /* Reserve the widest round tube's explicit 5 mm transition and the mounting flange before outer structure. */
                bendStart = Math.Min(RoutedDepthMeter(e) - d - radius - flange - e.DuctWallCentimeter / 100.0, L - arcLength - straight);
            if (bend && (bendStart + 1e-9 < safeStraight || L - bendStart - arcLength + 1e-9 < straight))
                throw new InvalidOperationException("Not enough straight connector length remains before or after the elbow. Increase cabinet space or change port parameters.");
            double direction = e.RoundPortBendDirectionDegree * Math.PI / 180.0;
            if (e.AutomaticRoundPortRouting)
            {
                int selected = directionOverride >= 0 ? directionOverride : DirectionIndex(e, mouthX, mouthY);
                direction = selected * Math.PI / 2.0;
            }
            var points = new List<PortStation>();
            // Stations are about 4 mm apart, with at least 64. A 0.5 m port gets 125.
            int samples = Math.Max(64, (int)Math.Ceiling(L / 0.004));
            for (int i = 0; i <= samples; i++)
            {
                double s = (double)L * i / samples;
                double r = 0, z = s, u = 0, dr = 0, dz = 1;
                if (bend && s > bendStart)
                {
                    // u is the bend angle reached so far, in radians: arc length divided by the
                    // bend radius.
                    u = Math.Min(arcLength, s - bendStart) / d;
                    r = d * (1 - Math.Cos(u));
                    z = bendStart + d * Math.Sin(u);
                    if (s > bendStart + arcLength)
                    {
                        double tail = s - bendStart - arcLength;
                        // Past the elbow the tube continues straight at the final bend angle.
                        r += tail * Math.Sin(u); z += tail * Math.Cos(u);
                    }
                    dr = Math.Sin(u); dz = Math.Cos(u);
                }
                // The lateral offset r and its tangent are rotated into the chosen direction. The
                // flare is measured from the nearer end, so both ends flare.
                points.Add(new PortStation
                {
                    X = r * Math.Cos(direction), Y = r * Math.Sin(direction), Z = z,
                    Tx = dr * Math.Cos(direction), Ty = dr * Math.Sin(direction), Tz = dz,
                    /* The port-to-opening joint is a 5 mm inner/outer transition at every bore radius.
                       The aero flange begins at that joint instead of replacing it, so 32 mm cannot be
                       narrower than the 30 mm used by smaller ports at the same opening-side panel end. */
                    Radius = radius + e.FlareOffsetMeter(Math.Min(s, L - s)) + e.DuctWallCentimeter / 100.0,
                    Distance = s
                });
            }
            return points;
        }
    }

    public struct SlotPoint
    {
        public double X, Z;
        public SlotPoint(double x, double z) { X = x; Z = z; }
    }
}
