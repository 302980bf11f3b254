/*
 * Genetic algorithm settings form: stored in session under GA_Model, then posting goes to
 * training.
 */
using WineFermentationAITool.Models;

namespace WineFermentationAITool.Pages.Forms
{
    public class GeneticAlgorithmFormModel : SessionFormModel<GeneticAlgorithmModel>
    {
        protected override string SessionKey => "GA_Model";

        protected override string NextPage => "/Forms/TrainTestForm";
    }
}
