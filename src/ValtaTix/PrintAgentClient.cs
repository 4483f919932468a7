/*
 * Wraps the print API's HTTP endpoints for one configured club and agent. Every call sends the
 * club id, agent id and key: in the query string for GETs and in the JSON body for POSTs. Polling
 * and job listing go through GetAsync, which throws on HTTP errors, empty replies or a Status
 * other than 1, so callers only ever receive successful records. Status updates use PostAsync in
 * the same throwing mode. Retry, reprint and retry-all pass throwOnFailure false and turn the
 * reply into an AgentActionResult instead. One HttpClient per instance serves every request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ValtaTix
{
    internal class PrintAgentClient
    {
        private readonly AgentConfiguration _config;
        private readonly HttpClient _client;

        public PrintAgentClient(AgentConfiguration config)
        {
            _config = config;

            // Relative paths such as "PrintAgent/Poll" resolve against BaseAddress by standard URI
            // rules. A request that runs past 60 seconds is cancelled with a
            // TaskCanceledException.
            _client = new HttpClient
            {
                BaseAddress = new Uri(config.ApiBaseUrl),
                Timeout = TimeSpan.FromSeconds(60)
            };
        }

        public async Task<List<PrintAgentPollResponse>> PollAsync()
        {
            // Only the key goes through EscapeDataString. The ids and maxJobs are appended as they
            // format, and formats always asks for receipt JSON alone.
            string url =
                "PrintAgent/Poll" +
                "?clubId=" + _config.ClubId +
                "&agentId=" + _config.AgentId +
                "&agentKey=" + Uri.EscapeDataString(_config.AgentKey) +
                "&maxJobs=" + _config.MaxJobsPerPoll +
                "&formats=" + PrintPayloadFormats.ReceiptJson;

            ApiResponse<List<PrintAgentPollResponse>> response = await GetAsync<List<PrintAgentPollResponse>>(url, "PrintAgent/Poll");

            // A successful reply with no Record still yields an empty list, so callers can loop
            // over the result without a null check.
            return response.Record ?? new List<PrintAgentPollResponse>();
        }

        public async Task UpdateStatusAsync(PrintAgentPollResponse job, string status, string errorMessage = null)
        {
            PrintAgentStatusRequest request = new PrintAgentStatusRequest
            {
                ClubId = _config.ClubId,
                AgentId = _config.AgentId,
                AgentKey = _config.AgentKey,
                JobId = job.JobId,
                Status = status,
                ErrorMessage = errorMessage
            };

            // The throwing mode means a status update the server refuses reaches the caller as an
            // exception instead of passing unnoticed.
            await PostAsync<object>("PrintAgent/UpdateStatus", request, "PrintAgent/UpdateStatus");
        }

        public async Task<List<PrintAgentJobListItem>> ListJobsAsync(DateTime? date = null, bool allPrinters = false)
        {
            string url =
                "PrintAgent/ListJobs" +
                "?clubId=" + _config.ClubId +
                "&agentId=" + _config.AgentId +
                "&agentKey=" + Uri.EscapeDataString(_config.AgentKey);

            // The invariant culture makes the server always receive yyyy-MM-dd, whatever the
            // machine's locale. The parameter is left out when no date is given, and allPrinters
            // is sent only when true.
            if (date.HasValue)
                url += "&date=" + date.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

            if (allPrinters)
                url += "&allPrinters=true";

            ApiResponse<List<PrintAgentJobListItem>> response = await GetAsync<List<PrintAgentJobListItem>>(url, "PrintAgent/ListJobs");

            return response.Record ?? new List<PrintAgentJobListItem>();
        }

        public async Task<AgentActionResult> RetryJobAsync(long jobId)
        {
            PrintAgentRetryJobRequest request = new PrintAgentRetryJobRequest
            {
                ClubId = _config.ClubId,
                AgentId = _config.AgentId,
                AgentKey = _config.AgentKey,
                JobId = jobId
            };

            // With throwOnFailure false, a Status other than 1 comes back as an unsuccessful
            // result. An HTTP error status still throws from EnsureSuccessStatusCode.
            ApiResponse<object> response = await PostAsync<object>("PrintAgent/RetryJob", request, "PrintAgent/RetryJob", throwOnFailure: false);

            return AgentActionResult.From(response, "PrintAgent/RetryJob");
        }

        public async Task<AgentActionResult> ReprintAsync(long jobId)
        {
            PrintAgentRetryJobRequest request = new PrintAgentRetryJobRequest
            {
                ClubId = _config.ClubId,
                AgentId = _config.AgentId,
                AgentKey = _config.AgentKey,
                JobId = jobId
            };

            // Same request shape and handling as RetryJobAsync; only the endpoint differs.
            ApiResponse<object> response = await PostAsync<object>("PrintAgent/Reprint", request, "PrintAgent/Reprint", throwOnFailure: false);

            return AgentActionResult.From(response, "PrintAgent/Reprint");
        }

        public async Task<AgentActionResult> RetryAllFailedAsync()
        {
            PrintAgentRetryAllRequest request = new PrintAgentRetryAllRequest
            {
                ClubId = _config.ClubId,
                AgentId = _config.AgentId,
                AgentKey = _config.AgentKey
            };

            ApiResponse<PrintAgentRetryAllResponse> response = await PostAsync<PrintAgentRetryAllResponse>("PrintAgent/RetryAllFailed", request, "PrintAgent/RetryAllFailed", throwOnFailure: false);

            AgentActionResult result = AgentActionResult.From(response, "PrintAgent/RetryAllFailed");
            // Count falls back to 0 when the reply or its Record is missing.
            result.Count = response != null && response.Record != null ? response.Record.ResetCount : 0;

            return result;
        }

        private async Task<ApiResponse<T>> GetAsync<T>(string url, string endpointName)
        {
            // The body is read before the status check, but a non-2xx status still throws
            // HttpRequestException before any parsing happens.
            HttpResponseMessage response = await _client.GetAsync(url);
            string body = await response.Content.ReadAsStringAsync();

            response.EnsureSuccessStatusCode();

            // An empty body deserialises to null, which is reported as an empty response naming
            // the endpoint.
            ApiResponse<T> parsed = JsonConvert.DeserializeObject<ApiResponse<T>>(body);

            if (parsed == null)
                throw new InvalidOperationException(endpointName + " returned an empty response.");

            if (parsed.Status != 1)
                throw new InvalidOperationException(parsed.Message ?? (endpointName + " failed."));

            return parsed;
        }

        private async Task<ApiResponse<T>> PostAsync<T>(string url, object request, string endpointName, bool throwOnFailure = true)
        {
            string json = JsonConvert.SerializeObject(request);

            StringContent content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json"
            );

            HttpResponseMessage response = await _client.PostAsync(url, content);
            string body = await response.Content.ReadAsStringAsync();

            response.EnsureSuccessStatusCode();

            // With throwOnFailure false, a null parse and a Status other than 1 are both returned
            // as they are, and AgentActionResult.From handles both cases.
            ApiResponse<T> parsed = JsonConvert.DeserializeObject<ApiResponse<T>>(body);

            if (throwOnFailure)
            {
                if (parsed == null)
                    throw new InvalidOperationException(endpointName + " returned an empty response.");

                if (parsed.Status != 1)
                    throw new InvalidOperationException(parsed.Message ?? (endpointName + " failed."));
            }

            return parsed;
        }
    }
}
