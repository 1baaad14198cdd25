using System;

namespace TALTALOR.Common.CoordinateTransfer
{
    public static class CoordTransfer
    {
        public enum MeasureUnit
        {
            Millimeter,
            Micrometer,
        }

        /// <summary>
        /// The Rz offset of the wafer to the chuck, in radian.
        /// </summary>
        public static double OffsetRz_WafertoChuck { get; private set; }

        public static void SetOffsetRz_WafertoChuck(MeasureUnit unit, double offsetRzRadian)
        {
            OffsetRz_WafertoChuck = offsetRzRadian;
        }
    }

    public static class MathLib
    {
        /// <summary>
        /// The opposite of the angle, in radian.
        /// </summary>
        public static double AngleOppositeToRadian(double degree)
        {
            return -degree * Math.PI / 180;
        }
    }
}
