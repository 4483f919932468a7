/*
 * Holds the connection-mode constants and the plain data shapes exchanged with the print API.
 * Request bodies carry the club id, agent id and agent key. Response records describe polled and
 * listed jobs, and the status snapshot and job history records hold display data. ApiResponse
 * wraps each reply the client reads with a Status code, a message and a Record, and
 * AgentActionResult turns such a reply into a success flag for operator actions. Only
 * AgentConnectionModes.Normalize and AgentActionResult.From contain logic; the other types are
 * property bags for JSON or display.
 */
using System;
using System.Windows.Forms;

namespace ValtaTix
{
    /// <summary>
    /// How the agent learns there are jobs.
    ///
    /// Live: holds a SignalR connection to PosApi and polls when a signal arrives, with a
    /// slower safety poll running underneath.
    ///
    /// Polling: no SignalR connection at all - the agent polls on a timer.
    /// Any value other than Polling is treated as Live.
    /// </summary>
    internal static class AgentConnectionModes
    {
        /// <summary>
        /// Normalize compares mode names case-insensitively but always returns these exact
        /// spellings.
        /// </summary>
        public const string Live = "Live";
        public const string Polling = "Polling";

        /// <summary>
        /// Safety-poll intervals are in seconds, and the default of 60 lies inside the 15 to 300
        /// range.
        /// </summary>
        public const int DefaultSafetyPollSeconds = 60;
        public const int MinSafetyPollSeconds = 15;
        public const int MaxSafetyPollSeconds = 300;

        /// <summary>
        /// Maps any text to one of the two constants: "polling" or "POLLING" gives Polling, while
        /// null, empty, "Live" or unknown text such as "Push" gives Live.
        /// </summary>
        public static string Normalize(string value)
        {
            return string.Equals(value, Polling, StringComparison.OrdinalIgnoreCase) ? Polling : Live;
        }
    }
}

namespace ValtaTix
{
    internal class ApiResponse<T>
    {
        /// <summary>
        /// A Status of 1 means success to the client's GetAsync and PostAsync and to
        /// AgentActionResult.From. Any other value is a failure, with its text in Message.
        /// </summary>
        public int Status { get; set; }
        public string Message { get; set; }
        public T Record { get; set; }
    }

    internal class ApiResponse
    {
        public int Status { get; set; }
        public string Message { get; set; }
        public object Record { get; set; }
    }

    internal class PrintAgentPollResponse
    {
        /// <summary>
        /// JobId is echoed back in the UpdateStatus request for this job. Attempts and MaxAttempts
        /// come from the server.
        /// </summary>
        public long JobId { get; set; }
        public long ClubId { get; set; }
        public string PrinterName { get; set; }
        public string Payload { get; set; }
        public string PayloadFormat { get; set; }
        public int Attempts { get; set; }
        public int MaxAttempts { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    internal class PrintAgentStatusRequest
    {
        public long ClubId { get; set; }
        public long AgentId { get; set; }
        public string AgentKey { get; set; }
        public long JobId { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// This snapshot is carried by the runner's StatusChanged event. In the main window, LastJobId
    /// decides whether the last-job line shows anything at all.
    /// </summary>
    internal class PrintAgentStatusSnapshot
    {
        public bool IsRunning { get; set; }
        public bool IsProcessing { get; set; }
        // How the agent is learning about jobs right now.
        public string Connection { get; set; }
        public DateTime? LastPollAt { get; set; }
        public string LastMessage { get; set; }
        public long? LastJobId { get; set; }
        public string LastPrinterName { get; set; }
        public string LastJobStatus { get; set; }
    }

    internal class JobHistoryRecord
    {
        public long JobId { get; set; }
        public string PrinterName { get; set; }
        public string Status { get; set; }
        public DateTime Timestamp { get; set; }
        public string ErrorMessage { get; set; }
    }

    internal class PrintAgentJobListItem
    {
        public long JobId { get; set; }
        public string PrinterName { get; set; }
        public string PayloadFormat { get; set; }
        public string Status { get; set; }
        public int Attempts { get; set; }
        public int MaxAttempts { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? PrintedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string LastErrorMessage { get; set; }

        // true when this job's printer is one the operator configured for this agent; false for
        // jobs on other printers at the club
        public bool IsOwnPrinter { get; set; }
    }

    internal class PrintAgentRetryJobRequest
    {
        public long ClubId { get; set; }
        public long AgentId { get; set; }
        public string AgentKey { get; set; }
        public long JobId { get; set; }
    }

    internal class PrintAgentRetryAllRequest
    {
        public long ClubId { get; set; }
        public long AgentId { get; set; }
        public string AgentKey { get; set; }
    }

    internal class PrintAgentRetryAllResponse
    {
        public int ResetCount { get; set; }
    }

    /// <summary>
    /// Count stays 0 unless the caller fills it, as RetryAllFailedAsync does with the reset count.
    /// </summary>
    internal class AgentActionResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// A null reply becomes a failure that names the endpoint. Otherwise success is Status ==
        /// 1, and the server's Message passes through unchanged, even when it is null.
        /// </summary>
        public static AgentActionResult From<T>(ApiResponse<T> apiResponse, string endpointName)
        {
            if (apiResponse == null)
            {
                return new AgentActionResult
                {
                    Success = false,
                    Message = endpointName + " returned an empty response."
                };
            }

            return new AgentActionResult
            {
                Success = apiResponse.Status == 1,
                Message = apiResponse.Message
            };
        }
    }
}
