/*
 * Settings from the particle swarm form, kept in session as JSON; TrainAndTest passes them to
 * SetPSOParams.
 */
namespace WineFermentationAITool.Models
{
    public class ParticleSwarmOptimizationModel
    {
        public int numOfParticles { get; set; }
        public double c1 { get; set; }
        public double c2 { get; set; }
        public double w { get; set; }
        public int numOfIterations { get; set; }
        public int maxEpochsPSO { get; set; }

        public string weightsAction { get; set; }
        public string weightsFileName { get; set; }
    }
}
