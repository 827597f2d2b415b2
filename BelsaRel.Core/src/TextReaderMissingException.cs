namespace BelsaRel.Core;

/// <summary>Thrown by a capture reader when no text reader is available on this machine.</summary>
public sealed class TextReaderMissingException : Exception
{
    /// <summary>
    /// The indexer catches this, sets CanRead to false and ends the pass.
    /// </summary>
    public TextReaderMissingException(string? message = null) : base(message)
    {
    }
}
