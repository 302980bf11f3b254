/*
 * Searches for starting weights for the network with a steady-state genetic algorithm in which
 * lower Fitness is better, since every list is sorted ascending and the first entry is returned.
 * The constructor builds or loads the population, then builds one shared NeuralNetwork.
 * GAOptimization scores each member by loading its weights and running MaxEpochsGA backpropagation
 * passes. In each generation it picks two parents, swaps genes between copies of them, mutates the
 * children, scores them, and lets each child replace the worst member if it has a lower error. The
 * parent and offspring fields carry state between these steps, so the steps must run in that
 * order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WineFermentationAITool.LibFiles
{
    public class GA
    {
        private int PopulationSize;
        /// <summary>
        /// N1 and N3 are fixed here, while N2 is public and a loaded weights file can overwrite it.
        /// </summary>
        private int N1, N3;
        private int MaxGenerations;
        private int MaxEpochsGA;
        private double Pmutation0;
        private double Pcrossover0;
        private double Beta;
        private bool IsElitist;
        private List<Chromosome> Population;
        /// <summary>
        /// After EvaluateIndividuals, this sorted list is the working population; Population keeps
        /// the starting set and is not updated.
        /// </summary>
        private List<Chromosome> OrderedPopulation;

        NeuralNetwork GANeuralNetwork;
        /// <summary>
        /// Receives each scored member in the order the tasks finish, and is the source of
        /// OrderedPopulation.
        /// </summary>
        private List<Chromosome> IndividualsFitness;

        private Chromosome Parent1, Parent2, Offspring1, Offspring2;

        public bool IsType1;
        public bool IsSigmoid;
        public double LearningRate;
        public int N2;

        /// <summary>
        /// The population is built before the network because loading a file can overwrite IsType1,
        /// N2, IsSigmoid and PopulationSize, and the network is then built from those values.
        /// </summary>
        public GA(int populationSize, int maxEpochsGA, int maxGenerations, double pCrossover, double pMutation, double beta,
            bool isElitist, int N1, int N2, int N3, double learningRate, bool isSigmoidFunction, bool isType1, bool[] isTrainingSet, List<double[,]> dataSets, string weightsAction, string wFileName)
        {
            PopulationSize = populationSize;
            this.N1 = N1;
            this.N2 = N2;
            this.N3 = N3;
            MaxGenerations = maxGenerations;
            MaxEpochsGA = maxEpochsGA;
            Pmutation0 = pMutation;
            Pcrossover0 = pCrossover;
            Beta = beta;
            IsElitist = isElitist;
            IsType1 = isType1;
            IsSigmoid = isSigmoidFunction;


            IndividualsFitness = new List<Chromosome>();

            InitializePopulation(weightsAction, wFileName);
            GANeuralNetwork = new NeuralNetwork(IsType1, this.N2 - this.N1, learningRate*10, IsSigmoid, Constants.XAVIER, MaxEpochsGA, isTrainingSet, dataSets);
        }

        /// <summary>
        /// The file holds four name:value header lines followed by one JSON chromosome per line;
        /// SAVE writes this format and LOAD reads it back. N1 and N3 are not stored, so they come
        /// from the caller.
        /// </summary>
        private void InitializePopulation(string weightsAction, string wFileName)
        {
            Population = new List<Chromosome>();
            if (weightsAction == Constants.LOAD)
            {
                using (StreamReader saveFile = new StreamReader(wFileName))
                {
                    // Split(':')[1] takes the text after the first colon; a header line with no
                    // colon throws.
                    IsType1 = Convert.ToBoolean(saveFile.ReadLine().Split(':')[1]);
                    N2 = Convert.ToInt32(saveFile.ReadLine().Split(':')[1]);
                    IsSigmoid = Convert.ToBoolean(saveFile.ReadLine().Split(':')[1]);
                    PopulationSize = Convert.ToInt32(saveFile.ReadLine().Split(':')[1]);
                    for (int i = 0; i < PopulationSize; i++)
                    {
                        var chromosomeString = saveFile.ReadLine();
                        // ReadLine returns null past the end of the file, which gives an empty
                        // chromosome with null arrays.
                        Chromosome chromosome = chromosomeString == null ? new Chromosome() : Newtonsoft.Json.JsonConvert.DeserializeObject<Chromosome>(chromosomeString);
                        Population.Add(chromosome);
                    }
                }
            }
            else
                for (int i = 0; i < PopulationSize; i++)
                {
                    Chromosome chromosome = new Chromosome(N1, N2, N3);
                    Population.Add(chromosome);
                }
            // Saving runs after the population exists, so the file records the starting weights
            // used in this run.
            if(weightsAction == Constants.SAVE)
            {
                using (StreamWriter saveFile = new StreamWriter(wFileName))
                {
                    saveFile.WriteLine("IsType1:" + Convert.ToString(IsType1));
                    saveFile.WriteLine("N2:" + Convert.ToString(N2));
                    saveFile.WriteLine("IsSigmoid:" + Convert.ToString(IsSigmoid));
                    saveFile.WriteLine("PopulationSize:" + Convert.ToString(PopulationSize));
                    foreach (Chromosome chromosome in Population)
                    {
                        string chromosomeString = Newtonsoft.Json.JsonConvert.SerializeObject(chromosome);
                        saveFile.WriteLine(chromosomeString);
                    }
                }
            }
        }

        /// <summary>
        /// Cast flattens W12 in row-major order, so row n sits at flat n*N1 onward: with N1 = 8,
        /// hidden neuron 2 takes elements 16 to 23. W23 maps onto the output neurons the same way.
        /// </summary>
        private void SetWeights(Chromosome Individual)
        {
            double[] array;
            for (int n = 0; n < N2; n++)
            {
                array = Individual.W12.Cast<double>().ToArray();
                Array.Copy(array, n * N1, GANeuralNetwork.HidLayer.Neurons[n].W, 0, N1);
                GANeuralNetwork.HidLayer.Neurons[n].Bias = Individual.HBias[n];
            }

            for (int m = 0; m < N3; m++)
            {
                array = Individual.W23.Cast<double>().ToArray();
                Array.Copy(array, m * N2, GANeuralNetwork.OutLayer.Neurons[m].W, 0, N2);
                GANeuralNetwork.OutLayer.Neurons[m].Bias = Individual.OBias[m];
            }
        }

        /// <summary>
        /// Only the value returned by the last pass is kept as Fitness; with zero epochs, Fitness
        /// keeps its old value. Nothing copies the trained weights back, so the chromosome keeps
        /// its starting genes.
        /// </summary>
        public void getIndividualsFitness(Chromosome Individual)
        {
            // Every individual shares the one GANeuralNetwork, so parallel calls take turns on it
            // and on IndividualsFitness.
            lock (GANeuralNetwork)
            {
                SetWeights(Individual);
                int j = 0;
                // The post-increment gives exactly MaxEpochsGA passes: with 3, j is compared at 0,
                // 1 and 2.
                while (j++ < MaxEpochsGA)
                {
                    Individual.Fitness = GANeuralNetwork.Backpropagation();
                }

                IndividualsFitness.Add(Individual);
            }
        }

        /// <summary>
        /// Starts one task per member and waits for all of them, because the sort below reads the
        /// list that the tasks fill.
        /// </summary>
        private void EvaluateIndividuals()
        {
            int i = 0;
            List<System.Threading.Tasks.Task> tasks = new List<System.Threading.Tasks.Task>();
            foreach (Chromosome Individual in Population)
            {
                if (i == Constants.MAX_NUM_OF_THREADS)
                {

                    Task.WaitAll(tasks.ToArray());
                    tasks.Clear();
                    i = 0;
                }

                tasks.Add(Task.Factory.StartNew(() =>
                {
                    getIndividualsFitness(Individual);
                }));

            }

            Task.WaitAll(tasks.ToArray());
            tasks.Clear();

            // The ordered list is built from IndividualsFitness, which the tasks fill in turn.
            OrderedPopulation = IndividualsFitness.OrderBy(o => o.Fitness).ToList();
        }

        private void SelectParents()
        {
            // The elitist branch takes the two members with the lowest error; at least two members
            // are needed, or ElementAt(1) throws.
            if (IsElitist)
            {
                // Parents are copies, so crossover swaps never change population members.
                Parent1 = new Chromosome(OrderedPopulation.First());
                Parent2 = new Chromosome(OrderedPopulation.ElementAt(1));
            }
            else
            {
                // Tournament selection: five random members of the population as it has evolved,
                // and the best two of them.
                List<Chromosome> Tournament = OrderedPopulation.OrderBy(individual => MathUtils.Rand.Next()).Take(5).ToList();
                Tournament = Tournament.OrderBy(o => o.Fitness).ToList();
                Parent1 = new Chromosome(Tournament.First());
                Parent2 = new Chromosome(Tournament.ElementAt(1));
            }
        }

        /// <summary>
        /// Uniform crossover: each weight and bias is picked with probability Pcrossover0, then
        /// Rand.Next(2) flips a coin, so a gene swaps with probability Pcrossover0 / 2 (0.8 gives
        /// 0.4).
        /// </summary>
        private void Crossover()
        {
            bool Flag;
            double pRand;
            for (int m = 0; m < N2; m++)
            {
                for (int n = 0; n < N1; n++)
                {
                    pRand = MathUtils.GetRandProbability();
                    if (pRand < Pcrossover0)
                    {
                        Flag = Convert.ToBoolean(MathUtils.Rand.Next(2));
                        if (Flag)
                            MathUtils.Swap(ref Parent1.W12[m, n], ref Parent2.W12[m, n]);
                    }
                }

                pRand = MathUtils.GetRandProbability();
                if (pRand < Pcrossover0)
                {
                    Flag = Convert.ToBoolean(MathUtils.Rand.Next(2));
                    if (Flag)
                        MathUtils.Swap(ref Parent1.HBias[m], ref Parent2.HBias[m]);
                }
            }

            for (int m = 0; m < N3; m++)
            {
                for (int n = 0; n < N2; n++)
                {
                    pRand = MathUtils.GetRandProbability();
                    if (pRand < Pcrossover0)
                    {
                        Flag = Convert.ToBoolean(MathUtils.Rand.Next(2));
                        if (Flag)
                            MathUtils.Swap(ref Parent1.W23[m, n], ref Parent2.W23[m, n]);
                    }
                }

                pRand = MathUtils.GetRandProbability();
                if (pRand < Pcrossover0)
                {
                    Flag = Convert.ToBoolean(MathUtils.Rand.Next(2));
                    if (Flag)
                        MathUtils.Swap(ref Parent1.OBias[m], ref Parent2.OBias[m]);
                }
            }


            // The offspring copy the swapped parents, and their Fitness starts at 0.
            Offspring1 = new Chromosome(Parent1);
            Offspring2 = new Chromosome(Parent2);

        }

        /// <summary>
        /// A prevLayer of 0 marks a bias, which resets to 0; a weight is redrawn with the same
        /// fan-in spread that Chromosome uses.
        /// </summary>
        private void MutateGene(ref double gene, double pMutation, int prevLayer)
        {
            double pRand = MathUtils.GetRandProbability();
            if (pRand < pMutation)
            {
                if (prevLayer == 0)
                    gene = 0;
                else
                    gene = MathUtils.GetRandGaussianVal(0, Math.Sqrt(2.0 / (prevLayer + 1.0)));
            }

        }

        private void Mutation(int generation)
        {
            // The rate decays with each generation: with P0 = 0.1 and Beta = 0.5, generation 0
            // gives about 0.165, generation 1 gives 0.1 and generation 3 gives about 0.037.
            double pMutation = Pmutation0 * Math.Exp((1 - generation) * Beta);

            for (int m = 0; m < N2; m++)
            {
                for (int n = 0; n < N1; n++)
                {
                    MutateGene(ref Offspring1.W12[m, n], pMutation, N1);
                    MutateGene(ref Offspring2.W12[m, n], pMutation, N1);
                }
                MutateGene(ref Offspring1.HBias[m], pMutation, 0);
                MutateGene(ref Offspring2.HBias[m], pMutation, 0);
            }

            for (int m = 0; m < N3; m++)
            {
                for (int n = 0; n < N2; n++)
                {
                    MutateGene(ref Offspring1.W23[m, n], pMutation, N2);
                    MutateGene(ref Offspring2.W23[m, n], pMutation, N2);
                }
                MutateGene(ref Offspring1.OBias[m], pMutation, 0);
                MutateGene(ref Offspring2.OBias[m], pMutation, 0);
            }
        }

        private void EvaluateOffsprings()
        {
            // Each offspring trains from its own weights, one after the other.
            SetWeights(Offspring1);

            // Starting at MaxValue means that with zero epochs neither child can beat any member.
            Offspring1.Fitness = double.MaxValue;
            Offspring2.Fitness = double.MaxValue;
            int j = 0;

            while (j++ < MaxEpochsGA)
            {
                Offspring1.Fitness = GANeuralNetwork.Backpropagation();
            }

            SetWeights(Offspring2);
            j = 0;
            while (j++ < MaxEpochsGA)
            {
                Offspring2.Fitness = GANeuralNetwork.Backpropagation();
            }

            // In an ascending list some member has a higher error exactly when the child beats the
            // last one, which is then replaced, so the size stays the same. The break must follow
            // the change at once, because continuing a foreach over a modified list throws.
            foreach (Chromosome c in OrderedPopulation)
            {
                if (Offspring1.Fitness < c.Fitness)
                {
                    OrderedPopulation.Remove(OrderedPopulation.Last());
                    OrderedPopulation.Add(Offspring1);
                    break;
                }
            }
            // Re-sorting puts the worst member last again before Offspring2 is checked, and keeps
            // the order that SelectParents relies on.
            OrderedPopulation = OrderedPopulation.OrderBy(o => o.Fitness).ToList();
            foreach (Chromosome c in OrderedPopulation)
            {
                if (Offspring2.Fitness < c.Fitness)
                {
                    OrderedPopulation.Remove(OrderedPopulation.Last());
                    OrderedPopulation.Add(Offspring2);
                    break;
                }
            }
            OrderedPopulation = OrderedPopulation.OrderBy(o => o.Fitness).ToList();
        }

        /// <summary>
        /// Scores the population once, then each generation replaces at most two members; with
        /// MaxGenerations 0 it returns the best initial member.
        /// </summary>
        public Chromosome GAOptimization()
        {
            int generation = 0;
            EvaluateIndividuals();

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
