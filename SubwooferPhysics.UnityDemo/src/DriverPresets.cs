using System;

namespace SubwooferPhysics.UnityDemo
{
    /// <summary>
    /// Driver appearances. A design sets only DriverInputData.VisualModel: it never changes T/S
    /// values or mounting dimensions. The first three designs are offered below Pro.
    /// </summary>
    public static class DriverPresets
    {
        /// <summary>Visual model ids; each id is also the chassis style the 3D view draws.</summary>
        public static readonly string[] DesignIds =
        {
            "rss315hf", "umii12", "mx12", "ribbed-paper", "carbon-dome", "studio-dish", "woven-wide-roll",
            "ultimax-woven", "cast-rib-covered", "wide-cast-vented"
        };

        public static readonly string[] DesignNames =
        {
            "Aluminium cone · single spider", "Ultimax paper cone · twin spider", "Paper dish · eight-spoke basket",
            "Ribbed cone", "Carbon dome cap · trimmed flange", "Shallow studio dish · trimmed flange", "Woven dish · wide roll",
            "Woven cone · cast basket", "Cast rib basket · covered motor", "Wide cast basket · vented motor"
        };

        /// <summary>Reference baskets are drawn from the ReferenceDrivers/&lt;style&gt; meshes.</summary>
        static readonly string[] ReferenceStyles = { "ultimax-woven", "cast-rib-covered", "wide-cast-vented" };

        /// <summary>An unknown id is returned as it is.</summary>
        public static string DesignName(string id)
        {
            int index = Array.IndexOf(DesignIds, id);
            return index >= 0 ? DesignNames[index] : id;
        }

        public static void ApplyDesign(DriverInputData driver, int index)
        {
            driver.VisualModel = DesignIds[index];
        }

        /// <summary>The default driver with the design at index.</summary>
        public static DriverInputData Create(int index)
        {
            var driver = new DriverInputData();
            ApplyDesign(driver, index);
            return driver;
        }

        public static bool IsReferenceBasket(string style) => Array.IndexOf(ReferenceStyles, style) >= 0;

        /// <summary>A visual model that is no design (empty, or from another version) is drawn as "generic".</summary>
        public static string VisualStyle(string visualModel) => Array.IndexOf(DesignIds, visualModel) >= 0 ? visualModel : "generic";

        /// <summary>
        /// Fraction of the mounting depth where the motor starts; the magnet length scale stretches
        /// the motor behind this point. Procedural motors start at the top plate (0.68), reference
        /// motors at 0.55 of the 200-unit authored depth.
        /// </summary>
        public static double MotorStartDepthRatio(string style) => IsReferenceBasket(style) ? .55 : .68;

        /// <summary>Motor radius as a fraction of the frame radius at magnet diameter scale 1.</summary>
        public static double MotorRadiusRatio(string style)
        {
            switch (style)
            {
                case "umii12":
                case "ultimax-woven":
                    return .622;
                case "mx12":
                case "cast-rib-covered":
                    return .57;
                case "wide-cast-vented":
                    return .60;
                default:
                    return .478;
            }
        }

        /// <summary>
        /// Half width of a procedural basket arm as a fraction of the frame radius: the single
        /// arms of "mx12" are 0.060, the crossed pairs of every other style 0.036 each.
        /// </summary>
        public static double BasketHalfWidthRatio(string style) => style == "mx12" ? .060 : .036;

        /// <summary>
        /// Radial scale of a reference basket so that its widest section, with arms widened by
        /// armWidth (clamped to 0.5–2.5), passes through the cutout. The authored size (1) is
        /// never enlarged. The envelope is the one PlacementRules tests: 0.86·√(rim² + outer²)
        /// of the frame radius, sampled at the eight basket sections.
        /// </summary>
        public static double ReferenceBasketRadialScale(string style, float frameDiameterCentimeter, float cutoutDiameterCentimeter, float armWidth)
        {
            double spoke = Math.Max(.5, Math.Min(2.5, armWidth)), envelope = 0;
            for (int i = 0; i <= 8; i++)
            {
                double q = i / 8.0;
                double outer = (style == "cast-rib-covered" ? .21 * (1 - q) + .11 * q + .045 * Math.Sin(Math.PI * q) : .155 * (1 - q) + .10 * q) * spoke;
                double rim = .91 - .44 * Math.Pow(q, 1.8) + .1;
                envelope = Math.Max(envelope, .86 * Math.Sqrt(rim * rim + outer * outer));
            }
            return Math.Min(1.0, cutoutDiameterCentimeter / (double)frameDiameterCentimeter / envelope);
        }
    }
}
