/*
 * Trains the weights and biases of a three-layer network with a steady-state genetic algorithm,
 * where each Chromosome holds one candidate's weight matrices and bias vectors. GAOptimization
 * creates and scores a random population. Each generation it then picks two parents, swaps genes
 * between copies of them, mutates the resulting offspring, and lets each offspring replace the
 * worst member if it scores lower. Scoring loads a chromosome into one shared NeuralNetwork
 * through SetWeights and takes the value returned by Backpropagation as fitness; lower fitness
 * counts as better. Parents and offspring are kept in fields, so the per-generation steps must run
 * in the order GAOptimization calls them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NN_GA
{
    /// <summary>
    /// Matrices are indexed [neuron in this layer, neuron in previous layer], so W12 is N2 by N1
    /// and W23 is N3 by N2.
    /// </summary>
    public class Chromosome
    {
        public double[,] W12, W23;
        public double[] HBias, OBias;
        public double Fitness;

        /// <summary>
        /// Array.Copy on a two-dimensional array copies every element in row-major order, so the
        /// new arrays are filled independently of the source. Fitness is not carried over;
        /// offspring built from such copies are evaluated again before any comparison.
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
            W12 = new double[N2, N1]; W23 = new double[N3, N2];
            HBias = new double[N2]; OBias = new double[N3];
            Fitness = 0;

            // Gaussian spread is sqrt(2/(fan-in+1)); with N1 = 4 that is sqrt(0.4), about 0.63.
            double mean = 0, stdDev = Math.Sqrt(2.0 / (N1 + 1));
            for (int i = 0; i < N2; i++)
            {
                for (int j = 0; j < N1; j++)
                    W12[i, j] = MathUtils.GetRandGaussianVal(mean, stdDev);

                
                // Biases start at zero; only the weights are drawn at random.
                HBias[i] = 0;
            }

            // The output layer uses N2 as its fan-in, e.g. N2 = 9 gives sqrt(0.2), about 0.45.
            stdDev = Math.Sqrt(2.0 / (N2 + 1));
            for (int i = 0; i < N3; i++)
            {
                for (int j = 0; j < N2; j++)
                    W23[i, j] = MathUtils.GetRandGaussianVal(mean, stdDev);

                
                OBias[i] = 0;
            }
        }
    }

    public class GA
    {
        /// <summary>
        /// After EvaluateIndividuals the algorithm works on OrderedPopulation, kept sorted
        /// ascending by Fitness so First is the best member and Last the worst.
        /// </summary>
        List<Chromosome> Population, OrderedPopulation;
        NeuralNetwork GANeuralNetwork;
        /// <summary>
        /// Hand-off state between SelectParents, Crossover, Mutation and EvaluateOffsprings within
        /// one generation.
        /// </summary>
        Chromosome Parent1, Parent2, Offspring1, Offspring2;


        int PopulationSize, N1, N2, N3, MaxGenerations, MaxEpochsGA;
        /// <summary>
        /// Pcrossover0 is the per-gene chance of attempting a swap; Pmutation0 and Beta set the
        /// decaying mutation rate computed in Mutation.
        /// </summary>
        double Pmutation0, Pcrossover0, Beta;
        bool IsElitist;
        
        public GA(int populationSize, int maxEpochsGA, int maxGenerations, double pCrossover, double pMutation, double beta, bool isElitist, int N1, int N2, int N3, double learningRate, bool isSigmoidFunction, Boolean isType1, bool[] isTrainingSet, List<double[,]> dataSets)
        {
            PopulationSize = populationSize; this.N1 = N1; this.N2 = N2; this.N3 = N3;
            MaxGenerations = maxGenerations; MaxEpochsGA = maxEpochsGA;
            // One network is reused for every evaluation, and SetWeights overwrites its weights
            // before each run.
            GANeuralNetwork = new NeuralNetwork(isType1, N2 - N1, learningRate * 10, isSigmoidFunction, true, MaxEpochsGA, isTrainingSet, dataSets);
            Pmutation0 = pMutation; Pcrossover0 = pCrossover;
            Beta = beta; IsElitist = isElitist;
        }

        private void InitializePopulation()
        {
            Population = new List<Chromosome>();
            for (int i = 0; i < PopulationSize; i++)
                Population.Add(new Chromosome(N1, N2, N3));
        }

        /// <summary>
        /// Cast&lt;double&gt;() flattens a matrix in row-major order, so row i starts at flat index
        /// i times the row length. With N1 = 4, hidden neuron 2 receives flat elements 8 to 11.
        /// </summary>
        private void SetWeights(Chromosome Individual)
        {
            double[] w;
            for (int i = 0; i < N2; i++)
            {
                w = Individual.W12.Cast<double>().ToArray();
                Array.Copy(w, i * N1, GANeuralNetwork.HidLayer.Neurons[i].W, 0, N1);
                GANeuralNetwork.HidLayer.Neurons[i].Bias = Individual.HBias[i];
            }
            for (int i = 0; i < N3; i++)
            {
                w = Individual.W23.Cast<double>().ToArray();
                Array.Copy(w, i * N2, GANeuralNetwork.OutLayer.Neurons[i].W, 0, N2);
                GANeuralNetwork.OutLayer.Neurons[i].Bias = Individual.OBias[i];
            }
        }

        private void EvaluateIndividuals()
        {
            List<Chromosome> population = new List<Chromosome>();

            foreach(Chromosome individual in Population)
            {
                SetWeights(individual);
                // Fitness is whatever Backpropagation returns after training from this
                // chromosome's weights.
                individual.Fitness = GANeuralNetwork.Backpropagation();
                population.Add(individual);
            }
            OrderedPopulation = population.OrderBy(o => o.Fitness).ToList();

        }

        private void SelectParents()
        {

            // Elitist mode always pairs the two lowest-fitness members. The population needs at
            // least two members, or ElementAt(1) throws.
            if (IsElitist)
            {
                // Parents are copies, so the swaps made in Crossover leave population members
                // untouched.
                Parent1 = new Chromosome(OrderedPopulation.First());
                Parent2 = new Chromosome(OrderedPopulation.ElementAt(1));
                
            }
            else
            {
                // Sorting by random keys shuffles the population, and the first five form the
                // tournament. A population smaller than five is used whole.
                List<Chromosome> Tournament = OrderedPopulation.OrderBy(individual => MathUtils.Rand.Next()).Take(5).ToList();
                Tournament = Tournament.OrderBy(o => o.Fitness).ToList();
                Parent1 = new Chromosome(Tournament.First());
                Parent2 = new Chromosome(Tournament.ElementAt(1));
            }
        }

        private void Crossover()
        {
            bool Crossover;
            double prob;
            for (int i = 0; i < N2; i++)
            {
                for (int j = 0; j < N1; j++)
                {
                    prob = MathUtils.GetRandProbability();
                    // A swap happens only if this test passes and then a coin flip does, so each
                    // gene is exchanged with probability Pcrossover0 / 2. For example, 0.6 gives
                    // 0.3.
                    if (prob < Pcrossover0)
                    {
                        Crossover = Convert.ToBoolean(MathUtils.Rand.Next(2));
                        if (Crossover)
                            MathUtils.Swap(ref Parent1.W12[i,j], ref Parent2.W12[i,j]);
                    }
                }
                prob = MathUtils.GetRandProbability();
                if (prob < Pcrossover0)
                {
                    Crossover = Convert.ToBoolean(MathUtils.Rand.Next(2));
                    if (Crossover)
                        MathUtils.Swap(ref Parent1.HBias[i], ref Parent2.HBias[i]);
                }
            }
            for (int i = 0; i < N3; i++)
            {
                for (int j = 0; j < N2; j++)
                {
                    prob = MathUtils.GetRandProbability();
                    if (prob < Pcrossover0)
                    {
                        Crossover = Convert.ToBoolean(MathUtils.Rand.Next(2));
                        if (Crossover)
                            MathUtils.Swap(ref Parent1.W23[i, j], ref Parent2.W23[i, j]);
                    }
                }
                prob = MathUtils.GetRandProbability();
                if (prob < Pcrossover0)
                {
                    Crossover = Convert.ToBoolean(MathUtils.Rand.Next(2));
                    if (Crossover)
                        MathUtils.Swap(ref Parent1.OBias[i], ref Parent2.OBias[i]);
                }
            }

            Offspring1 = new Chromosome(Parent1);
            Offspring2 = new Chromosome(Parent2);
        }

        /// <summary>
        /// prevLayer 0 marks a bias, which is reset to zero. Any other gene is redrawn from the
        /// same Gaussian used at initialisation, with spread sqrt(2/(prevLayer+1)).
        /// </summary>
        private void MutateGene(ref double gene, double pMutation, int prevLayer)
        {
            double prob = MathUtils.GetRandProbability();
            if (prob < pMutation)
            {
                if (prevLayer == 0)
                    gene = 0;
                else
                    gene = MathUtils.GetRandGaussianVal(0, Math.Sqrt(2.0 / (1 + prevLayer)));
            }
        }

        private void Mutation(int generation)
        {
            // The rate is Pmutation0 · e^((1 − generation)·Beta). With Beta = 0.1 it is about
            // 1.105·Pmutation0 at generation 0 and 0.368·Pmutation0 at generation 11. A rate above
            // 1 mutates every gene.
            double pMutation = Pmutation0 * Math.Pow(Math.E, (1 - generation) * Beta);
            for (int i = 0; i < N2; i++)
            {
                for (int j = 0; j < N1; j++)
                {
                    MutateGene(ref Offspring1.W12[i, j], pMutation, N1);
                    MutateGene(ref Offspring2.W12[i, j], pMutation, N1);

                }

                MutateGene(ref Offspring1.HBias[i], pMutation, 0);
                MutateGene(ref Offspring2.HBias[i], pMutation, 0);
            }
            for (int i = 0; i < N3; i++)
            {
                for (int j = 0; j < N2; j++)
                {
                    MutateGene(ref Offspring1.W23[i,j], pMutation, N2);
                    MutateGene(ref Offspring2.W23[i,j], pMutation, N2);
                }
                MutateGene(ref Offspring1.OBias[i], pMutation, 0);
                MutateGene(ref Offspring2.OBias[i], pMutation, 0);
            }
        }

        private void EvaluateOffsprings()
        {
            SetWeights(Offspring1);
            Offspring1.Fitness = GANeuralNetwork.Backpropagation();
            SetWeights(Offspring2);
            Offspring2.Fitness = GANeuralNetwork.Backpropagation();

            // The list is scanned in ascending order, so a member with higher fitness exists only
            // if the offspring beats the worst one. A tie with the worst member is not inserted.
            foreach(Chromosome cromosoma in OrderedPopulation)
            {
                if(Offspring1.Fitness < cromosoma.Fitness)
                {
                    // The worst member is dropped before the offspring is added, so the population
                    // size stays constant; break ends the loop right after the list changes.
                    OrderedPopulation.Remove(OrderedPopulation.Last());
                    OrderedPopulation.Add(Offspring1);
                    break;
                }
            }

            // The list is re-sorted so that Last is again the worst member before the second
            // offspring is tested.
            OrderedPopulation = OrderedPopulation.OrderBy(o => o.Fitness).ToList();
            foreach (Chromosome cromosoma in OrderedPopulation)
            {
                if (Offspring2.Fitness < cromosoma.Fitness)
                {
                    OrderedPopulation.Remove(OrderedPopulation.Last());
                    OrderedPopulation.Add(Offspring2);
                    break;
                }
            }

            OrderedPopulation = OrderedPopulation.OrderBy(o => o.Fitness).ToList();
        }

        public Chromosome GAOptimization()
        {
            int generation = 0;
            InitializePopulation();
            EvaluateIndividuals();
            // With MaxGenerations at 0, the best member of the initial population is returned.
            while (generation < MaxGenerations)
            {
                SelectParents();
                Crossover();
                Mutation(generation);
                EvaluateOffsprings();
                generation++;
            }
            return OrderedPopulation.First();
        }
    }
}
