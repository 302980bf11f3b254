using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using System;
using System.IO;
using WineFermentationAITool.LibFiles;
using WineFermentationAITool.Models;

namespace WineFermentationAITool.Pages.Forms
{
    public class PredictionFormModel : PageModel
    {
        [BindProperty]
        public PredictionModel Prediction { get; set; }

        [BindProperty]
        public string ConfigFileName { get; set; }

        private readonly IWebHostEnvironment WebHostEnvironment;

        public PredictionFormModel(IWebHostEnvironment he)
        {
            WebHostEnvironment = he;
        }

        public void OnGet()
        {
            Prediction = new PredictionModel();
        }

        /// <summary>
        /// Rebuilds the network from a configuration that TrainAndTest saved (the IsType1, N2,
        /// IsSigmoid and PopulationSize lines, then the weights as one chromosome) and predicts
        /// alcohol and substrate from the inputs, in the data's column order X, t, T, S0, CO2, pH.
        /// </summary>
        public IActionResult OnPost()
        {
            using (StreamReader configFile = new StreamReader(TrainTestFormModel.GetFilesPath(WebHostEnvironment, ConfigFileName)))
            {
                bool isType1 = Convert.ToBoolean(configFile.ReadLine().Split(':')[1]);
                int N2 = Convert.ToInt32(configFile.ReadLine().Split(':')[1]);
                bool isSigmoid = Convert.ToBoolean(configFile.ReadLine().Split(':')[1]);
                configFile.ReadLine();
                Chromosome c = JsonConvert.DeserializeObject<Chromosome>(configFile.ReadLine());

                NeuralNetwork nn = new NeuralNetwork(isType1, N2, isSigmoid, c.W12, c.W23, c.HBias, c.OBias);
                double[] inputs = { Prediction.biomassConcentration, Prediction.time, Prediction.temperature, Prediction.initialSubstrate,
                    Prediction.CO2Concentration, Prediction.ph };
                double[] outputs = nn.Predict(inputs);
                Prediction.alcoholConcentration = outputs[0];
                Prediction.substrateConcentration = outputs[1];
            }

            return Page();
        }
    }
}
