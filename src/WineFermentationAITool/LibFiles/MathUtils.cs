/*
 * Small numeric helpers: a swap by reference, and linear rescaling between value ranges in both
 * directions.
 */
using System;

namespace WineFermentationAITool.LibFiles
{
    public static partial class MathUtils
    {
        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            T temp;
            temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        public static double NormalizeData(double val, double oldMin, double oldMax, double newMin, double newMax)
        {
            // Example: 113 mapped from 0..226 onto -1..1 gives 0; equal oldMin and oldMax divide
            // by zero.
            return newMin + (val - oldMin) * (newMax - newMin) / (oldMax - oldMin);
        }

        /// <summary>
        /// Unlike the other overload, the target range comes first and the source range is int.
        /// </summary>
        public static double NormalizeData(double Val, double nMin, double nMax, int min, int max)
        {

            return (((Val - min) * (nMax - nMin)) / (max - min)) + nMin;

        }
        /// <summary>
        /// Reverses the scaling: 0.5 mapped from 0..1 back to 0..226 gives 113.
        /// </summary>
        public static double DeNormalizeData(double normalizedVal, int outputMinimum, int outputMaximum, int min, int max)
        {

            return (((normalizedVal - outputMinimum) * (max - min)) / (outputMaximum - outputMinimum)) + min;


        }
    }
}
