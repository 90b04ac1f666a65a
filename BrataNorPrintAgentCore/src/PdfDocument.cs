/*
 * Wraps the PDFium native library. Load pins the caller's PDF bytes and opens a document over
 * them. PageSize and Render each open one page, read or rasterise it, then close it again. Dispose
 * closes the document and unpins the buffer. Every native call, including the one-time library
 * initialisation, runs under a single static lock that all instances share, so PDFium is never
 * entered from two threads at once. Render copies the pixels into a managed array, so the native
 * bitmap can be destroyed before it returns.
 */
using System.Runtime.InteropServices;

namespace BrataNor.PrintAgent.Core;

/// <summary>
/// PDFium rasteriser.
/// </summary>
public sealed partial class PdfDocument : IDisposable
{
    const string Lib = "pdfium";
    /// <summary>
    /// Shared by every instance; it serialises all PDFium calls and also guards _initialised.
    /// </summary>
    static readonly object Gate = new();
    /// <summary>
    /// Set after the first FPDF_InitLibrary call, so later loads skip initialisation.
    /// </summary>
    static bool _initialised;

    /// <summary>
    /// Pinned handle to the caller's byte array; it is freed by Dispose, or by Load itself when
    /// parsing fails.
    /// </summary>
    GCHandle _data;
    /// <summary>
    /// Native document handle; Dispose resets it to IntPtr.Zero so a second Dispose does not close
    /// it again.
    /// </summary>
    IntPtr _doc;

    [LibraryImport(Lib)] private static partial void FPDF_InitLibrary();
    [LibraryImport(Lib)] private static partial IntPtr FPDF_LoadMemDocument(IntPtr data, int size, IntPtr password);
    [LibraryImport(Lib)] private static partial int FPDF_GetPageCount(IntPtr document);
    [LibraryImport(Lib)] private static partial IntPtr FPDF_LoadPage(IntPtr document, int index);
    [LibraryImport(Lib)] private static partial float FPDF_GetPageWidthF(IntPtr page);
    [LibraryImport(Lib)] private static partial float FPDF_GetPageHeightF(IntPtr page);
    [LibraryImport(Lib)] private static partial void FPDF_ClosePage(IntPtr page);
    [LibraryImport(Lib)] private static partial void FPDF_CloseDocument(IntPtr document);
    [LibraryImport(Lib)] private static partial IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [LibraryImport(Lib)] private static partial int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [LibraryImport(Lib)] private static partial void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [LibraryImport(Lib)] private static partial IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [LibraryImport(Lib)] private static partial int FPDFBitmap_GetStride(IntPtr bitmap);
    [LibraryImport(Lib)] private static partial void FPDFBitmap_Destroy(IntPtr bitmap);

    const int FpdfAnnot = 0x01;      // Render annotations
    const int FpdfPrinting = 0x0800; // Render for printing

    PdfDocument(GCHandle data, IntPtr doc)
    {
        _data = data;
        _doc = doc;
    }

    public static PdfDocument Load(byte[] bytes)
    {
        // An empty array is rejected before any native call is made.
        if (bytes.Length == 0) throw new PrintException("PDF contained no pages.");

        lock (Gate)
        {
            if (!_initialised)
            {
                FPDF_InitLibrary();
                _initialised = true;
            }

            // PDFium keeps the buffer for the life of the document, so it has to stay pinned.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            // IntPtr.Zero as the password argument means no password is supplied.
            var document = FPDF_LoadMemDocument(handle.AddrOfPinnedObject(), bytes.Length, IntPtr.Zero);
            if (document == IntPtr.Zero)
            {
                // No PdfDocument will own the pin on this path, so it has to be released here.
                handle.Free();
                throw new PrintException("Could not parse the PDF data.");
            }

            return new PdfDocument(handle, document);
        }
    }

    public int PageCount
    {
        get { lock (Gate) return FPDF_GetPageCount(_doc); }
    }

    /// <summary>Page size in PDF points (72 per inch).</summary>
    public (double Width, double Height) PageSize(int index)
    {
        lock (Gate)
        {
            // The index is zero-based, and the message adds one, so index 0 is reported as page 1.
            var page = FPDF_LoadPage(_doc, index);
            if (page == IntPtr.Zero) throw new PrintException($"Could not read page {index + 1} of the PDF.");
            try
            {
                return (FPDF_GetPageWidthF(page), FPDF_GetPageHeightF(page));
            }
            finally
            {
                FPDF_ClosePage(page);
            }
        }
    }

    /// <summary>Rasterise one page at the given pixel size (BGRA, opaque white background).</summary>
    public RenderedPage Render(int index, int widthPx, int heightPx)
    {
        // Both dimensions are checked, although the exception names widthPx in either case.
        if (widthPx <= 0 || heightPx <= 0) throw new ArgumentOutOfRangeException(nameof(widthPx));

        lock (Gate)
        {
            var page = FPDF_LoadPage(_doc, index);
            if (page == IntPtr.Zero) throw new PrintException($"Could not read page {index + 1} of the PDF.");

            // An alpha argument of 0 asks for a bitmap without transparency; the white fill below
            // provides the opaque background.
            var bitmap = FPDFBitmap_Create(widthPx, heightPx, 0);
            if (bitmap == IntPtr.Zero)
            {
                // The page is closed here because the try/finally that would otherwise close it
                // has not started yet.
                FPDF_ClosePage(page);
                throw new PrintException("Not enough memory to render the label.");
            }
            try
            {
                // White first, so areas the page does not paint come out white.
                FPDFBitmap_FillRect(bitmap, 0, 0, widthPx, heightPx, 0xFFFFFFFF);
                FPDF_RenderPageBitmap(bitmap, page, 0, 0, widthPx, heightPx, 0, FpdfAnnot | FpdfPrinting);

                // Rows are stride bytes apart, so the copy takes stride * heightPx bytes; for
                // example, a stride of 400 and a height of 50 give 20000 bytes. RenderedPage keeps
                // the stride so readers can step through rows by it.
                var stride = FPDFBitmap_GetStride(bitmap);
                var pixels = new byte[stride * heightPx];
                Marshal.Copy(FPDFBitmap_GetBuffer(bitmap), pixels, 0, pixels.Length);

                return new RenderedPage
                {
                    Width = widthPx,
                    Height = heightPx,
                    Stride = stride,
                    Pixels = pixels,
                };
            }
            finally
            {
                // The bitmap and then the page are released whether rendering succeeded or threw.
                FPDFBitmap_Destroy(bitmap);
                FPDF_ClosePage(page);
            }
        }
    }

    public void Dispose()
    {
        lock (Gate)
        {
            if (_doc != IntPtr.Zero)
            {
                FPDF_CloseDocument(_doc);
                _doc = IntPtr.Zero;
            }
            // The IsAllocated check makes repeated Dispose calls harmless.
            if (_data.IsAllocated) _data.Free();
        }
    }
}
