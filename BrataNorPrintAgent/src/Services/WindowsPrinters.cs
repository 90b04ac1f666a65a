using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Services;

/// Windows' printing: PDFs are rendered by PDFium and drawn through the printer's driver, ZPL and
/// other raw data go to the spooler untouched.
public sealed class WindowsPrinters : IPrinterService
{
    public IReadOnlyList<PrinterInfo> ListPrinters()
    {
        // A new PrinterSettings names the default printer.
        var defaultPrinter = new PrinterSettings().PrinterName;
        return PrinterSettings.InstalledPrinters.Cast<string>()
            .Select(name => new PrinterInfo { Name = name, IsDefault = name == defaultPrinter })
            .ToList();
    }

    public bool Exists(string printerName) => PrinterSettings.InstalledPrinters.Cast<string>().Contains(printerName);

    public Task PrintPdfAsync(byte[] pdf, string printerName, string? paperSize, int copies) =>
        Task.Run(() => PrintPdf(pdf, printerName, paperSize, copies));

    public Task PrintRawAsync(byte[] data, string printerName, int copies) =>
        Task.Run(() => PrintRaw(data, printerName, copies));

    private static void PrintPdf(byte[] pdf, string printerName, string? paperSize, int copies)
    {
        using var document = PdfDocument.Load(pdf);
        var pageCount = document.PageCount;
        if (pageCount <= 0) throw new PrintException("PDF contained no pages.");

        using var job = new PrintDocument { DocumentName = "BrataNor label" };
        job.PrinterSettings.PrinterName = printerName;
        if (!job.PrinterSettings.IsValid) throw new PrintException($"Printer '{printerName}' is not available.");
        // No "Printing…" dialog.
        job.PrintController = new StandardPrintController();

        var papers = job.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
        var options = papers.Select((p, i) => new PaperOption(i, p.Width, p.Height)).ToList();
        var hint = PaperMatching.ParseHint(paperSize);
        // Each page's own size, read once for all copies.
        var pageSizes = Enumerable.Range(0, pageCount).Select(i => PointsInHundredths(document.PageSize(i))).ToList();
        // Every page once per copy, each copy whole before the next.
        var sequence = Enumerable.Repeat(Enumerable.Range(0, pageCount), copies).SelectMany(pages => pages).ToList();
        var next = 0;

        job.QueryPageSettings += (_, e) =>
        {
            var (width, height) = hint is { } h ? HintInHundredths(h) : pageSizes[sequence[next]];
            // With no paper near the label's size, the printer's default paper is left in place.
            if (PaperMatching.Nearest(options, width, height) is { } choice)
            {
                e.PageSettings.PaperSize = papers[choice.Index];
                e.PageSettings.Landscape = choice.Landscape;
            }
        };
        job.PrintPage += (_, e) =>
        {
            DrawPage(document, sequence[next], pageSizes[sequence[next]], e);
            e.HasMorePages = ++next < sequence.Count;
        };
        try { job.Print(); }
        catch (InvalidPrinterException ex) { throw new PrintException($"Printer '{printerName}' refused the job: {ex.Message}"); }
    }

    /// ParseHint gives named sizes in millimetres and a "WxH" hint in the unit it was written in.
    /// Labels are never under 20 mm on both sides and paper is never over 20 inches on either, so
    /// a hint whose sides are both 20 or less is read as inches ("4x6") and any other as
    /// millimetres ("100x150").
    private static (double Width, double Height) HintInHundredths((double Width, double Height) hint) =>
        Math.Max(hint.Width, hint.Height) <= 20
            ? (hint.Width * 100, hint.Height * 100)
            : (hint.Width * 100 / 25.4, hint.Height * 100 / 25.4);

    /// PDF points are 1/72 inch.
    private static (double Width, double Height) PointsInHundredths((double Width, double Height) points) =>
        (points.Width * 100 / 72, points.Height * 100 / 72);

    /// Renders the page at the printer's resolution and draws it as large as it fits on the paper,
    /// centred, keeping its shape.
    private static void DrawPage(PdfDocument document, int index, (double Width, double Height) pageSize, PrintPageEventArgs e)
    {
        var graphics = e.Graphics!;
        // The graphics start at the printable area's corner; PageBounds are the whole paper.
        graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
        var paper = e.PageBounds;
        var (pageWidth, pageHeight) = pageSize;
        var scale = Math.Min(paper.Width / pageWidth, paper.Height / pageHeight);
        var target = new RectangleF(
            (float)(paper.Left + (paper.Width - pageWidth * scale) / 2),
            (float)(paper.Top + (paper.Height - pageHeight * scale) / 2),
            (float)(pageWidth * scale), (float)(pageHeight * scale));

        var rendered = document.Render(index,
            Math.Max(1, (int)Math.Round(target.Width / 100 * graphics.DpiX)),
            Math.Max(1, (int)Math.Round(target.Height / 100 * graphics.DpiY)));
        var pixels = GCHandle.Alloc(rendered.Pixels, GCHandleType.Pinned);
        try
        {
            // PDFium's bitmap without alpha is BGRx, which is GDI+'s 32bpp RGB.
            using var bitmap = new Bitmap(rendered.Width, rendered.Height, rendered.Stride,
                PixelFormat.Format32bppRgb, pixels.AddrOfPinnedObject());
            graphics.DrawImage(bitmap, target);
        }
        finally
        {
            pixels.Free();
        }
    }

    /// A RAW job through the spooler, so the printer receives the bytes as they are: one page
    /// of the job per copy.
    private static void PrintRaw(byte[] data, string printerName, int copies)
    {
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw Refused(printerName);
        try
        {
            if (StartDocPrinter(printer, 1, new DocInfo1 { DocName = "BrataNor label" }) == 0) throw Refused(printerName);
            try
            {
                for (var copy = 0; copy < copies; copy++)
                {
                    if (!StartPagePrinter(printer)) throw Refused(printerName);
                    var written = WritePrinter(printer, data, data.Length, out var count) && count == data.Length;
                    EndPagePrinter(printer);
                    if (!written) throw Refused(printerName);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    private static PrintException Refused(string printerName) =>
        new($"Printer '{printerName}' refused the job: {Marshal.GetLastPInvokeErrorMessage()}");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string DocName = "";
        public string? OutputFile;
        public string DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);

    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 docInfo);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
}
