using System.Runtime.InteropServices;
using BrataNor.PrintAgent.Core;

namespace BrataNor.PrintAgent.Tests;

/// The rules Windows printing rests on: PDFium's reading and rendering, and the paper choice.
public class PrintingRulesTests
{
    [Fact]
    public void PdfDocument_reads_and_renders_the_test_page_and_refuses_garbage()
    {
        using var document = PdfDocument.Load(SimplePdf.TestPage("Zebra", "auspost"));
        Assert.Equal(1, document.PageCount);
        Assert.Equal((298d, 420d), document.PageSize(0));

        var page = document.Render(0, 298, 420);
        byte Blue(int x, int y) => page.Pixels[y * page.Stride + x * 4];
        Assert.Equal(255, Blue(149, 330));
        Assert.Equal(255, Blue(280, 210));
        Assert.True(Blue(6, 210) < 128, "the border is dark");
        Assert.True(Blue(149, 413) < 128, "the border is dark");

        Assert.Throws<PrintException>(() => PdfDocument.Load("not a pdf at all"u8.ToArray()));

        // A second Dispose (the using block's) must not free the pinned buffer's handle again,
        // or two later handles share one slot.
        document.Dispose();
        document.Dispose();
        var buffers = Enumerable.Range(0, 1000).Select(_ => new byte[1]).ToList();
        var handles = buffers.Select(b => GCHandle.Alloc(b, GCHandleType.Pinned)).ToList();
        Assert.All(buffers, (b, i) => Assert.Same(b, handles[i].Target));
        handles.ForEach(h => h.Free());
    }

    [Fact]
    public void ParseHint_reads_named_and_WxH_sizes()
    {
        Assert.Equal((4d, 6d), PaperMatching.ParseHint("4x6"));
        Assert.Equal((210d, 297d), PaperMatching.ParseHint("a4"));
        Assert.Equal((4d, 6d), PaperMatching.ParseHint("4 X 6"));
        Assert.Null(PaperMatching.ParseHint("4x6x1"));
        Assert.Null(PaperMatching.ParseHint(""));
    }

    [Fact]
    public void Nearest_picks_the_closest_paper_turning_it_only_when_it_must()
    {
        PaperOption[] papers = [new(0, 827, 1169), new(1, 400, 600), new(2, 425, 550)];

        Assert.Equal(new PaperChoice(1, false, 400, 600), PaperMatching.Nearest(papers, 400, 590));
        // A landscape 6x4 label on the portrait 4x6 roll is turned.
        Assert.Equal(new PaperChoice(1, true, 600, 400), PaperMatching.Nearest(papers, 600, 400));
        // A portrait A4 page is wider than the roll, so it may take landscape A4, turned.
        Assert.Equal(new PaperChoice(3, true, 827, 1169), PaperMatching.Nearest([.. papers[1..], new(3, 1169, 827)], 827, 1169));
        // A 2x1 inch label is too far from every paper.
        Assert.Null(PaperMatching.Nearest(papers, 200, 100));
    }
}
