/*
 * Holds shared random helpers, the size and data-range constants, and a Main that trains a
 * 4-input, 10-hidden-neuron sigmoid network at rate 0.5 on sheets one and three, then tests it on
 * sheet two.
 */
using System;

namespace NN_GA
{
    public static class MathUtils
    {
        public static Random Rand = new Random();
        public static double GetRandGaussianVal(double mean, double stdDev)
        {
            // Each call builds a new MathNet Normal, which draws from its own random source, not
            // Rand.
            var normal = new MathNet.Numerics.Distributions.Normal(mean, stdDev);

            return normal.Sample();
        }
        public static void Swap<T>(ref T lhs, ref T rhs)
        {
            T temp = lhs;
            lhs = rhs;
            rhs = temp;
        }

        public static double GetRandProbability()
        {
            return Rand.NextDouble();
        }

    }

    public static class Constants
    {
        public const int cInLayer = 4;
        public const int cOutLayer = 2;
        public const int cMaxIterations = 2000000;
        public const int cError = -1;
        /// <summary>
        /// The raw data range that Predict and TestNetwork map to and from the activation range.
        /// </summary>
        public const double cMaxDataValue = 226;
        public const double cMinDataValue = 0;

        public const int cNumOfDataSets = 4;
    }

    public class Program
    {
        static void Main(string[] args)
        {
            string Path = @"N1+6_Set1vsSet2_0,6_Sigmoid.xlsx";

            // A fourth sheet in the workbook gets no flag and stays out of both sets.
            bool[] isTrainingSet = new bool[] { true, false, true};

            NeuralNetwork network = new NeuralNetwork(true, 6, 5, true, true, 200000, isTrainingSet);
            // The workbook named by the first argument holds the tables, already scaled to 0..1.
            network.ReadDataFile(args[0]);

            network.Backpropagation();
            // Writes the results sheet to Path, relative to the working directory.
            network.TestNetwork(Path);
        }
    }
}
