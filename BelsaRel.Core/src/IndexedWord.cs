namespace BelsaRel.Core;

/// <summary>Recognized text unit and its position within the picture; position and size are in the text coordinate system.</summary>
public sealed record IndexedWord(string Text, double X, double Y, double Width, double Height);
