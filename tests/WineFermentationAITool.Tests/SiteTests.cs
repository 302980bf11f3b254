/*
 * Drives the web app end to end through WebApplicationFactory, with a fresh temporary content root
 * under which the app writes its files into Files. The client keeps the session cookie between
 * requests, so each test walks the form chain: network settings, optionally GA or PSO settings,
 * then the upload on TrainTestForm, then /Results and its chart data. Post first GETs a page to
 * take its antiforgery token and sends a Referer, and redirects are not followed, so each test can
 * assert where a form leads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using OfficeOpenXml;
using Xunit;

public class SiteTests : IClassFixture<WebApplicationFactory<Program>>
{
    /// <summary>
    /// Static, so every test and every factory client shares one content root; files written by one
    /// test stay visible to the others.
    /// </summary>
    private static readonly string ContentRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
    private static readonly string FilesDir = Path.Combine(ContentRoot, "Files");
    private readonly HttpClient Client;

    public SiteTests(WebApplicationFactory<Program> factory)
    {
        // With AllowAutoRedirect off, a redirect comes back as the response and its Location can
        // be checked.
        Client = factory.WithWebHostBuilder(builder => builder.UseContentRoot(ContentRoot)).CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
    }

    /// <summary>
    /// Posts a form as a browser does: with the antiforgery token of the page and the page as Referer.
    /// </summary>
    private async Task<HttpResponseMessage> Post(string page, Dictionary<string, string> fields, string handler = null, string upload = null)
    {
        var get = new HttpRequestMessage(HttpMethod.Get, page);
        // TrainTestForm sends a request without a Referer to "/" (see the last but one test), so
        // the GET carries one.
        get.Headers.Referrer = new Uri(Client.BaseAddress, "/");
        string html = await (await Client.SendAsync(get)).Content.ReadAsStringAsync();
        var form = new MultipartFormDataContent
        {
            { new StringContent(Regex.Match(html, "__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value), "__RequestVerificationToken" }
        };
        foreach (var field in fields)
            form.Add(new StringContent(field.Value), field.Key);
        if (upload != null)
            form.Add(new ByteArrayContent(File.ReadAllBytes(upload)), "UploadFiles", Path.GetFileName(upload));
        // A handler in the query string selects a named handler such as TrainTest or Previous
        // instead of plain POST.
        var request = new HttpRequestMessage(HttpMethod.Post, page + (handler == null ? "" : "?handler=" + handler)) { Content = form };
        request.Headers.Referrer = new Uri(Client.BaseAddress, page);
        return await Client.SendAsync(request);
    }

    /// <summary>
    /// Posts network settings with 2 for HiddenLayer, rate 0.5 and 40 epochs; the response is a
    /// redirect chosen by initType.
    /// </summary>
    private Task<HttpResponseMessage> PostNetwork(bool isType1, bool isSigmoid, string initType) =>
        Post("/Forms/NeuralNetworkForm", new Dictionary<string, string>
        {
            ["Settings.IsType1"] = isType1.ToString(), ["Settings.HiddenLayer"] = "2", ["Settings.LearningRate"] = "0.5",
            ["Settings.IsSigmoid"] = isSigmoid.ToString(), ["Settings.InitType"] = initType, ["Settings.MaxEpochs"] = "40"
        });

    /// <summary>
    /// Uploads four sheets, sheet 2 for testing, and returns the chart series of the results.
    /// </summary>
    private async Task<JsonElement> TrainTest(string workbook, string configFileName = null)
    {
        // Sheet 2 is flagged false and is therefore the testing sheet; the network file is saved
        // only when a name is given.
        var fields = new Dictionary<string, string>
        {
            ["NN_Model.IsTrainingSet[0]"] = "true", ["NN_Model.IsTrainingSet[1]"] = "false",
            ["NN_Model.IsTrainingSet[2]"] = "true", ["NN_Model.IsTrainingSet[3]"] = "true",
            ["SaveNNConfig"] = (configFileName != null).ToString(), ["ConfigFileName"] = configFileName ?? ""
        };
        var response = await Post("/Forms/TrainTestForm", fields, "TrainTest", workbook);
        // A successful run redirects to /Results.
        Assert.Equal("/Results", response.Headers.Location.OriginalString);
        // The training and testing errors, in the activation range.
        var errors = Regex.Matches(await Client.GetStringAsync("/Results"), "readonly placeholder=\"([^\"]+)\"").Select(m => double.Parse(m.Groups[1].Value)).ToArray();
        // Both errors must be positive and below 1.
        Assert.All(errors, error => Assert.InRange(error, 1e-6, 1));
        return JsonDocument.Parse(await Client.GetStringAsync("/Results?handler=ChartData")).RootElement;
    }

    /// <summary>
    /// A new name for each workbook, so tests never overwrite each other's uploads.
    /// </summary>
    private static string Workbook(bool isType1) =>
        SampleWorkbook.Write(Path.Combine(ContentRoot, Guid.NewGuid().ToString("N") + ".xlsx"), SampleWorkbook.Tables(isType1));

    private static void AssertExpectedSeries(JsonElement charts, bool isType1)
    {
        double[,] testing = SampleWorkbook.Tables(isType1)[1];
        // Expected alcohol is column 4 for type 1 and column 6 for type 2, expected substrate the
        // next column.
        int p = isType1 ? 4 : 6;
        // Series order: predicted alcohol, expected alcohol, predicted substrate, expected
        // substrate, each with 19 points.
        Assert.Equal(4, charts.GetArrayLength());
        Assert.All(charts.EnumerateArray(), series => Assert.Equal(19, series.GetArrayLength()));
        for (int r = 0; r < 19; r++)
        {
            Assert.Equal(testing[r, 1], charts[1][r].GetProperty("time").GetInt32());
            Assert.Equal(testing[r, p], charts[1][r].GetProperty("value").GetDouble(), 6);
            Assert.Equal(testing[r, p + 1], charts[3][r].GetProperty("value").GetDouble(), 6);
            // Predicted alcohol has to come back in raw units, inside the 0..226 range of the
            // sample data.
            Assert.InRange(charts[0][r].GetProperty("value").GetDouble(), 0, 226);
        }
    }

    [Fact]
    public async Task IndexLeadsToTheForms()
    {
        string index = await Client.GetStringAsync("/");

        Assert.Contains("href=\"/Forms/NeuralNetworkForm\"", index);
        Assert.Contains("href=\"/Forms/PredictionForm\"", index);
    }

    [Fact]
    public async Task XavierTrainsAndChartsTheTestingSheetInGramsPerLitre()
    {
        var response = await PostNetwork(true, true, "xavier");
        // With xavier no optimizer form comes in between.
        Assert.Equal("/Forms/TrainTestForm", response.Headers.Location.OriginalString);

        AssertExpectedSeries(await TrainTest(Workbook(true)), true);
        // The results workbook lands in Files under a name built from type, hidden size,
        // activation, rate and initType.
        using (var package = new ExcelPackage(new FileInfo(Path.Combine(FilesDir, "Results_Type1_2_Sigmoid_0.5_xavier.xlsx"))))
            Assert.InRange((double)package.Workbook.Worksheets.First().Cells[2, 8].Value, 1e-6, 1);
    }

    [Fact]
    public async Task GASavesItsFirstPopulationAndLoadsItBack()
    {
        var ga = new Dictionary<string, string>
        {
            ["Settings.populationSize"] = "4", ["Settings.maxEpochs"] = "2", ["Settings.maxGenerations"] = "2", ["Settings.pCrossover"] = "0.5",
            ["Settings.pMutation"] = "0.1", ["Settings.Beta"] = "0.5", ["Settings.isElitist"] = "true",
            ["Settings.weightsAction"] = "SAVE", ["Settings.weightsFileName"] = "ga.txt"
        };
        Assert.Equal("/Forms/GeneticAlgorithmForm", (await PostNetwork(true, true, "ga")).Headers.Location.OriginalString);
        await Post("/Forms/GeneticAlgorithmForm", ga);
        string workbook = Workbook(true);
        await TrainTest(workbook);

        string[] saved = File.ReadAllLines(Path.Combine(FilesDir, "ga.txt"));
        // N2 is 6: 2 hidden from the form plus the 4 type 1 inputs.
        Assert.Equal(new[] { "IsType1:True", "N2:6", "IsSigmoid:True", "PopulationSize:4" }, saved.Take(4));
        // 8 lines: the 4 header lines and then 4 more, matching the population size of 4.
        Assert.Equal(8, saved.Length);

        ga["Settings.weightsAction"] = "LOAD";
        await Post("/Forms/GeneticAlgorithmForm", ga);
        // The GA form shows the LOAD setting again, so it was kept in session.
        Assert.Contains("value=\"LOAD\" selected", await Client.GetStringAsync("/Forms/GeneticAlgorithmForm"));
        AssertExpectedSeries(await TrainTest(workbook), true);
    }

    [Fact]
    public async Task PSOTrainsAndPreviousGoesBackToItsForm()
    {
        Assert.Equal("/Forms/ParticleSwarmOptimizationForm", (await PostNetwork(true, true, "pso")).Headers.Location.OriginalString);
        await Post("/Forms/ParticleSwarmOptimizationForm", new Dictionary<string, string>
        {
            ["Settings.numOfParticles"] = "6", ["Settings.c1"] = "2", ["Settings.c2"] = "2", ["Settings.w"] = "0.7",
            ["Settings.numOfIterations"] = "10", ["Settings.maxEpochsPSO"] = "2", ["Settings.weightsAction"] = "none"
        });

        var charts = await TrainTest(Workbook(true));

        AssertExpectedSeries(charts, true);
        var previous = await Post("/Forms/TrainTestForm", new Dictionary<string, string>(), "Previous");
        // Previous goes back to the form chosen by the stored initType, and the PSO settings are
        // still filled in.
        Assert.Equal("/Forms/ParticleSwarmOptimizationForm", previous.Headers.Location.OriginalString);
        Assert.Contains("name=\"Settings.numOfParticles\" value=\"6\"", await Client.GetStringAsync("/Forms/ParticleSwarmOptimizationForm"));
    }

    [Fact]
    public async Task PredictionFromASavedType2TanhNetworkEqualsItsTestResults()
    {
        await PostNetwork(false, false, "xavier");
        var charts = await TrainTest(Workbook(false), "net.txt");
        AssertExpectedSeries(charts, false);
        // N2 is 8: 2 hidden plus the 6 type 2 inputs.
        Assert.Equal("N2:8", File.ReadAllLines(Path.Combine(FilesDir, "net.txt"))[1]);
        double[,] testing = SampleWorkbook.Tables(false)[1];

        var response = await Post("/Forms/PredictionForm", new Dictionary<string, string>
        {
            ["ConfigFileName"] = "net.txt", ["Prediction.biomassConcentration"] = testing[5, 0].ToString("R"), ["Prediction.time"] = "60",
            ["Prediction.temperature"] = "24", ["Prediction.initialSubstrate"] = "200",
            ["Prediction.CO2Concentration"] = testing[5, 4].ToString("R"), ["Prediction.ph"] = testing[5, 5].ToString("R")
        });

        string html = await response.Content.ReadAsStringAsync();
        double Output(string id) => double.Parse(Regex.Match(html, "id=\"" + id + "\">([^<]+)<").Groups[1].Value);
        // Prediction from the saved file must equal the predicted alcohol and substrate of the
        // same row in the test results.
        Assert.Equal(charts[0][5].GetProperty("value").GetDouble(), Output("alcohol"), 9);
        Assert.Equal(charts[2][5].GetProperty("value").GetDouble(), Output("substrate"), 9);
    }

    [Fact]
    public async Task TrainTestFormWithoutRefererGoesToIndex()
    {
        var response = await Client.GetAsync("/Forms/TrainTestForm");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Without a Referer the form is not shown and the client is sent to "/".
        Assert.Equal("/", response.Headers.Location.OriginalString);
    }

    [Fact]
    public async Task FileNamesThatLeaveFilesAreRefused()
    {
        await PostNetwork(true, true, "ga");
        // The weights file name points one level above Files.
        await Post("/Forms/GeneticAlgorithmForm", new Dictionary<string, string>
        {
            ["Settings.populationSize"] = "2", ["Settings.maxEpochs"] = "1", ["Settings.isElitist"] = "true",
            ["Settings.weightsAction"] = "SAVE", ["Settings.weightsFileName"] = "../escaped.txt"
        });

        var response = await Post("/Forms/TrainTestForm", new Dictionary<string, string> { ["NN_Model.IsTrainingSet[0]"] = "true" }, "TrainTest", Workbook(true));

        // The request must fail, and no file may appear outside Files.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.False(File.Exists(Path.Combine(ContentRoot, "escaped.txt")));
    }
}
