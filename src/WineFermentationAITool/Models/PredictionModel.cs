/*
 * One set of values for a prediction: time and temperature are whole numbers, and the other six
 * properties are doubles.
 */
using Microsoft.AspNetCore.Mvc;

namespace WineFermentationAITool.Models
{
    public class PredictionModel
    {
        public double biomassConcentration { get; set; }
        public int time { get; set; }
        public int temperature { get; set; }
        public double initialSubstrate { get; set; }
        public double ph { get; set; }
        public double CO2Concentration { get; set; }
        public double alcoholConcentration { get; set; }
        public double substrateConcentration { get; set; }
    }
}
