/*
 * Talks to a license server using HTTP GET with Basic authentication and reads the replies by
 * plain string scanning rather than a JSON parser. ValidateOnline validates a key, stops if all
 * activations are used, activates, finds the expiry in the reply or through FetchExpiry, and
 * writes a timestamped cache file on success. If any of its steps throws, the cache is accepted
 * instead while it is under seven days old and not expired. DeactivateOnline releases an
 * activation by token, and TryGetServerInfo reads counters and expiry without activating. Expiries
 * are turned into UTC round-trip strings by NormalizeDate before IsExpired compares them with the
 * current time.
 */
using System;
using System.IO;
using System.Net;

namespace TorsaNix.Licensing
{
    /// <summary>
    /// WooCommerce License Manager (LMFWC) API client.
    /// Call ValidateOnline(...) before tool usage (or during activation).
    /// </summary>
    internal static class LicenseClient
    {
        // ===== CONFIG: set these to your site =====
        static string BaseUrl = Environment.GetEnvironmentVariable("TORSANIX_LICENSE_URL") ?? "https://www.license-shop.example";
        
        // LMFWC endpoints for validate, details, activate and deactivate
        static string ValidateEndpoint = "/wp-json/lmfwc/v2/licenses/validate/{0}";
        /// <summary>
        /// Each endpoint template takes the URL-escaped license key at {0} and is appended to
        /// BaseUrl after the trailing slashes are trimmed from BaseUrl.
        /// </summary>
        static string DetailsEndpoint  = "/wp-json/lmfwc/v2/licenses/{0}"; // used to fetch expiresAt after validate
        /// <summary>
        /// Calling this endpoint is what uses up an activation slot on the server; ValidateOnline
        /// reaches it only after the validate reply shows that slots are free or reports no limit.
        /// </summary>
        static string ActivateEndpoint = "/wp-json/lmfwc/v2/licenses/activate/{0}";

        /// <summary>
        /// Besides the key in the path, DeactivateOnline appends the activation token as a query
        /// parameter to this endpoint.
        /// </summary>
        static string DeactivateEndpoint = "/wp-json/lmfwc/v2/licenses/deactivate/{0}";

        // API credentials (generate in WP: LicenseManager → Settings → Credentials)
        static string ConsumerKey    = "<CONSUMER_KEY>";
        /// <summary>
        /// The two credentials are joined with a colon, encoded as ASCII bytes, turned into Base64
        /// and sent as a Basic Authorization header on every request.
        /// </summary>
        static string ConsumerSecret = "<CONSUMER_SECRET>";
        // ==========================================

        static string CachePath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "TorsaNix.LicCache.txt");

        /// <summary>
        /// Grace is compared with the write time stored in the cache, not with the license expiry,
        /// so a cache written eight days ago is rejected even if the license runs for another year.
        /// </summary>
        static readonly TimeSpan Grace = TimeSpan.FromDays(7); // days you allow offline

        /// <summary>
        /// ValidateOnline:
        /// 1) Validate the license (LMFWC validate/activate).
        /// 2) Determine expiry using validate (or details if needed).
        /// 3) If expired -> fail.
        /// 4) If Activations (timesActivated >= timesActivatedMax) -> fail.
        /// 5) Otherwise return success filling expiry + activation counters.
        /// </summary>
        public static bool ValidateOnline(
            string key,
            string hwid,
            out string expiresIso,
            out int activationsUsed,
            out int activationsMax,
            out string activationToken,
            out string message)
        {
            // All out values are cleared first, so any early return leaves null or zero in every
            // value not yet filled.
            expiresIso = null;
            activationsUsed = 0;
            activationsMax = 0;
            activationToken = null;
            message = null;

            try
            {
                // 1) Validate (no device counting)
                string url = string.Format(BaseUrl.TrimEnd('/') + ValidateEndpoint, Uri.EscapeDataString(key));
                // A non-success HTTP status or a timeout makes GetResponse throw, which sends
                // control to the offline cache fallback below, not to the invalid-key message.
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15000;

                string auth = ConsumerKey + ":" + ConsumerSecret;
                string basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(auth));
                req.Headers["Authorization"] = "Basic " + basic;

                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();

                bool ok = ContainsTrue(body, "\"success\"");
                if (!ok)
                {
                    message = "License key is invalid.";
                    return false;
                }

                // Capture current usage if API returns numbers here
                int preUsed = ExtractInt(body, "\"timesActivated\"") ?? 0;
                int preMax  = ExtractInt(body, "\"timesActivatedMax\"") ?? 0;


                // Example: timesActivated 3 and timesActivatedMax 3 stops here without calling
                // activate, but the counters and expiry are still filled in so the caller can show
                // them.
                if (preMax > 0 && preUsed >= preMax)
                {
                    activationsUsed = preUsed;
                    activationsMax = preMax;

                    // Try to get actual expiry so UI can show it (string first, then Details endpoint)
                    string preExpRaw = ExtractString(body, "\"expiresAt\"");
                    // FetchExpiry returns null on any failure, which leaves expiresIso null in
                    // that case.
                    if (string.IsNullOrEmpty(preExpRaw))
                        preExpRaw = FetchExpiry(key);

                    expiresIso = NormalizeDate(preExpRaw);
                    message = $"All allowed devices are already activated ({activationsUsed} of {activationsMax}).";
                    return false;
                }

                // 2) Perform Activation (this increments count for a new HWID/device)
                string actUrl = string.Format(BaseUrl.TrimEnd('/') + ActivateEndpoint, Uri.EscapeDataString(key));
                // The activate request reuses the Basic header value built for the validate
                // request.
                var actReq = (HttpWebRequest)WebRequest.Create(actUrl);
                actReq.Method = "GET";
                actReq.Timeout = 15000;
                actReq.Headers["Authorization"] = "Basic " + basic;

                string actBody;
                using (var actResp = (HttpWebResponse)actReq.GetResponse())
                using (var sr2 = new StreamReader(actResp.GetResponseStream()))
                    actBody = sr2.ReadToEnd();

                bool actOk = ContainsTrue(actBody, "\"success\"");
                if (!actOk)
                {
                    message = "Failed to register activation on server.";
                    return false;
                }

                // Determine expiry: Activate may include expiresAt, else fetch Details
                string expRaw = ExtractString(actBody, "\"expiresAt\"");
                if (string.IsNullOrEmpty(expRaw))
                    expRaw = FetchExpiry(key);

                // Parse activation counters
                activationsUsed = ExtractInt(actBody, "\"timesActivated\"") ?? (preUsed + 1);
                activationsMax  = ExtractInt(actBody, "\"timesActivatedMax\"") ?? preMax;

                // Try to capture activation token (different API versions use different keys)
                activationToken =
                    ExtractString(actBody, "\"token\"") ??
                    ExtractString(actBody, "\"activationToken\"") ??
                    ExtractString(actBody, "\"activation_token\"");

                // 3) Normalize expiresAt
                expiresIso = NormalizeDate(expRaw);
                // Expiry is checked only after the activate call has succeeded. A null or
                // unparseable expiry counts as not expired, so a license with no end date passes.
                if (IsExpired(expiresIso))
                {
                    message = "License is expired.";
                    return false;
                }

                // Update cache (so later offline runs behave consistently)
                SaveCache(true, expiresIso);

                message = "activated";
                return true;
            }
            catch
            {
                // 5) Offline fallback: use cache within grace window
                DateTime ts; string exp;
                // Any exception from the requests or the parsing above lands here. The cache is
                // accepted only if its flag is 1, it was written within Grace of now and its
                // stored expiry has not passed; for example, a cache written 3 days ago whose
                // expiry lies next month succeeds.
                if (TryLoadCache(out ts, out exp) && (DateTime.UtcNow - ts) <= Grace && !IsExpired(exp))
                {
                    expiresIso = exp;
                    message = "using cache (offline)";
                    // The cache holds no counters or token, so an offline success reports zeros
                    // and no token.
                    activationsUsed = 0;
                    activationsMax = 0;
                    activationToken = null;
                    return true;
                }

                message = "Cannot reach license server and no valid cache is available.";
                return false;
            }
        }

        // -------- Helpers --------

        /// <summary>
        /// Fetch expiry via Details endpoint ("/wp-json/lmfwc/v2/licenses/{0}")
        /// Supports both ISO date (expiresAt) and relative duration (validFor/valid).
        /// </summary>
        private static string FetchExpiry(string key)
        {
            // Returns a raw expiry string, a computed round-trip date or null. Every failure,
            // network errors included, returns null instead of throwing, and callers then treat
            // the license as having no expiry.
            try
            {
                string url = string.Format(BaseUrl.TrimEnd('/') + DetailsEndpoint, Uri.EscapeDataString(key));
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15000;

                string auth = ConsumerKey + ":" + ConsumerSecret;
                string basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(auth));
                req.Headers["Authorization"] = "Basic " + basic;

                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();

                // 1) Absolute date formats (preferred)
                string expRaw =
                    ExtractString(body, "\"expiresAt\"") ??
                    ExtractString(body, "\"expires_at\"") ??
                    ExtractString(body, "\"expiresOn\"") ??
                    ExtractString(body, "\"expires\"");

                if (!string.IsNullOrEmpty(expRaw))
                    return expRaw; // NormalizeDate + IsExpired will handle parsing

                // 2) Relative duration formats: validForDays / validFor / valid (days)
                int? days =
                    ExtractInt(body, "\"validForDays\"") ??
                    ExtractInt(body, "\"valid_for_days\"") ??
                    ExtractInt(body, "\"validFor\"") ??
                    ExtractInt(body, "\"valid_for\"") ??
                    ExtractInt(body, "\"valid\"");

                // Example: validFor 30 with a parseable createdAt gives an expiry 30 days after
                // that start, in UTC. A zero, negative or missing duration returns null.
                if (days.HasValue && days.Value > 0)
                {
                    // Count from the creation/issue date when present, else from "now" (UTC).
                    var start =
                        ExtractString(body, "\"createdAt\"") ??
                        ExtractString(body, "\"created_at\"") ??
                        ExtractString(body, "\"issuedAt\"") ??
                        ExtractString(body, "\"issued_at\"");

                    DateTime startUtc;
                    // A missing start string makes TryParse fail, so the count starts from now. A
                    // parsed start without an offset is treated as local time by ToUniversalTime.
                    if (!DateTime.TryParse(start, out startUtc))
                        startUtc = DateTime.UtcNow;

                    var exp = startUtc.ToUniversalTime().AddDays(days.Value);
                    return exp.ToString("o"); // ISO 8601
                }

                return null;
            }
            catch
            {
                return null;
            }
        }







        /// <summary>
        /// Release an activation on the server.
        /// If <paramref name="activationToken"/> is not provided we try to recover it using the Details endpoint.
        /// </summary>
        public static bool DeactivateOnline(string key, string activationToken, out string message)
        {
            message = null;
            if (string.IsNullOrEmpty(key))
            {
                message = "License key is missing.";
                return false;
            }

            // Any exception, including a non-success HTTP status from either request, comes back
            // as false with the exception text in the message instead of propagating.
            try
            {
                // Build Basic auth once for reuse
                string auth = ConsumerKey + ":" + ConsumerSecret;
                string basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(auth));

                // Some plugin versions expose the token via Details endpoint; try to discover it when caller didn’t provide one
                if (string.IsNullOrEmpty(activationToken))
                {
                    // Looking up the token costs an extra details request, and the method fails
                    // early if that reply lacks success or all three token keys.
                    string detUrl = string.Format(BaseUrl.TrimEnd('/') + DetailsEndpoint, Uri.EscapeDataString(key));
                    var detReq = (HttpWebRequest)WebRequest.Create(detUrl);
                    detReq.Method = "GET";
                    detReq.Timeout = 15000;
                    detReq.Headers["Authorization"] = "Basic " + basic;

                    string detBody;
                    using (var resp = (HttpWebResponse)detReq.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                        detBody = sr.ReadToEnd();

                    bool ok = ContainsTrue(detBody, "\"success\"");
                    if (!ok)
                    {
                        message = "No activation token stored for this device.";
                        return false;
                    }

                    activationToken =
                        ExtractString(detBody, "\"token\"") ??
                        ExtractString(detBody, "\"activationToken\"") ??
                        ExtractString(detBody, "\"activation_token\"");

                    if (string.IsNullOrEmpty(activationToken))
                    {
                        message = "No activation token stored for this device.";
                        return false;
                    }
                }

                // LMFWC deactivate endpoint: {base}/wp-json/lmfwc/v2/licenses/deactivate/{key}?token={activationToken}
                string url = string.Format(BaseUrl.TrimEnd('/') + DeactivateEndpoint, Uri.EscapeDataString(key));
                // The token is escaped on its own and appended as a query string after the escaped
                // key has been placed in the path.
                url += "?token=" + Uri.EscapeDataString(activationToken);

                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15000;
                req.Headers["Authorization"] = "Basic " + basic;

                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();

                bool successFlag = ContainsTrue(body, "\"success\"");
                if (!successFlag)
                {
                    message = "License server did not confirm deactivation.";
                    return false;
                }

                // Optional: extract usage numbers if the plugin returns them
                int? used = ExtractInt(body, "\"timesActivated\"");
                int? max  = ExtractInt(body, "\"timesActivatedMax\"");
                int remaining = 0;
                // Remaining activations are reported only when both counters are present and max
                // is positive, clamped at 0; for example, 1 used of 3 gives 2 remaining, while 3
                // of 3 gives the plain message.
                if (used.HasValue && max.HasValue && max.Value > 0)
                    remaining = Math.Max(max.Value - used.Value, 0);

                if (remaining > 0)
                    message = "License deactivated on this device. Remaining activations: " + remaining + ".";
                else
                    message = "License deactivated on this device.";

                return true;
            }
            catch (Exception ex)
            {
                message = "Failed to contact license server: " + ex.Message;
                return false;
            }
        }









        /// <summary>
        /// Applies the same three tests as the offline fallback in ValidateOnline, without any
        /// network call: the success flag is set, the cache was written within Grace and the stored
        /// expiry has not passed.
        /// </summary>
        public static bool IsCacheValid()
        {
            DateTime ts; string exp;
            return TryLoadCache(out ts, out exp) && (DateTime.UtcNow - ts) <= Grace && !IsExpired(exp);
        }



        /// <summary>
        /// Query current usage info from the server (to display in check windows).
        /// Tries validate first (counts + expiresAt), then falls back to details for expiry.
        /// </summary>
        public static bool TryGetServerInfo(
            string key,
            out string expiresIso,
            out int activationsUsed,
            out int activationsMax,
            out string message)
        {
            expiresIso = null;
            activationsUsed = 0;
            activationsMax = 0;
            message = null;

            if (string.IsNullOrWhiteSpace(key))
            {
                message = "License key is missing.";
                return false;
            }

            // 1) Try validate (often returns counters and sometimes expiresAt)
            try
            {
                string url = string.Format(BaseUrl.TrimEnd('/') + ValidateEndpoint, Uri.EscapeDataString(key));
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.Timeout = 15000;

                string auth = ConsumerKey + ":" + ConsumerSecret;
                string basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(auth));
                req.Headers["Authorization"] = "Basic " + basic;

                string body;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream()))
                    body = sr.ReadToEnd();

                bool ok = ContainsTrue(body, "\"success\"");
                // Throwing on a non-success reply routes control to the details fallback in the
                // catch, the same path that network errors and HTTP error statuses take.
                if (!ok) throw new Exception("validate did not return success");

                activationsUsed = ExtractInt(body, "\"timesActivated\"") ?? 0;
                activationsMax  = ExtractInt(body, "\"timesActivatedMax\"") ?? 0;

                // Temporal expiry string (if present). We'll try details as a fallback later.
                string exp = ExtractString(body, "\"expiresAt\"")
                          ?? ExtractString(body, "\"expires_at\"")
                          ?? ExtractString(body, "\"expiresOn\"")
                          ?? ExtractString(body, "\"expires\"");

                // Unlike ValidateOnline, this tries four alternative expiry keys before falling
                // back to FetchExpiry.
                if (string.IsNullOrEmpty(exp))
                    exp = FetchExpiry(key);

                expiresIso = NormalizeDate(exp);

                // An expired license returns false with the counters and expiry already filled in,
                // so callers can still display them.
                if (IsExpired(expiresIso))
                {
                    message = "License is expired.";
                    return false;
                }

                return true;
            }
            catch
            {
                // 2) Fallback: details endpoint
                try
                {
                    // This fallback reads the counters under both camel-case and snake-case keys,
                    // but it does not call FetchExpiry, so a details reply that carries only a
                    // duration leaves expiresIso null.
                    string url = string.Format(BaseUrl.TrimEnd('/') + DetailsEndpoint, Uri.EscapeDataString(key));
                    var req = (HttpWebRequest)WebRequest.Create(url);
                    req.Method = "GET";
                    req.Timeout = 15000;

                    string auth = ConsumerKey + ":" + ConsumerSecret;
                    string basic = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(auth));
                    req.Headers["Authorization"] = "Basic " + basic;

                    string body;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream()))
                        body = sr.ReadToEnd();

                    activationsUsed = ExtractInt(body, "\"timesActivated\"") ?? ExtractInt(body, "\"times_activated\"") ?? 0;
                    activationsMax  = ExtractInt(body, "\"timesActivatedMax\"") ?? ExtractInt(body, "\"times_activated_max\"") ?? 0;

                    string exp = ExtractString(body, "\"expiresAt\"")
                              ?? ExtractString(body, "\"expires_at\"")
                              ?? ExtractString(body, "\"expiresOn\"")
                              ?? ExtractString(body, "\"expires\"");

                    expiresIso = NormalizeDate(exp);

                    if (IsExpired(expiresIso))
                    {
                        message = "License is expired.";
                        return false;
                    }

                    return true;
                }
                catch (Exception ex)
                {
                    // Only a failure of the fallback request reaches the caller as a message; the
                    // cause of the first failure is discarded.
                    message = "Failed to contact license server: " + ex.Message;
                    return false;
                }
            }
        }


        /// <summary>
        /// Overwrites the cache with three pipe-separated fields: the current UTC time in
        /// round-trip form, a 1 or 0 flag, and the expiry or an empty string. Write failures are
        /// swallowed, so caching never interrupts activation.
        /// </summary>
        private static void SaveCache(bool ok, string expiresIso)
        {
            try
            {
                string data = DateTime.UtcNow.ToString("o") + "|" + (ok ? "1" : "0") + "|" + (expiresIso ?? "");
                File.WriteAllText(CachePath, data);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the file exists, has at least two fields, a parseable timestamp
        /// and a flag of exactly 1. ts is filled even when the flag is 0, and an empty third field
        /// gives an empty expiry, which IsExpired treats as not expired.
        /// </summary>
        private static bool TryLoadCache(out DateTime ts, out string exp)
        {
            ts = DateTime.MinValue; exp = null;
            try
            {
                if (!File.Exists(CachePath)) return false;
                string data = File.ReadAllText(CachePath);
                string[] p = data.Split('|');
                if (p.Length < 2) return false;
                if (!DateTime.TryParse(p[0], out ts)) return false;
                bool flag = (p[1] == "1");
                exp = p.Length > 2 ? p[2] : null;
                return flag;
            }
            catch { return false; }
        }

        // --- Mini JSON helpers (enough for the fields we need) ---

        private static bool ContainsTrue(string json, string key)
        {
            // Finds the first case-insensitive occurrence of key and reports whether the text true
            // appears anywhere after it in the body; empty input or a missing key gives false.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return false;
            int i = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            string rest = json.Substring(i + key.Length);
            return rest.IndexOf("true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string ExtractString(string json, string key)
        {
            // Takes the first case-insensitive match of key, moves to the next colon, skips
            // whitespace and further colons, and returns the characters up to the next double
            // quote. A value that is not a string returns null; for example, "expiresAt": null
            // yields null.
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            int k = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return null;
            int colon = json.IndexOf(':', k);
            if (colon < 0) return null;
            int i = colon + 1;

            while (i < json.Length && (char.IsWhiteSpace(json[i]) || json[i] == ':')) i++;
            if (i >= json.Length || json[i] != '\"') return null;
            i++;

            var sb = new System.Text.StringBuilder();
            while (i < json.Length && json[i] != '\"')
            {
                sb.Append(json[i]);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// An optional opening quote is accepted and only leading decimal digits are read, so 5 and
        /// "5" both give 5. A negative number, a null value or a number too large for int gives
        /// null.
        /// </summary>
        private static int? ExtractInt(string json, string key)
        {
            if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(key)) return null;
            int k = json.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (k < 0) return null;
            int colon = json.IndexOf(':', k);
            if (colon < 0) return null;

            int i = colon + 1;
            while (i < json.Length && char.IsWhiteSpace(json[i])) i++;

            bool quoted = (i < json.Length && json[i] == '\"');
            if (quoted) i++;

            int start = i;
            while (i < json.Length && char.IsDigit(json[i])) i++;
            if (i == start) return null;

            int val;
            if (int.TryParse(json.Substring(start, i - start), out val))
                return val;
            return null;
        }

        /// <summary>
        /// Converts any parseable date to UTC round-trip form; for example, noon with a +02:00
        /// offset becomes 10:00 with a Z suffix. Values without an offset are read as local time,
        /// and blank or unparseable input gives null.
        /// </summary>
        private static string NormalizeDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            DateTime dt;
            if (DateTime.TryParse(s, out dt))
                return dt.ToUniversalTime().ToString("o");
            return null;
        }

        /// <summary>
        /// Blank or unparseable input counts as not expired, so a license without a readable end
        /// date is open-ended. Otherwise the license is expired only once the current UTC time is
        /// strictly later than the parsed instant.
        /// </summary>
        public static bool IsExpired(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return false;
            DateTime dt;
            if (DateTime.TryParse(iso, out dt))
            {
                var exp = dt.ToUniversalTime();
                return DateTime.UtcNow > exp;
            }
            return false;
        }
    }
}
