/*
 * Sends payloads through PrintJobProcessor and RawWindowsPrinter, then compares the bytes captured
 * for the test printer. The list of captured files is taken before each print so that
 * WaitForNewCapture returns only the file that the print produced.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace ValtaTix.Tests
{
    public class PrinterTests
    {
        private readonly PrintJobProcessor _processor = new PrintJobProcessor();

        [Fact]
        public void A_RawText_job_reaches_the_printer_as_its_UTF8_bytes()
        {
            // The euro sign takes three bytes in UTF-8, so the comparison fails if a single-byte
            // encoding is used.
            string payload = "Ticket 42\nTotal: 12,50 \u20ac\n";
            List<string> before = TestEnvironment.CapturedFiles();

            _processor.Print(new PrintAgentPollResponse { JobId = 42, PrinterName = TestEnvironment.Printer, Payload = payload, PayloadFormat = PrintPayloadFormats.RawText });

            Assert.Equal(Encoding.UTF8.GetBytes(payload), TestEnvironment.WaitForNewCapture(before));
        }

        [Fact]
        public void A_Base64Raw_job_reaches_the_printer_decoded()
        {
            byte[] escPos = { 0x1B, 0x40, 0x00, 0xFF, 0x48, 0x69, 0x0A, 0x1D, 0x56, 0x00 };
            List<string> before = TestEnvironment.CapturedFiles();

            // The captured bytes must equal the array before base64 encoding, so the payload is
            // decoded once and sent unchanged.
            _processor.Print(new PrintAgentPollResponse { JobId = 43, PrinterName = TestEnvironment.Printer, Payload = Convert.ToBase64String(escPos), PayloadFormat = PrintPayloadFormats.Base64Raw });

            Assert.Equal(escPos, TestEnvironment.WaitForNewCapture(before));
        }

        [Fact]
        public void RawWindowsPrinter_refuses_a_printer_that_is_not_installed_and_an_empty_payload()
        {
            // The missing printer gets a one-byte payload and the installed printer gets an empty
            // one, so each message comes from its own check.
            InvalidOperationException missing = Assert.Throws<InvalidOperationException>(delegate { RawWindowsPrinter.Send(TestEnvironment.NotInstalledPrinter, new byte[] { 1 }, "doc"); });
            InvalidOperationException empty = Assert.Throws<InvalidOperationException>(delegate { RawWindowsPrinter.Send(TestEnvironment.Printer, new byte[0], "doc"); });

            Assert.Equal("Printer 'NotInstalledPrinter' is not installed on this Windows machine.", missing.Message);
            Assert.Equal("Print payload is empty.", empty.Message);
        }
    }
}
