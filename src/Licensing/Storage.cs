/*
 * Persists the activated license as one pipe-separated line in the user's personal folder and
 * reads it back into LicenseRecord by field position. Load returns null when the file is missing
 * or reading fails, and Save ignores write errors.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace TorsaNix.Licensing
{
    internal class LicenseRecord
    {
        public string Key;
        public string ActivatedAtUtc;
        public string ExpiresUtc;

        public int ActivationsUsed;
        public int ActivationsMax;
        public string ActivationToken;
    }

    internal static class LicenseStorage
    {
        private static string PathFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "TorsaNix.License.json");

        // File format (pipe-separated):
        // 0: Key
        // 1: ActivatedAtUtc (ISO or empty)
        // 2: ExpiresUtc    (ISO or empty)
        // 3: ActivationsUsed (int or empty)
        // 4: ActivationsMax (int or empty)
        // 5: ActivationToken (string or empty)

        public static LicenseRecord Load()
        {
            try
            {
                if (!File.Exists(PathFile)) return null;
                string s = File.ReadAllText(PathFile);
                var p = s.Split('|');
                // Missing trailing fields default to null or 0, so a line with fewer fields still
                // loads, and counters that are not numbers become 0.
                var rec = new LicenseRecord
                {
                    Key = p.Length > 0 ? p[0] : null,
                    ActivatedAtUtc = p.Length > 1 ? p[1] : null,
                    ExpiresUtc = p.Length > 2 ? p[2] : null,
                    ActivationsUsed = (p.Length > 3 && int.TryParse(p[3], out var u)) ? u : 0,
                    ActivationsMax = (p.Length > 4 && int.TryParse(p[4], out var m)) ? m : 0,
                    ActivationToken = p.Length > 5 ? p[5] : null
                };
                return rec;
            }
            catch { return null; }
        }

        public static void Save(LicenseRecord r)
        {
            try
            {
                // Null strings are written as empty fields, so Load reads them back as empty
                // strings rather than null.
                string s = (r.Key ?? "") + "|" + (r.ActivatedAtUtc ?? "") + "|" + (r.ExpiresUtc ?? "")
                         + "|" + r.ActivationsUsed + "|" + r.ActivationsMax + "|" + (r.ActivationToken ?? "");
                File.WriteAllText(PathFile, s);
            }
            catch { }
        }
    }
}
