/*
 * Settings from the genetic algorithm form, kept in session as JSON; TrainAndTest passes them to
 * SetGAParams.
 */
namespace WineFermentationAITool.Models
{
    public class GeneticAlgorithmModel
    {
        public int populationSize { get; set; }
        public int maxEpochs { get; set; }
        public int maxGenerations { get; set; }
        public double pCrossover { get; set; }
        public double pMutation { get; set; }
        public double Beta { get; set; }
        public bool isElitist { get; set; }

        public string weightsAction { get; set; }
        public string weightsFileName { get; set; }
    }
}
