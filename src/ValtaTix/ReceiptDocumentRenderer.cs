/*
 * Prints ReceiptJson jobs with System.Drawing. Print checks the printer and payload, Parse
 * deserializes the JSON into the Receipt classes with Newtonsoft.Json and accepts only
 * SupportedVersion, and the PrintPage handler calls Draw once per page. Draw continues from the
 * block where the previous page stopped. DrawBlock lays out each block twice, once to measure and
 * once to paint, so both passes share one code path. Text and row blocks go through DrawRuns,
 * which splits runs into measured words and wraps them. Margins, indents, thicknesses and pixel
 * widths are CSS pixels (1/96 inch), while font sizes are points.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using Newtonsoft.Json;

namespace ValtaTix
{
    /// <summary>
    /// LineHeight multiplies each line's tallest font height for blocks that set none; zero or
    /// missing means 1.
    /// </summary>
    class ReceiptDocument
    {
        public const int SupportedVersion = 1;

        public int Version { get; set; }
        public string FontFamily { get; set; }
        public float LineHeight { get; set; }
        public List<ReceiptBlock> Blocks { get; set; }
    }

    /// <summary>
    /// One shape serves every block type, and Type decides which fields are read. Text uses Runs,
    /// Align and Indent; Row uses Cells; Rule uses RuleStyle and Thickness; Space uses Height. All
    /// known types add MarginTop and MarginBottom.
    /// </summary>
    class ReceiptBlock
    {
        public string Type { get; set; }
        public List<ReceiptRun> Runs { get; set; }
        public string Align { get; set; }
        public float Indent { get; set; }
        public float MarginTop { get; set; }
        public float MarginBottom { get; set; }
        public float LineHeight { get; set; }
        public List<ReceiptCell> Cells { get; set; }
        public string RuleStyle { get; set; }
        public float Thickness { get; set; }
        public float Height { get; set; }
    }

    /// <summary>
    /// A positive WidthPct wins over WidthPx. When neither is positive, the cell shares the width
    /// the other cells leave.
    /// </summary>
    class ReceiptCell
    {
        public float WidthPct { get; set; }
        public float WidthPx { get; set; }
        public string Align { get; set; }
        public List<ReceiptRun> Runs { get; set; }
    }

    /// <summary>
    /// Size is in points, with 0 meaning 9. Color is parsed by ColorTranslator.FromHtml, and an
    /// empty value means black. Line breaks in Text force new lines.
    /// </summary>
    class ReceiptRun
    {
        public string Text { get; set; }
        public float Size { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string Color { get; set; }
    }

    /// <summary>
    /// Draws ReceiptJson documents on a printer: blocks top to bottom across the printable width,
    /// a block that does not fit going onto the next page.
    /// </summary>
    static class ReceiptDocumentPrinter
    {
        /// <summary>
        /// Used when the document gives no FontFamily.
        /// </summary>
        private const string DefaultFontFamily = "Arial";
        private const float DefaultFontSize = 9f;

        // Measures words with the spaces after them, without GDI+'s extra padding.
        private static readonly StringFormat WordFormat = CreateWordFormat();

        /// <summary>
        /// The printer and payload are checked before anything reaches the spooler. A JSON or
        /// version problem also throws from Parse before the PrintDocument is created.
        /// </summary>
        public static void Print(string printerName, string payload, string title)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                throw new InvalidOperationException("PrinterName is required.");
            }

            if (!RawWindowsPrinter.Exists(printerName))
            {
                throw new InvalidOperationException("Printer '" + printerName + "' is not installed on this Windows machine.");
            }

            if (string.IsNullOrWhiteSpace(payload))
            {
                throw new InvalidOperationException("Print payload is empty.");
            }

            ReceiptDocument document = Parse(payload);

            using (PrintDocument printDocument = new PrintDocument())
            {
                printDocument.PrinterSettings.PrinterName = printerName;
                printDocument.DocumentName = title;
                // StandardPrintController prints without the progress dialog that PrintDocument
                // otherwise shows.
                printDocument.PrintController = new StandardPrintController();
                printDocument.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);

                // Captured by the handler and kept across PrintPage calls, so each page starts
                // with the first block the previous page could not fit.
                int nextBlock = 0;
                printDocument.PrintPage += delegate(object sender, PrintPageEventArgs e)
                {
                    // Page sizes are in hundredths of an inch; the layout works in points here. Where the
                    // printer reports no printable area, the page (margins are zero) is the area.
                    RectangleF area = e.PageSettings.PrintableArea;
                    if (area.Width <= 0)
                    {
                        area = e.MarginBounds;
                    }

                    e.Graphics.PageUnit = GraphicsUnit.Point;
                    float used;
                    // Multiplying by 0.72 turns hundredths of an inch into points (72 per inch).
                    // Example: a printable width of 288 becomes 207.36 points.
                    nextBlock = Draw(e.Graphics, area.Width * 0.72f, document, nextBlock, area.Height * 0.72f, out used);
                    // An empty Blocks list gives a single blank page: Draw returns 0, which equals
                    // the count.
                    e.HasMorePages = nextBlock < document.Blocks.Count;
                };

                printDocument.Print();
            }
        }

        /// <summary>
        /// Lays out and draws the blocks from firstBlock down, in the Graphics' units (points when
        /// printing, pixels on a Bitmap), and returns the index of the first block that did not fit
        /// in height (Blocks.Count when all did). A block taller than the page is drawn when it is
        /// first on it. used is how far down the drawing went.
        /// </summary>
        internal static int Draw(Graphics graphics, float width, ReceiptDocument document, int firstBlock, float height, out float used)
        {
            // When printing in points, one CSS pixel is 0.75 points. On a bitmap it is DpiX/96
            // device pixels, which is 1.0 at 96 DPI.
            float cssPixel = graphics.PageUnit == GraphicsUnit.Point ? 72f / 96f : graphics.DpiX / 96f;
            used = 0;

            int index = firstBlock;
            for (; index < document.Blocks.Count; index++)
            {
                ReceiptBlock block = document.Blocks[index];
                // A measuring call with draw false only returns the height.
                float blockHeight = DrawBlock(graphics, width, document, block, cssPixel, used, false);
                // The first block on a page is always drawn, even when it is taller than the page,
                // so each page advances at least one block and printing cannot loop forever.
                if (index > firstBlock && used + blockHeight > height)
                {
                    break;
                }

                DrawBlock(graphics, width, document, block, cssPixel, used, true);
                used += blockHeight;
            }

            return index;
        }

        /// <summary>
        /// JSON errors are rethrown as InvalidOperationException with the parser's message. A
        /// payload of JSON null gives a null document, which is rejected. A missing Blocks list
        /// becomes empty so Draw can count it.
        /// </summary>
        private static ReceiptDocument Parse(string payload)
        {
            ReceiptDocument document;
            try
            {
                document = JsonConvert.DeserializeObject<ReceiptDocument>(payload);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("Receipt payload is not a valid receipt document: " + ex.Message);
            }

            if (document == null)
            {
                throw new InvalidOperationException("Receipt payload is not a valid receipt document.");
            }

            if (document.Version != ReceiptDocument.SupportedVersion)
            {
                throw new InvalidOperationException("Receipt document version " + document.Version + " is not supported; this agent prints version " + ReceiptDocument.SupportedVersion + ".");
            }

            if (document.Blocks == null)
            {
                document.Blocks = new List<ReceiptBlock>();
            }

            return document;
        }

        // Returns the block's height with its margins; draws it only when draw is set.
        private static float DrawBlock(Graphics graphics, float width, ReceiptDocument document, ReceiptBlock block, float cssPixel, float top, bool draw)
        {
            float y = top + (block.MarginTop * cssPixel);
            // Line height comes from the block, else the document, else 1.
            float lineHeight = block.LineHeight > 0 ? block.LineHeight : (document.LineHeight > 0 ? document.LineHeight : 1f);
            float height;

            switch (block.Type)
            {
                case ReceiptBlockTypes.Text:
                    float indent = block.Indent * cssPixel;
                    height = DrawRuns(graphics, document, block.Runs, block.Align, indent, y, width - indent, lineHeight, draw);
                    break;
                case ReceiptBlockTypes.Row:
                    height = DrawRow(graphics, document, block.Cells, width, cssPixel, y, lineHeight, draw);
                    break;
                case ReceiptBlockTypes.Rule:
                    height = (block.Thickness > 0 ? block.Thickness : 1f) * cssPixel;
                    if (draw)
                    {
                        DrawRule(graphics, block.RuleStyle, width, y, height);
                    }
                    break;
                case ReceiptBlockTypes.Space:
                    // A Space block only takes room and draws nothing.
                    height = block.Height * cssPixel;
                    break;
                default:
                    // A block type this agent does not know is skipped.
                    return 0;
            }

            return (block.MarginTop * cssPixel) + height + (block.MarginBottom * cssPixel);
        }

        // Cells side by side: WidthPct of the width, else WidthPx, else a share of what is left.
        private static float DrawRow(Graphics graphics, ReceiptDocument document, List<ReceiptCell> cells, float width, float cssPixel, float y, float lineHeight, bool draw)
        {
            if (cells == null)
            {
                return 0;
            }

            float[] widths = new float[cells.Count];
            float fixedWidth = 0;
            int sharing = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                widths[i] = cells[i].WidthPct > 0 ? width * cells[i].WidthPct / 100f : cells[i].WidthPx * cssPixel;
                fixedWidth += widths[i];
                // The division below runs only for a cell counted here, so sharing is never 0 when
                // it is used.
                if (widths[i] <= 0)
                {
                    sharing++;
                }
            }

            float x = 0;
            float height = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                // When the fixed widths exceed the row, the shared cells get width 0.
                float cellWidth = widths[i] > 0 ? widths[i] : Math.Max(0, width - fixedWidth) / sharing;
                height = Math.Max(height, DrawRuns(graphics, document, cells[i].Runs, cells[i].Align, x, y, cellWidth, lineHeight, draw));
                x += cellWidth;
            }

            return height;
        }

        private static void DrawRule(Graphics graphics, string ruleStyle, float width, float y, float thickness)
        {
            using (Pen pen = new Pen(Color.Black, thickness))
            {
                // Any style other than dashed or dotted is drawn as a solid line.
                if (string.Equals(ruleStyle, "dashed", StringComparison.OrdinalIgnoreCase))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                }
                else if (string.Equals(ruleStyle, "dotted", StringComparison.OrdinalIgnoreCase))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                }

                // The pen is centred on the line, so drawing at half the thickness fills the
                // block's band from y down.
                graphics.DrawLine(pen, 0, y + (thickness / 2), width, y + (thickness / 2));
            }
        }

        // Flows the runs as one paragraph, word-wrapped to width and aligned; returns its height.
        private static float DrawRuns(Graphics graphics, ReceiptDocument document, List<ReceiptRun> runs, string align, float left, float top, float width, float lineHeight, bool draw)
        {
            // Fonts and brushes are created for each call, in both the measuring and the drawing
            // pass, and disposed when the call ends. Each Word only borrows them.
            List<IDisposable> owned = new List<IDisposable>();
            try
            {
                List<Word> words = new List<Word>();
                foreach (ReceiptRun run in runs ?? new List<ReceiptRun>())
                {
                    if (string.IsNullOrEmpty(run.Text))
                    {
                        continue;
                    }

                    Font font = CreateFont(document, run);
                    Brush brush = new SolidBrush(string.IsNullOrEmpty(run.Color) ? Color.Black : ColorTranslator.FromHtml(run.Color));
                    owned.Add(font);
                    owned.Add(brush);

                    // After CRLF is normalised, each line after the first starts with an empty
                    // LineBreak word, so a blank line still takes the height of its font.
                    string[] lines = run.Text.Replace("\r\n", "\n").Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        if (i > 0)
                        {
                            words.Add(new Word(graphics, string.Empty, font, brush, true));
                        }

                        // Each match is a word with the spaces after it, or a run of leading
                        // spaces. Example: "Total  12.50" gives "Total  " and "12.50".
                        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(lines[i], @"\S+\s*|\s+"))
                        {
                            words.Add(new Word(graphics, match.Value, font, brush, false));
                        }
                    }
                }

                float height = 0;
                int start = 0;
                while (start < words.Count)
                {
                    // Take words while they fit; a word wider than the line gets a line of its own.
                    float lineWidth = 0;
                    float inkWidth = 0;
                    float lineTall = 0;
                    int end = start;
                    // Fit is judged on ink width, so trailing spaces may overhang the edge.
                    // Example: at width 100, a line at 60 takes a word with ink 38 and width 43
                    // (60 + 38 ≤ 100), reaching 103, and the next word breaks. A LineBreak word
                    // can only be the first word of a line.
                    while (end < words.Count && (end == start || (!words[end].LineBreak && lineWidth + words[end].InkWidth <= width)))
                    {
                        inkWidth = lineWidth + words[end].InkWidth;
                        lineWidth += words[end].Width;
                        lineTall = Math.Max(lineTall, words[end].Height);
                        end++;
                    }

                    if (draw)
                    {
                        // Alignment uses the ink width, so trailing spaces do not push
                        // right-aligned text left.
                        float x = left + AlignOffset(align, width - inkWidth);
                        for (int i = start; i < end; i++)
                        {
                            // Each word's font height ends at the bottom of the line's tallest
                            // font, so mixed sizes share one bottom edge.
                            graphics.DrawString(words[i].Text, words[i].Font, words[i].Brush, x, top + height + lineTall - words[i].Height, WordFormat);
                            x += words[i].Width;
                        }
                    }

                    height += lineTall * lineHeight;
                    start = end;
                }

                return height;
            }
            finally
            {
                foreach (IDisposable item in owned)
                {
                    item.Dispose();
                }
            }
        }

        private static float AlignOffset(string align, float room)
        {
            // Overflowing text is left-aligned. Any value other than right or center, including
            // null, also means left.
            if (room <= 0)
            {
                return 0;
            }

            if (string.Equals(align, "right", StringComparison.OrdinalIgnoreCase))
            {
                return room;
            }

            if (string.Equals(align, "center", StringComparison.OrdinalIgnoreCase))
            {
                return room / 2;
            }

            return 0;
        }

        private static Font CreateFont(ReceiptDocument document, ReceiptRun run)
        {
            FontStyle style = FontStyle.Regular;
            if (run.Bold)
            {
                style |= FontStyle.Bold;
            }
            if (run.Italic)
            {
                style |= FontStyle.Italic;
            }
            if (run.Underline)
            {
                style |= FontStyle.Underline;
            }

            string family = string.IsNullOrWhiteSpace(document.FontFamily) ? DefaultFontFamily : document.FontFamily;
            // The size is always given in points, whatever unit the Graphics uses.
            return new Font(family, run.Size > 0 ? run.Size : DefaultFontSize, style, GraphicsUnit.Point);
        }

        private static StringFormat CreateWordFormat()
        {
            // GenericTypographic drops the padding GDI+ adds around text. MeasureTrailingSpaces
            // makes Width include trailing spaces, which would otherwise measure as zero and run
            // words together.
            StringFormat format = (StringFormat)StringFormat.GenericTypographic.Clone();
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
            return format;
        }

        // One word of a paragraph with the spaces after it, measured in its run's font.
        private class Word
        {
            /// <summary>
            /// Width includes trailing spaces and sets where the next word starts. InkWidth
            /// excludes them and is used for fitting and alignment. Height is the font's line
            /// height in the Graphics' units.
            /// </summary>
            public Word(Graphics graphics, string text, Font font, Brush brush, bool lineBreak)
            {
                Text = text;
                Font = font;
                Brush = brush;
                LineBreak = lineBreak;
                Width = graphics.MeasureString(text, font, PointF.Empty, WordFormat).Width;
                InkWidth = graphics.MeasureString(text.TrimEnd(), font, PointF.Empty, WordFormat).Width;
                Height = font.GetHeight(graphics);
            }

            public string Text { get; private set; }
            public Font Font { get; private set; }
            public Brush Brush { get; private set; }
            public bool LineBreak { get; private set; }
            public float Width { get; private set; }
            public float InkWidth { get; private set; }
            public float Height { get; private set; }
        }
    }
}
