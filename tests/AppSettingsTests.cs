/*
 * Checks that AppSettings survives a save and load, resets invalid values on load, and falls back
 * to a default output folder. All three tests share the static settings and the single file at
 * FilePath, so each one sets the values it asserts.
 */
using Xunit;

namespace TalriNor.Tests;

public class AppSettingsTests
{
    /// <summary>
    /// Puts raw JSON in the settings file directly, bypassing Save, to test how Load handles
    /// hand-made content.
    /// </summary>
    static void Write(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(AppSettings.FilePath)!);
        File.WriteAllText(AppSettings.FilePath, json);
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        AppSettings.AsioDriver = "UMC ASIO"; AppSettings.InputStart = 2; AppSettings.OutputStart = 4;
        AppSettings.SampleRate = 96000; AppSettings.SweepRefDbfs = -12; AppSettings.SaveDir = "/tmp/x";
        AppSettings.ReportLight = true;
        AppSettings.Save();
        // Each value is changed away from what was saved, so the assertion can only pass if Load
        // restores it from the file.
        AppSettings.AsioDriver = ""; AppSettings.InputStart = 0; AppSettings.OutputStart = 0;
        AppSettings.SampleRate = 0; AppSettings.SweepRefDbfs = -6; AppSettings.SaveDir = ""; AppSettings.ReportLight = false;
        AppSettings.Load();
        Assert.Equal(("UMC ASIO", 2, 4, 96000, -12.0, "/tmp/x", true),
            (AppSettings.AsioDriver, AppSettings.InputStart, AppSettings.OutputStart, AppSettings.SampleRate,
             AppSettings.SweepRefDbfs, AppSettings.SaveDir, AppSettings.ReportLight));
    }

    [Fact]
    public void LoadClampsOutOfRangeValuesAndIgnoresBrokenFiles()
    {
        // Going by the asserts, a sample rate of 44100 becomes 0, −30 dBFS becomes −6, and
        // negative channel starts become 0.
        Write("{\"SampleRate\":44100,\"SweepRefDbfs\":-30,\"InputStart\":-3,\"OutputStart\":-1}");
        AppSettings.Load();
        Assert.Equal((0, -6.0, 0, 0), (AppSettings.SampleRate, AppSettings.SweepRefDbfs, AppSettings.InputStart, AppSettings.OutputStart));
        // Accepted values pass through as written: 192000 Hz and −12 dBFS.
        Write("{\"SweepRefDbfs\":-12,\"SampleRate\":192000}");
        AppSettings.Load();
        Assert.Equal((192000, -12.0), (AppSettings.SampleRate, AppSettings.SweepRefDbfs));
        // Both malformed JSON and a literal null leave the previously loaded values unchanged.
        foreach (var broken in new[] { "{ broken", "null" })
        {
            Write(broken);
            AppSettings.Load();
            Assert.Equal((192000, -12.0), (AppSettings.SampleRate, AppSettings.SweepRefDbfs));
        }
    }

    [Fact]
    public void OutDirFallsBackToTheDefaultFolder()
    {
        string file = Path.GetTempFileName();
        // A folder below a regular file can never be created, so OutDir must return DefaultDir and
        // create that folder.
        AppSettings.SaveDir = Path.Combine(file, "sub");   // under a file: cannot be created
        Assert.Equal(AppSettings.DefaultDir, AppSettings.OutDir());
        Assert.True(Directory.Exists(AppSettings.DefaultDir));
        File.Delete(file);
    }
}
