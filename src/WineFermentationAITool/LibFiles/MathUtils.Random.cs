/*
 * Draws uniform values in [0, 1) from one shared Random, and Gaussian values by building a MathNet
 * Normal distribution per call and sampling it once.
 */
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

        public static double GetRandProbability()
        {
            return Rand.NextDouble();
        }
    }
}
