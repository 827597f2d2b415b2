/*
 * Replaces the window's standard caption with a 40 px custom bar. Apply wraps the bar and the
 * given content in a DockPanel that becomes the window content, and installs a WindowChrome whose
 * caption area matches the bar. Window events drive the updates: activation dims the icon and
 * title, and maximising insets the root by the frame border. DPI, visibility and size changes
 * measure the system caption buttons through DWM, then fit the search box into the space that
 * remains. The caption and search column widths are the shared state these updates read and write.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;

namespace BelsaRel.Foundation;

/// <summary>
/// Puts the window icon, its title, an optional search box and the
/// caption buttons in one 40 px row.
/// </summary>
internal sealed class CompactTitleBar : Grid
{
    public const double BarHeight = 40;
    public const double IconSize = 16;
    public const double SearchWidth = 280;
    public const double SearchMinWidth = 160;

    /// <summary>
    /// Caption column width used until DWM reports the real button bounds, or whenever that query
    /// fails.
    /// </summary>
    private const double CaptionButtonsFallback = 138;
    /// <summary>
    /// Space kept free for dragging the window, taken out of the room available to the search box.
    /// </summary>
    private const double MinDrag = 32;

    private readonly Window _window;
    private readonly Image _icon;
    private readonly TextBlock _name;
    private readonly FrameworkElement? _search;
    private readonly ColumnDefinition _searchColumn;
    private readonly ColumnDefinition _captionColumn;
    private readonly DockPanel _root;
    private readonly FrameworkElement _content;
    /// <summary>
    /// Holds the window's original background once OnSourceInitialized has moved it onto the
    /// content.
    /// </summary>
    private Brush? _contentBackground;

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(
        nint window, int attribute, out Native.RECT value, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private const int DWMWA_CAPTION_BUTTON_BOUNDS = 5;
    private const int SM_CXSIZEFRAME = 32;
    private const int SM_CXPADDEDBORDER = 92;

    /// <summary>
    /// Takes the window over – call before the window is shown.
    /// </summary>
    public static CompactTitleBar Apply(Window window, FrameworkElement content,
        FrameworkElement? search = null)
    {
        var bar = new CompactTitleBar(window, content, search);
        // Overwrites whatever content the window had, so the caller's content must come in through
        // the content parameter.
        window.Content = bar._root;
        return bar;
    }

    private CompactTitleBar(Window window, FrameworkElement content, FrameworkElement? search)
    {
        _window = window;
        _content = content;
        _search = search;

        _icon = new Image { Width = IconSize, Height = IconSize, VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false };
        _name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false,
        };
        _name.SetBinding(TextBlock.TextProperty, new Binding(nameof(Window.Title)) { Source = window });
        _name.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorPrimaryBrush");

        // Columns: margin, icon, gap, title, spacer, search box, gap,
        // caption buttons.
        _searchColumn = new ColumnDefinition { Width = new(SearchWidth) };
        _captionColumn = new ColumnDefinition { Width = new(CaptionButtonsFallback) };
        Height = BarHeight;
        Background = Brushes.Transparent;

        // The top resize border is subtracted so that border plus caption spans the bar; with a 4
        // px border the caption height is 36. A glass thickness of -1 covers the whole window
        // until OnSourceInitialized narrows it.
        WindowChrome.SetWindowChrome(window, new WindowChrome
        {
            CaptionHeight = BarHeight - SystemParameters.WindowResizeBorderThickness.Top,
            ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
            GlassFrameThickness = new Thickness(-1),
            UseAeroCaptionButtons = true,
            CornerRadius = default,
            NonClientFrameEdges = NonClientFrameEdges.None,
        });

        ColumnDefinitions.Add(new ColumnDefinition { Width = new(12) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new(IconSize) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new(8) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = new(1, GridUnitType.Star) });
        ColumnDefinitions.Add(_searchColumn);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new(8) });
        ColumnDefinitions.Add(_captionColumn);

        SetColumn(_icon, 1);
        Children.Add(_icon);
        SetColumn(_name, 3);
        Children.Add(_name);
        if (search is not null)
        {
            search.VerticalAlignment = VerticalAlignment.Center;
            // Without this the chrome treats clicks on the search box as caption drags.
            WindowChrome.SetIsHitTestVisibleInChrome(search, true);
            SetColumn(search, 5);
            Children.Add(search);
        }
        else
        {
            // With no search box the column collapses to zero and the star spacer takes its room.
            _searchColumn.Width = new(0);
        }

        _root = new DockPanel { LastChildFill = true };
        // The bar is docked to the top and added before the content, because LastChildFill gives
        // the remaining space to the last child.
        DockPanel.SetDock(this, Dock.Top);
        _root.Children.Add(this);
        _root.Children.Add(content);

        UpdateIcon();

        window.SourceInitialized += (_, _) => OnSourceInitialized();
        window.Activated += (_, _) => UpdateActive();
        window.Deactivated += (_, _) => UpdateActive();
        window.StateChanged += (_, _) => UpdateMaximized();
        window.DpiChanged += (_, _) => UpdateCaptionButtons();
        // Once the window is shown, measure the caption buttons again
        // and fit the search box to them.
        window.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true)
            {
                // Deferred to Loaded priority so layout has run and the frame and caption bounds
                // describe the shown window.
                window.Dispatcher.BeginInvoke(() =>
                {
                    UpdateCaptionButtons();
                    UpdateSearchWidth();
                }, DispatcherPriority.Loaded);
            }
        };
        AppIcons.TaskbarThemeChanged += UpdateIcon;
        // The static event would otherwise keep referencing this bar after the window is gone.
        window.Closed += (_, _) => AppIcons.TaskbarThemeChanged -= UpdateIcon;
        SizeChanged += (_, _) =>
        {
            UpdateCaptionButtons();
            UpdateSearchWidth();
        };
        UpdateActive();
    }

    /// <summary>
    /// Both columns always hold pixel widths, so Value is in device-independent units.
    /// </summary>
    internal double CaptionButtonsWidth => _captionColumn.Width.Value;
    internal double SearchBoxWidth => _searchColumn.Width.Value;

    private void UpdateIcon() => _icon.Source = AppIcons.WindowIcon;

    private void UpdateActive() =>
        _icon.Opacity = _name.Opacity = _window.IsActive ? 1 : 0.6;

    private void OnSourceInitialized()
    {
        // A visible window background moves to the content, so the bar
        // itself stays transparent.
        if (_window.Background is not (SolidColorBrush { Color: { A: 0 } } or null))
        {
            _contentBackground = _window.Background;
            _window.Background = Brushes.Transparent;
            if (_content is Panel { Background: null } panel)
            {
                panel.Background = _contentBackground;
            }
            else if (_content is Control { Background: null } control)
            {
                control.Background = _contentBackground;
            }

            // The glass frame then only reaches as far as the bar.
            var chrome = WindowChrome.GetWindowChrome(_window);
            // Glass then covers only the top 40 px strip behind the bar.
            chrome.GlassFrameThickness = new(0, BarHeight, 0, 0);
        }

        UpdateCaptionButtons();
        UpdateMaximized();
    }

    private void UpdateCaptionButtons()
    {
        // Before SourceInitialized there is no HwndSource, so the current width is kept.
        if (PresentationSource.FromVisual(_window) is not HwndSource source)
        {
            return;
        }

        var width = CaptionButtonsFallback;
        if (DwmGetWindowAttribute(source.Handle, DWMWA_CAPTION_BUTTON_BOUNDS, out var bounds,
            Marshal.SizeOf<Native.RECT>()) == 0 && bounds.Right > bounds.Left)
        {
            var dpi = VisualTreeHelper.GetDpi(_window);
            Native.GetWindowRect(source.Handle, out var frame);
            // Window width minus the buttons' left edge gives their span in physical pixels,
            // converted with the DPI scale; 1200 − 993 = 207 px at scale 1.5 gives 138.
            width = Math.Max(0, (frame.Right - frame.Left - bounds.Left) / dpi.DpiScaleX);
        }

        // The half-pixel tolerance avoids reassigning an equal width, since each change triggers
        // another layout pass.
        if (Math.Abs(_captionColumn.Width.Value - width) > 0.5)
        {
            _captionColumn.Width = new(width);
        }
    }

    private void UpdateSearchWidth()
    {
        if (_search is null)
        {
            return;
        }

        // Measuring with unlimited size yields the untrimmed title width.
        _name.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        var before = 12 + IconSize + 8 + _name.DesiredSize.Width + 8;
        // With a 100 px title, the space before the search box is 12+16+8+100+8 = 144. At
        // ActualWidth 800: 800−144−138−32 = 486, clamped to 280. At 400 it is 86, raised to 160.
        var width = Math.Clamp(ActualWidth - before - _captionColumn.Width.Value - MinDrag,
            SearchMinWidth, SearchWidth);
        if (Math.Abs(_searchColumn.Width.Value - width) > 0.5)
        {
            _searchColumn.Width = new(width);
        }

        // The control's own width is set as well, so it matches the column exactly.
        _search.Width = width;
    }

    private void UpdateMaximized()
    {
        if (_window.WindowState != WindowState.Maximized)
        {
            _root.Margin = default;
            return;
        }

        // A maximised window overhangs the screen by the frame border –
        // inset it by that much so the buttons aren't over the screen edge.
        var dpi = PresentationSource.FromVisual(_window) is null
            ? 1 : VisualTreeHelper.GetDpi(_window).DpiScaleX;
        // The frame metrics are in physical pixels, so their sum is divided by the DPI scale to
        // give device-independent units.
        var edge = (GetSystemMetrics(SM_CXSIZEFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER)) / dpi;
        _root.Margin = new(edge);
    }
}
