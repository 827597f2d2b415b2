using System.Windows;

namespace BelsaRel.Editor;

/// <summary>A word of a read line: its span of the line's characters, [Start, End), and its box in image pixels.</summary>
internal sealed record OcrWord(int Start, int End, Rect Box);
