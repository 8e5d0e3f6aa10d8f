/*
 * Computes a value at a given time between (time0, val0) and (time1, val1) along a numbered curve.
 * Curve 5 is a straight line. Curves 1–4 blend an exponential term 1 − 2^(−10·fraction) with a
 * linear term weighted by a per-curve constant K, and measure the fraction from the start. Curves
 * 6–9 use the same blend measured from the end, which mirrors the shape. The method returns null
 * for curve 0 and returns val0 when the two times are equal.
 */
using System;

namespace Brimerel.SiiXcalibur.InstrumentControl
{
    internal class MivotorCurveInterpolation
    {
        #region Static Constants

        public static readonly double DefaultCurve = 5;
        /// <summary>
        /// Indexed by curve number 0 to 9; entries 0 and 5 hold no constant (-1). Curve 5 is
        /// handled as linear before lookup, and curve 0 gives no value.
        /// </summary>
        private static readonly double[] s_Constants = { -1, 0, 0.25, 0.50, 0.75, -1, 0.75, 0.50, 0.25, 0 };
        /// <summary>
        /// 1.0009775171 × (1 − 2^−10) ≈ 1, so at fraction 1 the exponential term reaches its full
        /// share and the result lands on the far endpoint.
        /// </summary>
        private static readonly double s_Factor = 1.0009775171;
        private static readonly double s_Epsilon = 1e-12;

        #endregion
        #region Static Methods

        /// <summary>
        /// Only the endpoints are validated. A time outside [time0, time1] is not checked and
        /// extrapolates.
        /// </summary>
        public static double? Interpolate(double curve, double time0, double time1, double time,
            double val0, double val1)
        {
            if (double.IsInfinity(time0) || double.IsNaN(time0))
            {
                throw new ArgumentException("Value must be a valid number", nameof(time0));
            }

            if (double.IsInfinity(time1) || double.IsNaN(time1))
            {
                throw new ArgumentException("Value must be a valid number", nameof(time1));
            }

            if (double.IsInfinity(val0) || double.IsNaN(val0))
            {
                throw new ArgumentException("Value must be a valid number", nameof(val0));
            }

            if (double.IsInfinity(val1) || double.IsNaN(val1))
            {
                throw new ArgumentException("Value must be a valid number", nameof(val1));
            }

            if (time0 > time1)
            {
                throw new ArgumentException("time1 must be greater than time0");
            }

            // Equal times skip all curve work and fall through to val0, avoiding a division by
            // zero.
            if (time0 != time1)
            {
                // The cast truncates toward zero, so 5.7 becomes the linear curve 5 and −0.5
                // becomes curve 0, which yields null. Curves below 0 or above 9 after truncation
                // index past the table and throw IndexOutOfRangeException.
                var curveInt = (int) curve;
                if (EpsilonEquals(curveInt, DefaultCurve))
                {
                    // Example: time0 = 0, time1 = 10, time = 5, val0 = 20, val1 = 40 gives fPct
                    // 0.5 and a result of 30.
                    var fPct = (time - time0) / (time1 - time0);
                    return val0 + ((val1 - val0) * fPct);
                }

                var K = GetConstant(curveInt);
                // Reached with a negative K only for curve 0, because curve 5 has already
                // returned.
                if (K < 0)
                {
                    return null;
                }

                if (curveInt < DefaultCurve)
                {
                    var fPct = (time - time0) / (time1 - time0);
                    // Example: curve 1 (K = 0), val0 = 0, val1 = 100, fPct 0.5 gives 100 ×
                    // 1.0009775171 × (1 − 1/32) ≈ 96.97, so the value rises early.
                    return val0 + s_Factor * (1 - K) * (val1 - val0) * (1 - Math.Pow(2, -10 * fPct)) + K * (val1 - val0) * fPct;
                }

                if (curveInt > DefaultCurve)
                {
                    var fPct = (time1 - time) / (time1 - time0);
                    // Here fPct is 1 at time0 and 0 at time1. With curve 9 (K = 0) and the same
                    // points at the midpoint, the result is 100 − 96.97 ≈ 3.03, so the value rises
                    // late.
                    return val1 - s_Factor * (1 - K) * (val1 - val0) * (1 - Math.Pow(2, -10 * fPct)) - K * (val1 - val0) * fPct;
                }
            }

            // Reached only when time0 equals time1, because any other curve has already returned
            // above.
            return val0;
        }

        private static double GetConstant(int parameter)
        {
            return s_Constants[parameter];
        }

        /// <summary>
        /// Uses an absolute tolerance of 1e-12, regardless of magnitude.
        /// </summary>
        public static bool EpsilonEquals(double firstValue, double secondValue)
        {
            return (Math.Abs(firstValue - secondValue) <= s_Epsilon);
        }

        #endregion
    }
}
