/*
 * Builds a small, uncompressed PDF 1.4 file as ASCII text. TestPage passes one A6 page of text
 * lines to Build. Build lays out numbered objects, writes each one while recording its byte
 * offset, and ends with a cross-reference table and a trailer that point at those offsets. Text
 * uses two standard Type1 fonts, with the first line in bold. Numbers are formatted with the
 * invariant culture, so decimals always use a dot.
 */
using System.Globalization;
using System.Text;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// Minimal PDF builder for a printer test page, so the agent can prove a printer is wired up
/// without an order to print. PDF points are 1/72 inch; the test page is A6 (298 x 420 points).
/// </summary>
public static class SimplePdf
{
    /// <summary>
    /// Width and Height are in points; Lines are drawn top-down, one line per row.
    /// </summary>
    public sealed record Page(double Width, double Height, IReadOnlyList<string> Lines);

    /// <summary>
    /// An empty label type prints as "(unspecified)", and the timestamp is local time with its UTC
    /// offset.
    /// </summary>
    public static byte[] TestPage(string printer, string labelType) => Build(
    [
        new Page(298, 420,
        [
            "BrataNor Print Test",
            "",
            "Label type:", string.IsNullOrEmpty(labelType) ? "(unspecified)" : labelType,
            "",
            "Printer:", printer,
            "",
            DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture),
        ]),
    ]);

    public static byte[] Build(IReadOnlyList<Page> pages)
    {
        // PDF objects: 1 catalog, 2 pages, 3/4 fonts, then (page, content) pairs.
        var objects = new List<string>();
        // Page i is object 5 + 2i and its content stream is 6 + 2i; for two pages, that gives
        // objects 5, 6 and 7, 8.
        var pageIds = pages.Select((_, i) => 5 + (i * 2)).ToList();

        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        // Kids references each page object, for example "5 0 R 7 0 R".
        objects.Add($"<< /Type /Pages /Kids [{string.Join(" ", pageIds.Select(id => $"{id} 0 R"))}] /Count {pages.Count} >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

        foreach (var (page, i) in pages.Select((p, i) => (p, i)))
        {
            var content = new StringBuilder();
            // A border around the page.
            content.Append(F($"q 2 w 0 0 0 RG 6 6 {page.Width - 12} {page.Height - 12} re S Q\n"));

            // The first baseline sits 40 points below the top, so it is 380 on the 420-point test
            // page. The title then drops 28 points and every other line drops 18, giving 380, 352,
            // 334 and so on.
            var y = page.Height - 40;
            foreach (var (line, n) in page.Lines.Select((l, n) => (l, n)))
            {
                var font = n == 0 ? "/F1 16" : "/F2 12";
                content.Append(F($"BT {font} Tf 18 {y} Td ({Escape(line)}) Tj ET\n"));
                y -= n == 0 ? 28 : 18;
            }

            var body = content.ToString();
            objects.Add(
                F($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {page.Width} {page.Height}] ") +
                $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {pageIds[i] + 1} 0 R >>");
            // Length is the byte count of the body, which is ASCII because Escape admits only
            // printable ASCII.
            objects.Add($"<< /Length {Encoding.ASCII.GetByteCount(body)} >>\nstream\n{body}endstream");
        }

        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Count; i++)
        {
            // This is the byte position where object i + 1 begins; ASCII makes characters and
            // bytes equal.
            offsets.Add(Encoding.ASCII.GetByteCount(sb.ToString()));
            sb.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.ASCII.GetByteCount(sb.ToString());
        // Entry 0 is the free-list head, which is why Size and the count here are objects.Count +
        // 1.
        sb.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        // Each offset is padded to ten digits, since every xref entry has a fixed width.
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");

        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);

    static string Escape(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text)
        {
            // Parentheses and backslashes delimit PDF literal strings, so each one is escaped with
            // a backslash.
            if (c is '(' or ')' or '\\') sb.Append('\\').Append(c);
            else if (c >= ' ' && c <= '~') sb.Append(c);
            else sb.Append('?'); // Only printable ASCII is written; anything else becomes '?'.
        }
        return sb.ToString();
    }
}
