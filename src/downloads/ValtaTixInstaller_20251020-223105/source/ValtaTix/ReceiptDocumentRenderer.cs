using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using Newtonsoft.Json;

namespace ValtaTix
{
    class ReceiptDocument
    {
        public const int SupportedVersion = 1;

        public int Version { get; set; }
        public string FontFamily { get; set; }
        public float LineHeight { get; set; }
        public List<ReceiptBlock> Blocks { get; set; }
    }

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

    class ReceiptCell
    {
        public float WidthPct { get; set; }
        public float WidthPx { get; set; }
        public string Align { get; set; }
        public List<ReceiptRun> Runs { get; set; }
    }

    class ReceiptRun
    {
        public string Text { get; set; }
        public float Size { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool Underline { get; set; }
        public string Color { get; set; }
    }
}
