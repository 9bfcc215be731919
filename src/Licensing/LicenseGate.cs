/*
 * Decides whether the tool may run. A stored license record that is present and unexpired passes
 * at once; otherwise an activation dialog asks for a key, which is checked online together with
 * the machine fingerprint. On success the key is saved through LicenseStorage with a locally
 * recomputed expiry, the activation counters and the token. TryGetInfo applies the same
 * stored-record test so the UI can show the record.
 */
using TorsaNix.Licensing;
using TorsaNix.UI;
using System;

namespace TorsaNix.Licensing
{
    internal static class LicenseGate
    {
        /// <summary>
        /// Returns true if license is present & not expired.
        /// Otherwise opens activation window and validates online.
        /// </summary>
        public static bool EnsureActivatedOrPrompt(out string error)
        {
            error = null;

            var rec = LicenseStorage.Load();
            // Only the local record is checked here, with no server call, so a record with an
            // empty expiry passes every time.
            if (rec != null && !IsExpired(rec))
                return true; // already valid & not expired

            // prompt user
            var win = new ActivationWindow();
            bool? result = win.ShowDialog();
            // Closing the dialog in any way other than confirming, or confirming with a blank key,
            // ends here without a network call.
            if (result != true || string.IsNullOrWhiteSpace(win.EnteredKey))
            {
                error = "Activation cancelled.";
                return false;
            }

            // validate online
            string hash = HardwareId.Read();
            string expires;
            int used, max;
            string msg;
            string token;
            if (!TorsaNix.Licensing.LicenseClient.ValidateOnline(
                    win.EnteredKey.Trim(), hash, out expires, out used, out max, out token, out msg))
            {
                System.Windows.MessageBox.Show(
                    "Activation failed: " + (msg ?? "Unknown error."),
                    "TorsaNix — Activation",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
                error = msg ?? "Activation failed.";
                return false;
            }


            // ---------------------------
            // Persist activation locally
            // ---------------------------
            var now = DateTime.UtcNow;
            var toSave = new LicenseRecord
            {
                Key = win.EnteredKey.Trim(),
                ActivatedAtUtc = now.ToString("o")
            };

            // Compute expiry locally: ExpiresAt = today + whole days until the server expiry
            if (!string.IsNullOrEmpty(expires))
            {
                DateTime exp;
                if (DateTime.TryParse(expires, out exp))
                {
                    exp = exp.ToUniversalTime();
                    // Example: activating at 23:00 UTC for a server expiry at 01:00 UTC two
                    // calendar days later counts 2 days, so the stored expiry is 23:00 two days
                    // from now. A past expiry is clamped to 0 days, which stores the current
                    // instant.
                    var durationDays = (int)Math.Round((exp.Date - now.Date).TotalDays);
                    if (durationDays < 0) durationDays = 0;
                    var localExpiry = now.AddDays(durationDays);
                    toSave.ExpiresUtc = localExpiry.ToUniversalTime().ToString("o");
                }
                else
                {
                    toSave.ExpiresUtc = expires; // keep raw string if not parseable
                }
            }
            else
            {
                toSave.ExpiresUtc = expires; // null expiry or other value
            }


            toSave.ActivationsUsed = used;
            toSave.ActivationsMax = max;
            toSave.ActivationToken = token; // store server-provided token for later deactivation

            LicenseStorage.Save(toSave);
            return true;
        }

        /// <summary>
        /// Expose record for UI
        /// </summary>
        public static bool TryGetInfo(out LicenseRecord rec)
        {
            rec = LicenseStorage.Load();
            return (rec != null && !IsExpired(rec));
        }

        /// <summary>
        /// A null record counts as expired so callers prompt for activation, while a blank expiry
        /// counts as not expired.
        /// </summary>
        private static bool IsExpired(LicenseRecord r)
        {
            if (r == null) return true;
            if (string.IsNullOrWhiteSpace(r.ExpiresUtc)) return false; // unlimited until set
            return TorsaNix.Licensing.LicenseClient.IsExpired(r.ExpiresUtc);
        }

    }
}
