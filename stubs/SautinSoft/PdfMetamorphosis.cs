// Stand-in for SautinSoft PDF Metamorphosis (a paid RTF-to-PDF library): it writes a small valid PDF
// that holds the RTF's text, one line a paragraph. No licence logic: the serial is kept, never checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SautinSoft
{
    public class PdfMetamorphosis
    {
        private string serial = "";

        public void SetSerial(string value) { serial = value ?? ""; }

        /// <summary>
        /// The library lays out the RTF's fonts, formatting, images and pages, but this stub writes
        /// only the plain text in Helvetica on a single page without wrapping, so long or wide text
        /// runs off the page.
        /// </summary>
        public byte[] RtfToPdfConvertByte(string rtf)
        {
            List<string> lines = new List<string>(PlainText(rtf ?? "").Split('\n'));
            StringBuilder content = new StringBuilder("BT /F1 10 Tf 50 800 Td 12 TL\n");
            foreach (string line in lines)
                content.Append("(" + line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") '\n");
            content.Append("ET");
            Encoding enc = Encoding.GetEncoding(1252);
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                "<< /Length " + enc.GetByteCount(content.ToString()) + " >>\nstream\n" + content + "\nendstream"
            };
            MemoryStream ms = new MemoryStream();
            Action<string> write = s => { byte[] b = enc.GetBytes(s); ms.Write(b, 0, b.Length); };
            write("%PDF-1.4\n");
            List<long> offsets = new List<long>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(ms.Position);
                write((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            long xref = ms.Position;
            write("xref\n0 " + (objects.Length + 1) + "\n0000000000 65535 f \n");
            foreach (long o in offsets) write(o.ToString("D10") + " 00000 n \n");
            write("trailer\n<< /Size " + (objects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
            return ms.ToArray();
        }

        // The text of an RTF document: groups of control destinations dropped, \par as a new line.
        private static string PlainText(string rtf)
        {
            string s = Regex.Replace(rtf, @"\{\\\*[^{}]*(\{[^{}]*\}[^{}]*)*\}", "");
            s = Regex.Replace(s, @"\{\\(fonttbl|colortbl|stylesheet|info|pict)[^{}]*(\{[^{}]*\}[^{}]*)*\}", "");
            s = Regex.Replace(s, @"\\(par|line)\b ?", "\n");
            s = Regex.Replace(s, @"\\'([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString());
            s = Regex.Replace(s, @"\\[a-zA-Z]+-?\d* ?", "");
            s = s.Replace("\\{", "{").Replace("\\}", "}").Replace("\\\\", "\\").Replace("{", "").Replace("}", "").Replace("\r", "");
            return s.Trim('\n');
        }
    }
}
