using System;
using System.IO;
using System.Text.Json;
using System.Linq;
using NAudio.Wave;

namespace TalriNor
{
    /// <summary>Persisted application settings (%AppData%\CDSTapeLab\settings.json).</summary>
    public static class AppSettings
    {
        /// <summary>
        /// Setting values are set directly by callers; only Load clamps them to their allowed
        /// ranges and sets.
        /// </summary>
        public static string AsioDriver { get; set; } = "";      // ASIO device name ("" = none saved)
        public static int InputStart     { get; set; } = 0;      // global WASAPI input physical channel
        public static int OutputStart    { get; set; } = 0;      // global WASAPI output physical channel
        public static int SampleRate     { get; set; } = 0;      // 0 - Auto (from the driver)
        public static double SweepRefDbfs { get; set; } = -6.0;  // Sweep generator reference level (dBFS)
        public static string SaveDir       { get; set; } = "";   // data save folder ("" = DefaultDir)
        public static bool ReportLight     { get; set; } = false;// light report (no measurement graphs)

        /// <summary>Default data folder: My Documents\FENVAVEL TapeLab</summary>
        public static string DefaultDir => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FENVAVEL TapeLab");

        /// <summary>
        /// Returns the folder for saved results and creates it if needed. If the user folder cannot
        /// be created, it falls back to DefaultDir. A failure there is not caught and reaches the
        /// caller.
        /// </summary>
        public static string OutDir()
        {
            // A SaveDir that is empty or only whitespace means the default folder.
            string d = string.IsNullOrWhiteSpace(SaveDir) ? DefaultDir : SaveDir;
            try { Directory.CreateDirectory(d); }
            catch { d = DefaultDir; Directory.CreateDirectory(d); }
            return d;
        }

        /// <summary>Our own measurement settings file.</summary>
        public static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrilaTec", "settings.json");

        // Accepted fixed sample rates (anything else falls back to 0 = Auto).
        public static readonly int[] Rates = { 48000, 96000, 192000 };  // bez Auto

        /// <summary>Load saved settings (silently keeps defaults if the file is missing or broken).</summary>
        public static void Load()
        {
            try
            {
                if (!File.Exists(FilePath)) return;
                // A JSON "null" document gives null and keeps the defaults. Keys missing from the
                // file keep the Data initialisers.
                var d = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath));
                if (d == null) return;
                AsioDriver = d.AsioDriver ?? "";
                InputStart = Math.Max(0, d.InputStart);
                OutputStart = Math.Max(0, d.OutputStart);
                // Only a value listed in Rates is kept. For example, 44100 falls back to 0 (Auto).
                SampleRate = Array.IndexOf(Rates, d.SampleRate) >= 0 ? d.SampleRate : 0;
                double r = d.SweepRefDbfs;
                // The allowed range is -24 to -6 dBFS inclusive. For example, -30 resets to -6,
                // and -12 is kept.
                SweepRefDbfs = (r >= -24.0 && r <= -6.0) ? d.SweepRefDbfs : -6.0;
                SaveDir = d.SaveDir ?? "";
                ReportLight = d.ReportLight;
            }
            catch { }
        }

        /// <summary>Save settings to %AppData%\CDSTapeLab.</summary>
        public static void Save()
        {
            try
            {
                // The settings folder has to exist before WriteAllText, which does not create
                // folders.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                var d = new Data { AsioDriver = AsioDriver, InputStart = InputStart, OutputStart = OutputStart,
                                   SampleRate = SampleRate, SweepRefDbfs = SweepRefDbfs,
                                   SaveDir = SaveDir, ReportLight = ReportLight };
                File.WriteAllText(FilePath, JsonSerializer.Serialize(d,
                    new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        // Serialization model with default values.
        private sealed class Data
        {
            /// <summary>
            /// These defaults match the static properties, so a partial file loads the same way as
            /// a missing one.
            /// </summary>
            public string AsioDriver { get; set; } = "";
            public int InputStart { get; set; } = 0;
            public int OutputStart { get; set; } = 0;
            public int SampleRate { get; set; } = 0;
            public double SweepRefDbfs { get; set; } = -6.0;
            public string SaveDir { get; set; } = "";
            public bool ReportLight { get; set; } = false;
        }
    }
}
