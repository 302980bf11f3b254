/*
 * Holds one candidate set of network weights and biases for N1 inputs, N2 hidden units and N3
 * outputs, plus a Fitness score that the genetic search sorts on. The sized constructor draws
 * random weights and zeroes the biases. The copy constructor gives a child its own arrays, so
 * swapping genes in it leaves the source unchanged.
 */
using System;

namespace WineFermentationAITool.LibFiles
{
    public class Chromosome
    {
        /// <summary>
        /// Matrices are indexed [target, source], so W12 is N2 by N1 and W23 is N3 by N2.
        /// </summary>
        public double[,] W12, W23;
        public double[] HBias, OBias;
        public double Fitness;

        /// <summary>
        /// Leaves every array null; deserialization fills the fields, and GA uses it when a weights
        /// file has too few lines.
        /// </summary>
        public Chromosome()
        {
        }
        /// <summary>
        /// Copies values into new arrays of the same shapes; Fitness restarts at 0 instead of being
        /// copied.
        /// </summary>
        public Chromosome(Chromosome c)
        {
            W12 = new double[c.W12.GetLength(0), c.W12.GetLength(1)];
            W23 = new double[c.W23.GetLength(0), c.W23.GetLength(1)];
            HBias = new double[c.HBias.Length];
            OBias = new double[c.OBias.Length];
            Array.Copy(c.W12, W12, c.W12.Length);
            Array.Copy(c.W23, W23, c.W23.Length);
            Array.Copy(c.HBias, HBias, c.HBias.Length);
            Array.Copy(c.OBias, OBias, c.OBias.Length);

            Fitness = 0;
        }
        public Chromosome(int N1, int N2, int N3)
        {
            W12 = new double[N2, N1];
            W23 = new double[N3, N2];
            HBias = new double[N2];
            OBias = new double[N3];

            Fitness = 0;
            double Mean = 0;
            // The standard deviation is sqrt(2/(fan-in+1)); with 8 inputs this gives sqrt(2/9) ≈
            // 0.471.
            double StdDev = Math.Sqrt(2.0 / (N1 + 1.0));

            for (int m = 0; m < N2; m++)
            {
                for (int n = 0; n < N1; n++)
                {
                    W12[m, n] = MathUtils.GetRandGaussianVal(Mean, StdDev);
                }
                // Only weights are random; biases start at zero.
                HBias[m] = 0;
            }

            // The output layer uses fan-in N2: with N2 = 10 the spread is sqrt(2/11) ≈ 0.426.
            StdDev = Math.Sqrt(2.0 / (N2 + 1.0));
            for (int m = 0; m < N3; m++)
            {
                for (int n = 0; n < N2; n++)
                {
                    W23[m, n] = MathUtils.GetRandGaussianVal(Mean, StdDev);
                }
                OBias[m] = 0;
            }
        }
    }
}
