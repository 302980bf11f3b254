using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WineFermentationAITool.Models;

namespace WineFermentationAITool.Pages.Forms
{
    public class ResultsFormModel : PageModel
    {
        public double trainingError { get; set; }
        public double testingError { get; set; }

        /// <summary>
        /// Both errors come from the network settings that TrainAndTest stored in session.
        /// </summary>
        public void OnGet()
        {
            String modelString = HttpContext.Session.GetString("NN_Model");
            NeuralNetworkModel NN_Model = modelString == null ? new NeuralNetworkModel() : JsonConvert.DeserializeObject<NeuralNetworkModel>(modelString);
            trainingError = NN_Model.TrainingError;
            testingError = NN_Model.TestingError;
        }

        /// <summary>
        /// Reads the test rows of the results workbook (time, predicted and expected alcohol,
        /// predicted and expected substrate) into four series: predicted alcohol, expected
        /// alcohol, predicted substrate and expected substrate.
        /// </summary>
        public IActionResult OnGetChartData()
        {
            var charts = new List<ResultsChart>[] { new(), new(), new(), new() };

            using (ExcelPackage excel = new ExcelPackage(new FileInfo(HttpContext.Session.GetString("FileResults"))))
            {
                ExcelWorksheet ws = excel.Workbook.Worksheets.First();
                for (int row = 2; row <= ws.Dimension.End.Row; row++)
                {
                    int time = Convert.ToInt32(ws.Cells[row, 1].Value);
                    for (int col = 2; col <= 5; col++)
                    {
                        double value = Convert.ToDouble(ws.Cells[row, col].Value);
                        charts[col - 2].Add(new ResultsChart { time = time, value = value, tooltip = "Time: " + time + " h, value: " + value });
                    }
                }
            }

            return new JsonResult(charts);
        }
    }
}
