// Stand-in for the app's REST backend (the real one can't be had here): draws the watermark on a PDF.
using System.Text;
using System.Text.RegularExpressions;

namespace WelriNix.Maui.Student.Backend;

// A PDF incremental update: the original bytes stay untouched and after them come a content stream with the
// text, its font, a new version of the page listing both content streams, and a new xref section whose
// trailer points back (/Prev) to the old one. Fits the shipped sample: one page, its fonts inline in /Resources.
public static class PdfWatermark
{
    public static byte[] Apply(byte[] pdf, string text)
    {
        var src = Encoding.Latin1.GetString(pdf);
        var prevXref = Regex.Matches(src, @"startxref\s+(\d+)")[^1].Groups[1].Value;
        var size = int.Parse(Regex.Matches(src, @"/Size\s+(\d+)")[^1].Groups[1].Value);
        var root = Regex.Matches(src, @"/Root\s+(\d+\s+\d+\s+R)")[^1].Groups[1].Value;
        var page = Regex.Matches(src, @"(\d+)\s+0\s+obj\s*(<<(?:(?!endobj|stream).)*?>>)\s*endobj", RegexOptions.Singleline)
            .Last(m => Regex.IsMatch(m.Groups[2].Value, @"/Type\s*/Page\b"));
        int pageNo = int.Parse(page.Groups[1].Value), streamNo = size, fontNo = size + 1;

        var dict = Regex.Replace(page.Groups[2].Value, @"/Contents\s*(?:\[([^\]]*)\]|(\d+\s+\d+\s+R))",
            m => $"/Contents [{m.Groups[1].Value}{m.Groups[2].Value} {streamNo} 0 R]");
        dict = new Regex(@"/Font\s*<<").Replace(dict, $"/Font << /WM {fontNo} 0 R", 1);

        // Latin-1 text in a literal string; the font's WinAnsi encoding draws it.
        var literal = new StringBuilder();
        foreach (var ch in text) literal.Append(ch is '\\' or '(' or ')' ? $"\\{ch}" : ch is < ' ' or > 'ÿ' ? "?" : ch.ToString());
        var ops = $"q 0.6 g BT /WM 30 Tf 1 0 0 1 72 400 Tm ({literal}) Tj ET Q";

        var tail = new StringBuilder(src.EndsWith('\n') ? "" : "\n");
        var offsets = new SortedDictionary<int, int>();
        void Obj(int no, string body)
        {
            offsets[no] = pdf.Length + tail.Length; // Latin-1: one byte per char
            tail.Append($"{no} 0 obj\n{body}\nendobj\n");
        }
        Obj(streamNo, $"<< /Length {ops.Length} >>\nstream\n{ops}\nendstream");
        Obj(fontNo, "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>");
        Obj(pageNo, dict);
        var xref = pdf.Length + tail.Length;
        tail.Append("xref\n");
        foreach (var (no, offset) in offsets) tail.Append($"{no} 1\n{offset:D10} 00000 n\r\n");
        tail.Append($"trailer\n<< /Size {size + 2} /Root {root} /Prev {prevXref} >>\nstartxref\n{xref}\n%%EOF\n");
        return [.. pdf, .. Encoding.Latin1.GetBytes(tail.ToString())];
    }
}
