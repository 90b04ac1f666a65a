// Stand-in for the printers installed on a Windows computer, so the agent's core runs and is
// tested off Windows. Each subfolder of the root folder is an installed printer; a job writes its
// bytes into that printer's folder once per copy, the paper size in the file name. Nothing is
// rendered or sent to a device.
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Stubs;

public sealed class FolderPrinters(string root) : IPrinterService
{
    public IReadOnlyList<PrinterInfo> ListPrinters() =>
        Directory.GetDirectories(root).Select(d => new PrinterInfo { Name = Path.GetFileName(d) })
            .OrderBy(p => p.Name, StringComparer.Ordinal).ToList();

    public bool Exists(string printerName) => ListPrinters().Any(p => p.Name == printerName);

    public Task PrintPdfAsync(byte[] pdf, string printerName, string? paperSize, int copies) =>
        Spool(pdf, printerName, string.IsNullOrWhiteSpace(paperSize) ? "page" : paperSize, "pdf", copies);

    public Task PrintRawAsync(byte[] data, string printerName, int copies) =>
        Spool(data, printerName, "raw", "zpl", copies);

    Task Spool(byte[] data, string printerName, string paper, string extension, int copies)
    {
        if (!Exists(printerName)) throw new PrintException($"Printer '{printerName}' is not installed.");
        var job = Guid.NewGuid().ToString("N")[..8];
        for (var copy = 1; copy <= copies; copy++)
            File.WriteAllBytes(Path.Combine(root, printerName, $"{job}-{paper}-{copy}.{extension}"), data);
        return Task.CompletedTask;
    }
}
