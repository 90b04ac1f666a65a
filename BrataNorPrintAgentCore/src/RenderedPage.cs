namespace BrataNor.PrintAgent.Core;

/// <summary>A rendered page as a bitmap, <c>Stride</c> bytes per row.</summary>
public sealed class RenderedPage
{
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Row y begins at byte y * Stride in Pixels.
    /// </summary>
    public required int Stride { get; init; }
    public required byte[] Pixels { get; init; }
}
