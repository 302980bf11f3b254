/*
 * Tests for the NN_GA library and its console entry point. Each test writes sample workbooks into
 * its own temporary directory, trains and tests a network on them, then reads the results workbook
 * back and compares it with the unscaled sample tables. Private members such as Main, TrainingSet,
 * FDerived and the GA's populations and parents are read or replaced through reflection, so these
 * tests break if those names change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NN_GA;
using OfficeOpenXml;
using Xunit;

public class NeuralNetworkTests
{
    /// <summary>
    /// xUnit makes a new instance for every test, so each test gets a fresh directory and files
    /// such as results.xlsx never collide between tests.
    /// </summary>
    private readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    private static double[,] ResultRows(string path, string sheetName)
    {
        using (var package = new ExcelPackage(new FileInfo(path)))
        {
            var sheet = package.Workbook.Worksheets[sheetName];
            // Dimension.End.Row counts the header row, so a sheet with 20 used rows gives 19 data
            // rows.
            var rows = new double[sheet.Dimension.End.Row - 1, 5];
            for (int r = 0; r < rows.GetLength(0); r++)
                for (int c = 0; c < 5; c++)
                    rows[r, c] = Convert.ToDouble(sheet.Cells[r + 2, c + 1].Value);
            return rows;
        }
    }

    /// <summary>
    /// Compares the time (index 0), expected alcohol (index 2) and expected substrate (index 4)
    /// with the raw testing table. outputColumn is 4 for type 1 rows (X, t, T, S0, P, S) and 6 for
    /// type 2 rows, which add CO2 and pH; the tolerance is 0.01 in raw units.
    /// </summary>
    private static void AssertExpected(double[,] rows, double[,] rawTestingTable, int outputColumn)
    {
        // There must be exactly one result row per testing row.
        Assert.Equal(rawTestingTable.GetLength(0), rows.GetLength(0));
        for (int r = 0; r < rows.GetLength(0); r++)
        {
            Assert.Equal(rawTestingTable[r, 1], rows[r, 0], 0.01);
            Assert.Equal(rawTestingTable[r, outputColumn], rows[r, 2], 0.01);
            Assert.Equal(rawTestingTable[r, outputColumn + 1], rows[r, 4], 0.01);
        }
    }

    [Fact]
    public void MainTrainsOnSheetsOneAndThreeAndTestsOnSheetTwo()
    {
        // Three type 1 sheets divided by 226, so every value lies in 0..1.
        string data = SampleWorkbook.Write(Path.Combine(Dir, "data.xlsx"), SampleWorkbook.Tables(true, 3, 226));
        // The results file is looked for in Dir below, so the working directory is set there
        // before Main runs.
        Directory.SetCurrentDirectory(Dir);

        // Main is private and static; the outer object[] holds one argument, the string[] with the
        // data path.
        typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { data } });

        string results = Path.Combine(Dir, "N1+6_Set1vsSet2_0,6_Sigmoid.xlsx");
        double[,] rows = ResultRows(results, "PredictionResults_N1+6_True");
        // Expected values are compared with the unscaled sheet 2, so the results workbook has to
        // be written in raw units.
        AssertExpected(rows, SampleWorkbook.Tables(true)[1], 4);
        // Predicted alcohol (index 1) must be within 5 raw units of the expected value (index 2).
        for (int r = 0; r < rows.GetLength(0); r++)
            Assert.Equal(rows[r, 2], rows[r, 1], 5.0);
    }

    [Fact]
    public void NormalizeDataSetScalesEverySheetIntoANewWorkbookThatTrainsAndTests()
    {
        // Four unscaled type 2 sheets, values up to about 226.
        string raw = SampleWorkbook.Write(Path.Combine(Dir, "raw.xlsx"), SampleWorkbook.Tables(false));

        NeuralNetwork.NormalizeDataSet(raw, 0, 226, 0, 1);

        string normalized = Path.Combine(Dir, "rawNormalized0,1.xlsx");
        using (var package = new ExcelPackage(new FileInfo(normalized)))
        {
            // The test expects the new sheets to be named after the sample temperatures, in the
            // order of the input sheets.
            Assert.Equal(new[] { "Data26", "Data24", "Data22", "Data20" }, package.Workbook.Worksheets.Select(s => s.Name));
            var sheet = package.Workbook.Worksheets["Data24"];
            // The input headers read "column 1".."column 8", so this checks that the new workbook
            // has its own header row, with pH in column 6.
            Assert.Equal("pH", sheet.Cells[1, 6].Value);
            // Sheet 2, row index 5, column index 6 (P) divided by 226 must sit in cell row 7,
            // column 7, below the header and 1-based.
            Assert.Equal(SampleWorkbook.Tables(false)[1][5, 6] / 226, (double)sheet.Cells[7, 7].Value, 12);
        }

        // Its output is the console program's input: sheets 1, 2 and 4 train, sheet 3 tests.
        var network = new NeuralNetwork(false, 2, 5, true, true, 3, new[] { true, true, false, true });
        network.ReadDataFile(normalized);
        network.Backpropagation();
        network.TestNetwork(Path.Combine(Dir, "results.xlsx"));
        // The one false flag marks the third sheet as the testing set, and type 2 expected outputs
        // start at column 6.
        AssertExpected(ResultRows(Path.Combine(Dir, "results.xlsx"), "PredictionResults_N1+2_False"), SampleWorkbook.Tables(false)[2], 6);
    }

    [Fact]
    public void TablesSplitByFlagsInOrder()
    {
        List<double[,]> tables = SampleWorkbook.Tables(true, 4, 226);
        var network = new NeuralNetwork(true, 2, 5, true, true, 1, new[] { false, true, false, true }, tables);

        double[,] training = (double[,])typeof(NeuralNetwork).GetField("TrainingSet", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(network);
        // Cast<double> flattens in row-major order, so this checks that the training set is sheet
        // 2's rows followed by sheet 4's, in flag order.
        Assert.Equal(tables[1].Cast<double>().Concat(tables[3].Cast<double>()), training.Cast<double>());

        network.TestNetwork(Path.Combine(Dir, "results.xlsx"));
        double[,] rows = ResultRows(Path.Combine(Dir, "results.xlsx"), "PredictionResults_N1+2_True");
        var raw = SampleWorkbook.Tables(true);
        // 38 = 19 rows of sheet 1 + 19 rows of sheet 3, the two sheets flagged false.
        Assert.Equal(38, rows.GetLength(0));
        // Row 18 is the last row of sheet 1 and row 19 the first of sheet 3, so testing rows
        // follow the sheet order; the values are compared with unscaled tables.
        Assert.Equal(raw[0][18, 4], rows[18, 2], 9);
        Assert.Equal(raw[2][0, 4], rows[19, 2], 9);
        Assert.Equal(raw[2][18, 5], rows[37, 4], 9);
    }

    [Fact]
    public void GAWeightsBuildTheLayersThatThenTrainAndTest()
    {
        List<double[,]> tables = SampleWorkbook.Tables(true, 3, 226);
        bool[] flags = { true, false, true };
        var network = new NeuralNetwork(true, 2, 5, true, false, 20, flags, tables);
        // With the fifth argument false no hidden layer exists yet; SetGAParams has to supply the
        // weights.
        Assert.Null(network.HidLayer);

        network.SetGAParams(4, 2, 2, 0.5, 0.1, 0.5, true, flags, tables);

        // Six hidden neurons result from 4 type 1 inputs plus 2, and each output neuron has one
        // weight per hidden neuron.
        Assert.Equal(6, network.HidLayer.Neurons.Length);
        Assert.All(network.OutLayer.Neurons, n => Assert.Equal(6, n.W.Length));
        // Both errors are measured on data scaled into 0..1, so they stay below 1.
        Assert.True(network.Backpropagation() < 1);
        Assert.True(network.TestNetwork(Path.Combine(Dir, "results.xlsx")) < 1);
    }

    [Fact]
    public void TournamentDrawsItsParentsFromThePopulationAsItEvolves()
    {
        var ga = new GA(2, 1, 1, 0.5, 0.1, 0.5, false, 4, 6, 2, 0.5, true, true, new[] { true, false, true }, SampleWorkbook.Tables(true, 3, 226));
        var evolved = new Chromosome(4, 6, 2);
        // Population and OrderedPopulation are made different lists, so the assertion can tell
        // which one the tournament reads.
        Set(ga, "Population", new List<Chromosome> { new Chromosome(4, 6, 2), new Chromosome(4, 6, 2) });
        Set(ga, "OrderedPopulation", new List<Chromosome> { evolved, new Chromosome(4, 6, 2) { Fitness = 1 } });

        typeof(GA).GetMethod("SelectParents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(ga, null);

        var parent = (Chromosome)typeof(GA).GetField("Parent1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ga);
        // Parent1 must be the first chromosome of OrderedPopulation, not one from Population.
        Assert.Equal(evolved.W12, parent.W12);
    }

    /// <summary>
    /// Writes a private instance field by name; a missing field makes GetField return null and
    /// SetValue throw.
    /// </summary>
    private static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

    [Fact]
    public void DerivativesTakeTheActivatedOutput()
    {
        MethodInfo derived = typeof(NeuralNetwork).GetMethod("FDerived", BindingFlags.NonPublic | BindingFlags.Instance);

        // Given the activated output y = 0.5, sigmoid gives y(1−y) = 0.25 and tanh gives 1−y² =
        // 0.75; the fourth argument picks sigmoid.
        Assert.Equal(0.25, derived.Invoke(new NeuralNetwork(true, 2, 5, true), new object[] { 0.5 }));
        Assert.Equal(0.75, derived.Invoke(new NeuralNetwork(true, 2, 5, false), new object[] { 0.5 }));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void PredictMapsRawValuesThroughTheNetworkAndATakenOverNetworkPredictsTheSame(bool isSigmoid)
    {
        // The tables are scaled into the activation range: 0..1 for sigmoid, -1..1 for tanh.
        var tables = isSigmoid ? SampleWorkbook.Tables(true, 3, 226) : SampleWorkbook.Tables(true, 3, 113, -1);
        var network = new NeuralNetwork(true, 6, 5, isSigmoid, true, 50, new[] { true, false, true }, tables);
        network.Backpropagation();
        network.TestNetwork(Path.Combine(Dir, "results.xlsx"));
        double[,] rows = ResultRows(Path.Combine(Dir, "results.xlsx"), "PredictionResults_N1+6_True");
        double[,] raw = SampleWorkbook.Tables(true)[1];

        // Predict takes raw X, t, T and S0 of sheet 2, row 5, and must match the predicted alcohol
        // (index 1) and substrate (index 3) that TestNetwork wrote, so both map between raw and
        // scaled values alike.
        double[] predicted = network.Predict(new[] { raw[5, 0], raw[5, 1], raw[5, 2], raw[5, 3] });

        Assert.Equal(rows[5, 1], predicted[0], 9);
        Assert.Equal(rows[5, 3], predicted[1], 9);

        var other = new NeuralNetwork(true, 6, 5, isSigmoid, true);
        // After SetNetwork the second network must give exactly the same outputs as the one it
        // took over.
        other.SetNetwork(network);
        Assert.Equal(predicted, other.Predict(new[] { raw[5, 0], raw[5, 1], raw[5, 2], raw[5, 3] }));
    }
}
