namespace BelsaRel.Core;

/// <summary>The colour smart fill used.</summary>
public enum SmartFillMethod
{
    White,
    Mean,
    Laplace,
    Patch,
}

/// <summary>What filling one selection produced.</summary>
public sealed record SmartFillResult(
    byte[] Pixels, int Width, int Height,
    SmartFillMethod Method,
    int BlocksWritten, int Blocks);
