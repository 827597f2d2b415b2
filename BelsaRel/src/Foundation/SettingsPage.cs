/*
 * Describes a settings page: id, title, glyph and font, content and tool builders, fill mode and
 * attention text.
 */
using System.Windows;
using System.Windows.Media;

namespace BelsaRel.Foundation;

public sealed record SettingsPage(
    string Id,
    string Title,
    string Glyph,
    Func<FrameworkElement> Build,
    bool FillsPage = false,
    Func<FrameworkElement>? Tools = null,
    FontFamily? GlyphFont = null,
    string? Attention = null);
