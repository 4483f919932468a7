// Stands in for PosApi: the print-agent REST endpoints the agent calls, plus PrintJobs/Queue, the
// POS side that queues a job. State is in memory; agents come from agents.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace PosApi
{
    public class Agent
    {
        public long ClubId { get; set; }
        public long AgentId { get; set; }
        public string AgentKey { get; set; }
        public List<string> Printers { get; set; }

        public bool Owns(string printerName)
        {
            return Printers.Contains(printerName, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class Job
    {
        public long JobId { get; set; }
        public long ClubId { get; set; }
        public string PrinterName { get; set; }
        public string Payload { get; set; }
        public string PayloadFormat { get; set; }
        public string Status { get; set; }
        public int Attempts { get; set; }
        public int MaxAttempts { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? PrintedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string LastErrorMessage { get; set; }
    }

    // One body for every agent call: the agent's credentials, and a job and status where the call has them.
    public class AgentRequest
    {
        public long ClubId { get; set; }
        public long AgentId { get; set; }
        public string AgentKey { get; set; }
        public long JobId { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
        public string PrinterName { get; set; }
        public string Payload { get; set; }
        public string PayloadFormat { get; set; }
    }

    public static class Program
    {
        private static readonly object Sync = new object();
        private static readonly List<Job> Jobs = new List<Job>();
        private static List<Agent> _agents;
        private static long _lastJobId;

        public static void Main(string[] args)
        {
            JsonSerializerOptions fileOptions = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
            _agents = JsonSerializer.Deserialize<List<Agent>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "agents.json")), fileOptions);

            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.ConfigureHttpJsonOptions(delegate(Microsoft.AspNetCore.Http.Json.JsonOptions options)
            {
                options.SerializerOptions.PropertyNamingPolicy = null;
            });
            WebApplication app = builder.Build();

            app.MapPost("PrintJobs/Queue", delegate(AgentRequest request)
            {
                Job job = Queue(request.ClubId, request.PrinterName, request.Payload, request.PayloadFormat);
                return Answer(1, "Queued job " + job.JobId + ".", new { job.JobId });
            });

            app.MapGet("PrintAgent/Poll", delegate(long clubId, long agentId, string agentKey, int maxJobs)
            {
                Agent agent = Find(clubId, agentId, agentKey);
                if (agent == null)
                {
                    return Refused();
                }

                lock (Sync)
                {
                    List<Job> handedOut = Jobs
                        .Where(j => j.ClubId == clubId && j.Status == "Pending" && agent.Owns(j.PrinterName))
                        .OrderBy(j => j.CreatedAt).ThenBy(j => j.JobId)
                        .Take(Math.Max(1, maxJobs))
                        .ToList();
                    foreach (Job job in handedOut)
                    {
                        job.Status = "Printing";
                        job.Attempts++;
                        job.StartedAt = job.UpdatedAt = DateTime.UtcNow;
                    }
                    return Answer(1, null, handedOut.Select(j => new { j.JobId, j.ClubId, j.PrinterName, j.Payload, j.PayloadFormat, j.Attempts, j.MaxAttempts, j.CreatedAt }).ToList());
                }
            });

            app.MapPost("PrintAgent/UpdateStatus", delegate(AgentRequest request)
            {
                return OnOwnJob(request, null, delegate(Job job)
                {
                    if (request.Status != "Printing" && request.Status != "Printed" && request.Status != "Failed")
                    {
                        return "Unknown status '" + request.Status + "'.";
                    }
                    job.Status = request.Status;
                    job.UpdatedAt = DateTime.UtcNow;
                    if (request.Status == "Printed")
                    {
                        job.PrintedAt = job.UpdatedAt;
                    }
                    if (request.Status == "Failed")
                    {
                        job.LastErrorMessage = request.ErrorMessage;
                    }
                    return null;
                });
            });

            app.MapGet("PrintAgent/ListJobs", delegate(long clubId, long agentId, string agentKey, DateTime? date, bool? allPrinters)
            {
                Agent agent = Find(clubId, agentId, agentKey);
                if (agent == null)
                {
                    return Refused();
                }

                DateTime day = date.HasValue ? date.Value.Date : DateTime.UtcNow.Date;
                lock (Sync)
                {
                    return Answer(1, null, Jobs
                        .Where(j => j.ClubId == clubId && j.CreatedAt.Date == day && (allPrinters == true || agent.Owns(j.PrinterName)))
                        .Select(j => new { j.JobId, j.PrinterName, j.PayloadFormat, j.Status, j.Attempts, j.MaxAttempts, j.CreatedAt, j.StartedAt, j.PrintedAt, j.UpdatedAt, j.LastErrorMessage, IsOwnPrinter = agent.Owns(j.PrinterName) })
                        .ToList());
                }
            });

            app.MapPost("PrintAgent/RetryJob", delegate(AgentRequest request)
            {
                return OnOwnJob(request, "Failed", delegate(Job job)
                {
                    job.Status = "Pending";
                    job.UpdatedAt = DateTime.UtcNow;
                    Hub.JobsAvailable(job.ClubId);
                    return null;
                });
            });

            app.MapPost("PrintAgent/Reprint", delegate(AgentRequest request)
            {
                // A new job, so the agent's never-print-twice record of the old one stays true.
                return OnOwnJob(request, "Printed", delegate(Job job)
                {
                    Queue(job.ClubId, job.PrinterName, job.Payload, job.PayloadFormat);
                    return null;
                });
            });

            app.MapPost("PrintAgent/RetryAllFailed", delegate(AgentRequest request)
            {
                Agent agent = Find(request.ClubId, request.AgentId, request.AgentKey);
                if (agent == null)
                {
                    return Refused();
                }

                int resetCount = 0;
                lock (Sync)
                {
                    foreach (Job job in Jobs.Where(j => j.ClubId == request.ClubId && j.Status == "Failed" && j.CreatedAt.Date == DateTime.UtcNow.Date && agent.Owns(j.PrinterName)))
                    {
                        job.Status = "Pending";
                        job.UpdatedAt = DateTime.UtcNow;
                        resetCount++;
                    }
                }
                Hub.JobsAvailable(request.ClubId);
                return Answer(1, "Reset " + resetCount + " job(s).", new { ResetCount = resetCount });
            });

            Hub.Map(app);
            app.Run();
        }

        public static Agent Find(long clubId, long agentId, string agentKey)
        {
            return _agents.FirstOrDefault(a => a.ClubId == clubId && a.AgentId == agentId && a.AgentKey == agentKey);
        }

        private static Job Queue(long clubId, string printerName, string payload, string payloadFormat)
        {
            Job job;
            lock (Sync)
            {
                DateTime now = DateTime.UtcNow;
                job = new Job { JobId = ++_lastJobId, ClubId = clubId, PrinterName = printerName, Payload = payload, PayloadFormat = payloadFormat, Status = "Pending", MaxAttempts = 3, CreatedAt = now, UpdatedAt = now };
                Jobs.Add(job);
            }
            Hub.JobsAvailable(clubId);
            return job;
        }

        // Runs change on the request's job when the agent may touch it and it is in the wanted status;
        // change returns null on success or the reason it refused.
        private static IResult OnOwnJob(AgentRequest request, string wantedStatus, Func<Job, string> change)
        {
            Agent agent = Find(request.ClubId, request.AgentId, request.AgentKey);
            if (agent == null)
            {
                return Refused();
            }

            string refusal;
            lock (Sync)
            {
                Job job = Jobs.FirstOrDefault(j => j.JobId == request.JobId && j.ClubId == request.ClubId);
                if (job == null)
                {
                    refusal = "Job " + request.JobId + " was not found.";
                }
                else if (!agent.Owns(job.PrinterName))
                {
                    refusal = "Job " + request.JobId + " is on printer '" + job.PrinterName + "', which is not one of this agent's printers.";
                }
                else if (wantedStatus != null && job.Status != wantedStatus)
                {
                    refusal = "Job " + request.JobId + " is " + job.Status + ", not " + wantedStatus + ".";
                }
                else
                {
                    refusal = change(job);
                }
            }
            return refusal == null ? Answer(1, "OK", null) : Answer(0, refusal, null);
        }

        private static IResult Refused()
        {
            return Answer(0, "Unknown print agent: check Club ID, Agent ID and Agent Key.", null);
        }

        private static IResult Answer(int status, string message, object record)
        {
            return Results.Json(new { Status = status, Message = message, Record = record });
        }
    }
}
