namespace BrataNor.PrintAgent.Core;

/// <summary>
/// The seam between the HTTP driver and the platform's printing.
/// </summary>
public interface IPrinterService
{
    IReadOnlyList<PrinterInfo> ListPrinters();
    /// <summary>
    /// The print methods take printers by name, so a caller can test a name here before sending a
    /// job.
    /// </summary>
    bool Exists(string printerName);

    /// <summary>
    /// Prints a PDF <paramref name="copies"/> times on the named printer at the given paper size.
    /// </summary>
    Task PrintPdfAsync(byte[] pdf, string printerName, string? paperSize, int copies);

    /// <summary>
    /// Sends raw printer data <paramref name="copies"/> times to the named printer.
    /// </summary>
    Task PrintRawAsync(byte[] data, string printerName, int copies);
}
