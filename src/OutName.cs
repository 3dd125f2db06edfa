using System;
using System.Globalization;
using System.IO;

namespace TalriNor
{
    /// <summary>Nomenclature for saved files in the form PRE_dd.MM.rr;##</summary>
    public static class OutName
    {
        /// <summary>
        /// Next free file name in the form <c>PRE_dd.MM.rr;##.ext</c>.
        /// ## = sequence number (01…99) within the same day;
        /// pair=true (CSV + TXT): TXT takes number N, CSV takes N+1.
        /// </summary>
        public static string Next(string dir, string prefix, string ext, bool pair = false)
        {
            // The date is a two-digit year with literal dots and uses the invariant culture. For
            // example, 5 March 2025 gives "05.03.25".
            string date = DateTime.Now.ToString("dd'.'MM'.'yy", CultureInfo.InvariantCulture);
            string baseName = prefix + "_" + date + ";";

            int max = 0;
            bool typeExists = false;                 // does a file of the same type already exist?
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir, baseName + "*"))
                {
                    string n = Path.GetFileNameWithoutExtension(f);
                    // The name has to contain something after the base to hold a number.
                    if (n.Length <= baseName.Length) continue;
                    if (!n.StartsWith(baseName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!int.TryParse(n.Substring(baseName.Length), out int k)) continue;
                    // A new highest number resets typeExists, so it describes only files carrying
                    // number max.
                    if (k > max) { max = k; typeExists = false; }
                    // The extension is compared with its leading dot, so ext should include the
                    // dot, such as ".csv".
                    if (k == max && string.Equals(Path.GetExtension(f), ext, StringComparison.OrdinalIgnoreCase))
                        typeExists = true;
                }
            }
            catch { }
            // Pair (CSV + TXT): TXT takes number N, but the CSV number must not be free
            // (otherwise a later save's CSV + TXT would form a different pair). If the last file of N is
            // a CSV but no TXT, then number N is still needed for TXT => TXT takes N, CSV takes N+1.
            int num = (pair && max > 0 && !typeExists) ? max : max + 1;
            // Two digits are a minimum width, not a limit. After 99 the names grow to 100 and
            // beyond.
            return Path.Combine(dir, baseName + num.ToString("00", CultureInfo.InvariantCulture) + ext);
        }
    }
}
