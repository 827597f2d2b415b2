namespace BelsaRel.Core;

/// <summary>One barcode or QR code in a picture. Position and size in the text coordinate system; `HasBox` states whether that position is known.</summary>
public sealed record IndexedCode(string Text, double X = 0, double Y = 0, double Width = 0, double Height = 0)
{
    /// <summary>True when the code has a position and size, so it can be found and marked in the picture.</summary>
    public bool HasBox => Width > 0 && Height > 0;

    /// <summary>The code as an index unit, so it is found and marked like recognized text.</summary>
    public IndexedWord Mark => new(Text, X, Y, Width, Height);
}
