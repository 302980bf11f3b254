/*
 * Searches for network weights with particle swarm optimization, where each particle's position is
 * a full set of weights and biases. The constructor creates the particles, either randomly or from
 * a weights file, optionally saves them, builds one shared network and scores every particle on
 * it. PSOOptimization then moves each particle once per iteration by its velocity, pulled toward
 * its personal best and the global best, and rescores it. Scores are training errors after
 * backpropagation, so lower is better, and GlobalBest holds a copy of the lowest-scored position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WineFermentationAITool.LibFiles
{
    public class PSO
    {
        private List<Particle> Particles;
        private int NumOfParticles;
        private double c1;
        private double c2;
        private double w;
        /// <summary>
        /// R1 and R2 are drawn once in the constructor and reused for every particle and every
        /// iteration.
        /// </summary>
        private double R1;
        private double R2;

        public int N2;
        private int N1; //Number of input neurons
        private int N3; //Number of output neurons
            
        private int NumOfIterations;
        private int MaxEpochsPSO;

        /// <summary>
        /// Starts with Fitness set to double.MaxValue, so the first scored particle replaces it.
        /// </summary>
        private Chromosome GlobalBest;
        private NeuralNetwork PSONeuralNetwork;
        /// <summary>
        /// Collects particles as they are scored; after each round it becomes the new Particles
        /// list, in the order scoring finished.
        /// </summary>
        private List<Particle> ParticlesFitness;

        public bool IsType1;
        public bool IsSigmoid;
        

        /// <summary>
        /// Copies a particle's position into the shared network. W12 is flattened row by row, so
        /// hidden neuron i takes N1 weights starting at element i * N1, and output neuron i takes
        /// N2 weights from W23 starting at i * N2.
        /// </summary>
        private void SetWeights(Particle Particle)
        {
            double[] weights;

            for (int i = 0; i < N2; i++)
            {
                weights = Particle.Position.W12.Cast<double>().ToArray();
                Array.Copy(weights, i * N1, PSONeuralNetwork.HidLayer.Neurons[i].W, 0, N1);
                PSONeuralNetwork.HidLayer.Neurons[i].Bias = Particle.Position.HBias[i];
            }

            for (int i = 0; i < N3; i++)
            {
                weights = Particle.Position.W23.Cast<double>().ToArray();
                Array.Copy(weights, i * N2, PSONeuralNetwork.OutLayer.Neurons[i].W, 0, N2);
                PSONeuralNetwork.OutLayer.Neurons[i].Bias = Particle.Position.OBias[i];
            }
        }

        /// <summary>
        /// Trains a copy of the particle's weights with backpropagation, and uses the last epoch's
        /// error as fitness, where lower is better. Called from parallel tasks that share one
        /// network and the best fields, so they take turns. The bests are copies of the position,
        /// with its fitness, so later moves leave them as they were.
        /// </summary>
        public void GetParticleFitness(Particle particle)
        {
            lock (PSONeuralNetwork)
            {
                SetWeights(particle);
                int i = 0;

                // Only the final epoch's error is kept. With MaxEpochsPSO of zero, no training
                // runs and Fitness keeps its previous value.
                while (i++ < MaxEpochsPSO)
                    particle.Fitness = PSONeuralNetwork.Backpropagation();

                if (particle.Fitness < particle.PersonalBest.Fitness)
                    particle.PersonalBest = new Chromosome(particle.Position) { Fitness = particle.Fitness };

                if (particle.Fitness < GlobalBest.Fitness)
                    GlobalBest = new Chromosome(particle.Position) { Fitness = particle.Fitness };

                ParticlesFitness.Add(particle);
            }
        }

        /// <summary>
        /// Sets up the swarm and scores it once, so every particle has a fitness and the bests are
        /// set before PSOOptimization runs. With LOAD, the file's network type, hidden size,
        /// activation and particle count replace the arguments.
        /// </summary>
        public PSO(int numOfParticles, double c1, double c2, double w, int numOfIterations, int maxEpochsPSO,
            int N1, int N2, int N3, double learningRate, bool isSigmoidFunction, bool isType1, bool[] isTrainingSet,
            List<double[,]> dataSets, string weightsAction, string wFileName)
        {
            Random r = new Random();
            NumOfParticles = numOfParticles;
            Particles = new List<Particle>();
            this.c1 = c1;
            this.c2 = c2;
            this.w = w;
            R1 = r.NextDouble();
            R2 = r.NextDouble();
            NumOfIterations = numOfIterations;
            MaxEpochsPSO = maxEpochsPSO;
            this.N1 = N1;
            this.N2 = N2;
            this.N3 = N3;
            ParticlesFitness = new List<Particle>();
            IsType1 = isType1;
            IsSigmoid = isSigmoidFunction;
            GlobalBest = new Chromosome {
                Fitness = double.MaxValue
            };

            // The file starts with four Name:value lines (type, hidden size, activation and
            // count), each read from the text after the first colon. One JSON position per line
            // follows.
            if (weightsAction == Constants.LOAD)
            {
                using (var sr = new StreamReader(wFileName))
                {
                    IsType1 = Convert.ToBoolean(sr.ReadLine().Split(':')[1]);
                    this.N2 = Convert.ToInt32(sr.ReadLine().Split(':')[1]);
                    IsSigmoid = Convert.ToBoolean(sr.ReadLine().Split(':')[1]);
                    NumOfParticles = Convert.ToInt32(sr.ReadLine().Split(':')[1]);

                    for (int i = 0; i < NumOfParticles; i++)
                    {
                        var s = sr.ReadLine();
                        // A line missing at the end of the file gives a default Chromosome instead
                        // of an exception.
                        var chromosome = s == null ? new Chromosome() : JsonConvert.DeserializeObject<Chromosome>(s);
                        // The particle takes the hidden size loaded from the file.
                        Particle p = new Particle(N1, this.N2, N3);
                        p.Position = new Chromosome(chromosome);
                        Particles.Add(p);
                    }
                }
            }
            else
            {
                for (int i = 0; i < NumOfParticles; i++)
                {
                    Particle p = new Particle(N1, N2, N3);
                    Particles.Add(p);
                }
            }

            // SAVE writes the newly created positions, before any scoring or movement, in the same
            // format that LOAD reads.
            if (weightsAction == Constants.SAVE)
            {
                using (var sw = new StreamWriter(wFileName))
                {
                    sw.WriteLine("IsType1:" + Convert.ToString(IsType1));
                    sw.WriteLine("N2:" + Convert.ToString(N2));
                    sw.WriteLine("IsSigmoid:" + Convert.ToString(IsSigmoid));
                    sw.WriteLine("PopulationSize:" + Convert.ToString(NumOfParticles));

                    foreach (var particle in Particles)
                    {
                        var serializedParticles = JsonConvert.SerializeObject(particle.Position);
                        sw.WriteLine(serializedParticles);
                    }
                }
            }

            // The evaluation network trains with ten times the learning rate, and takes the type,
            // hidden size and activation that a loaded file holds.
            PSONeuralNetwork = new NeuralNetwork(IsType1, this.N2 - N1, learningRate * 10, IsSigmoid, Constants.XAVIER,
                maxEpochsPSO, isTrainingSet, dataSets);

            // Starts scoring tasks in batches of up to MAX_NUM_OF_THREADS (8), waiting for each
            // batch before starting the next. The lock in GetParticleFitness still lets only one
            // task use the network at a time.
            int taskCounter = 0;
            var tasks = new List<Task>();

            //Run parallel calculation in Tasks
            foreach (var particle in Particles)
            {
                if (taskCounter == Constants.MAX_NUM_OF_THREADS)
                {
                    Task.WaitAll(tasks.ToArray());
                    tasks.Clear();
                    taskCounter = 0;
                }

                tasks.Add(Task.Factory.StartNew(() => {GetParticleFitness(particle);}));
                taskCounter++;
            }

            Task.WaitAll(tasks.ToArray());
            tasks.Clear();

            // Particles is rebuilt from ParticlesFitness, so its order follows completion order,
            // and MoveParticle indexes this rebuilt list.
            Particles = new List<Particle>(ParticlesFitness);
            ParticlesFitness.Clear();
        }

        /// <summary>
        /// Updates every weight and bias of one particle as v = w*v + c1*R1*(personal best - x) +
        /// c2*R2*(global best - x), then x += v. With w 0.7, v 0.1, c1 = c2 = 2, R1 0.5, R2 0.25, a
        /// personal best 0.2 above x and a global best 0.4 below it, v becomes 0.07 + 0.2 - 0.2 =
        /// 0.07.
        /// </summary>
        public void MoveParticle(int particleNo)
        {
            for (int i = 0; i < N2; i++)
            {
                for (int j = 0; j < N1; j++)
                {
                    Particles[particleNo].Velocity.W12[i, j] *= w;
                    Particles[particleNo].Velocity.W12[i, j] += 
                        c1 * R1 * (Particles[particleNo].PersonalBest.W12[i, j] - Particles[particleNo].Position.W12[i, j]);
                    Particles[particleNo].Velocity.W12[i, j] += 
                        c2 * R2 * (GlobalBest.W12[i, j] - Particles[particleNo].Position.W12[i, j]);
                    Particles[particleNo].Position.W12[i, j] += Particles[particleNo].Velocity.W12[i, j];
                }

                Particles[particleNo].Velocity.HBias[i] *= w;
                Particles[particleNo].Velocity.HBias[i] += 
                    c1 * R1 * (Particles[particleNo].PersonalBest.HBias[i] - Particles[particleNo].Position.HBias[i]);
                Particles[particleNo].Velocity.HBias[i] += 
                    c2 * R2 * (GlobalBest.HBias[i] - Particles[particleNo].Position.HBias[i]);
                Particles[particleNo].Position.HBias[i] += Particles[particleNo].Velocity.HBias[i];
            }

            for (int i = 0; i < N3; i++)
            {
                for (int j = 0; j < N2; j++)
                {
                    Particles[particleNo].Velocity.W23[i, j] *= w;
                    Particles[particleNo].Velocity.W23[i, j] += 
                        c1 * R1 * (Particles[particleNo].PersonalBest.W23[i, j] - Particles[particleNo].Position.W23[i, j]);
                    Particles[particleNo].Velocity.W23[i, j] += 
                        c2 * R2 * (GlobalBest.W23[i, j] - Particles[particleNo].Position.W23[i, j]);
                    Particles[particleNo].Position.W23[i, j] += Particles[particleNo].Velocity.W23[i, j];
                }

                Particles[particleNo].Velocity.OBias[i] *= w;
                Particles[particleNo].Velocity.OBias[i] +=
                    c1 * R1 * (Particles[particleNo].PersonalBest.OBias[i] - Particles[particleNo].Position.OBias[i]);
                Particles[particleNo].Velocity.OBias[i] += 
                    c2 * R2 * (GlobalBest.OBias[i] - Particles[particleNo].Position.OBias[i]);
                Particles[particleNo].Position.OBias[i] += Particles[particleNo].Velocity.OBias[i];

            }

            // Rescoring also appends the particle to ParticlesFitness, which PSOOptimization turns
            // into the next Particles list.
            GetParticleFitness(Particles[particleNo]);
        }

        /// <summary>
        /// Runs NumOfIterations rounds, moving particles one after another, so later moves in a
        /// round already see any GlobalBest improvement made earlier in it. With zero iterations,
        /// the best from the constructor's scoring is returned.
        /// </summary>
        public Chromosome PSOOptimization()
        {
            int i = 0;

            while (i++ < NumOfIterations)
            {
                for (int c = 0; c < NumOfParticles; c++)
                {
                    MoveParticle(c);
                }

                Particles = new List<Particle>(ParticlesFitness);
                ParticlesFitness.Clear();
            }

            return GlobalBest;
        }
    }
}
