/*
 * Holds one neuron's incoming weights, bias and last output, starting either from random weights
 * or from values a genetic search supplies.
 */
using System;
using System.Linq;

namespace NN_GA
{
    public class Neuron
    {
        public int NumOfWeights;

        public double Bias;
        public double Out;
        public double[] W;

        public Neuron(int numOfWeights, bool isInLayer = false)
        {
            NumOfWeights = numOfWeights;
            InitWeightsRandom(numOfWeights, isInLayer);
        }
        public Neuron(int numOfWeights, double[] Wga, double biasGa)
        {
            NumOfWeights = numOfWeights;
            InitWeightsGA(Wga, biasGa);
        }
        /// <summary>
        /// Copies the first NumOfWeights values of Wga. A shorter or null Wga is printed, not
        /// thrown, leaving the remaining weights at 0 and Bias unchanged.
        /// </summary>
        public void InitWeightsGA(double[] Wga, double biasGa)
        {
            try
            {
                W = new double[NumOfWeights];
                for(int i = 0; i < W.Length; i++)
                {
                    W[i] = Wga[i];
                }
                Bias = biasGa;
            }
            catch(Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        public void InitWeightsRandom(int numOfWeights, bool isInLayer)
        {
            try
            {
                double mean = 0;

                // With 4 weights the spread is √(2/5) ≈ 0.632. Bias is 0 in both branches.
                double stdDev = Math.Sqrt(2.0 / (numOfWeights + 1));

                W = new double[numOfWeights];

                if (isInLayer)
                {
                    // Input-layer weights are all 1.0. Forward never reads them.
                    W = Enumerable.Repeat(1.0, numOfWeights).ToArray();

                    Bias = 0;
                }
                else
                {
                    for(int i = 0; i < W.Length; i++)
                    {
                        W[i] = MathUtils.GetRandGaussianVal(mean, stdDev);
                    }
                    Bias = 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

        }
        
    }
}
