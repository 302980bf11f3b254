/*
 * One chart point with its time, value and tooltip text.
 */
namespace WineFermentationAITool.Models
{
    public class ResultsChart
    {
        public int time { get; set; }
        public double value { get; set; }
        public string tooltip { get; set; }
    }
}
