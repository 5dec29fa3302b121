using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using App.Resources;

namespace App.Stages
{
    /*
     * Licensing state is kept in two places:
     *   - a JSON file under %APPDATA%
     *   - an HKCU registry key
     * The trial start and a "last seen" high-water mark are written to both.
     * The earliest trial start and the latest high-water mark win, so wiping
     * one store does not reset the trial, and rolling the system clock back
     * cannot extend it.
     *
     * A daily counter (registry + file) caps free-tier downloads.
    */
    /*
     * Machine-bound activation client. The backend returns an ECDSA-signed
     * token that embeds the machine fingerprint, so a token copied to another
     * PC fails verification. The embedded key is the PUBLIC key; it can only
     * verify tokens, never mint them. The cached activation is revalidated
     * against the backend in the background.
    */
    public class LicenseManager
    {
        // Length of the free trial, in days.
        private const int TrialDays = 7;
        // Revalidate the cached activation against the backend after this many days.
        private const int RevalidateDays = 14;
        // Further days a cached activation stays usable while revalidation keeps
        // failing, so a revoked activation cannot be used forever offline.
        private const int OfflineGraceDays = 30;

        private readonly object usageLock = new object();
        private readonly object stateLock = new object();
        private readonly string statePath;
        private readonly string machineId;
        private int revalidating;
        private DateTime lastRevalidation = DateTime.MinValue;

        // Singleton. Safe to call from any thread.
        public static LicenseManager GetInstance()
        {
            return instance.Value;
        }

        private LicenseManager()
        {
            // Computed once per process. It must equal the machine field in issued tokens, so any
            // change to ComputeMachineId invalidates every existing activation.
            machineId = this.ComputeMachineId();
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetText191());
            Directory.CreateDirectory(folder);
            statePath = Path.Combine(folder, StringTable.GetText215());
        }

        public string ComputeMachineId()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(StringTable.GetText216()))
                {
                    object value = key?.GetValue(StringTable.GetText217());
                    string text = ((value != null) ? value.ToString() : null);
                    if (!string.IsNullOrEmpty(text))
                    {
                        using (System.Security.Cryptography.SHA256 sHA256 = System.Security.Cryptography.SHA256.Create())
                        {
                            // Takes the first 16 hex characters, or 8 bytes, of the salted hash.
                            return Convert.ToHexString(sHA256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(StringTable.GetText218() + text))).Substring(0, 16);
                        }
                    }
                }
            }
            catch
            {
            }
            using (System.Security.Cryptography.SHA256 sHA2562 = System.Security.Cryptography.SHA256.Create())
            {
                // This fallback includes the user name, so it differs between users on one PC and
                // from the registry-based id.
                return Convert.ToHexString(sHA2562.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + Environment.UserName))).Substring(0, 16);
            }
        }

        public PageOptions GetLicenseStatus()
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                PageOptions debugStatus = new PageOptions();
                debugStatus.IsPremium = false;
                debugStatus.IsTrial = false;
                debugStatus.Limit = 0;
                debugStatus.Title = machineId;
                debugStatus.Note = StringTable.GetText219();
                return debugStatus;
            }

            // "Now" can never move backwards: the trial below uses
            // max(system clock, high-water mark).
            DateTime now = DateTime.UtcNow;
            System.Text.Json.Nodes.JsonObject state = this.LoadState();
            string text = state[StringTable.GetText220()]?.GetValue<string>();

            // 1. Verified activation. Once it is RevalidateDays old a background
            //    revalidation starts; it stays usable until RevalidateDays +
            //    OfflineGraceDays have passed without a successful validation.
            if (!string.IsNullOrEmpty(text) && this.VerifyToken(text, out string _))
            {
                // A missing validation time is treated as "very stale".
                DateTime lastValidated = ParseUtc(state[StringTable.GetText221()]?.GetValue<string>()) ?? DateTime.MinValue;
                // A missing validation time gives a huge day count, so the activation is stale at
                // once: revalidation starts and the trial checks follow.
                double num = (now - lastValidated).TotalDays;
                if (num >= RevalidateDays)
                {
                    this.StartRevalidation();
                }
                // For example, an activation last validated 20 days ago starts a revalidation and
                // is still licensed. At 44 days or more it falls through to the trial checks.
                if (num < RevalidateDays + OfflineGraceDays)
                {
                    PageOptions licensed = new PageOptions();
                    licensed.IsPremium = true;
                    licensed.IsTrial = false;
                    licensed.Title = machineId;
                    licensed.Note = StringTable.GetText222();
                    return licensed;
                }
            }

            // 2. Free trial. The trial start is the earliest start found in the
            //    JSON file and the registry; the high-water mark is the latest
            //    "last seen" time found in either.
            DateTime? fileStart = ParseUtc(state[StringTable.GetText223()]?.GetValue<string>());
            DateTime? fileHigh = ParseUtc(state[StringTable.GetText224()]?.GetValue<string>());
            DateTime? regStart = ReadRegistryDate(StringTable.GetText225());
            DateTime? regHigh = ReadRegistryDate(StringTable.GetText224());
            // Null values are dropped, so a value missing from one store does not block using the
            // other.
            DateTime[] starts = (from x in new DateTime?[2] { fileStart, regStart }
                                 where x.HasValue
                                 select x.GetValueOrDefault()).ToArray();
            // With no stored start in either store, the trial begins now. The missing values then
            // force the save below, which fixes that start.
            DateTime trialStart = ((starts.Length == 0) ? now : starts.Min());
            DateTime[] array = (from x in new DateTime?[2] { fileHigh, regHigh }
                                where x.HasValue
                                select x.GetValueOrDefault()).ToArray();
            // With no stored high-water mark, the trial start serves as the mark, so effectiveNow
            // is never earlier than it.
            DateTime highWater = ((array.Length == 0) ? trialStart : array.Max());
            // A system clock earlier than the last observed time is ignored.
            DateTime effectiveNow = ((now > highWater) ? now : highWater);
            // A trial start in the future is treated as forged: the trial is
            // moved back so that it has already elapsed.
            if (trialStart > effectiveNow)
            {
                // After this shift, num2 below is exactly TrialDays, which fails the "< TrialDays"
                // test, so a forged future start lands in the expired branch.
                trialStart = effectiveNow.AddDays(-TrialDays);
            }
            // The trial clock is rewritten only when one of the four stored values is missing or
            // the high-water mark is at least five minutes behind. This keeps repeated status
            // checks from writing on every call. For example, a mark at 10:00 checked at 10:03
            // writes nothing, but checked at 10:06 it rewrites both stores.
            if (!fileStart.HasValue || !fileHigh.HasValue || !regStart.HasValue || !regHigh.HasValue || (effectiveNow - highWater).TotalMinutes >= 5.0)
            {
                this.SaveTrialDates(trialStart, effectiveNow);
            }
            // Records that a token was stored even though it failed or went stale, so the expired
            // message can differ from the never-activated one.
            bool bln = !string.IsNullOrEmpty(text);
            double num2 = (effectiveNow - trialStart).TotalDays;
            if (num2 < TrialDays)
            {
                // Partial days round up. For example, 2.3 days used leaves 4.7, which shows as 5
                // days left.
                int daysLeft = Math.Max(1, (int)Math.Ceiling(TrialDays - num2));
                PageOptions trial = new PageOptions();
                trial.IsPremium = true;
                trial.IsTrial = true;
                trial.Limit = daysLeft;
                trial.Title = machineId;
                trial.Note = StringTable.GetText226() + daysLeft + StringTable.GetText227();
                return trial;
            }
            PageOptions expired = new PageOptions();
            expired.IsPremium = false;
            expired.IsTrial = false;
            expired.Limit = 0;
            expired.Title = machineId;
            expired.Note = bln ? StringTable.GetText229() : StringTable.GetText228();
            return expired;
        }

        public bool IsLicenseValid(PageOptions status)
        {
            if (System.Diagnostics.Debugger.IsAttached)
            {
                return false;
            }
            if (!status.IsPremium)
            {
                return false;
            }
            // A status built on another machine, or with a different id, is refused.
            if (status.Title != machineId)
            {
                return false; // status bound to a different PC
            }
            if (!status.IsTrial)
            {
                // An activation status is re-checked against the token on disk, so a hand-built
                // status object is not enough.
                string text = this.LoadState()[StringTable.GetText220()]?.GetValue<string>();
                string t;
                return !string.IsNullOrEmpty(text) && this.VerifyToken(text, out t);
            }
            // A trial status counts only when its days-left value lies between 1 and TrialDays.
            return status.Limit > 0 && status.Limit <= TrialDays;
        }

        // Parses an ISO-8601 timestamp and normalizes it to UTC so local
        // time-zone conversions cannot prematurely expire the trial.
        private static DateTime? ParseUtc(string value)
        {
            if (!DateTime.TryParse(value, null, DateTimeStyles.RoundtripKind, out DateTime result))
            {
                return null;
            }
            return result.ToUniversalTime();
        }

        // Reads a timestamp from the registry copy of the trial state.
        // Returns null if the value is missing or unparseable; the caller
        // treats null as "not yet recorded".
        private static DateTime? ReadRegistryDate(string name)
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.GetText230()))
                {
                    return ParseUtc(key?.GetValue(name)?.ToString());
                }
            }
            catch
            {
                return null;
            }
        }

        private System.Text.Json.Nodes.JsonObject LoadState()
        {
            // UpdateState calls LoadState while already holding stateLock. This works because
            // Monitor locks are re-entrant on the same thread.
            lock (stateLock)
            {
                try
                {
                    if (File.Exists(statePath))
                    {
                        System.Text.Json.Nodes.JsonObject result = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(statePath)) as System.Text.Json.Nodes.JsonObject;
                        if (result != null)
                        {
                            return result;
                        }
                    }
                }
                catch
                {
                }
                // A missing, unreadable or non-object file yields an empty object, so every lookup
                // returns null and callers fall back to trial defaults.
                return new System.Text.Json.Nodes.JsonObject();
            }
        }

        private void UpdateState(Action<System.Text.Json.Nodes.JsonObject> update)
        {
            lock (stateLock)
            {
                try
                {
                    System.Text.Json.Nodes.JsonObject state = this.LoadState();
                    // Every write stamps the current machine id into the file.
                    state[StringTable.GetText231()] = machineId;
                    update(state);
                    // The whole object is rewritten, and write failures are swallowed, so a failed
                    // save leaves the previous file as it was.
                    File.WriteAllText(statePath, state.ToJsonString());
                }
                catch
                {
                }
            }
        }

        // Records the trial clock in BOTH stores. Each gets its own copy,
        // so wiping either JSON or registry alone leaves the other intact.
        private void SaveTrialDates(DateTime trialStart, DateTime highWater)
        {
            this.UpdateState(delegate (System.Text.Json.Nodes.JsonObject state)
            {
                state[StringTable.GetText223()] = trialStart.ToString(StringTable.GetText209());
                state[StringTable.GetText224()] = highWater.ToString(StringTable.GetText209());
            });
            try
            {
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.GetText230()))
                {
                    regKey.SetValue(StringTable.GetText225(), trialStart.ToString(StringTable.GetText209()), Microsoft.Win32.RegistryValueKind.String);
                    regKey.SetValue(StringTable.GetText224(), highWater.ToString(StringTable.GetText209()), Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch
            {
            }
        }

        // Number of free downloads left today out of `limit`. Default 5.
        public int GetRemainingUsage(int limit = 5)
        {
            lock (usageLock)
            {
                // Uses the local date, so the daily count resets at local midnight, not UTC
                // midnight.
                string date = DateTime.Now.ToString(StringTable.GetText232());
                int usage = ReadUsage(date);
                return Math.Max(0, limit - usage);
            }
        }

        // Consume `count` units atomically against the daily limit. Writes to
        // both the registry and the JSON store (wiping one does not give a
        // free count). Returns false if the new total would exceed `limit`.
        public bool TryConsumeUsage(int count, int limit, out int remaining, out string message)
        {
            lock (usageLock)
            {
                // A negative count is clamped to zero so it cannot lower the stored usage.
                count = Math.Max(0, count);
                string text = DateTime.Now.ToString(StringTable.GetText232());
                int str = ReadUsage(text);
                // For example, with limit 5, 3 already used and count 3, the total 6 exceeds 5.
                // The call is rejected with 2 remaining, and nothing is written.
                if (str + count > limit)
                {
                    remaining = Math.Max(0, limit - str);
                    message = StringTable.GetText233() + limit + StringTable.GetText234() + remaining + StringTable.GetText235();
                    return false;
                }
                str += count;
                remaining = Math.Max(0, limit - str);
                message = string.Empty;
                try
                {
                    using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.GetText230()))
                    {
                        // The date and count are stored together, so ReadUsage ignores a count
                        // left over from another day.
                        regKey.SetValue(StringTable.GetText236(), text, Microsoft.Win32.RegistryValueKind.String);
                        regKey.SetValue(StringTable.GetText237(), str, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                }
                catch
                {
                }
                this.UpdateState(delegate (System.Text.Json.Nodes.JsonObject state)
                {
                    state[StringTable.GetText236()] = text;
                    state[StringTable.GetText237()] = str;
                });
                return true;
            }
        }

        // Reads the daily usage counter, taking the larger of the registry
        // and JSON copies if both are present. Treats a stale date as zero.
        private int ReadUsage(string date)
        {
            int result = 0;
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(StringTable.GetText230()))
                {
                    // A count is taken only when its stored date equals today's. An unparseable
                    // count is ignored.
                    if ((key?.GetValue(StringTable.GetText236())?.ToString() ?? string.Empty) == date && int.TryParse(key?.GetValue(StringTable.GetText237())?.ToString(), out int result2))
                    {
                        result = Math.Max(0, result2);
                    }
                }
            }
            catch
            {
            }
            int result3 = 0;
            try
            {
                System.Text.Json.Nodes.JsonObject state = this.LoadState();
                if ((state[StringTable.GetText236()]?.GetValue<string>() ?? string.Empty) == date)
                {
                    System.Text.Json.Nodes.JsonNode countNode = state[StringTable.GetText237()];
                    if (countNode != null)
                    {
                        result3 = Math.Max(0, countNode.GetValue<int>());
                    }
                }
            }
            catch
            {
            }
            // The larger copy wins, so deleting either store does not lower today's usage.
            return Math.Max(result, result3);
        }

        // Strips whitespace from a license key and upper-cases it.
        private static string NormalizeKey(string key)
        {
            // A key that is only whitespace becomes empty, so callers must reject blank input
            // before calling, as TryActivate does.
            return new string((from c in key
                               where !char.IsWhiteSpace(c)
                               select c).ToArray()).ToUpperInvariant();
        }

        public bool TryActivate(string licenseKey, out string error)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                error = StringTable.GetText238();
                return false;
            }
            // The key is normalized before sending and before comparing with the token, so spaces
            // or letter case typed by the user do not cause a mismatch.
            licenseKey = LicenseManager.NormalizeKey(licenseKey);
            System.Text.Json.Nodes.JsonObject response;
            try
            {
                // Task.Run moves the async call off the caller's synchronization context before
                // blocking, so a call from the WPF UI thread does not deadlock. The caller still
                // blocks for up to the client timeout.
                response = System.Threading.Tasks.Task.Run(() => this.PostAsync(StringTable.GetText475(), licenseKey)).GetAwaiter().GetResult();
            }
            catch
            {
                error = StringTable.GetText239();
                return false;
            }
            bool num;
            if (response != null)
            {
                bool? flag = response[StringTable.GetText240()]?.GetValue<bool>();
                // A reply without the success flag counts as a failure.
                num = !flag.GetValueOrDefault();
            }
            else
            {
                num = true;
            }
            if (num)
            {
                error = response?[StringTable.GetText241()]?.GetValue<string>() ?? StringTable.GetText242();
                return false;
            }
            string text = response[StringTable.GetText243()]?.GetValue<string>();
            // The token must verify and name the same normalized key that was sent. A signed token
            // for a different key is rejected.
            if (string.IsNullOrEmpty(text) || !this.VerifyToken(text, out string verifiedKey) || verifiedKey != licenseKey)
            {
                error = StringTable.GetText244();
                return false;
            }
            this.SaveActivation(licenseKey, text);
            error = string.Empty;
            return true;
        }

        public bool TryDeactivate(out string error)
        {
            string text = this.LoadState()[StringTable.GetText245()]?.GetValue<string>();
            if (string.IsNullOrEmpty(text))
            {
                error = StringTable.GetText246();
                return false;
            }
            try
            {
                System.Text.Json.Nodes.JsonObject result = System.Threading.Tasks.Task.Run(() => this.PostAsync(StringTable.GetText476(), text)).GetAwaiter().GetResult();
                bool failed;
                if (result == null)
                {
                    failed = true;
                }
                else
                {
                    bool? flag = result[StringTable.GetText240()]?.GetValue<bool>();
                    failed = !flag.GetValueOrDefault();
                }
                if (failed)
                {
                    error = result?[StringTable.GetText241()]?.GetValue<string>() ?? StringTable.GetText247();
                    return false;
                }
            }
            catch
            {
                error = StringTable.GetText239();
                return false;
            }
            // Local activation is removed only after the server confirms. A network error leaves
            // it in place.
            this.ClearActivation();
            error = string.Empty;
            return true;
        }

        // Fire-and-forget background revalidation, rate-limited to once per
        // hour. Keeps the cached activation current without blocking the UI.
        private void StartRevalidation()
        {
            // The hourly check keeps frequent status calls from starting new requests. The
            // Interlocked exchange allows only one revalidation in flight even when two threads
            // pass the time check together.
            if (DateTime.UtcNow - lastRevalidation < TimeSpan.FromHours(1.0) || Interlocked.Exchange(ref revalidating, 1) == 1)
            {
                return;
            }
            // The time is stamped before the task runs, so a failing request still waits an hour
            // before the next attempt.
            lastRevalidation = DateTime.UtcNow;
            System.Threading.Tasks.Task.Run(async delegate
            {
                try
                {
                    string licenseKey = this.LoadState()[StringTable.GetText245()]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(licenseKey))
                    {
                        System.Text.Json.Nodes.JsonObject response = await this.PostAsync(StringTable.GetText473(), licenseKey);
                        if (response != null)
                        {
                            bool? flag = response[StringTable.GetText240()]?.GetValue<bool>();
                            if (flag.GetValueOrDefault())
                            {
                                string text = response[StringTable.GetText243()]?.GetValue<string>();
                                if (!string.IsNullOrEmpty(text) && this.VerifyToken(text, out string verifiedKey) && verifiedKey == licenseKey)
                                {
                                    this.SaveActivation(licenseKey, text);
                                }
                            }
                            else
                            {
                                // Any other failure, including a network error or an unparseable
                                // reply, leaves the cached activation in place until the offline
                                // grace runs out.
                                bool? flag2 = response[StringTable.GetText474()]?.GetValue<bool>();
                                if (flag2.GetValueOrDefault())
                                {
                                    // only an explicit "not found" answer clears
                                    // the cached activation
                                    this.ClearActivation();
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
                finally
                {
                    // Cleared in finally so an exception or a failed request does not block every
                    // later revalidation.
                    Interlocked.Exchange(ref revalidating, 0);
                }
            });
        }

        // POSTs the license key, machine id and app version to a backend
        // endpoint and parses the JSON body.
        private async System.Threading.Tasks.Task<System.Text.Json.Nodes.JsonObject> PostAsync(string endpoint, string licenseKey)
        {
            string version = typeof(LicenseManager).Assembly.GetName().Version?.ToString() ?? StringTable.GetText30();
            // The body is parsed whatever the status code, so an error reply's JSON reaches the
            // callers. A non-JSON body throws, and the callers' catch handles it.
            using (HttpResponseMessage response = await LicenseManager.httpClient.PostAsJsonAsync(StringTable.GetText477() + endpoint, new { licenseKey, machineId, version }))
            {
                string body = await response.Content.ReadAsStringAsync();
                return System.Text.Json.Nodes.JsonNode.Parse(body) as System.Text.Json.Nodes.JsonObject;
            }
        }

        private void SaveActivation(string licenseKey, string token)
        {
            this.UpdateState(delegate (System.Text.Json.Nodes.JsonObject state)
            {
                state[StringTable.GetText245()] = licenseKey;
                state[StringTable.GetText220()] = token;
                state[StringTable.GetText221()] = DateTime.UtcNow.ToString(StringTable.GetText209());
            });
        }

        private void ClearActivation()
        {
            this.UpdateState(delegate (System.Text.Json.Nodes.JsonObject state)
            {
                state.Remove(StringTable.GetText245());
                state.Remove(StringTable.GetText220());
                state.Remove(StringTable.GetText221());
            });
        }

        // Verifies a "payload.signature" token against the embedded public key
        // and checks that it is bound to this machine and not expired.
        private bool VerifyToken(string token, out string licenseKey)
        {
            licenseKey = string.Empty;
            try
            {
                // Rejects a token with no dot and a token whose payload part is empty.
                int num = token.IndexOf('.');
                if (num <= 0)
                {
                    return false;
                }
                string payload = token.Substring(0, num);
                byte[] signature = LicenseManager.DecodeBase64Url(token.Substring(num + 1));
                using (System.Security.Cryptography.ECDsa eCDsa = System.Security.Cryptography.ECDsa.Create())
                {
                    eCDsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(StringTable.GetText248()), out var _);
                    // The signature covers the ASCII bytes of the base64url payload text as
                    // transmitted, not the decoded JSON.
                    if (!eCDsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(payload), signature, System.Security.Cryptography.HashAlgorithmName.SHA256))
                    {
                        return false;
                    }
                    using System.Text.Json.JsonDocument jsonDocument = System.Text.Json.JsonDocument.Parse(LicenseManager.DecodeBase64Url(payload));
                    bool valid = true;
                    // A missing required property throws from GetProperty, and the catch below
                    // turns that into a rejection.
                    if (jsonDocument.RootElement.GetProperty(StringTable.GetText249()).GetString() != machineId)
                    {
                        valid = false;
                    }
                    if (jsonDocument.RootElement.GetProperty(StringTable.GetText159()).GetString() != StringTable.GetText94())
                    {
                        valid = false;
                    }
                    // Expiry is optional. It is enforced only when present as a number of Unix
                    // seconds.
                    if (jsonDocument.RootElement.TryGetProperty(StringTable.GetText250(), out var value) && value.ValueKind == System.Text.Json.JsonValueKind.Number && DateTimeOffset.UtcNow.ToUnixTimeSeconds() > value.GetInt64())
                    {
                        valid = false;
                    }
                    if (!valid) return false;
                    licenseKey = jsonDocument.RootElement.GetProperty(StringTable.GetText160()).GetString() ?? string.Empty;
                    // A token without a non-empty key is treated as invalid.
                    return licenseKey.Length > 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // URL-safe Base64 -> bytes
        private static byte[] DecodeBase64Url(string value)
        {
            value = value.Replace('-', '+').Replace('_', '/');
            // Restores the padding that URL-safe encoding drops. A length remainder of 1 is not
            // valid Base64, so FromBase64String throws and VerifyToken rejects the token.
            switch (value.Length % 4)
            {
                case 2: value += StringTable.GetText251(); break;
                case 3: value += StringTable.GetText252(); break;
            }
            return Convert.FromBase64String(value);
        }

        /// <summary>
        /// Lazy's default mode is thread-safe, so concurrent first calls build a single instance.
        /// </summary>
        private static readonly System.Lazy<LicenseManager> instance = new System.Lazy<LicenseManager>(() => new LicenseManager());

        /// <summary>
        /// One shared client for all requests. The 15-second timeout bounds how long the blocking
        /// activation calls can hang.
        /// </summary>
        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient
        {
            Timeout = System.TimeSpan.FromSeconds(15)
        };
    }
}
