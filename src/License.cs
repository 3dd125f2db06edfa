using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TalriNor
{
    /// <summary>
    /// Product license: ECDSA P-256 signature.
    /// Only the public key is inside; verification of the licence text is local.
    /// </summary>
    public static class License
    {
        // Public key (ECDSA P-256, DER/X.509 SubjectPublicKeyInfo)
        private const string PublicKeyB64 =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExvnYIHm7NMwx0Bsd+oxiQrU8UxFRr98L" +
            "msdBxyBVHkMrSHX797BxSZ3vKVPwR79xbS3Yq1k7B6TNrKbMxDZS9Q==";

        public static bool IsLicensed { get; private set; }
        public static string Name { get; private set; } = "";
        public static string Kind { get; private set; } = "";

        public static string LicensePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FENVAVEL TapeLab", "licenca.txt");

        /// <summary>
        /// Activation: licence text (contains '.') -> local verification; otherwise
        /// a short code -> validation on the web server (the server returns the full licence text).
        /// Saved to %AppData%\CDS TapeLab\licenca.txt.
        /// Returns the status message key (i18n key) or null.
        /// </summary>
        public static async Task<string?> ActivateAsync(string input)
        {
            input = input.Trim();
            // Signed licence text always contains the dot between payload and signature. Any input
            // without a dot is sent to the server as a short code.
            if (input.Contains('.')) return Activate(input);

            try
            {
                using var http = new HttpClient();
                // Without this limit a server that hangs would keep the activation waiting for the
                // default 100 s.
                http.Timeout = TimeSpan.FromSeconds(15);
                var body = new FormUrlEncodedContent(new System.Collections.Generic.Dictionary<string, string>
                {
                    ["code"] = input, ["mid"] = MachineId()
                });
                // The HTTP status is not checked. Only the JSON body decides the result.
                var res = await http.PostAsync(ServerUrl, body);
                string json = await res.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // The licence returned by the server still goes through local signature and
                // machine checks before it is saved.
                if (root.GetProperty("ok").GetBoolean())
                    return Activate(root.GetProperty("licence").GetString() ?? "");
                // A missing or unknown "err" value maps to lic.invalid. An unparsable body or a
                // missing property ends in the catch, which reports lic.net.
                return root.GetProperty("err").GetString() switch
                {
                    "used"   => "lic.used",
                    "server" => "lic.net",
                    _        => "lic.invalid"
                };
            }
            catch { return "lic.net"; }
        }

        /// <summary>Online activation endpoint for short codes.</summary>
        public const string ServerUrl = "https://www.tapelab-service.example/tapelab-aktivacija.php";

        /// <summary>This PC's stable ID (MachineGuid from the registry, hashed, grouped 4x4).</summary>
        public static string MachineId()
        {
            string guid = "";
            try
            {
                // Registry64 is opened explicitly so that a 32-bit process reads the 64-bit hive.
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                guid = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            // The machine name is a fallback when the GUID is unreadable. The ID then changes if
            // the PC is renamed.
            if (guid == "") guid = Environment.MachineName;
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("BrilaTec|" + guid));
            // Only the first 8 bytes of the hash are used. Hex gives 16 upper-case characters,
            // shown as XXXX-XXXX-XXXX-XXXX.
            string s = Convert.ToHexString(h).Substring(0, 16);
            return $"{s.Substring(0,4)}-{s.Substring(4,4)}-{s.Substring(8,4)}-{s.Substring(12,4)}";
        }

        /// <summary>Startup: verify the saved licence file (offline).</summary>
        public static void Load()
        {
            // The licence state is reset first, so a missing or invalid file leaves the program
            // unlicensed.
            IsLicensed = false; Name = ""; Kind = "";
            try { if (File.Exists(LicensePath)) Verify(File.ReadAllText(LicensePath)); }
            catch { }
        }

        /// <summary>Returns null on success, otherwise an error message key.</summary>
        public static string? Activate(string key)
        {
            string? err = Verify(key);
            if (err != null) return err;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicensePath)!);
                // The file is written only after verification succeeds. A failed write still
                // counts as activated for this session.
                File.WriteAllText(LicensePath, key.Trim());
            }
            catch { }
            return null;
        }

        /// <summary>Checks the Base64URL payload + ECDSA P-256 signature. Returns a message key or null.</summary>
        private static string? Verify(string key)
        {
            // The state is cleared before any check, so every failure path ends with IsLicensed
            // false.
            IsLicensed = false;
            try
            {
                string[] parts = key.Trim().Split('.');
                if (parts.Length != 2) return "lic.bad";
                byte[] payload = FromB64(parts[0]);
                byte[] signature = FromB64(parts[1]);
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyB64), out _);
                if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                                      DSASignatureFormat.Rfc3279DerSequence))
                    return "lic.bad";
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                string mid = root.GetProperty("m").GetString() ?? "";
                // A "*" machine value is accepted on any PC. Otherwise the comparison ignores case
                // against this PC's ID.
                if (mid != "*" && !string.Equals(mid, MachineId(), StringComparison.OrdinalIgnoreCase))
                    return "lic.machine";
                Name = root.GetProperty("n").GetString() ?? "";
                // "t" is optional, while "n" is required; if "n" is missing the catch returns
                // lic.bad.
                Kind = root.TryGetProperty("t", out var tEl) ? tEl.GetString() ?? "" : "";
                IsLicensed = true;
                return null;
            }
            catch { return "lic.bad"; }
        }

        private static byte[] FromB64(string s)
        {
            // Converts Base64URL to standard Base64 and restores the padding. For example, a
            // length of 10 is padded by 2 to 12, and a length of 8 gets none.
            s = s.Replace('-', '+').Replace('_', '/');
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Convert.FromBase64String(s);
        }
    }
}
