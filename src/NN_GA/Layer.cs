/*
 * Builds a layer as an array of Neuron objects. Each neuron is created either from the previous
 * layer's size and an input-layer flag, or from given weights and biases laid out like a
 * Chromosome's matrices.
 */
namespace NN_GA
{
    public class Layer
    {
        public int LayerSize;

        public Neuron[] Neurons; // Neuronas de la capa 

        public Layer(int CurrLayerSize, int PrevLayerSize,bool isInLayer = false) // Construtor de la capa
        {
            LayerSize = CurrLayerSize;

            Neurons = new Neuron[LayerSize];
            
            for (int i = 0; i < Neurons.Length; i++)
                Neurons[i] = new Neuron(PrevLayerSize,isInLayer);
        }
        public Layer(int CurrLayerSize, int PrevLayerSize, double[,] Wga, double[] BiasGa)
        {
            LayerSize = CurrLayerSize;

            Neurons = new Neuron[LayerSize];
            double[] w = new double[PrevLayerSize];
            // Row i of Wga is copied into w and passed, together with BiasGa[i], to neuron i. Wga
            // needs at least CurrLayerSize rows and PrevLayerSize columns.
            for (int i = 0; i < Neurons.Length; i++)
            {
                for (int j = 0; j < PrevLayerSize; j++)
                    w[j] = Wga[i, j];
                Neurons[i] = new Neuron(PrevLayerSize, w, BiasGa[i]);
            }

        }
        public Neuron Neuron
        {
            get
            {
                return null;
            }
            set { }
        }
    }

}
