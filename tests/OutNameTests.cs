using System.Globalization;
using Xunit;

namespace TalriNor.Tests;

public class OutNameTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("talrinor-out").FullName;
    static string Day => DateTime.Now.ToString("dd'.'MM'.'yy", CultureInfo.InvariantCulture);

    public void Dispose() => Directory.Delete(_dir, true);

    string Touch(string name) { var p = Path.Combine(_dir, name); File.WriteAllText(p, ""); return p; }

    [Fact]
    public void CsvExportTakesTheNumberOfTheScreenshotBeforeIt()
    {
        Touch($"X_{Day};01.png");
        string csv = OutName.Next(_dir, "X", ".csv", pair: true);
        Assert.Equal($"X_{Day};01.csv", Path.GetFileName(csv));
        File.WriteAllText(csv, "");
        Assert.Equal($"X_{Day};02.csv", Path.GetFileName(OutName.Next(_dir, "X", ".csv", pair: true)));
    }
}
