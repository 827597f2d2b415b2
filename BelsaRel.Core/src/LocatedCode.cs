using System.Drawing;

namespace BelsaRel.Core;

/// <summary>A detected code with its bounds in source-image pixels.</summary>
public sealed record LocatedCode(FoundCode Code, RectangleF Box);
