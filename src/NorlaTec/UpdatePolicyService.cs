/*
 * Decides at start-up whether the add-in may run. It fetches a signed JSON policy over HTTP and
 * checks the RSA signature against one of two built-in public keys. It then compares the policy's
 * mode, trial end and version limits with this assembly's version. A verified download is cached,
 * encrypted with DPAPI for the current user. If fetching, verifying or parsing fails for any
 * reason, the cached copy is tried instead. CheckAsync turns the policy into an UpdateDecision,
 * and OpenDownload opens a link in the shell only for http or https addresses.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace NorlaTec
{
    /// <summary>
    /// Fields are filled by JavaScriptSerializer. Dates and versions stay strings and are parsed
    /// later by TryUtc and Compare. Enabled defaults to true and Mode to normal when the JSON
    /// leaves them out.
    /// </summary>
    internal sealed class UpdatePolicy
    {
        public bool Enabled { get; set; } = true;
        public string Mode { get; set; } = "normal";
        public string LatestVersion { get; set; }
        public string MinimumVersion { get; set; }
        public bool ForceUpdate { get; set; }
        public string DownloadUrl { get; set; }
        public string Message { get; set; }
        public string ValidUntilUtc { get; set; }
        public string TrialUntilUtc { get; set; }
        public string ContactUrl { get; set; }
        public string AuthorWechat { get; set; }
        public string AuthorWechatUrl { get; set; }
    }

    /// <summary>
    /// Payload is base64 of the policy JSON, Signature is base64 of an RSA SHA-256 signature over
    /// the decoded payload bytes, and KeyId selects the verifying key.
    /// </summary>
    internal sealed class SignedPolicyEnvelope
    {
        public string KeyId { get; set; }
        public string Payload { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>
    /// CanRun defaults to true, so a decision built without a policy still allows running unless it
    /// is set otherwise.
    /// </summary>
    internal sealed class UpdateDecision
    {
        public bool CanRun { get; set; } = true;
        public bool IsTrial { get; set; }
        public bool UpdateAvailable { get; set; }
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadUrl { get; set; }
        public string Message { get; set; }
        public string StatusText { get; set; }
        public string TrialUntilUtc { get; set; }
        public string ContactUrl { get; set; }
        public string AuthorWechat { get; set; }
        public string AuthorWechatUrl { get; set; }
        public bool FromCache { get; set; }
    }

    internal static class UpdatePolicyService
    {
        public const string DefaultPolicyUrl = "https://updates.example/x4-addon/version.json";
        private const string LegacyPolicyKeyId = "zalbebex-x4-policy-2026-01";
        private const string LegacyPolicyPublicKeyBase64 = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPm8vZGprajJYTmlvNE56RXJaK2o4Z0x3aVQvOUk4Zmd5YjJCd0lBWlZzSW5BR0RiYjNvbEU2MGgyK0ZhemNuYVRoWUpla2I2TUdWU1J4SXhvOGlnVTVVOWlqOVR5UFd6Ty8vYjF0WVpoaEpHelpnY1dpcXAxZ2l3NTJwUEJXTkwzeDVSVFVVdGROcDNCTGdMdEhua01xbEIzMG1oMjZvMWVrTzlIanJPcDRUZ2M0TzNXeERyejNsYzZpczY1dW5sUVh3MG0wYi9yMEFnYm1Nd3J5OTNNV3cvcUFHQkYycWw0b1hvZnFSN2RqVStBcWJ0aVcxSmhQSC83WmhYbUFTSXI5MlVob0IySEFIVWJMdXBqaDcvUG9mbFVYbkc2MEpqK0h6TkxkMU9QbGMyRE1CZUZWWHpUVDUwYWFTUzVYLytjbDZ3ZXExVmk0Vkx5N0l2aUMxVXhqMTlVUEFaUjVPVW5xWWxGTWtEUnRLL0tJQkJna2ZkTWhmRXI2ckUxSmU4YzdqZEh4c0xZNzk2YWNJb3N0MXV6RWh6aE4rbHBQQTFrK0s4S01TbE5UeE1PRmhIYXVSZnhmUUNHTE9yZmd2YmZBUC9kelVCbE80SCtYZGhNdWZEb3AxZFE1V3crM0luMGxSRmFSYVM4TmtKVkxlSjA1cHd5eE5lbEVQMjNwbER0PC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48L1JTQUtleVZhbHVlPg==";
        private const string ServerPolicyKeyId = "zalbebex-x4-policy-server-2026-01";
        private const string ServerPolicyPublicKeyBase64 = "PFJTQUtleVZhbHVlPjxNb2R1bHVzPnBDbEdycTc2T0M2MEtDaTFTU1NLNUNRRVoyVmVoQURSaFF0TkVHY2lYenA1ckU1YnFHRjNOUVNDemNrT3VtbEx2aU8yWngxcER6ZzBiVXVVQXdWY0J5ekVNczM3dGQ3OVhlVDVnWWdXL1NzU1VoaklZUytEb0xSSEpYZzFhWHhIbWVaRXBSN2t2S1BnQ2VqQTI1enZaUHhEVE9MREV5azN6UEE4bVQ2QzlucWlDbURmM293a2VnMW8zK1FZa0piV3B4WStPb21VbXpDOEpHeVRFL3k0OFJJdFI2b0EycEpvdTJHU2RrNEdtd04xRmNvbU9QSGF4Ry91WmcrQ1UwbGVxTHpObEpnOEQxWjBOa09SVUdVZENQM1dRL3JJaXVjRUFRQTlLN3NmYUNSUDdUYVF1Q250bjhYcEcyUU5YU2UxSzE0Wkl4elBtT2wrd2NQZ284d21GTkx2WTkzQU5nUXYvOWhPSDFoL21HaXltTU1sRzU0NjgxSzJibFZVQjNmemo0cHpyZ1BCTUpJdjBZVzVldUZ2NVE0dWRnSGZpTW9qT1kxcmpWSGJOdGFPSExmRkRpcHBNWnk3S2F0YjV6Z1B6dkR3Tlk0Y1NQazZSTWpDVkZyUEs0bHpsa3JmZ2VaZjU5TEJqYkU4VzFObEp5ejRkb29pZzVRbjQ0UGg0djFCPC9Nb2R1bHVzPjxFeHBvbmVudD5BUUFCPC9FeHBvbmVudD48L1JTQUtleVZhbHVlPg==";
        /// <summary>
        /// The files live in the machine-wide common application data folder, but the cache is
        /// protected per user. A cache written by another user fails to decrypt and is treated as
        /// if no cache existed.
        /// </summary>
        private static readonly string StateDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NorlaTec");
        private static readonly string CachePath = Path.Combine(StateDirectory, "policy-cache.dat");
        private static readonly string EndpointOverridePath = Path.Combine(StateDirectory, "policy-endpoint.txt");
        private static readonly byte[] CacheEntropy = Encoding.UTF8.GetBytes("NorlaTec.UpdatePolicy.v1");

        public static async Task<UpdateDecision> CheckAsync()
        {
            string current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            UpdatePolicy policy = null;
            bool fromCache = false;
            bool invalidServerSignature = false;
            try
            {
                // The endpoint file is read only when the environment variable exactly equals the
                // default URL and the file exists; in every other case DefaultPolicyUrl is used.
                string url = string.Equals(Environment.GetEnvironmentVariable("ZALBEBEX_X4_POLICY_URL"), "https://updates.example/x4-addon/version.json", StringComparison.Ordinal) && File.Exists(EndpointOverridePath)
                    ? File.ReadAllText(EndpointOverridePath).Trim()
                    : DefaultPolicyUrl;
                using (var client = new HttpClient())
                {
                    // A timeout or any HTTP error throws into the catch below, which falls back to
                    // the cache.
                    client.Timeout = TimeSpan.FromSeconds(5);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("NorlaTec/" + current);
                    string json = await client.GetStringAsync(url);
                    bool signed;
                    policy = DeserializePolicy(json, out signed);
                    // A null policy covers an empty body, a body with no payload and a failed
                    // signature, and all of these are flagged as an invalid signature. The throw
                    // still lets the cache be tried.
                    if (policy == null)
                    {
                        invalidServerSignature = true;
                        throw new CryptographicException("Policy signature verification failed.");
                    }
                    Directory.CreateDirectory(StateDirectory);
                    // Only verified text is cached, and the whole envelope is stored rather than
                    // the decoded payload, so it is verified again when read back.
                    WriteProtectedCache(json);
                }
            }
            catch
            {
                // Any failure above ends up here. A cache that is missing, will not decrypt or
                // fails verification leaves policy null.
                try
                {
                    if (File.Exists(CachePath))
                    {
                        string cachedJson = ReadProtectedCache();
                        bool signed;
                        policy = DeserializePolicy(cachedJson, out signed);
                        fromCache = true;
                    }
                }
                catch { policy = null; }
            }

            // Running is blocked here only when the server answered with a bad signature and no
            // usable cache exists. Other failures, such as no network, give a decision with CanRun
            // still true.
            if (policy == null)
            {
                if (invalidServerSignature)
                {
                    return new UpdateDecision { CanRun = false, CurrentVersion = current, StatusText = "版本策略签名验证失败", Message = "请从官方渠道下载完整安装包后重试。" };
                }
                return new UpdateDecision { CurrentVersion = current, StatusText = "无法联网检查版本策略", Message = "无法联网检查版本策略" };
            }

            string requestedMode = (policy.Mode ?? "normal").Trim().ToLowerInvariant();
            // Enabled false, or a mode of disabled, offline or revoke, counts as a stop request.
            // The mode is trimmed and lower-cased first, so " Trial " matches trial.
            bool serviceRequestsStop = !policy.Enabled || requestedMode == "disabled" || requestedMode == "offline" || requestedMode == "revoke";
            bool trialMode = requestedMode == "trial";
            DateTime trialUntil;
            bool hasTrialEnd = TryUtc(policy.TrialUntilUtc, out trialUntil);
            // A trial whose end date is missing or cannot be parsed counts as expired.
            bool trialExpired = trialMode && (!hasTrialEnd || DateTime.UtcNow > trialUntil);
            // An update is required when current is below MinimumVersion, or when ForceUpdate is
            // set and current is below LatestVersion. For example, current 1.2.0 against minimum
            // 1.3 gives -1, so an update is required. A missing minimum parses as 0.0 and never
            // requires one.
            bool updateRequired = Compare(current, policy.MinimumVersion) < 0 || (policy.ForceUpdate && Compare(current, policy.LatestVersion) < 0);
            bool requestsStop = serviceRequestsStop || trialExpired || updateRequired;

            DateTime expires;
            // A missing ValidUntilUtc means the policy never expires. For a cached policy past its
            // date, a required update no longer blocks, though stop requests and expired trials
            // still do.
            bool cacheExpired = TryUtc(policy.ValidUntilUtc, out expires) && DateTime.UtcNow > expires;
            if (fromCache && cacheExpired && !serviceRequestsStop && !trialExpired) requestsStop = false;
            string status;
            // The status follows this order: stop request, expired trial, active trial, required
            // update, normal. policy.Message replaces the default text in every case except an
            // active trial. An active trial always has a parsed end date, because a missing one
            // counts as expired.
            if (serviceRequestsStop) status = string.IsNullOrWhiteSpace(policy.Message) ? "服务已停止" : policy.Message;
            else if (trialExpired) status = string.IsNullOrWhiteSpace(policy.Message) ? "试用已到期" : policy.Message;
            else if (trialMode) status = "试用到期：" + trialUntil.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + "，用完需联系作者，发红包，才可以继续使用的，请更新试用期";
            else if (updateRequired) status = string.IsNullOrWhiteSpace(policy.Message) ? "当前版本已停止服务，请更新" : policy.Message;
            else status = string.IsNullOrWhiteSpace(policy.Message) ? "服务正常" : policy.Message;

            // UpdateAvailable is worked out separately from CanRun, so a newer LatestVersion is
            // reported even when running is allowed.
            return new UpdateDecision
            {
                CanRun = !requestsStop,
                IsTrial = trialMode && !trialExpired,
                UpdateAvailable = Compare(current, policy.LatestVersion) < 0,
                CurrentVersion = current,
                LatestVersion = policy.LatestVersion,
                DownloadUrl = policy.DownloadUrl,
                Message = policy.Message,
                StatusText = status,
                TrialUntilUtc = policy.TrialUntilUtc,
                ContactUrl = policy.ContactUrl,
                AuthorWechat = policy.AuthorWechat,
                AuthorWechatUrl = policy.AuthorWechatUrl,
                FromCache = fromCache
            };
        }

        /// <summary>
        /// Only absolute http or https URLs are opened through the shell; anything else, and any
        /// failure, is ignored without notice.
        /// </summary>
        public static void OpenDownload(string url)
        {
            try
            {
                Uri uri;
                if (Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                }
            }
            catch { }
        }

        private static UpdatePolicy Deserialize(string json)
        {
            return new JavaScriptSerializer().Deserialize<UpdatePolicy>(json);
        }

        /// <summary>
        /// Only signed envelopes are accepted. JSON that is not an envelope, has no Payload or
        /// fails verification returns null. signed becomes true only after verification.
        /// </summary>
        private static UpdatePolicy DeserializePolicy(string json, out bool signed)
        {
            signed = false;
            if (string.IsNullOrWhiteSpace(json)) return null;
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            SignedPolicyEnvelope envelope = null;
            try { envelope = serializer.Deserialize<SignedPolicyEnvelope>(json); } catch { }
            if (envelope != null && !string.IsNullOrWhiteSpace(envelope.Payload))
            {
                if (!VerifyEnvelope(envelope)) return null;
                signed = true;
                string payloadJson = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload));
                return serializer.Deserialize<UpdatePolicy>(payloadJson);
            }
            return null;
        }

        /// <summary>
        /// KeyId must exactly match one of the two known ids. Unknown ids, empty signatures, bad
        /// base64 and any cryptographic error all return false. Each public key is stored as base64
        /// of an RSA key XML string.
        /// </summary>
        private static bool VerifyEnvelope(SignedPolicyEnvelope envelope)
        {
            try
            {
                string keyBase64;
                if (string.Equals(envelope.KeyId, ServerPolicyKeyId, StringComparison.Ordinal))
                    keyBase64 = ServerPolicyPublicKeyBase64;
                else if (string.Equals(envelope.KeyId, LegacyPolicyKeyId, StringComparison.Ordinal))
                    keyBase64 = LegacyPolicyPublicKeyBase64;
                else return false;
                if (string.IsNullOrWhiteSpace(envelope.Signature)) return false;
                byte[] data = Convert.FromBase64String(envelope.Payload);
                byte[] sig = Convert.FromBase64String(envelope.Signature);
                string xml = Encoding.UTF8.GetString(Convert.FromBase64String(keyBase64));
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported public key from being stored in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(xml);
                    return rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), sig);
                }
            }
            catch { return false; }
        }

        private static void WriteProtectedCache(string json)
        {
            byte[] plain = Encoding.UTF8.GetBytes(json);
            // CurrentUser scope with fixed entropy means only the same Windows user can decrypt,
            // and Unprotect throws for anyone else.
            byte[] protectedData = ProtectedData.Protect(plain, CacheEntropy, DataProtectionScope.CurrentUser);
            // Written as base64 text, which ReadProtectedCache trims before decoding.
            File.WriteAllText(CachePath, Convert.ToBase64String(protectedData));
        }

        private static string ReadProtectedCache()
        {
            string b64 = File.ReadAllText(CachePath).Trim();
            byte[] data = Convert.FromBase64String(b64);
            byte[] plain = ProtectedData.Unprotect(data, CacheEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }

        private static bool TryUtc(string value, out DateTime result)
        {
            // Values without an offset are taken as UTC. Null or unparsable strings return false,
            // which callers treat as no date.
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result);
        }

        /// <summary>
        /// Strings that fail to parse, including null, become 0.0. Missing components count as
        /// lower, so Compare("1.2.0", "1.2") returns 1.
        /// </summary>
        private static int Compare(string left, string right)
        {
            Version a, b;
            if (!Version.TryParse(left, out a)) a = new Version(0, 0);
            if (!Version.TryParse(right, out b)) b = new Version(0, 0);
            return a.CompareTo(b);
        }
    }
}
