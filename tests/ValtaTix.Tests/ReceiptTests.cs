/*
 * Checks receipt printing in two ways: end to end through PrintJobProcessor to the capture
 * printer, and by drawing single blocks with ReceiptDocumentPrinter.Draw onto in-memory bitmaps
 * and measuring where the dark pixels land. Render wraps one block in a version 1 document and
 * draws it on a white bitmap Width pixels wide. Ink gives the bounding box of the dark pixels, and
 * InkStarts gives the left edge of each run of dark columns. Layout assertions are therefore pixel
 * ranges with a few pixels of slack, not exact positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Xunit;

namespace ValtaTix.Tests
{
    public class ReceiptTests
    {
        /// <summary>
        /// Serves as both the bitmap width and the width given to Draw, so layout positions are
        /// pixel positions: the midpoint is 200 and a 25% column ends at 100.
        /// </summary>
        private const int Width = 400;

        [Fact]
        public void A_ReceiptJson_job_reaches_the_printer_as_one_PostScript_document_with_its_text()
        {
            string receipt = "{\"Version\":1,\"Blocks\":[{\"Type\":\"text\",\"Align\":\"center\",\"Runs\":[{\"Text\":\"FENVORIA CLUB\",\"Bold\":true,\"Size\":12}]},"
                + "{\"Type\":\"rule\",\"RuleStyle\":\"dashed\"},{\"Type\":\"row\",\"Cells\":[{\"WidthPct\":70,\"Runs\":[{\"Text\":\"TOTAL\"}]},{\"Align\":\"right\",\"Runs\":[{\"Text\":\"3.50\"}]}]}]}";
            // The files already in the capture folder are noted first, so that the file this job
            // produces can be told apart from earlier ones.
            List<string> before = TestEnvironment.CapturedFiles();

            new PrintJobProcessor().Print(new PrintAgentPollResponse { JobId = 44, PrinterName = TestEnvironment.Printer, Payload = receipt, PayloadFormat = PrintPayloadFormats.ReceiptJson });

            string document = Encoding.ASCII.GetString(TestEnvironment.WaitForNewCapture(before));
            // The pause gives any second capture from the same job time to appear, so the count
            // check fails if one job produced more than one document.
            System.Threading.Thread.Sleep(500);
            Assert.Equal(before.Count + 1, TestEnvironment.CapturedFiles().Count);
            Assert.StartsWith("%!PS", document);
            // The page shows its text as PostScript strings.
            string shown = string.Concat(Regex.Matches(document, @"\((.*?)\)").Cast<Match>().Select(m => m.Groups[1].Value));
            Assert.Contains("FENVORIA CLUB", shown);
            Assert.Contains("TOTAL", shown);
            Assert.Contains("3.50", shown);
        }

        [Theory]
        [InlineData("{\"Version\":2,\"Blocks\":[]}", "Receipt document version 2 is not supported; this agent prints version 1.")]
        [InlineData(" ", "Print payload is empty.")]
        [InlineData("<html>", "Receipt payload is not a valid receipt document")]
        public void A_receipt_the_agent_cannot_print_fails_with_its_reason(string payload, string message)
        {
            // The blank payload " " must count as empty. StartsWith at 48 lets an error message
            // carry more text after the expected prefix, which the shorter third message leaves
            // room for.
            InvalidOperationException error = Assert.Throws<InvalidOperationException>(delegate
            {
                new PrintJobProcessor().Print(new PrintAgentPollResponse { JobId = 45, PrinterName = TestEnvironment.Printer, Payload = payload, PayloadFormat = PrintPayloadFormats.ReceiptJson });
            });

            Assert.StartsWith(message, error.Message);
        }

        [Fact]
        public void Text_is_aligned_right_and_centred()
        {
            // Draw requires the out value, but this test only looks at pixels.
            float used;
            Rectangle right = Ink(Render("{\"Type\":\"text\",\"Align\":\"right\",\"Runs\":[{\"Text\":\"RIGHT\"}]}", out used));
            Rectangle centre = Ink(Render("{\"Type\":\"text\",\"Align\":\"center\",\"Runs\":[{\"Text\":\"MIDDLE\",\"Size\":14}]}", out used));
            Rectangle left = Ink(Render("{\"Type\":\"text\",\"Runs\":[{\"Text\":\"LEFT\"}]}", out used));

            // Right-aligned text must end within 6 pixels of the right edge and start in the right
            // half. Centred text must have its midpoint within 6 pixels of 200, and left text must
            // start within 5 pixels of 0.
            Assert.InRange(right.Right, Width - 6, Width);
            Assert.InRange(right.Left, Width / 2, Width);
            Assert.InRange((centre.Left + centre.Right) / 2, (Width / 2) - 6, (Width / 2) + 6);
            Assert.InRange(left.Left, 0, 5);
        }

        [Fact]
        public void A_rows_cells_split_the_width_by_WidthPct()
        {
            float used;
            // The middle cell has no WidthPct, so it should start after the first 25% cell, at
            // 0.25 × 400 = 100. The third cell is right-aligned, so its ink should end near 400.
            Bitmap bitmap = Render("{\"Type\":\"row\",\"Cells\":[{\"WidthPct\":25,\"Runs\":[{\"Text\":\"A\"}]},{\"Runs\":[{\"Text\":\"B\"}]},{\"WidthPct\":25,\"Align\":\"right\",\"Runs\":[{\"Text\":\"C\"}]}]}", out used);

            List<int> starts = InkStarts(bitmap);

            // Three separate ink runs means one per letter, which holds only if no two letters
            // touch.
            Assert.Equal(3, starts.Count);
            Assert.InRange(starts[0], 0, 5);
            Assert.InRange(starts[1], 100, 105);
            Assert.InRange(Ink(bitmap).Right, Width - 6, Width);
        }

        [Fact]
        public void A_rule_draws_a_line_across_the_width_with_its_margins()
        {
            float used;
            Bitmap bitmap = Render("{\"Type\":\"rule\",\"Thickness\":3,\"MarginTop\":10,\"MarginBottom\":5}", out used);

            Rectangle line = Ink(bitmap);

            // Used height should be 10 + 3 + 5 = 18, with the line starting at row 10. The height
            // and width ranges allow about a pixel of anti-aliased spill.
            Assert.Equal(18, used);
            Assert.Equal(10, line.Top);
            Assert.InRange(line.Height, 3, 4);
            Assert.InRange(line.Width, Width - 2, Width + 1);
        }

        [Fact]
        public void A_long_text_wraps_onto_more_lines_and_the_height_grows()
        {
            float oneLine;
            float wrapped;
            // One word gives the height of a single line. Forty words in 400 pixels must wrap to
            // between 4 and 12 times that height, with no ink past the right edge.
            Render("{\"Type\":\"text\",\"Runs\":[{\"Text\":\"Coupon\"}]}", out oneLine);
            Bitmap bitmap = Render("{\"Type\":\"text\",\"Runs\":[{\"Text\":\"" + string.Join(" ", Enumerable.Repeat("Coupon", 40)) + "\"}]}", out wrapped);

            Assert.InRange(wrapped, oneLine * 4, oneLine * 12);
            Assert.InRange(Ink(bitmap).Right, 0, Width);
        }

        [Fact]
        public void Blocks_that_do_not_fit_go_onto_the_next_page()
        {
            // The page is 100 high. The unknown block declares Height 500, yet the test expects it
            // to take no room.
            ReceiptDocument document = JsonConvert.DeserializeObject<ReceiptDocument>("{\"Version\":1,\"Blocks\":[{\"Type\":\"space\",\"Height\":60},{\"Type\":\"unknown\",\"Height\":500},{\"Type\":\"space\",\"Height\":60},{\"Type\":\"space\",\"Height\":60}]}");
            using (Bitmap bitmap = new Bitmap(Width, 100))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                float used;
                // From index 0, the first space fills 60. The unknown block adds nothing, so used
                // stays 60. The next space would reach 120 > 100, so Draw returns 2, the index of
                // the first block not drawn.
                Assert.Equal(2, ReceiptDocumentPrinter.Draw(graphics, Width, document, 0, 100, out used));
                Assert.Equal(60, used);
                // Each later call has room for only one 60-high space, so the returned index moves
                // up by one until it reaches 4, the block count, which marks the end.
                Assert.Equal(3, ReceiptDocumentPrinter.Draw(graphics, Width, document, 2, 100, out used));
                Assert.Equal(4, ReceiptDocumentPrinter.Draw(graphics, Width, document, 3, 100, out used));
            }
        }

        // Draws one block on a white Bitmap, Width pixels wide at 96 dpi.
        private static Bitmap Render(string block, out float used)
        {
            ReceiptDocument document = JsonConvert.DeserializeObject<ReceiptDocument>("{\"Version\":1,\"Blocks\":[" + block + "]}");
            // The 400-pixel height matches the page height passed to Draw below, so nothing is
            // drawn outside the bitmap.
            Bitmap bitmap = new Bitmap(Width, 400);
            // Fixing 96 dpi keeps the drawn sizes independent of the resolution a new Bitmap would
            // otherwise have.
            bitmap.SetResolution(96, 96);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
                ReceiptDocumentPrinter.Draw(graphics, Width, document, 0, 400, out used);
            }
            return bitmap;
        }

        private static bool IsInk(Bitmap bitmap, int x, int y)
        {
            // Only pixels darker than half brightness count, so faint anti-aliased edges do not
            // widen the measured box.
            return bitmap.GetPixel(x, y).GetBrightness() < 0.5f;
        }

        private static Rectangle Ink(Bitmap bitmap)
        {
            // The bounds start inverted so that the first dark pixel sets all four. With no ink at
            // all, the result is FromLTRB(Width, Height, -1, -1), a rectangle with negative size.
            int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
            for (int y = 0; y < bitmap.Height; y++)
            {
                for (int x = 0; x < bitmap.Width; x++)
                {
                    if (IsInk(bitmap, x, y))
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        // Adding 1 makes right and bottom exclusive, so Width and Height count
                        // pixels. For example, a single dark pixel at x 5 gives width 1.
                        right = Math.Max(right, x + 1);
                        bottom = Math.Max(bottom, y + 1);
                    }
                }
            }
            return Rectangle.FromLTRB(left, top, right, bottom);
        }

        // The first column of each stretch of columns that hold ink.
        private static List<int> InkStarts(Bitmap bitmap)
        {
            List<int> starts = new List<int>();
            bool inInk = false;
            for (int x = 0; x < bitmap.Width; x++)
            {
                // A column counts as ink if any row in it is dark.
                bool ink = Enumerable.Range(0, bitmap.Height).Any(y => IsInk(bitmap, x, y));
                if (ink && !inInk)
                {
                    starts.Add(x);
                }
                // Remembering the previous column means only a change from blank to ink adds a
                // start.
                inInk = ink;
            }
            return starts;
        }
    }
}
