/*
 * Checks OutName.Next, which numbers output files as prefix_dd.MM.yy;NN with the extension. Each
 * test works in its own temp folder, which Dispose deletes.
 */
using System.Globalization;
using Xunit;

namespace TalriNor.Tests;

public class OutNameTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("talrinor-out").FullName;
    /// <summary>
    /// Today in the dd.MM.yy form used in file names, for example 05.03.24.
    /// </summary>
    static string Day => DateTime.Now.ToString("dd'.'MM'.'yy", CultureInfo.InvariantCulture);

    public void Dispose() => Directory.Delete(_dir, true);

    string Touch(string name) { var p = Path.Combine(_dir, name); File.WriteAllText(p, ""); return p; }

    [Fact]
    public void CsvExportTakesTheNumberOfTheScreenshotBeforeIt()
    {
        Touch($"X_{Day};01.png");
        // In pair mode a CSV takes the number of the latest screenshot when no CSV with that
        // number exists yet.
        string csv = OutName.Next(_dir, "X", ".csv", pair: true);
        Assert.Equal($"X_{Day};01.csv", Path.GetFileName(csv));
        File.WriteAllText(csv, "");
        // Once 01.csv exists, the next CSV moves to 02 even though there is no 02 screenshot.
        Assert.Equal($"X_{Day};02.csv", Path.GetFileName(OutName.Next(_dir, "X", ".csv", pair: true)));
        // the next screenshot and its CSV share a number again
        Touch($"X_{Day};03.png");
        Assert.Equal($"X_{Day};03.csv", Path.GetFileName(OutName.Next(_dir, "X", ".csv", pair: true)));
    }

    [Fact]
    public void NumbersWithinADayIgnoringOtherNamesAndGrowingPast99()
    {
        Assert.Equal($"X_{Day};01.png", Path.GetFileName(OutName.Next(_dir, "X", ".png")));
        Touch($"X_{Day};01.png");
        Touch($"Y_{Day};07.png");
        // Other prefixes and non-numeric suffixes are ignored, so only X;01 counts.
        Touch($"X_{Day};ab.png");
        Assert.Equal($"X_{Day};02.png", Path.GetFileName(OutName.Next(_dir, "X", ".png")));
        Touch($"X_{Day};99.png");
        // The counter is not limited to two digits: after 99 comes 100.
        Assert.Equal($"X_{Day};100.png", Path.GetFileName(OutName.Next(_dir, "X", ".png")));
    }
}
