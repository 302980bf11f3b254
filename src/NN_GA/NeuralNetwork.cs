/*
 * Trains and tests a fully connected network with one hidden layer that predicts two values from
 * four or six input columns read from Excel workbooks. The constructor fixes the layer sizes and
 * learning rate, and the hidden and output layers get either random weights or, through
 * SetGAParams, weights from a genetic search. ReadDataFile, or the dataSets argument, loads tables
 * that SetTrainingAndTestingSet stacks into a training matrix and a testing matrix.
 * Backpropagation then runs SetData, Forward, CheckError and Backward on each training row, and
 * TestNetwork runs the testing rows and writes predictions and errors to a sheet. The static
 * NormalizeDataSet and WriteNormalizedResults rescale a workbook into a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace NN_GA
{
    public class NeuralNetwork
    {
        //Layers
        private int N1;
        /// <summary>
        /// N1 is the input count (4 for type 1, else 6), N2 the hidden count and N3 the output
        /// count. Each table row holds N1 inputs followed by N3 expected outputs.
        /// </summary>
        private int N2;
        private int N3;
        /// <summary>
        /// Expected outputs of the current row: SetData fills it, and CheckError and Backward read
        /// it.
        /// </summary>
        private double[] Expected;


        /// <summary>
        /// One table per sheet, one sample per row. ReadDataFile appends to it, so a second call
        /// keeps the earlier tables too.
        /// </summary>
        private List<double[,]> DataSets = new List<double[,]>();
        /// <summary>
        /// The flagged tables stacked row after row. Backpropagation reads TrainingSet and
        /// TestNetwork reads TestingSet.
        /// </summary>
        private double[,] TrainingSet;
        private double[,] TestingSet;

        public Layer InLayer;
        public Layer HidLayer;
        public Layer OutLayer;

        //Hyperparams
        private double LearningRate;
        /// <summary>
        /// The code 1, 3, 5, 7 or 9 that picks both LearningRate and the summary row TestNetwork
        /// writes to.
        /// </summary>
        private double LearningEx;

        //Error
        private double TrainingError;

        /// <summary>
        /// Epoch cap for Backpropagation. At 0 no epoch runs.
        /// </summary>
        private int MaxEpochs;
        private bool IsType1;

        /// <summary>
        /// One flag per table, matched by position: true sends the table to training, false to
        /// testing.
        /// </summary>
        bool[] IsTrainingSet;

        bool IsRandomInit;

        GA MyGA;

        /// <summary>
        /// Chooses sigmoid (outputs 0..1) or tanh (outputs -1..1). It also sets the lower bound
        /// Predict and TestNetwork use when mapping values to and from 0..226.
        /// </summary>
        bool IsSigmoidFunction;

        public NeuralNetwork(bool isType1, int n, double learningEx, bool isSigmoidFunction, bool isRandomInit = true,
            int maxEpochs = 0, bool[] isTrainingSet = null, List<double[,]> dataSets = null)
        {
            IsType1 = isType1;
            // Type 1 tables have 4 input columns and type 2 tables have 6, matching the header
            // layouts WriteNormalizedResults writes before the P and S columns.
            if (IsType1)
            {
                N1 = Constants.cInLayer;
            }
            else N1 = 6;
            // For example, type 1 with n = 6 gives 4 inputs, 10 hidden neurons and 2 outputs.
            N2 = N1 + n;
            N3 = Constants.cOutLayer;
            Expected = new double[N3];
            LearningEx = learningEx;
            MaxEpochs = maxEpochs;
            IsSigmoidFunction = isSigmoidFunction;
            IsRandomInit = isRandomInit;

            // learningEx 5 gives a rate of 0.5. Any other value leaves LearningRate at 0, and
            // Backward then changes no weight or bias.
            switch (learningEx)
            {
                case 1:
                    LearningRate = 0.1;
                    break;
                case 3:
                    LearningRate = 0.3;
                    break;
                case 5:
                    LearningRate = 0.5;
                    break;
                case 7:
                    LearningRate = 0.7;
                    break;
                case 9:
                    LearningRate = 0.9;
                    break;
                default:
                    break;
            }

            // Forward reads only the Out values of the input neurons, never their weights.
            InLayer = new Layer(N1, 1, true);
            // With isRandomInit false, HidLayer and OutLayer stay null until SetGAParams builds
            // them, so SetGAParams must run before any Forward.
            if (isRandomInit)
            {
                HidLayer = new Layer(N2, N1, false);
                OutLayer = new Layer(N3, N2, false);
            }

            // dataSets, when given, needs at least one table per flag in isTrainingSet, because the
            // split below reads the tables by position. Without it, ReadDataFile reads and splits.
            IsTrainingSet = isTrainingSet;
            if (dataSets != null)
            {
                DataSets = dataSets;
                SetTrainingAndTestingSet();
            }
        }
        public void SetGAParams(int populationSize, int maxEpochsGA, int maxGenerations, double pCrossover, double pMutation, double Beta,
            bool isElitist, bool[] isTrainingSet, List<double[,]> dataSets)
        {
            // The GA gets this network's sizes, rate and activation, along with its own flags and
            // tables, not this network's split.
            MyGA = new GA(populationSize, maxEpochsGA, maxGenerations, pCrossover, pMutation, 
                Beta, isElitist, N1, N2, N3, LearningRate, IsSigmoidFunction, IsType1, isTrainingSet, dataSets);

            // The returned chromosome's W12 and HBias fill the hidden layer, and its W23 and OBias
            // fill the output layer, replacing any random layers.
            Chromosome c = MyGA.GAOptimization();
            HidLayer = new Layer(N2, N1, c.W12, c.HBias);
            OutLayer = new Layer(N3, N2, c.W23, c.OBias);
        }
        
        /// <summary>
        /// Maps every value of every sheet linearly from [oldMin, oldMax] to [newMin, newMax] and
        /// writes all sheets to a new workbook. Mapping 0..226 to 0..1 turns 113 into 0.5. Equal
        /// oldMin and oldMax divide by zero and give infinities or NaN, not an exception. Other
        /// errors, such as a cell that is not a number, are printed and thrown on.
        /// </summary>
        public static void NormalizeDataSet(string fileNameWithPath, double oldMin, double oldMax, double newMin, double newMax)
        {
            try
            {
                // EPPlus needs a license context set before any package is opened.
                ExcelPackage.LicenseContext = LicenseContext.Commercial;

                FileInfo excelFile = new FileInfo(fileNameWithPath);

                List<double[,]> dataSets = new List<double[,]>();

                int numOfColumns = 0;

                double[,] DataSet;
                bool IsType1;
                string NewFileName;
                using (ExcelPackage package = new ExcelPackage(excelFile))
                {
                    foreach (var worksheet in package.Workbook.Worksheets)
                    {
                        ExcelCellAddress start = worksheet.Dimension.Start;
                        ExcelCellAddress end = worksheet.Dimension.End;

                        // Assumes the used range starts at A1 with one header row. A sheet ending
                        // at row 11 gives 10 rows, and sheet row 2 becomes table row 0.
                        DataSet = new double[end.Row - 1, end.Column];

                        numOfColumns = end.Column;
                        for (int row = start.Row + 1; row <= end.Row; row++)
                        {
                            for (int col = start.Column; col <= end.Column; col++)
                            {
                                DataSet[row - 2, col - 1] = newMin + ((Convert.ToDouble(worksheet.Cells[row, col].Text) - oldMin) * (newMax - newMin) / (oldMax - oldMin));
                            }
                        }
                        dataSets.Add(DataSet);
                    }
                }
                // numOfColumns is overwritten for each sheet, so the last sheet's width decides
                // the header layout. Six columns means 4 inputs plus P and S.
                if (numOfColumns == 6) IsType1 = true; else IsType1 = false;

                // For example, "data.xlsx" mapped to 0 and 1 gives "dataNormalized0,1.xlsx". The
                // path is cut at its first dot, wherever that dot is.
                NewFileName = fileNameWithPath.Split('.').ElementAt(0) + "Normalized" + Convert.ToString(newMin) + "," + Convert.ToString(newMax) + ".xlsx";

                WriteNormalizedResults(NewFileName, dataSets, IsType1);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.Source);
                throw;
            }
        }
        /// <summary>
        /// The same linear map as in NormalizeDataSet. Mapping 0.75 from 0..1 to 0..226 gives
        /// 169.5.
        /// </summary>
        private double NormalizeData(double val, double oldMin, double oldMax, double newMin, double newMax)
        {
            return newMin + ((val - oldMin) * (newMax - newMin) / (oldMax - oldMin));
        }

        /// <summary>
        /// Appends one table per sheet to DataSets, then builds the training and testing split from
        /// them. Only FileNotFoundException is caught; other errors, such as unparsable cell text,
        /// propagate.
        /// </summary>
        public void ReadDataFile(string fileNameWithPath)
        {
            try
            {
                ExcelPackage.LicenseContext = LicenseContext.Commercial;

                FileInfo excelFile = new FileInfo(fileNameWithPath);

                using (ExcelPackage package = new ExcelPackage(excelFile))
                {
                    ExcelCellAddress start; ExcelCellAddress end;
                    double[,] DataSet;

                    foreach (var worksheet in package.Workbook.Worksheets)
                    {
                        start = worksheet.Dimension.Start;
                        end = worksheet.Dimension.End;
                        
                        DataSet = new double[end.Row - 1, end.Column];

                        for (int row = start.Row + 1; row <= end.Row; row++)
                        {
                            for (int col = start.Column; col <= end.Column; col++)
                            {
                                // Each cell's Text is parsed with the current culture's number
                                // format.
                                DataSet[row - 2, col - 1] = Convert.ToDouble(worksheet.Cells[row, col].Text);
                            }
                        }
                        DataSets.Add(DataSet);
                    }
                }
                // The split is rebuilt over all tables read so far.
                SetTrainingAndTestingSet();
            }
            catch (FileNotFoundException ex)
            {
                Console.WriteLine(ex.Message + ex.Source);
            }
        }
        /// <summary>
        /// Makes two passes over IsTrainingSet. The first sums each side's row counts to size the
        /// matrices, and the second copies the tables in. Tables past the last flag are left out,
        /// IsTrainingSet must not be null, and the column count comes from the first table, so
        /// every table needs that width.
        /// </summary>
        private void SetTrainingAndTestingSet()
        {
            int NumberOfDataSets = DataSets.Count();
            int i = 0;
            int k = 0;
            int l = 0;

            int trainingSetRowsNum = 0;
            int testingSetRowsNum = 0;
            int numOfColumns = 0;
            foreach (bool isSetTraining in IsTrainingSet)
            {
                if (isSetTraining)
                {
                    trainingSetRowsNum += DataSets.ElementAt(i).GetLength(0);
                }
                else
                {
                    testingSetRowsNum += DataSets.ElementAt(i).GetLength(0);
                }
                if (i == 0)
                {
                    numOfColumns = DataSets.ElementAt(i).GetLength(1);
                }
                i++;
            }

            TrainingSet = new double[trainingSetRowsNum, numOfColumns];
            TestingSet = new double[testingSetRowsNum, numOfColumns];

            i = 0;
            foreach (bool isSetTraining in IsTrainingSet)
            {
                if (isSetTraining)
                {
                    // Array.Copy treats both 2-D arrays as flat row-major runs, so k and l count
                    // elements, not rows. After a 10×6 table k is 60, and the next training table
                    // starts at row 10.
                    Array.Copy(DataSets.ElementAt(i), 0, TrainingSet, k, DataSets.ElementAt(i).Length);
                    k += DataSets.ElementAt(i).Length;
                }
                else
                {
                    Array.Copy(DataSets.ElementAt(i), 0, TestingSet, l, DataSets.ElementAt(i).Length);
                    l += DataSets.ElementAt(i).Length;
                }
                i++;
            }
        }

        /// <summary>
        /// Loads row index of the chosen matrix. The first N1 columns go to the input neurons and
        /// the next N3 to Expected, so for type 1 columns 0–3 are inputs and columns 4 and 5 are
        /// targets. Any further columns are ignored.
        /// </summary>
        void SetData(int index, bool isTrainingSet)
        {
            if (isTrainingSet)
            {
                for (int i = 0; i < N1; i++)
                {
                    InLayer.Neurons[i].Out = TrainingSet[index, i];
                }
                for (int i = 0; i < N3; i++)
                {
                    Expected[i] = TrainingSet[index, N1 + i];
                }
            }
            else
            {
                for (int i = 0; i < N1; i++)
                {
                    InLayer.Neurons[i].Out = TestingSet[index, i];
                }
                for (int i = 0; i < N3; i++)
                {
                    Expected[i] = TestingSet[index, N1 + i];
                }
            }
        }

        /// <summary>
        /// Writes one sheet per table, with a header row and the values from row 2 on. The titles
        /// go down by two from 26, so a fifth table is written as Data18. An error is printed and
        /// thrown on.
        /// </summary>
        public static void WriteNormalizedResults(string fileNameWithPath, List<double[,]> dataSets, bool isType1)
        {
            try
            {
                FileInfo excelFile = new FileInfo(fileNameWithPath);

                ExcelWorksheet MyWorksheet;
                int i = 0;
                string title = "";
                using (ExcelPackage package = new ExcelPackage(excelFile))
                {
                    foreach (double[,] dataSet in dataSets)
                    {
                        switch (i)
                        {
                            case 0:
                                title = "26";
                                break;
                            case 1:
                                title = "24";
                                break;
                            case 2:
                                title = "22";
                                break;
                            case 3:
                                title = "20";
                                break;
                            default:
                                title = Convert.ToString(26 - 2 * i);
                                break;
                        }

                        MyWorksheet = package.Workbook.Worksheets.Add("Data" + title);
                        MyWorksheet.Cells[1, 1].Value = "X (Concentratia de biomasa [g/L])";
                        MyWorksheet.Cells[1, 2].Value = "t (timp [ore])";
                        MyWorksheet.Cells[1, 3].Value = "T (Temperatura [°C])";
                        MyWorksheet.Cells[1, 4].Value = "S0 (Concentratia substratului initial [g/L])";
                        // The header count depends only on isType1, while values are written for
                        // every column the table has.
                        if (isType1)
                        {
                            MyWorksheet.Cells[1, 5].Value = "P (Concentratia de alcool [g/L])";
                            MyWorksheet.Cells[1, 6].Value = "S (Concentratia de substrat [g/L])";
                        }
                        else
                        {
                            MyWorksheet.Cells[1, 5].Value = "C02 (Concentratia de CO2 degajat[%]";
                            MyWorksheet.Cells[1, 6].Value = "pH";
                            MyWorksheet.Cells[1, 7].Value = "P (Concentratia de alcool [g/L])";
                            MyWorksheet.Cells[1, 8].Value = "S (Concentratia de substrat [g/L])";
                        }
                        // Values start at sheet row 2, below the header, so table row 0 lands on
                        // row 2.
                        for (int row = 2; row <= dataSet.GetLength(0) + 1; row++)
                        {
                            for (int col = 1; col <= dataSet.GetLength(1); col++)
                            {
                                MyWorksheet.Cells[row, col].Value = dataSet[row - 2, col - 1];
                            }
                        }

                        package.Save();
                        i++;

                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message + ex.Source);
                throw;
            }
        }
        /// <summary>
        /// Uses the other network's layers and clears TrainingError, so a TestNetwork that runs
        /// right after records a training error of 0.
        /// </summary>
        public void SetNetwork(NeuralNetwork network)
        {
            InLayer = network.InLayer;
            HidLayer = network.HidLayer;
            OutLayer = network.OutLayer;
            TrainingError = 0;
        }

        private double FTanh(double x)
        {
            return (Math.Exp(x) - Math.Exp(-x)) / (Math.Exp(x) + Math.Exp(-x));
        }
        /// <summary>
        /// Applies tanh to its argument first, so unlike FDerived it expects the weighted sum, not
        /// an output.
        /// </summary>
        private double FTanhDerived(double x)
        {
            double tmp = FTanh(x);
            return 1 - Math.Pow(tmp, 2);
        }
        private double FSigmoid(double x)
        {
            return 1 / (1 + Math.Exp(-x));
        }
        /// <summary>
        /// Like FDerived, this expects an already activated output.
        /// </summary>
        private double FSigmoidDerived(double x)
        {
            return x * (1 - x);
        }

        /// <summary>
        /// Sigmoid maps 0 to 0.5 and stays in 0..1. Tanh maps 0 to 0 and stays in -1..1.
        /// </summary>
        private double F(double x)
        {
            if (IsSigmoidFunction)
            {
                return 1 / (1 + Math.Exp(-x));
            }
            else
            {
                return (Math.Exp(x) - Math.Exp(-x)) / (Math.Exp(x) + Math.Exp(-x));
            }
        }
        /// <summary>
        /// Called with a neuron's activated output, not its weighted sum. The sigmoid branch uses
        /// σ' = σ(1 − σ), so an output of 0.8 gives 0.16, and the tanh branch 1 − tanh², so 0.5
        /// gives 0.75.
        /// </summary>
        private double FDerived(double x)
        {
            if (IsSigmoidFunction)
            {
                return x * (1 - x);
            }
            else
            {
                return 1 - Math.Pow(x, 2);
            }
        }
        /// <summary>
        /// Each hidden neuron gets F of its weighted inputs plus its bias, and each output neuron
        /// does the same over hidden outputs. The hidden loop must finish first because the output
        /// loop reads the new hidden Out values.
        /// </summary>
        private void Forward()
        {
            double x;
            //Between
            //InLayer-----HidLayer
            for (int i = 0; i < N2; i++)
            {
                x = 0;
                for (int j = 0; j < N1; j++)
                {
                    x += HidLayer.Neurons[i].W[j] * InLayer.Neurons[j].Out;
                }
                x += HidLayer.Neurons[i].Bias;
                HidLayer.Neurons[i].Out = F(x);
            }
            //HidLayer----OutLayer
            for (int i = 0; i < N3; i++)
            {
                x = 0;
                for (int j = 0; j < N2; j++)
                {
                    x += OutLayer.Neurons[i].W[j] * HidLayer.Neurons[j].Out;
                }
                x += OutLayer.Neurons[i].Bias;
                OutLayer.Neurons[i].Out = F(x);
            }
        }

        /// <summary>
        /// Half the summed squared error of the current row. Outputs 0.6 and 0.4 against 0.5 and
        /// 0.5 give (0.01 + 0.01) / 2 = 0.01.
        /// </summary>
        private double CheckError()
        {
            double error = 0;
            for (int i = 0; i < N3; i++)
            {
                error +=  Math.Pow(OutLayer.Neurons[i].Out - Expected[i], 2);
            }
            return error / 2;
        }
        /// <summary>
        /// Uses the Out values left by the Forward call on the same row. Each weight moves by rate
        /// × delta × the input it multiplies.
        /// </summary>
        private void Backward()
        {
            double[] deltaK = new double[N3];
            double[] deltaJ = new double[N2];
            double sum;
            for (int i = 0; i < N3; i++)
            {
                deltaK[i] = (FDerived(OutLayer.Neurons[i].Out) * (OutLayer.Neurons[i].Out - Expected[i]));
            }
            // Hidden deltas are computed from the output weights before the update below, so all
            // deltas must exist before any weight changes. Otherwise the error would flow back
            // through already-changed weights.
            for (int i = 0; i < N2; i++)
            {
                sum = 0;
                for (int j = 0; j < N3; j++)
                {
                    sum += deltaK[j] * OutLayer.Neurons[j].W[i];
                }
                deltaJ[i] = (FDerived(HidLayer.Neurons[i].Out) * sum);
            }
            for (int i = 0; i < N3; i++)
            {
                for (int j = 0; j < N2; j++)
                {
                    OutLayer.Neurons[i].W[j] -= LearningRate * deltaK[i] * HidLayer.Neurons[j].Out;
                }
                OutLayer.Neurons[i].Bias -= LearningRate * deltaK[i];
            }
            for (int i = 0; i < N2; i++)
            {
                for (int j = 0; j < N1; j++)
                {
                    HidLayer.Neurons[i].W[j] -= LearningRate * deltaJ[i] * InLayer.Neurons[j].Out;
                }
                HidLayer.Neurons[i].Bias -= LearningRate * deltaJ[i];
            }
        }

        /// <summary>
        /// Updates the weights after every row rather than once per epoch. An epoch's error is the
        /// sum of each row's error taken before that row's update. The loop stops once that sum is
        /// at most 1e-5 or MaxEpochs is reached. With MaxEpochs 0 it returns Double.MaxValue, which
        /// TestNetwork would then record.
        /// </summary>
        public double Backpropagation()
        {
            int iteration = 0;
            TrainingError = Double.MaxValue;

            while(TrainingError > Math.Pow(10, -5) && iteration < MaxEpochs)
            {
                TrainingError = 0;
                for (int i = 0; i < TrainingSet.GetLength(0); i++)
                {
                    SetData(i, true);
                    Forward();

                    TrainingError += CheckError();
                    Backward();
                }
                Console.WriteLine("Total error for iteration " + Convert.ToString(iteration) + " is: " + TrainingError + Environment.NewLine);
                iteration++;
            }
            return TrainingError;
        }
        /// <summary>
        /// Scales raw inputs from 0..226 into the activation range, as TestNetwork does, and writes
        /// them back into inParams, so the caller's array changes. Outputs are mapped back to
        /// 0..226, so 0.25 under sigmoid becomes 56.5. inParams needs at least N1 entries.
        /// </summary>
        public double[] Predict(double[] inParams)
        {
            double[] ans = new double[N3];
            int activationMin;
            // Under sigmoid a raw 113 becomes 0.5. Under tanh it becomes 0.
            if (IsSigmoidFunction) activationMin = 0; else activationMin = -1;
            for (int i = 0; i < N1; i++)
            {
                inParams[i] = NormalizeData(inParams[i], Constants.cMinDataValue, Constants.cMaxDataValue, activationMin, 1);
                InLayer.Neurons[i].Out = inParams[i];
            }
            Forward();
            for (int i = 0; i < N3; i++)
            {
                ans[i] = OutLayer.Neurons[i].Out;
                ans[i] = NormalizeData(ans[i], activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
            }
            return ans;
        }
        /// <summary>
        /// Adds a sheet named from the hidden-neuron surplus and the type, for example
        /// "PredictionResults_N1+6_True", then saves the workbook at path. It returns the testing
        /// rows' summed half squared error in scaled units.
        /// </summary>
        public double TestNetwork(string path)
        {
            FileInfo excelFile = new FileInfo(path);

            ExcelWorksheet MyWorksheet;
            double error = 0;
            int row = 1;
            string excelSheetName = "PredictionResults_N1+" + Convert.ToString(N2 - N1) + "_" + Convert.ToString(IsType1);
            using (ExcelPackage package = new ExcelPackage(excelFile))
            {
                MyWorksheet = package.Workbook.Worksheets.Add(excelSheetName);
                MyWorksheet.Cells[1, 10].Value = "Learning Rate";
                MyWorksheet.Cells[1, 11].Value = "Training error";
                MyWorksheet.Cells[1, 12].Value = "Testing error";
                // LearningEx 5 writes its summary to row 4. Any other value leaves row at 1, so
                // the summary overwrites the J1:L1 headers.
                switch (LearningEx)
                {
                    case 1:
                        row = 2;
                        break;
                    case 3:
                        row = 3;
                        break;
                    case 5:
                        row = 4;
                        break;
                    case 7:
                        row = 5;
                        break;
                    case 9:
                        row = 6;
                        break;
                    default:
                        break;
                }
                MyWorksheet.Cells[1, 1].Value = "Time[h]";
                MyWorksheet.Cells[1, 2].Value = "Predicted Alcohol Concentration";
                MyWorksheet.Cells[1, 3].Value = "Expected Alcohol Concentration";
                MyWorksheet.Cells[1, 4].Value = "Predicted Substrate";
                MyWorksheet.Cells[1, 5].Value = "Expected Substrate";
                int activationMin;
                if (IsSigmoidFunction) activationMin = 0; else activationMin = -1;
                // Testing rows must already be scaled into the activation range. Each value is
                // mapped back to 0..226, so a sigmoid output of 0.5 is written as 113.
                for (int i = 0; i < TestingSet.GetLength(0); i++)
                {
                    SetData(i, false);
                    Forward();
                    error += CheckError();
                    // Input 1 is the second input column, time t in the type 1 header. Outputs 0
                    // and 1 are compared with target columns N1 and N1 + 1, which are P and S.
                    MyWorksheet.Cells[i + 2, 1].Value = Math.Round(NormalizeData(InLayer.Neurons[1].Out, activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue));
                    MyWorksheet.Cells[i + 2, 2].Value = NormalizeData(OutLayer.Neurons[0].Out, activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                    MyWorksheet.Cells[i + 2, 3].Value = NormalizeData(Expected[0], activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                    MyWorksheet.Cells[i + 2, 4].Value = NormalizeData(OutLayer.Neurons[1].Out, activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                    MyWorksheet.Cells[i + 2, 5].Value = NormalizeData(Expected[1], activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                }
                // TrainingError is whatever the last Backpropagation left, or 0 after SetNetwork.
                MyWorksheet.Cells[row, 10].Value = LearningRate;
                MyWorksheet.Cells[row, 11].Value = TrainingError;
                MyWorksheet.Cells[row, 12].Value = error;
                package.Save();
            }
            return error;
        }
    }
}
