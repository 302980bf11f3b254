using WineFermentationAITool.LibFiles;
using WineFermentationAITool.Models;

namespace WineFermentationAITool.Pages.Forms
{
    public class NeuralNetworkFormModel : SessionFormModel<NeuralNetworkModel>
    {
        protected override string SessionKey => "NN_Model";

        /// <summary>
        /// xavier goes straight to training; ga and pso first ask for their own settings.
        /// </summary>
        protected override string NextPage => Settings.InitType switch
        {
            Constants.GA => "/Forms/GeneticAlgorithmForm",
            Constants.PSO => "/Forms/ParticleSwarmOptimizationForm",
            _ => "/Forms/TrainTestForm"
        };
    }
}
