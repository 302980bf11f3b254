/*
 * Checks that GA and PSO store, as each chromosome's Fitness, the error that its own weights reach
 * when trained. ErrorOfItsWeights rebuilds such a network independently from a chromosome's W12,
 * W23, HBias and OBias and trains it for the given number of epochs. The GA test also checks that
 * the tournament draws from OrderedPopulation, and the PSO test that a swarm saved to a file is
 * loaded back even when a different size is asked for.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WineFermentationAITool.LibFiles;
using Xunit;

public class LibFilesTests
{
    private static readonly bool[] Flags = { true, false, true, true };
    private static readonly List<double[,]> Tables = SampleWorkbook.Tables(true, 4, 226);

    /// <summary>
    /// The error that the chromosome's own weights train to in a type 1 sigmoid network, with the
    /// learning rate that GA and PSO give their evaluation network for a rate of 0.1.
    /// </summary>
    private static double ErrorOfItsWeights(Chromosome c, int epochs)
    {
        // The network's hidden size is passed as HBias.Length − 4, the 4 type 1 inputs taken off;
        // for example, 6 biases give 2.
        int N2 = c.HBias.Length;
        var network = new NeuralNetwork(true, N2 - 4, 0.1 * 10, true, "xavier", epochs, Flags, Tables);
        // The chromosome's weights replace the generated layers: N2 hidden neurons with 4 inputs
        // each, then 2 outputs with N2 inputs each.
        network.HidLayer = new Layer(N2, 4, c.W12, c.HBias);
        network.OutLayer = new Layer(2, N2, c.W23, c.OBias);
        double error = 0;
        // Only the error of the last epoch is kept.
        for (int i = 0; i < epochs; i++)
            error = network.Backpropagation();
        return error;
    }

    private static FieldInfo Field(string name) => typeof(GA).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

    [Fact]
    public void GAOffspringAndTheBestCarryTheErrorOfTheirOwnWeightsAndTheTournamentDrawsFromTheEvolvedPopulation()
    {
        // No crossover and no mutation: the offspring are copies of the two best.
        var ga = new GA(4, 3, 2, 0, 0, 0.5, false, 4, 6, 2, 0.1, true, true, Flags, Tables, "none", "");

        Chromosome best = ga.GAOptimization();

        // The best chromosome and both offspring must each carry the error that their own weights
        // train to in 3 epochs.
        foreach (Chromosome c in new[] { best, (Chromosome)Field("Offspring1").GetValue(ga), (Chromosome)Field("Offspring2").GetValue(ga) })
            Assert.Equal(ErrorOfItsWeights(c, 3), c.Fitness, 12);

        // Fitness −1 sets this chromosome apart from best, and putting it first in
        // OrderedPopulation shows whether Parent1 comes from that list.
        var evolved = new Chromosome(4, 6, 2) { Fitness = -1 };
        Field("OrderedPopulation").SetValue(ga, new List<Chromosome> { evolved, best });
        typeof(GA).GetMethod("SelectParents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ga, null);
        Assert.Equal(evolved.W12, ((Chromosome)Field("Parent1").GetValue(ga)).W12);
    }

    [Fact]
    public void PSOKeepsTheBestPositionsWithTheErrorOfTheirWeightsAlsoFromASwarmLoadedForAnotherSize()
    {
        string file = Path.GetTempFileName();
        // The swarm is saved to a temporary file, which the second PSO loads back.
        var pso = new PSO(4, 2, 2, 0.7, 3, 1, 4, 6, 2, 0.1, true, true, Flags, Tables, "SAVE", file);
        foreach (Particle particle in (List<Particle>)typeof(PSO).GetField("Particles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pso))
            Assert.Equal(ErrorOfItsWeights(particle.PersonalBest, 1), particle.PersonalBest.Fitness, 12);
        Chromosome best = pso.PSOOptimization();
        Assert.Equal(ErrorOfItsWeights(best, 1), best.Fitness, 12);

        // The swarm was saved for 6 hidden biases, while this PSO is built with 8; the best must
        // keep 6 biases from the file and still carry its own error.
        best = new PSO(4, 2, 2, 0.7, 3, 1, 4, 8, 2, 0.1, true, true, Flags, Tables, "LOAD", file).PSOOptimization();

        Assert.Equal(6, best.HBias.Length);
        Assert.Equal(ErrorOfItsWeights(best, 1), best.Fitness, 12);
    }

    [Fact]
    public void TanhDerivativeTakesTheActivatedOutput()
    {
        var network = new NeuralNetwork(false, 2, 0.5, false, "xavier");

        // For tanh and an activated output of 0.5 the derivative is 1 − 0.25 = 0.75.
        Assert.Equal(0.75, typeof(NeuralNetwork).GetMethod("FDerived", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(network, new object[] { 0.5 }));
    }
}
