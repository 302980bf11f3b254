using System;
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml;

/// <summary>
/// Made-up fermentation runs for the tests, one table per temperature (26, 24, 22, 20 °C): a row
/// every 12 hours with X, t, T, S0, [CO2, pH,] P and S, raw values in 0..226 divided by scale, plus min.
/// </summary>
public static class SampleWorkbook
{
    public static List<double[,]> Tables(bool isType1, int sheets = 4, double scale = 1, double min = 0)
    {
        var tables = new List<double[,]>();
        foreach (int T in new[] { 26, 24, 22, 20 }[..sheets])
        {
            var table = new double[19, isType1 ? 6 : 8];
            for (int r = 0; r < 19; r++)
            {
                int t = 12 * r;
                double P = Math.Round(95 * (1 - Math.Exp(-0.0062 * T / 26 * t)), 3);
                var row = new List<double> { Math.Round(0.2 + 6 / (1 + Math.Exp(-(t - 48) / 12.0)) * T / 26, 3), t, T, 200 };
                if (!isType1)
                    row.AddRange(new[] { Math.Round(20 * P / 95, 3), Math.Round(3.6 - 0.3 * P / 95, 3) });
                row.AddRange(new[] { P, Math.Round(200 - 2.05 * P, 3) });
                for (int c = 0; c < row.Count; c++)
                    table[r, c] = min + row[c] / scale;
            }
            tables.Add(table);
        }
        return tables;
    }

    /// <summary>
    /// Writes one sheet per table, with a header row above the values.
    /// </summary>
    public static string Write(string path, List<double[,]> tables)
    {
        using (var package = new ExcelPackage(new FileInfo(path)))
        {
            foreach (var table in tables)
            {
                var sheet = package.Workbook.Worksheets.Add("Sheet" + (package.Workbook.Worksheets.Count + 1));
                for (int c = 0; c < table.GetLength(1); c++)
                {
                    sheet.Cells[1, c + 1].Value = "column " + (c + 1);
                    for (int r = 0; r < table.GetLength(0); r++)
                        sheet.Cells[r + 2, c + 1].Value = table[r, c];
                }
            }
            package.Save();
        }
        return path;
    }
}
