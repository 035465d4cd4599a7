namespace GSTCompliance.Tests;

/// <summary>Input files the tests make for the import jobs.</summary>
public static class TestData
{
    /// <summary>Writes a CSV file (first line the header) under the test data folder and returns its path.</summary>
    public static string Csv(params string[] lines)
    {
        var path = Path.Combine(TestHost.Root, "input-" + Guid.NewGuid().ToString("N")[..8] + ".csv");
        File.WriteAllLines(path, lines);
        return path;
    }
}
