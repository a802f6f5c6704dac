/*
 * Works out which of four optional triangular corner inserts stay in the cabinet, and how much
 * volume the remaining ones fill. ActiveMask starts from the selected bits. When a shared slot
 * port reaches past the front wall, it builds the port's channels and walls as polygons in the
 * horizontal x–z plane. It then clears each corner whose triangle overlaps one of those polygons.
 * Slots on another face, or laid horizontally, go through RotatedMask, which tests bounding boxes
 * instead. Count and VolumeLiter read the resulting mask.
 */
using System.Collections.Generic;
using SubwooferPhysics.Contracts;
using UnityEngine;

namespace SubwooferPhysics.UnityDemo
{
    public static class CornerLayout
    {
        public static int ActiveMask(EnclosureInputData e, double portLength)
        {
            if (!e.CornerInserts) return 0;
            // Only bits 0–3 count. Per Triangle, even bits are left corners, odd bits are right
            // corners, and bits 2 and 3 are rear corners.
            int mask = e.CornerSelectionMask & 15;
            // The port length is in meters and the thickness in cm, hence the /100. A port no
            // deeper than the front wall keeps the full selection.
            if (!e.UsesSharedSlot || portLength <= e.FrontThicknessCentimeter / 100d) return mask;
            if (e.SlotMountFace != "Front" || e.HorizontalSlot) return RotatedMask(e, portLength, mask);
            List<List<SlotPoint>> blocks = new List<List<SlotPoint>>();
            foreach (List<SlotPoint> channel in SharedSlotGeometry.Channels(e, portLength, true))
            {
                // In center layout, a channel running past the bend is tested as one polygon;
                // otherwise it is cut into quads.
                if (e.SlotLayout == "center" && portLength > SharedSlotGeometry.BendZ(e)) blocks.Add(channel);
                else AddStripQuads(blocks, channel);
            }
            foreach (List<SlotPoint> wall in SharedSlotGeometry.Walls(e, portLength)) AddStripQuads(blocks, wall);
            // A corner's bit is cleared at the first block it overlaps, and the break moves on to
            // the next bit.
            for (int i = 0; i < 4; i++)
                if ((mask & (1 << i)) != 0)
                    foreach (List<SlotPoint> block in blocks)
                        if (Overlap(Triangle(e, i), block)) { mask &= ~(1 << i); break; }
            return mask;
        }

        private static int RotatedMask(EnclosureInputData e, double length, int mask)
        {
            MountFrame frame = MountFrame.ForSlot(e);
            EnclosureInputData view = e.PortView(e.SlotMountFace, length);
            List<List<SlotPoint>> strips = SharedSlotGeometry.Channels(view, length, true);
            strips.AddRange(SharedSlotGeometry.Walls(view, length));
            foreach (List<SlotPoint> strip in strips)
            {
                // Each strip becomes an axis-aligned box spanning its points at both the bottom
                // and the top of the interior, mapped through the slot's mount frame.
                double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
                foreach (SlotPoint p in strip)
                    foreach (double y in new[] { -view.InternalHeightCentimeter / 200d, view.InternalHeightCentimeter / 200d })
                    {
                        SpatialPoint q = frame.Point(p.X, y, p.Z);
                        minX = System.Math.Min(minX, q.X);
                        maxX = System.Math.Max(maxX, q.X);
                        minZ = System.Math.Min(minZ, q.Z + e.ExternalDepthCentimeter / 200d);
                        maxZ = System.Math.Max(maxZ, q.Z + e.ExternalDepthCentimeter / 200d);
                    }
                List<SlotPoint> block = new List<SlotPoint> { new SlotPoint(minX, minZ), new SlotPoint(maxX, minZ), new SlotPoint(maxX, maxZ), new SlotPoint(minX, maxZ) };
                for (int i = 0; i < 4; i++) if ((mask & (1 << i)) != 0 && Overlap(Triangle(e, i), block)) mask &= ~(1 << i);
            }
            return mask;
        }

        public static int Count(int mask) { int n = 0; for (int i = 0; i < 4; i++) if ((mask & (1 << i)) != 0) n++; return n; }
        /// <summary>
        /// Each active corner is a right triangle with both legs equal to the corner size, so its
        /// volume is ½·s²·height in cm³, divided by 1000 for liters. Two 10 cm corners in a 40 cm
        /// high interior give 4 L.
        /// </summary>
        public static float VolumeLiter(EnclosureInputData e, double length)
        { return Count(ActiveMask(e, length)) * .5f * e.CornerSizeCentimeter * e.CornerSizeCentimeter * e.InternalHeightCentimeter / 1000; }

        private static List<SlotPoint> Triangle(EnclosureInputData e, int i)
        {
            // Coordinates are in meters, with the right angle at the inner wall corner and legs of
            // length s running inward. For i = 1, a 50 cm wide cabinet, 2 cm walls, a 2 cm front
            // and size 10, the points are (0.23, 0.02), (0.13, 0.02) and (0.23, 0.12).
            int side = i % 2 == 0 ? -1 : 1;
            bool rear = i >= 2;
            double x = side * (e.ExternalWidthCentimeter / 2 - e.WallThicknessCentimeter) / 100d;
            double z = (rear ? e.ExternalDepthCentimeter - e.WallThicknessCentimeter : e.FrontThicknessCentimeter) / 100d;
            double s = e.CornerSizeCentimeter / 100d;
            return new List<SlotPoint> { new SlotPoint(x, z), new SlotPoint(x - side * s, z), new SlotPoint(x, z + (rear ? -s : s)) };
        }

        private static void AddStripQuads(List<List<SlotPoint>> list, List<SlotPoint> strip)
        {
            // Pairs point i with its mirror from the end to build quads across the strip; six
            // points give two quads, and fewer than four give none.
            for (int i = 0; i < strip.Count / 2 - 1; i++)
                list.Add(new List<SlotPoint> { strip[i], strip[i + 1], strip[strip.Count - 2 - i], strip[strip.Count - 1 - i] });
        }

        private static bool Overlap(List<SlotPoint> a, List<SlotPoint> b)
        {
            // Separating-axis test: every edge of both shapes supplies an axis, and zero-length
            // edges are skipped. Projections that overlap by no more than 1e-6 prove separation,
            // so shapes that only touch count as not overlapping.
            foreach (List<SlotPoint> normals in new[] { a, b })
            for (int i = 0; i < normals.Count; i++)
            {
                SlotPoint p = normals[i], q = normals[(i + 1) % normals.Count];
                double nx = q.Z - p.Z, nz = p.X - q.X, n = System.Math.Sqrt(nx * nx + nz * nz);
                if (n < 1e-10) continue;
                nx /= n;
                nz /= n;
                double aMin=double.MaxValue,aMax=double.MinValue,bMin=double.MaxValue,bMax=double.MinValue;
                foreach (SlotPoint v in a) { double d=v.X*nx+v.Z*nz; aMin=System.Math.Min(aMin,d);aMax=System.Math.Max(aMax,d); }
                foreach (SlotPoint v in b) { double d=v.X*nx+v.Z*nz; bMin=System.Math.Min(bMin,d);bMax=System.Math.Max(bMax,d); }
                if (aMax <= bMin + 1e-6 || bMax <= aMin + 1e-6) return false;
            }
            return true;
        }
    }
}
