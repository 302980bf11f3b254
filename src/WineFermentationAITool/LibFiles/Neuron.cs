/*
 * Holds one neuron's weights, bias and last output. Weights are either copied from given values or
 * initialized: all ones for input-layer neurons and uniform [0, 1) values otherwise, with bias 0
 * in both cases.
 */
using System;
using System.Linq;

namespace WineFermentationAITool.LibFiles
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
        /// Copies the first NumOfWeights entries of Wga. An exception, such as one caused by Wga
        /// being shorter, is written to the console instead of thrown, and the remaining weights
        /// stay at zero.
        /// </summary>
        public void InitWeightsGA(double[] Wga, double biasGa)
        {
            try
            {
                W = new double[NumOfWeights];

                for (int w = 0; w < W.Length; w++)
                {
                    W[w] = Wga[w];
                }

                Bias = biasGa;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Exceptions here are also caught and written to the console instead of reaching the
        /// constructor's caller.
        /// </summary>
        public void InitWeightsRandom(int numOfWeights, bool isInLayer)
        {
            try
            {
                var rnd = new Random();

                W = new double[numOfWeights];

                if (isInLayer)
                {
                    W = Enumerable.Repeat(1d, numOfWeights).ToArray();
                    Bias = 0;
                }
                else
                {
                    for (int w = 0; w < W.Length; w++)
                    {
                        W[w] = rnd.NextDouble();
                    }
                    Bias = 0;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }
    }
}
