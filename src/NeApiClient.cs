/*
 * Talks to the NE robot server over HTTP. SendAsync serializes the body to snake_case JSON, adds
 * the bearer token when asked, throws on a non-2xx status and reads the answer as a NeResponse of
 * data and errors. EnsureTokenAsync fetches the token under a lock, caches it until it expires,
 * and records whether NE wants registration first; RegisterAsync only registers, and the token is
 * fetched afterwards. The robots call logs the robots, and the tables sync logs the counts and
 * throws on envelope errors. The scenario, task status and QR-pay calls hand the envelope back for
 * the caller to check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api.RennoZa.Logger;

namespace Resto.Front.Api.RennoZa
{
    /// <summary>
    /// HTTP client of the NE robot server. Bodies are snake_case JSON and every answer is a
    /// NeResponse envelope; a non-2xx answer throws InvalidOperationException with the status code
    /// in its message.
    /// </summary>
    internal sealed class NeApiClient
    {
        private static readonly PluginLogger _logger = new PluginLogger("NeApiClient");

        /// <summary>
        /// The snake_case naming maps AccessToken to access_token and ExpiresIn to expires_in in
        /// both directions. The anonymous bodies below already use snake_case names.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() }
        };

        private readonly BrinetecConfig config;
        private readonly HttpClient http;
        /// <summary>
        /// This one-slot semaphore lets only one caller at a time check or refresh the token.
        /// Without it, parallel requests could each ask NE for a new token.
        /// </summary>
        private readonly SemaphoreSlim tokenLock = new SemaphoreSlim(1, 1);
        private string token;
        private DateTimeOffset tokenExpiresAt;

        public NeApiClient(BrinetecConfig config)
        {
            this.config = config ?? throw new ArgumentNullException(nameof(config));
            // Request paths are relative, such as "v1/robots", and resolve against BaseAddress by
            // URI rules. A base path /api/ gives /api/v1/robots, while /api without the trailing
            // slash gives /v1/robots.
            http = new HttpClient { BaseAddress = new Uri(config.NeBaseUrl) };
        }

        /// <summary>
        /// True while NE answers that this customer is not registered; no token is held then.
        /// </summary>
        public bool NeedsRegistration { get; private set; }

        /// <summary>
        /// Keeps the token until it expires; only then asks NE for a new one.
        /// </summary>
        public async Task EnsureTokenAsync(CancellationToken ct)
        {
            await tokenLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // No margin is taken off the expiry. With expires_in 3600, the cached token is
                // reused for exactly one hour after it was received.
                if (token != null && DateTimeOffset.UtcNow < tokenExpiresAt)
                    return;

                // This call passes authorize false on purpose. With true, SendAsync would call
                // EnsureTokenAsync again and wait on tokenLock, which this call already holds.
                // SemaphoreSlim is not reentrant, so that would deadlock.
                var resp = await SendAsync<NeTokenResponse>(HttpMethod.Post, "v1/auth/token", Credentials(), false, ct).ConfigureAwait(false);
                // Only the CUSTOMER_NOT_REGISTERED code sets the flag, and every other answer
                // clears it. When the flag is set, the method returns without touching token or
                // tokenExpiresAt.
                NeedsRegistration = resp.Errors?.Any(e => e.ErrorCode == "CUSTOMER_NOT_REGISTERED") == true;
                if (NeedsRegistration)
                {
                    _logger.Warn($"NE customer {config.NeCustomerId} is not registered");
                    return;
                }

                // Any other envelope error throws with the first error's code and message, and the
                // cached token and expiry are left unchanged.
                ThrowOnErrors(resp);
                token = resp.Data.AccessToken;
                tokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(resp.Data.ExpiresIn);
                _logger.Info($"NE token received, expires in {resp.Data.ExpiresIn} s");
            }
            finally
            {
                // The lock is released in finally, so a failed or cancelled request does not block
                // later callers.
                tokenLock.Release();
            }
        }

        public async Task RegisterAsync(CancellationToken ct)
        {
            // Registration uses the same credentials and no token. An error throws before
            // NeedsRegistration is cleared, so the flag stays set.
            ThrowOnErrors(await SendAsync<object>(HttpMethod.Post, "v1/auth/register", Credentials(), false, ct).ConfigureAwait(false));
            NeedsRegistration = false;
            _logger.Info($"NE customer {config.NeCustomerId} registered");
        }

        public async Task<NeResponse<List<NeRobotInfo>>> GetRobotsAsync(CancellationToken ct)
        {
            var resp = await SendAsync<List<NeRobotInfo>>(HttpMethod.Get, "v1/robots", null, true, ct).ConfigureAwait(false);
            // Envelope errors are not thrown here: a null Data logs an empty list and the caller
            // gets the envelope as it came. Each robot is shown by its alias, or its serial number
            // when there is no alias.
            _logger.Info("NE robots: " + string.Join(", ", (resp.Data ?? new List<NeRobotInfo>()).Select(r => $"{r.Alias ?? r.Sn} ({r.Status})")));
            return resp;
        }

        public async Task<NeResponse<object>> SyncTablesAsync(NeTablesSyncRequest req, CancellationToken ct)
        {
            var resp = await SendAsync<object>(HttpMethod.Post, "v1/tables/sync", req, true, ct).ConfigureAwait(false);
            ThrowOnErrors(resp);
            // This line is reached only when the sync had no envelope errors. For example,
            // sections with 3 and 4 tables log "2 section(s), 7 table(s)".
            _logger.Info($"NE tables synced: {req.Sections.Count} section(s), {req.Sections.Sum(s => s.Tables.Count)} table(s)");
            return resp;
        }

        /// <summary>
        /// The caller supplies the scenario path, and errors stay in the envelope.
        /// UiController.SendCommand reads them.
        /// </summary>
        public Task<NeResponse<NeCreateScenarioResponse>> CreateScenarioAsync(string path, NeCreateScenarioRequest req, CancellationToken ct) =>
            SendAsync<NeCreateScenarioResponse>(HttpMethod.Post, path, req, true, ct);

        public Task<NeResponse<NeTaskStatus>> GetTaskStatusAsync(string taskId, CancellationToken ct) =>
            SendAsync<NeTaskStatus>(HttpMethod.Get, "v1/tasks/" + Uri.EscapeDataString(taskId), null, true, ct);

        public Task<NeResponse<object>> QrPayAsync(string taskId, CancellationToken ct) =>
            SendAsync<object>(HttpMethod.Post, "v1/scenarios/qr-pay", new { task_id = taskId }, true, ct);

        private object Credentials() => new { customer_id = config.NeCustomerId, api_key = config.NeApiKey, api_secret = config.NeApiSecret };

        private static void ThrowOnErrors<T>(NeResponse<T> resp)
        {
            var error = resp.Errors?.FirstOrDefault();
            if (error != null)
                throw new InvalidOperationException($"{error.ErrorCode}: {error.Message}");
        }

        private async Task<NeResponse<T>> SendAsync<T>(HttpMethod method, string path, object body, bool authorize, CancellationToken ct)
        {
            if (authorize)
                await EnsureTokenAsync(ct).ConfigureAwait(false);

            using (var request = new HttpRequestMessage(method, path))
            {
                // The token can still be null after EnsureTokenAsync when NE wants registration.
                // The request then goes out with no Authorization header.
                if (authorize && token != null)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                if (body != null)
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, JsonSettings), Encoding.UTF8, "application/json");

                using (var response = await http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    // A non-2xx status throws before the body is read, so any errors in that body
                    // are not reported.
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException($"NE {method} {path} failed: {(int)response.StatusCode} {response.ReasonPhrase}");

                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty body deserializes to null and is replaced with an empty envelope,
                    // in which both Data and Errors are null.
                    return JsonConvert.DeserializeObject<NeResponse<T>>(text, JsonSettings) ?? new NeResponse<T>();
                }
            }
        }
    }

    /// <summary>
    /// The envelope every NE answer is read into: "data" and "errors" in JSON.
    /// </summary>
    internal sealed class NeResponse<T>
    {
        public T Data { get; set; }
        public List<NeError> Errors { get; set; }
    }

    internal sealed class NeError
    {
        public string ErrorCode { get; set; }
        public string Message { get; set; }
    }

    internal sealed class NeTokenResponse
    {
        public string AccessToken { get; set; }
        /// <summary>
        /// The token lifetime in seconds, counted from when the answer is received.
        /// </summary>
        public int ExpiresIn { get; set; }
    }

    internal sealed class NeRobotInfo
    {
        public int? Id { get; set; }
        public string Sn { get; set; }
        public string Alias { get; set; }
        public string Model { get; set; }
        public string Status { get; set; }
        public string ErrorCode { get; set; }
    }

    internal sealed class NeTaskStatus
    {
        public string TaskId { get; set; }
        public string Status { get; set; }
        public NeRobotInfo Robot { get; set; }
        public string ErrorCode { get; set; }
    }

    internal sealed class NeCreateScenarioRequest
    {
        /// <summary>
        /// These are table point strings. The cleanup command adds the configured washing point
        /// after the table.
        /// </summary>
        public List<string> DestinationPoints { get; set; }
        public string QrUrl { get; set; }
        public string Bill { get; set; }
        public string MapName { get; set; }
        public bool is_auto { get; set; }
    }

    internal sealed class NeCreateScenarioResponse
    {
        public string TaskId { get; set; }
    }

    internal sealed class NeTablesSyncRequest
    {
        public List<NeTablesSyncSection> Sections { get; set; }
    }

    internal sealed class NeTablesSyncSection
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<NeTablesSyncTable> Tables { get; set; }
    }

    internal sealed class NeTablesSyncTable
    {
        public string Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
    }
}
