/*
 * Particle swarm settings form: posted values are kept in session under PSO_Model, then training
 * follows.
 */
using WineFermentationAITool.Models;

namespace WineFermentationAITool.Pages.Forms
{
    public class ParticleSwarmOptimizationFormModel : SessionFormModel<ParticleSwarmOptimizationModel>
    {
        protected override string SessionKey => "PSO_Model";

        protected override string NextPage => "/Forms/TrainTestForm";
    }
}
