/*
 * Runs a three-layer feed-forward network that maps four or six inputs to two outputs and is
 * trained by per-sample backpropagation. The second constructor splits the data sets into training
 * and testing matrices by their flags. With the xavier type it builds random layers there;
 * otherwise SetGAParams or SetPSOParams build them from a GA or PSO search result, and the first
 * constructor takes weights directly. For each row, SetData loads inputs and expected values,
 * Forward computes activations, CheckError scores them and Backward adjusts weights. Predict and
 * TestNetwork convert between the 0 to 226 data range and the activation range, and TestNetwork
 * writes results to an Excel sheet.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WineFermentationAITool.LibFiles
{
    public class NeuralNetwork
    {
        private int N1; //Input Layer: Number of neurons
        private int N2; //Hidden Layer: Number of neurons
        private int N3; //Output Layer: Number of neurons
        /// <summary>
        /// Holds the N3 target values of the current row, which SetData copies from the columns
        /// right after the N1 inputs.
        /// </summary>
        private double[] Expected; //Expected results

        private double[,] TrainingSet; //Training Set
        private double[,] TestingSet; //Testing Set

        public Layer InLayer; //Input Layer
        public Layer HidLayer; //Hidden Layer
        public Layer OutLayer; //Output Layer

        private double LearningRate; //Learning Rate
        private double TrainingError; //Training Network Error
        private int MaxEpochs; //Maximum Epochs

        /// <summary>
        /// Chooses the input width: Constants.cInLayer (4) inputs when true and 6 when false. It
        /// also appears in the TestNetwork sheet name.
        /// </summary>
        private bool IsType1;
        /// <summary>
        /// One flag per data set, in DataSets order: true puts that set in TrainingSet and false
        /// puts it in TestingSet.
        /// </summary>
        private bool[] IsTrainingSet;
        private string InitializationType;
        private List<double[,]> DataSets;
        private GA MyGA;
        private PSO MyPSO;
        private bool IsSigmoidFunction;

        /// <summary>
        /// Builds a network from given weights: row h of W12 and hBias[h] go to hidden neuron h,
        /// and row o of W23 and oBias[o] go to output neuron o. Here N2 is the hidden size itself,
        /// and no data sets or learning rate are set.
        /// </summary>
        public NeuralNetwork(bool isType1, int N2, bool isSigmoidFunction, double[,] W12, double[,] W23, double[] hBias, double[] oBias)
        {
            IsType1 = isType1;

            if (IsType1)
            {
                N1 = Constants.cInLayer;
            }
            else
            {
                N1 = 6;
            }

            this.N2 = N2;
            N3 = Constants.cOutLayer;
            IsSigmoidFunction = isSigmoidFunction;
            
            InLayer = new Layer(N1, 1, true);
            HidLayer = new Layer(N2, N1, W12, hBias);
            OutLayer = new Layer(N3, N2, W23, oBias);
        }

        /// <summary>
        /// Here n counts hidden neurons beyond the input width, so N2 = N1 + n. With isType1 true
        /// and n = 3, N1 is 4 and N2 is 7.
        /// </summary>
        public NeuralNetwork(bool isType1, int n, double learningRate, bool isSigmoidFunction, 
            string initializationType, int maxEpochs = 0, bool[] isTrainingSet = null, List<double[,]> dataSets = null)
        {
            IsType1 = isType1;

            if (IsType1)
            {
                N1 = Constants.cInLayer;
            }
            else
            {
                N1 = 6;
            }

            N2 = N1 + n;
            N3 = Constants.cOutLayer;
            Expected = new double[N3];

            LearningRate = learningRate;
            MaxEpochs = maxEpochs;
            IsSigmoidFunction = isSigmoidFunction;
            InitializationType = initializationType;

            InLayer = new Layer(N1, 1, true);

            // Only the xavier type builds the hidden and output layers here; for other types they
            // stay unset until SetGAParams or SetPSOParams replaces them.
            if (initializationType == Constants.XAVIER)
            {
                HidLayer = new Layer(N2, N1, false);
                OutLayer = new Layer(N3, N2, false);
            }

            // Without data sets, the network has no training and testing split.
            DataSets = dataSets;
            IsTrainingSet = isTrainingSet;

            // The split has to exist before Backpropagation, GetTestingSet or TestNetwork read
            // TrainingSet or TestingSet. isTrainingSet must then be non-null and have no more
            // flags than there are data sets.
            if (dataSets != null)
                SetTrainingAndTestingSet();
        }

        /// <summary>
        /// Runs a GA search whose constructor takes the current layer sizes, learning rate and
        /// activation, then rebuilds both trainable layers from the chromosome that GAOptimization
        /// returns.
        /// </summary>
        public void SetGAParams(int populationSize, int maxEpochsGA, int maxGenerations, double pCrossover,
            double pMutation, double Beta, bool isElitist, bool[] isTrainingSet, List<double[,]> dataSets, 
            string weightsAction, string wFileName)
        {
            MyGA = new GA(populationSize, maxEpochsGA, maxGenerations, pCrossover, pMutation, Beta, isElitist,
                N1, N2, N3, LearningRate, IsSigmoidFunction, IsType1, isTrainingSet, dataSets, weightsAction, wFileName);
            var c = MyGA.GAOptimization();

            // A loaded weights file supplies its own network type, hidden size and activation, and
            // these replace the current ones before the layers are sized.
            if (weightsAction == Constants.LOAD)
            {
                IsType1 = MyGA.IsType1;
                N2 = MyGA.N2;
                IsSigmoidFunction = MyGA.IsSigmoid;
            }

            // Both layers are replaced, so any weights the constructor built are discarded.
            HidLayer = new Layer(N2, N1, c.W12, c.HBias);
            OutLayer = new Layer(N3, N2, c.W23, c.OBias);
        }

        /// <summary>
        /// Mirrors SetGAParams with a PSO search. The PSO constructor already scores every
        /// particle, PSOOptimization then runs the iterations, and the lowest-error weights it
        /// found become the new layers.
        /// </summary>
        public void SetPSOParams(int numOfParticles, double c1, double c2, double w, int numOfIterations,
            int maxEpochsPSO, bool[] isTrainingSet, List<double[,]> dataSets, string weightsAction, string wFileName)
        {
            MyPSO = new PSO(numOfParticles, c1, c2, w, numOfIterations, maxEpochsPSO, N1, N2, N3, LearningRate,
                IsSigmoidFunction, IsType1, isTrainingSet, dataSets, weightsAction, wFileName);
            var c = MyPSO.PSOOptimization();

            if (weightsAction == Constants.LOAD)
            {
                IsType1 = MyPSO.IsType1;
                N2 = MyPSO.N2;
                IsSigmoidFunction = MyPSO.IsSigmoid;
            }

            HidLayer = new Layer(N2, N1, c.W12, c.HBias);
            OutLayer = new Layer(N3, N2, c.W23, c.OBias);
        }

        /// <summary>
        /// Copies the current weights into fresh arrays: W12[h, i] is hidden neuron h's weight for
        /// input i, and W23[o, h] is output neuron o's weight for hidden neuron h. The first
        /// constructor and PSO.SetWeights read this same layout.
        /// </summary>
        public Chromosome GetNeuralNetworkConfiguration()
        {
            Chromosome c = new Chromosome {
                W12 = new double[N2, N1],
                W23 = new double[N3, N2],
                HBias = new double[N2],
                OBias = new double[N3]
            };

            for (int i = 0; i < N2; i++)
            {
                for (int j = 0; j < N1; j++)
                {
                    c.W12[i, j] = HidLayer.Neurons[i].W[j];
                }
                c.HBias[i] = HidLayer.Neurons[i].Bias;
            }

            for (int i = 0; i < N3; i++)
            {
                for (int j = 0; j < N2; j++)
                {
                    c.W23[i, j] = OutLayer.Neurons[i].W[j];
                }
                c.OBias[i] = OutLayer.Neurons[i].Bias;
            }

            return c;
        }

        /// <summary>
        /// Returns the stored matrix itself, not a copy; it is null when the network was built
        /// without data sets.
        /// </summary>
        public double[,] GetTestingSet()
        {
            return TestingSet;
        }

        /// <summary>
        /// Concatenates the flagged data sets into TrainingSet and the rest into TestingSet,
        /// keeping their order. The first pass sums row counts to size both matrices, and the
        /// second copies each set in. Every set needs the same column count as the first.
        /// </summary>
        private void SetTrainingAndTestingSet()
        {
            int c = 0, trainingSetRowsNum = 0, testingSetRowsNum = 0, numOfColumns = 0, testingSetOffset = 0;
            int trainingSetOffset = 0;

            foreach(var trainSet in IsTrainingSet)
            {
                if (trainSet)
                    trainingSetRowsNum += DataSets.ElementAt(c).GetLength(0);
                else
                    testingSetRowsNum += DataSets.ElementAt(c).GetLength(0);

                if (c == 0)
                    numOfColumns = DataSets.ElementAt(c).GetLength(1);

                c++;
            }

            TrainingSet = new double[trainingSetRowsNum, numOfColumns];
            TestingSet = new double[testingSetRowsNum, numOfColumns];

            c = 0;
            foreach (var trainSet in IsTrainingSet)
            {
                if (trainSet)
                {
                    // Array.Copy treats both two-dimensional arrays as flat row-major sequences,
                    // so offsets count elements: after a 10 by 6 set, the next training set starts
                    // at element 60, which is row 10.
                    Array.Copy(DataSets.ElementAt(c), 0, TrainingSet, trainingSetOffset,
                        DataSets.ElementAt(c).Length);
                    trainingSetOffset += DataSets.ElementAt(c).Length;
                }
                    
                else
                {
                    Array.Copy(DataSets.ElementAt(c), 0, TestingSet, testingSetOffset,
                        DataSets.ElementAt(c).Length);
                    testingSetOffset += DataSets.ElementAt(c).Length;
                }

                c++;
            }
        }

        /// <summary>
        /// Loads the given row of the chosen matrix: columns 0 to N1 - 1 go to the input neurons
        /// and the next N3 columns go to Expected. With four inputs, columns 0 to 3 are inputs and
        /// columns 4 and 5 are the targets; any further columns are ignored.
        /// </summary>
        private void SetData(int index, bool isTrainingSet)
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
        /// Sigmoid maps into (0, 1), while the tanh formula maps into (-1, 1). This range is why
        /// Predict and TestNetwork set activationMin to 0 or -1.
        /// </summary>
        private double F(double x)
        {
            if(IsSigmoidFunction)
                return 1 / (1 + Math.Exp(-x));
            else
                return (Math.Exp(x) - Math.Exp(-x)) / (Math.Exp(x) + Math.Exp(-x));
        }

        /// <summary>
        /// Both branches expect an activation output: x(1 - x) and 1 - x^2 are the sigmoid and tanh
        /// derivatives written in terms of the output.
        /// </summary>
        private double FDerived(double x)
        {
            if (IsSigmoidFunction)
                return x * (1 - x);
            else
            {
                return 1 - Math.Pow(x, 2);
            }
        }

        /// <summary>
        /// Computes each hidden output as F of its weighted inputs plus bias, then computes each
        /// output neuron the same way from the hidden outputs. The hidden layer has to finish first
        /// because the output sums read it.
        /// </summary>
        private void Forward()
        {
            double sum;

            for (int h = 0; h < N2; h++)
            {
                sum = 0;
                for (int i = 0; i < N1; i++)
                {
                    sum += HidLayer.Neurons[h].W[i] * InLayer.Neurons[i].Out;
                }

                sum += HidLayer.Neurons[h].Bias;
                HidLayer.Neurons[h].Out = F(sum);
            }

            for (int o = 0; o < N3; o++)
            {
                sum = 0;
                for (int h = 0; h < N2; h++)
                {
                    sum += OutLayer.Neurons[o].W[h] * HidLayer.Neurons[h].Out;
                }

                sum += OutLayer.Neurons[o].Bias;
                OutLayer.Neurons[o].Out = F(sum);
            }
        }

        /// <summary>
        /// Returns half the summed squared difference over the output neurons: outputs 0.6 and 0.2
        /// against expected 0.5 and 0.4 give (0.01 + 0.04) / 2 = 0.025. SetData and Forward must
        /// run for the same row first.
        /// </summary>
        private double CheckError()
        {
            double error;
            error = 0;

            for (int i = 0; i < N3; i++)
                error += Math.Pow(OutLayer.Neurons[i].Out - Expected[i], 2);

            return (error / 2);
        }

        /// <summary>
        /// Applies one gradient step for the current row, using the outputs Forward left in the
        /// neurons and the Expected values from SetData.
        /// </summary>
        private void Backward()
        {
            var deltaO = new double[N3];
            var deltaH = new double[N2];
            double s;

            // Each output delta is the activation slope at that output times its error, which is
            // the gradient of CheckError's half squared error.
            for (int o = 0; o < N3; o++)
            {
                deltaO[o] = FDerived(OutLayer.Neurons[o].Out) * (OutLayer.Neurons[o].Out - Expected[o]);
            }

            // Hidden deltas are computed from the output weights before those weights change
            // below. Updating the output layer first would push errors back through the new
            // weights.
            for (int h = 0; h < N2; h++)
            {
                s = 0;
                for (int o = 0; o < N3; o++)
                {
                    s += deltaO[o] * OutLayer.Neurons[o].W[h];
                }

                deltaH[h] = FDerived(HidLayer.Neurons[h].Out) * s;
            }

            // Each weight moves against its gradient (the delta times the input feeding it),
            // scaled by LearningRate; biases use the delta alone.
            for (int o = 0; o < N3; o++)
            {
                for (int h = 0; h < N2; h++)
                {
                    OutLayer.Neurons[o].W[h] = OutLayer.Neurons[o].W[h] - LearningRate * deltaO[o] * HidLayer.Neurons[h].Out;
                }

                OutLayer.Neurons[o].Bias = OutLayer.Neurons[o].Bias - LearningRate * deltaO[o];
            }

            for (int h = 0; h < N2; h++)
            {
                for (int i = 0; i < N1; i++)
                {
                    HidLayer.Neurons[h].W[i] = HidLayer.Neurons[h].W[i] - LearningRate * deltaH[h] * InLayer.Neurons[i].Out;
                }

                HidLayer.Neurons[h].Bias = HidLayer.Neurons[h].Bias - LearningRate * deltaH[h];
            }
        }

        /// <summary>
        /// Runs one epoch: every training row, in order, is loaded, forwarded, scored and used for
        /// an immediate weight update. The result is the sum of the row errors, not their mean, and
        /// it is also kept in TrainingError for TestNetwork.
        /// </summary>
        public double Backpropagation()
        {
            double error = 0;

            for (int i = 0; i < TrainingSet.GetLength(0); i++)
            {
                SetData(i, true);
                Forward();
                error += CheckError();
                Backward();
            }

            TrainingError = error;
            return error;
        }

        /// <summary>
        /// Predicts from raw inputs. Each of the first N1 values is passed to NormalizeData with
        /// the data bounds 0 and 226 first and the activation bounds second, and the outputs are
        /// passed back with the bounds swapped.
        /// </summary>
        public double[] Predict(double[] inParams)
        {
            var outArray = new double[N3];
            double activationMin;
            if (IsSigmoidFunction)
                activationMin = 0;
            else
                activationMin = -1;

            for (int i = 0;i < N1;i++)
            {
                // The normalized value is written back into inParams, so the caller's array is
                // changed.
                inParams[i] = 
                    MathUtils.NormalizeData(inParams[i], Constants.cMinDataValue, Constants.cMaxDataValue, activationMin, 1);
                InLayer.Neurons[i].Out = inParams[i];
            }

            Forward();
            for (int i = 0;i < N3;i++)
            {
                outArray[i] = OutLayer.Neurons[i].Out;
                outArray[i] = 
                    MathUtils.NormalizeData(outArray[i], activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
            }

            return outArray;
        }

        /// <summary>
        /// Scores every testing row without updating weights and writes one sheet row per testing
        /// row to the workbook at path. It also writes the learning rate, the last training error
        /// and the summed testing error, which is the value returned.
        /// </summary>
        public double TestNetwork(string path)
        {
            var fi = new FileInfo(path);
            ExcelWorksheet ws;
            double errorTesting = 0;
            // With four inputs, seven hidden neurons and type 1, the sheet is named
            // PredictionResults_N1+3_True.
            var excelSheetName = "PredictionResults_N1+" + Convert.ToString(N2 - N1) + "_" + Convert.ToString(IsType1);

            using (ExcelPackage excel = new ExcelPackage(fi))
            {
                ws = excel.Workbook.Worksheets.Add(excelSheetName);

                ws.Cells[1, 7].Value = "Learning Rate";
                ws.Cells[1, 8].Value = "Training error";
                ws.Cells[1, 9].Value = "Testing error";
                ws.Cells[1, 1].Value = "Time[h]";
                ws.Cells[1, 2].Value = "Predicted Alcohol Concentration";
                ws.Cells[1, 3].Value = "Expected Alcohol Concentration";
                ws.Cells[1, 4].Value = "Predicted Substrate";
                ws.Cells[1, 5].Value = "Expected Substrate";

                // Predictions and targets are both passed through NormalizeData with the
                // activation bounds first, the same direction Predict uses for its outputs.
                int activationMin;
                if (IsSigmoidFunction)
                    activationMin = 0;
                else
                    activationMin = -1;

                // Sheet rows start at 2 because row 1 holds the headers.
                for (int i = 0; i < TestingSet.GetLength(0); i++)
                {
                    SetData(i, false);
                    Forward();
                    errorTesting += CheckError();

                    // Column 1 takes the row's second input column, converted and rounded, under
                    // the Time[h] header.
                    ws.Cells[i + 2, 1].Value = Math.Round(MathUtils.NormalizeData(
                        InLayer.Neurons[1].Out, activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue));
                    
                    // Output neuron 0 pairs with the alcohol columns and output neuron 1 pairs
                    // with the substrate columns.
                    ws.Cells[i + 2, 2].Value = MathUtils.NormalizeData(
                        OutLayer.Neurons[0].Out, activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                    ws.Cells[i + 2, 3].Value = MathUtils.NormalizeData(
                        Expected[0], activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);

                    ws.Cells[i + 2, 4].Value = MathUtils.NormalizeData(
                        OutLayer.Neurons[1].Out, activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                    ws.Cells[i + 2, 5].Value = MathUtils.NormalizeData(
                        Expected[1], activationMin, 1, Constants.cMinDataValue, Constants.cMaxDataValue);
                }

                ws.Cells[2, 7].Value = LearningRate;
                // TrainingError holds the error of the last training epoch.
                ws.Cells[2, 8].Value = TrainingError;
                ws.Cells[2, 9].Value = errorTesting;

                // Save writes the workbook, including the new sheet, back to path.
                excel.Save();
            }

            return errorTesting;
        }
    }
}
