/*
 * Chooses how a polled job reaches the printer from its PayloadFormat. ReceiptJson payloads are
 * parsed and drawn by ReceiptDocumentPrinter, Html payloads are refused with an exception, and
 * anything else is turned into bytes and sent unchanged through RawWindowsPrinter. Each failure
 * surfaces as an exception, which PrintAgentRunner reports as a Failed job.
 */
using System;
using System.Text;

namespace ValtaTix
{
    class PrintJobProcessor
    {
        public void Print(PrintAgentPollResponse job)
        {
            if (job == null) throw new ArgumentNullException("job");

            string title = "Synergy Print Job " + job.JobId;

            // Structured receipts are drawn; everything else is sent as a literal device stream.
            if (IsPayloadFormat(job, PrintPayloadFormats.ReceiptJson))
            {
                ReceiptDocumentPrinter.Print(job.PrinterName, job.Payload, title);
                return;
            }

            if (IsPayloadFormat(job, PrintPayloadFormats.Html))
            {
                // HTML tickets are no longer printed; fail rather than print markup on a ticket.
                throw new InvalidOperationException(
                    "This job is in the old HTML format, which this print agent no longer prints. Print it again from the POS.");
            }

            byte[] bytes = BuildRawPayload(job);
            RawWindowsPrinter.Send(job.PrinterName, bytes, title);
        }

        /// <summary>
        /// A blank or missing format counts as RawText. Only Base64Raw is decoded, and a malformed
        /// string makes Convert throw FormatException. Every other format is sent as the payload's
        /// UTF-8 bytes.
        /// </summary>
        private byte[] BuildRawPayload(PrintAgentPollResponse job)
        {
            if (string.IsNullOrEmpty(job.Payload))
            {
                throw new InvalidOperationException("Print payload is empty.");
            }

            string payloadFormat = string.IsNullOrWhiteSpace(job.PayloadFormat) ? PrintPayloadFormats.RawText : job.PayloadFormat;

            if (payloadFormat.Equals(PrintPayloadFormats.Base64Raw, StringComparison.OrdinalIgnoreCase))
            {
                return Convert.FromBase64String(job.Payload);
            }

            return Encoding.UTF8.GetBytes(job.Payload);
        }

        /// <summary>
        /// The comparison ignores case. A null PayloadFormat matches neither format here, so the
        /// job falls through to the raw path.
        /// </summary>
        private bool IsPayloadFormat(PrintAgentPollResponse job, string payloadFormat)
        {
            return string.Equals(job.PayloadFormat, payloadFormat, StringComparison.OrdinalIgnoreCase);
        }
    }
}
