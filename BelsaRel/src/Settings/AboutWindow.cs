/*
 * Shows the about view in a single shared, fixed-size dialog, with the view's footer pinned below
 * a scrolling body. ShowSingle reuses the open instance, and the Closed handler clears it so that
 * the next call builds a fresh window.
 */
using System.Windows;
using System.Windows.Controls;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Settings;

// The standalone dialog hosting the about view.
public sealed class AboutWindow : Window
{
    private static AboutWindow? s_shared;

    public static void ShowSingle()
    {
        // When CanShow returns false, the method stops here without creating or presenting a
        // window. ShowSingle passes itself in as the callback.
        if (!WindowClosing.CanShow(ref s_shared, ShowSingle))
            return;
        s_shared ??= new();
        WindowHelpers.Present(s_shared);
    }

    private AboutWindow()
    {
        SetResourceReference(StyleProperty, typeof(Window));
        Title = Strings.About_WindowTitle;
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The body and the detached footer both get width 420 so they line up, and SizeToContent
        // sizes the window to that width.
        var about = new AboutView(compact: false) { Width = 420 };
        var footer = about.TakeFooter();
        footer.Width = 420;
        DockPanel.SetDock(footer, Dock.Bottom);

        var dock = new DockPanel();
        // The footer is added first because a DockPanel fills the remaining space with its last
        // child, so the ScrollViewer takes the area above the bottom-docked footer.
        dock.Children.Add(footer);
        dock.Children.Add(new ScrollViewer
        {
            Content = about,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
        });
        Content = dock;

        Closed += (_, _) => s_shared = null;
    }
}
