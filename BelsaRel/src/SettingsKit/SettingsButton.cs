using Avalonia.Interactivity;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

/// <summary>How a settings button is emphasised.</summary>
public enum SettingsButtonKind
{
    /// <summary>Plain bordered button.</summary>
    Normal,
    /// <summary>Accent-filled primary action.</summary>
    Primary,
    /// <summary>Dull-red destructive action.</summary>
    Destructive,
}

/// <summary>How a settings page arranges itself (Windows' SettingsPageLayout). Reads as an attached property
/// from a <c>SettingsPage</c> subview, so a page declares by WHAT it is, not by prescribed Content members:
/// <c>SettingsPage.Layout="Scroll"</c> for a scrolling page, <c>"Fill"</c> for one that lays itself out flush in
/// the page's padding box. Inherits down the page's whole view tree, so even a lazily-built content subview sees it.</summary>
public enum SettingsPageLayout
{
    /// <summary>The page's column scrolls (<see cref="SettingsScrollPanel"/>) — list pages, dialogs.</summary>
    Scroll,
    /// <summary>The column lays out flush in the page's padding box, never scrolling — the host stretches it
    /// (<see cref="SettingsFillPanel"/>) — monitor map, the theme cell grid.</summary>
    Fill,
}

/// <summary>The colour a settings status reads in — Windows pairs <c>InformationalBrush</c>/<c>SuccessfulBrush</c>/
/// <c>CautionaryBrush</c> with a caption's text; the app spells them as <see cref="Brush"/>es from
/// <see cref="SettingsTones"/> in the markup itself, so this names only the app's own states.</summary>
public enum SettingsTone
{
    /// <summary>A neutral/idle status (e.g. a "checking…" or a "disconnected" caption).</summary>
    Muted,
    /// <summary>A positive/ready status (e.g. "everything's set up", a green REC).</summary>
    Ok,
    /// <summary>A warning/attention status.</summary>
    Warn,
    /// <summary>A failure/error / capturing status.</summary>
    Danger,
}
