/*
 * Shared constants for the print agent: the states of the live connection, print job status names,
 * payload format names and receipt block type names, held as exact strings so callers compare the
 * same values.
 */
using Newtonsoft.Json;

namespace ValtaTix
{
    internal enum LiveConnectionState
    {
        Off,
        Connecting,
        Connected,
        Reconnecting,
        Rejected
    }

    internal static class PrintJobStatuses
    {
        public const string Pending = "Pending";
        public const string Printing = "Printing";
        public const string Printed = "Printed";
        public const string Failed = "Failed";
    }

    internal static class PrintPayloadFormats
    {
        public const string Html = "Html";
        public const string RawText = "RawText";
        public const string EscPos = "EscPos";
        public const string Base64Raw = "Base64Raw";
        public const string ReceiptJson = "ReceiptJson";
    }

    internal static class ReceiptBlockTypes
    {
        /// <summary>
        /// Block type values are lowercase, unlike the status and format names.
        /// </summary>
        public const string Text = "text";
        public const string Row = "row";
        public const string Rule = "rule";
        public const string Space = "space";
    }
}
