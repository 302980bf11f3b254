/*
 * Holds a layer's neurons, each built with one weight per neuron of the previous layer. One
 * constructor lets Neuron pick its own starting values, and the other copies one row of a weight
 * matrix and one bias into each neuron.
 */
namespace WineFermentationAITool.LibFiles
{
    public class Layer
    {
        public int LayerSize;
        public Neuron[] Neurons;

        public Layer(int CurrLayerSize, int PrevLayerSize, bool isInLayer = false)
        {
            LayerSize = CurrLayerSize;
            Neurons = new Neuron[LayerSize];
            for (int i = 0; i < Neurons.Length; i++)
            {
                Neurons[i] = new Neuron(PrevLayerSize, isInLayer);
            }
        }

        public Layer(int CurrLayerSize, int PrevLayerSize, double[,] Wga, double[] BiasGa)
        {
            LayerSize = CurrLayerSize;
            Neurons = new Neuron[LayerSize];

            // Wga needs CurrLayerSize rows and PrevLayerSize columns, and BiasGa needs
            // CurrLayerSize entries.
            double[] W = new double[PrevLayerSize];

            for (int i = 0; i < Neurons.Length; i++)
            {
                for (int j = 0; j < PrevLayerSize; j++)
                {
                    W[j] = Wga[i, j];
                }
                Neurons[i] = new Neuron(PrevLayerSize, W, BiasGa[i]);
            }
        }

        /// <summary>
        /// Always returns null and ignores any value set; the neurons are in Neurons.
        /// </summary>
        public Neuron Neuron { get => null; set { } }
    }
}
