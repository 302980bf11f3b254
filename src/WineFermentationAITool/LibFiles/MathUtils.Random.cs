using MathNet.Numerics.Distributions;
using System;

namespace WineFermentationAITool.LibFiles
{
    public static partial class MathUtils
    {
        public static Random Rand = new Random();

        public static double GetRandGaussianVal(double mean, double stdDev)
        {
            Normal r = new Normal(mean, stdDev);
            return r.Sample();
        }

        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            T temp;
            temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        public static double GetRandProbability()
        {
            return Rand.NextDouble() * 1.0;
        }

        /// <summary>
        /// Linear rescale from [oldMin, oldMax] to [newMin, newMax]; oldMax must differ from
        /// oldMin. For example, 0.5 in [0, 1] maps to 113 in [0, 226].
        /// </summary>
        public static double NormalizeData(double val, double oldMin, double oldMax, double newMin, double newMax)
        {
            return newMin + (val - oldMin) * (newMax - newMin) / (oldMax - oldMin);
        }
    }
}
