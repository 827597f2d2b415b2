/*
 * Lays out a settings screen as two side-by-side columns: a sidebar on the left and a page filling
 * the rest. Measure recomputes the sidebar width from the supplied callback and stores it, and
 * arrange reuses that stored width, so measure must run first.
 */
using BelsaRel.Resources;
using BelsaRel.Settings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace BelsaRel.SettingsKit;

public sealed class SettingsColumns : Panel
{
    private readonly Control _sidebar;
    private readonly Control _page;
    private readonly Func<double> _need;

    public double SidebarWidth { get; private set; } = 200;

    internal SettingsColumns(Control sidebar, Control page, Func<double> need)
    {
        _sidebar = sidebar;
        _page = page;
        _need = need;
        Children.Add(sidebar);
        Children.Add(page);
    }

    protected override Size MeasureOverride(Size available)
    {
        // Clamped, then rounded up: a need of 213.4 gives 214, 150 gives 200, 300 gives 260.
        SidebarWidth = Math.Ceiling(Math.Clamp(_need(), 200.0, 260.0));
        // An unbounded width falls back to 780.
        var width = double.IsInfinity(available.Width) ? 780.0 : available.Width;
        _sidebar.Measure(new Size(SidebarWidth, available.Height));
        _page.Measure(new Size(Math.Max(0, width - SidebarWidth), available.Height));
        // With unbounded height the panel takes the taller child's height.
        var height = double.IsInfinity(available.Height)
            ? Math.Max(_sidebar.DesiredSize.Height, _page.DesiredSize.Height)
            : available.Height;
        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        _sidebar.Arrange(new Rect(0, 0, SidebarWidth, final.Height));
        _page.Arrange(new Rect(SidebarWidth, 0, Math.Max(0, final.Width - SidebarWidth), final.Height));
        return final;
    }
}
