/*
 * Handles the final form step: it uploads a workbook, scales each sheet into a data set, trains
 * and tests a network, and stores the outcome in session. OnPostTrainTestAsync merges the bound
 * form fields with the NN_Model, GA_Model and PSO_Model saved in session, then runs ReadDataFile
 * and TrainAndTest in that order, because training needs the data sets and IsSigmoid picks the
 * scaling range. Every file is placed under the Files folder through GetFilesPath. OnPostPrevious
 * keeps the bound data and returns to the form that matches InitType.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Newtonsoft.Json;
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using WineFermentationAITool.LibFiles;
using WineFermentationAITool.Models;

namespace WineFermentationAITool.Pages.Forms
{
    public class TrainTestFormModel : PageModel
    {
        /// <summary>
        /// Only NN_Model, UploadFiles, SaveNNConfig and ConfigFileName are bound from the form;
        /// GA_Model and PSO_Model are read from session.
        /// </summary>
        [BindProperty]
        public NeuralNetworkModel NN_Model { get; set; }
        public GeneticAlgorithmModel GA_Model { get; set; }
        public ParticleSwarmOptimizationModel PSO_Model { get; set; }
        [BindProperty]
        public IFormFile UploadFiles { set; get; }

        [BindProperty]
        public bool SaveNNConfig { get; set; }

        [BindProperty]
        public string ConfigFileName { get; set; }

        /// <summary>
        /// Training progress as a percentage, also written to session on each epoch.
        /// </summary>
        public double Percentage { get; private set; }

        private readonly IWebHostEnvironment WebHostEnvironment;

        public TrainTestFormModel(IWebHostEnvironment he)
        {
            WebHostEnvironment = he;
        }

        /// <summary>
        /// A request with no Referer header is sent to Index. Otherwise the model is restored from
        /// session, and null IsTrainingSet and DataSets are replaced so the page can render.
        /// </summary>
        public IActionResult OnGet()
        {
            if (Request.Headers["Referer"].ToString() == "")
            {

                return RedirectToPage("/Index");
            }

            String modelString = HttpContext.Session.GetString("NN_Model");
            NN_Model = modelString == null ? new NeuralNetworkModel() : JsonConvert.DeserializeObject<NeuralNetworkModel>(modelString);
            if (NN_Model.IsTrainingSet == null)
                NN_Model.IsTrainingSet = new bool[Constants.cNumOfDataSets];
            if (NN_Model.DataSets == null)
                NN_Model.DataSets = new List<double[,]>();


            return Page();
        }

        public void ReadDataFile(string filePath)
        {
            //Read Training Excel File
            ExcelPackage.LicenseContext = LicenseContext.Commercial;

            ExcelCellAddress startCell, endCell;
            double[,] newDataSet;
            // The target range matches the activation: 0..1 for sigmoid, otherwise -1..1.
            double min, max;
            if (NN_Model.IsSigmoid)
            {
                min = 0;
                max = 1;
            }
            else
            {
                min = -1;
                max = 1;
            }
            using (ExcelPackage xlPackage = new ExcelPackage(new FileInfo(filePath)))
            {
                // Each sheet becomes one data set. Row 1 is skipped as a header, and indexes
                // assume the used range starts at A1: A1:I101 gives 100 rows by 9 columns, with
                // row 2 stored at index 0.
                foreach (var worksheet in xlPackage.Workbook.Worksheets)
                {
                    startCell = worksheet.Dimension.Start;
                    endCell = worksheet.Dimension.End;
                    newDataSet = new double[endCell.Row - 1, endCell.Column];
                    for (int row = startCell.Row + 1; row <= endCell.Row; row++)
                    {
                        for (int col = startCell.Column; col <= endCell.Column; col++)
                        {
                            newDataSet[row - 2, col - 1] = Convert.ToDouble(worksheet.Cells[row, col].Text);
                            // Scales from the data range 0..226 into the activation range; with
                            // sigmoid (0..1) a raw 113 gives 0.5.
                            newDataSet[row - 2, col - 1] = MathUtils.NormalizeData(newDataSet[row - 2, col - 1], Constants.cMinDataValue, Constants.cMaxDataValue, min, max);
                        }
                    }
                    // Appends, so DataSets must already exist; OnPostTrainTestAsync clears it
                    // first.
                    NN_Model.DataSets.Add(newDataSet);
                }
            }
        }

        public async Task<IActionResult> OnPostTrainTestAsync()
        {

            String NN_Model_String = HttpContext.Session.GetString("NN_Model");
            String GA_Model_String = HttpContext.Session.GetString("GA_Model");
            String PSO_Model_String = HttpContext.Session.GetString("PSO_Model");

            // The session must hold NN_Model; if it doesn't, the null model fails below.
            NeuralNetworkModel NN_Temp_Model = NN_Model_String == null ? null : JsonConvert.DeserializeObject<NeuralNetworkModel>(NN_Model_String);
            GA_Model = GA_Model_String == null ? null : JsonConvert.DeserializeObject<GeneticAlgorithmModel>(GA_Model_String);
            PSO_Model = PSO_Model_String == null ? null : JsonConvert.DeserializeObject<ParticleSwarmOptimizationModel>(PSO_Model_String);
            // Starts empty, so only this upload's sheets are used.
            NN_Model.DataSets = new List<double[,]>();

            //Upload File
            string FileUpload = GetFilesPath(WebHostEnvironment, Path.GetFileName(UploadFiles.FileName));

            // Save the file to the path above with FileStream.
            using (var fs = new FileStream(FileUpload, FileMode.Create))
            {
                await UploadFiles.CopyToAsync(fs);
                ViewData["Message"] = "The Selected File " + UploadFiles.FileName + " Is Uploaded Successfully";
            }

            // Must come before ReadDataFile, which picks its scaling range from IsSigmoid.
            NN_Model.IsSigmoid = NN_Temp_Model.IsSigmoid;
            ReadDataFile(FileUpload);

            // The saved model supplies every setting, and the form supplies only the training
            // flags; the data comes from the upload.
            NN_Temp_Model.IsTrainingSet = NN_Model.IsTrainingSet;
            NN_Temp_Model.DataSets = NN_Model.DataSets;
            NN_Model = NN_Temp_Model;

            TrainAndTest();

            HttpContext.Session.SetString("NN_Model", JsonConvert.SerializeObject(NN_Model));
            // Stores the client's file name, JSON-encoded, so it is quoted.
            HttpContext.Session.SetString("DataSetFileName", JsonConvert.SerializeObject(UploadFiles.FileName));

            return RedirectToPage("/Forms/ResultsForm");

        }

        /// <summary>
        /// If the result name is taken, it tries stem(1).xlsx, stem(2).xlsx and so on, always built
        /// from the original name. Splitting on '.' and dropping only the last piece keeps a
        /// learning rate such as 0.01 intact.
        /// </summary>
        public void TrainAndTest()
        {
            int i = 0;
            string path;
            string fileName = "Results_" + (NN_Model.IsType1 ? "Type1_" : "Type2_") + Convert.ToString(NN_Model.HiddenLayer) + "_" + (NN_Model.IsSigmoid ? "Sigmoid_" : "Tanh_") +
                Convert.ToString(NN_Model.LearningRate) + "_" + NN_Model.InitType + ".xlsx";
            string resultsPath = GetFilesPath(WebHostEnvironment, fileName);
            while (System.IO.File.Exists(resultsPath))
            {
                i++;
                string[] name = fileName.Split('.');
                path = string.Join(".", name.Take(name.Length - 1));
                path = path + "(" + Convert.ToString(i) + ").xlsx";
                resultsPath = GetFilesPath(WebHostEnvironment, path);

            }
            // Later pages read the results file path from session.
            HttpContext.Session.SetString("FileResults", resultsPath);
            NeuralNetwork nn = new NeuralNetwork(NN_Model.IsType1, NN_Model.HiddenLayer, NN_Model.LearningRate, NN_Model.IsSigmoid, NN_Model.InitType, NN_Model.MaxEpochs
                , NN_Model.IsTrainingSet, NN_Model.DataSets);
            


            // GA_Model or PSO_Model is needed only for its own InitType; a weights file name is
            // resolved only when saving or loading, and is otherwise empty.
            if (NN_Model.InitType == Constants.GA)
            {
                String wFileName = "";
                string weightAction = GA_Model.weightsAction;
                if (weightAction == Constants.SAVE || weightAction == Constants.LOAD)
                    wFileName = GetFilesPath(WebHostEnvironment, GA_Model.weightsFileName);
                nn.SetGAParams(GA_Model.populationSize, GA_Model.maxEpochs, GA_Model.maxGenerations, GA_Model.pCrossover, GA_Model.pMutation, GA_Model.Beta, GA_Model.isElitist, 
                    NN_Model.IsTrainingSet, NN_Model.DataSets, GA_Model.weightsAction, wFileName);
            }
            else if (NN_Model.InitType == Constants.PSO)
            {
                String wFileName = "";
                string weightAction = PSO_Model.weightsAction;
                if (weightAction == Constants.SAVE || weightAction == Constants.LOAD)
                    wFileName = GetFilesPath(WebHostEnvironment, PSO_Model.weightsFileName);
                nn.SetPSOParams(PSO_Model.numOfParticles, PSO_Model.c1, PSO_Model.c2, PSO_Model.w, PSO_Model.numOfIterations, PSO_Model.maxEpochsPSO, 
                    NN_Model.IsTrainingSet, NN_Model.DataSets, PSO_Model.weightsAction, wFileName); //population, c1, c2, w, maxGenerations, maxEpochsPSO
            }

            int j = 0;
            NN_Model.TrainingError = Double.MaxValue;
            // Stops once the error reaches 1e-5 or below, or after MaxEpochs passes. Percentage is
            // computed before j increases, so with 100 epochs it ends at 99. With MaxEpochs 0,
            // TrainingError stays MaxValue.
            while (NN_Model.TrainingError > Math.Pow(10,-5) && j < NN_Model.MaxEpochs)
            {
                NN_Model.TrainingError = nn.Backpropagation();
                this.Percentage = (double)j / NN_Model.MaxEpochs * 100;
                HttpContext.Session.SetString("Percentage", Convert.ToString(this.Percentage));
                j++;
            }

            // Uses the GA weights file's header format with PopulationSize 0, followed by a single
            // JSON chromosome.
            if (SaveNNConfig)
            {
                string FilePath = GetFilesPath(WebHostEnvironment, ConfigFileName);

                using (StreamWriter saveFile = new StreamWriter(FilePath))
                {
                    Chromosome neuralNetworkConfiguration = nn.GetNeuralNetworkConfiguration();
                    saveFile.WriteLine("IsType1:" + Convert.ToString(NN_Model.IsType1));
                    // N2 is the hidden layer's size, as in the GA weights file.
                    saveFile.WriteLine("N2:" + Convert.ToString(neuralNetworkConfiguration.HBias.Length));
                    saveFile.WriteLine("IsSigmoid:" + Convert.ToString(NN_Model.IsSigmoid));
                    saveFile.WriteLine("PopulationSize:" + Convert.ToString(0));
                    string chromosomeString = JsonConvert.SerializeObject(neuralNetworkConfiguration);
                    saveFile.WriteLine(chromosomeString);
                }
            }

            // Testing runs on the trained network and is given the results path chosen above.
            NN_Model.TestingError = nn.TestNetwork(resultsPath);
            NN_Model.TestingSet = nn.GetTestingSet();

        }

        /// <summary>
        /// Names resolve under the Files folder of the content root, which is created when missing;
        /// one that escapes it, such as "../x", throws InvalidOperationException.
        /// </summary>
        public static string GetFilesPath(IWebHostEnvironment he, string fileName)
        {
            string baseDir = Directory.CreateDirectory(Path.Combine(he.ContentRootPath, "Files")).FullName;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            // Adding the separator stops a sibling folder such as FilesX from passing the prefix
            // check, and letter case is ignored.
            if (!fullPath.StartsWith(baseDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Invalid file name.");
            return fullPath;
        }

        /// <summary>
        /// Copies the bound training flags and data into the session model, then sends the user to
        /// the form for the current InitType; any other value falls through to RedirectToPage with
        /// an empty name.
        /// </summary>
        public IActionResult OnPostPrevious()
        {
           
            String modelString = HttpContext.Session.GetString("NN_Model");

            NeuralNetworkModel NN_Modelo = modelString == null ? new NeuralNetworkModel() : JsonConvert.DeserializeObject<NeuralNetworkModel>(modelString);
            NN_Modelo.IsTrainingSet = NN_Model.IsTrainingSet;
            NN_Modelo.DataSets = NN_Model.DataSets;

            HttpContext.Session.SetString("NN_Model", JsonConvert.SerializeObject(NN_Modelo));
            if (NN_Modelo.InitType == Constants.XAVIER)
                return RedirectToPage("/Forms/NeuralNetworkForm");
            else if (NN_Modelo.InitType == Constants.GA)
                return RedirectToPage("/Forms/GeneticAlgorithmForm");
            else if (NN_Modelo.InitType == Constants.PSO)
                return RedirectToPage("/Forms/ParticleSwarmOptimizationForm");
            else
                return RedirectToPage("");
        }
    }
}
