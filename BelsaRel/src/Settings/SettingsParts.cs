using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using BelsaRel.Foundation;
using BelsaRel.SettingsKit;

namespace BelsaRel.Settings;

/// <summary>The reusable bits every settings tab is built from: the icon row, the toggle that can
/// live in a row, the switch that follows a preference, and the dropdown / value pairing.</summary>
static class SettingsParts
{
    /// <summary>
    /// Width of the space between a row's glyph and its label. The sub-text inset in Row (27) is
    /// the glyph size 17 plus this.
    /// </summary>
    public const double GlyphGap = 10;

    /// <summary>A settings row with a small glyph to the left of the label, so the labels start in
    /// the same place.</summary>
    public static SettingsRow Row(string label, string? sub = null,
        Control? control = null, Control? below = null, string? glyph = null)
    {
        var row = SettingsUi.Row(label, sub, control, below);
        // Only rewires rows given a glyph whose label sits directly in a StackPanel; any other row
        // comes back unchanged.
        if (glyph != null && row.Label is { Parent: StackPanel stack } text)
        {
            // The label is taken out and the group put back at the same index, so it keeps its
            // place among siblings. A control can only have one parent, so it must leave the stack
            // before joining the DockPanel.
            var index = stack.Children.IndexOf(text);
            stack.Children.RemoveAt(index);
            var icon = SettingsIcon.Glyph(glyph, Icons.Regular).Create(17, "BelsaRelSettings.Accent");
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.Margin = new Thickness(0, 0, GlyphGap, 0);
            DockPanel.SetDock(icon, Dock.Left);
            // The icon is docked left and the text, as the last child, fills what remains.
            var group = new DockPanel { Children = { icon, text } };
            stack.Children.Insert(index, group);
            // 17 (glyph size) + GlyphGap 10 = 27. Changing either size means changing this inset
            // too.
            if (row.Sub is { } subText)
                subText.Margin = new Thickness(27, 0, 0, 0);  // the glyph and its gap, so the sub text starts under the label
        }
        return row;
    }

    /// <summary>A labelled switch the row carries, following <paramref name="path"/> — for the odd
    /// setting that lives beside others instead of getting a row of its own.</summary>
    public static SettingsRow SwitchRow(string label, string path, string? sub = null)
        => Row(label, sub, Switch(path));

    /// <summary>The app's toggle, glued to <paramref name="path"/> — read when it appears, written
    /// when clicked, refreshed when the preference changes from anywhere else.</summary>
    public static SettingsSwitch Switch(string path)
    {
        var box = new SettingsSwitch(false, null);
        var property = PreferenceProperty(path);
        // The cast assumes a bool preference. Any other type throws on the first Sync, which
        // Follow runs at once.
        Follow(box, path, () => box.IsChecked = (bool)property.GetValue(Preferences.Shared)!);
        box.IsCheckedChanged += (_, _) =>
        {
            // Writing only on a real difference stops a value just read in from being written back
            // and raising PropertyChanged again. A null IsChecked writes nothing.
            if (box.IsChecked is { } on && on != (bool)property.GetValue(Preferences.Shared)!)
                property.SetValue(Preferences.Shared, on);
        };
        return box;
    }

    /// <summary>The app's button, carrying out the action the words on it say.</summary>
    public static SettingsButton Button(string text, Action click, SettingsButtonKind kind = SettingsButtonKind.Normal)
        => SettingsUi.Button(text, click, kind, true);

    /// <summary>A dropdown glued to <paramref name="path"/> — each item carries the value it writes
    /// when picked, and the box names the one the preference currently holds.</summary>
    public static ComboBox Choice<T>(string path, IEnumerable<(string Name, T Value)> items, double minWidth = 180)
    {
        var box = ChoiceBox(items, minWidth);
        var property = PreferenceProperty(path);
        // A stored value that no item carries leaves the box with nothing selected.
        Follow(box, path, () => SelectValue(box, property.GetValue(Preferences.Shared)));
        box.SelectionChanged += (_, _) =>
        {
            // Only items with a non-null Tag write. The Tag's type must suit the property, or
            // SetValue throws.
            if (box.SelectedItem is ComboBoxItem { Tag: { } value }
                && !Equals(value, property.GetValue(Preferences.Shared)))
                property.SetValue(Preferences.Shared, value);
        };
        return box;
    }

    /// <summary>The same dropdown, without a preference behind it — for tabs that drive their own
    /// state.</summary>
    public static ComboBox ChoiceBox<T>(IEnumerable<(string Name, T Value)> items, double minWidth = 180)
    {
        var box = new ComboBox { MinWidth = minWidth, VerticalAlignment = VerticalAlignment.Center };
        // With duplicate values, SelectValue always lands on the first item carrying one.
        foreach (var (name, value) in items)
            box.Items.Add(new ComboBoxItem { Content = name, Tag = value });
        return box;
    }

    /// <summary>Picks the dropdown item that carries <paramref name="value"/> — by equality, so any
    /// value type works — and falls back to none if nothing matches.</summary>
    public static void SelectValue(ComboBox box, object? value)
        => box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, value));

    /// <summary>A control that can only be used while the preference at <paramref name="path"/>
    /// holds true, kept in step whenever that preference changes.</summary>
    public static void EnabledBy(Control control, string path)
    {
        var property = PreferenceProperty(path);
        Follow(control, path, () => control.IsEnabled = (bool)property.GetValue(Preferences.Shared)!);
    }

    /// <summary>Runs <paramref name="update"/> now and whenever the control is attached or the watched
    /// preference changes while it is showing, wrapped in the <see cref="Applying"/> guard that keeps
    /// a read-back change from bouncing the value into the preference.
    /// <paramref name="path"/> names the property to watch; null watches them all.</summary>
    public static void Follow(Control control, string? path, Action update)
    {
        // One handler instance, so detaching removes exactly the one that was added.
        var handler = new PropertyChangedEventHandler((_, e) =>
        {
            // PropertyChanged may be raised off the UI thread, so the update is marshalled through
            // OnUi.
            if (path == null || e.PropertyName == path) OnUi(() => Sync(update));
        });
        // The handler is subscribed only while attached, so a removed control is neither updated
        // nor kept alive by Preferences.Shared. Re-syncing on attach picks up changes missed while
        // it was detached.
        control.AttachedToVisualTree += (_, _) =>
        {
            Sync(update);
            Preferences.Shared.PropertyChanged += handler;
        };
        control.DetachedFromVisualTree += (_, _) => Preferences.Shared.PropertyChanged -= handler;
        // Gives the control its value before it is ever attached.
        Sync(update);
    }

    /// <summary>True while a control is being told a value rather than told one by the user — the
    /// guard <see cref="Follow"/> wraps reads in, so a preference arriving from elsewhere can't
    /// bounce straight back into it.</summary>
    public static bool Applying { get; private set; }

    /// <summary>Runs <paramref name="update"/> with <see cref="Applying"/> raised, so the control's
    /// own change handler can tell a value being read in from one the user chose</summary>
    static void Sync(Action update)
    {
        // This is one flag shared by every control. The finally lowers it even when update throws.
        Applying = true;
        try { update(); }
        finally { Applying = false; }
    }

    /// <summary>Resolves <paramref name="path"/> to the preference it names, so a misspelled path
    /// fails as an argument error the moment a tab asks for one, not as a silent no-op.</summary>
    static System.Reflection.PropertyInfo PreferenceProperty(string path)
        => typeof(Preferences).GetProperty(path) ?? throw new ArgumentException($"Preferences has no {path}", nameof(path));

    /// <summary>A line of secondary text.</summary>
    public static TextBlock Note(string text, SettingsTone tone = SettingsTone.Muted) => SettingsUi.Note(text, tone);

    /// <summary>Fits a secondary line into the group's footer where it has one, at position
    /// <paramref name="at"/>, and returns <paramref name="group"/>; without a footer the line is
    /// added to the group itself with a small inset</summary>
    public static SettingsGroup WithNote(SettingsGroup group, TextBlock note, int at = 0)
    {
        // Inside a footer the footer's own spacing decides the gap.
        note.Margin = new Thickness(0);
        // Clamp keeps an out-of-range position valid. For example, at = 5 with two footer children
        // inserts at 2, the end.
        if (group.Footer != null)
            group.Footer.Children.Insert(Math.Clamp(at, 0, group.Footer.Children.Count), note);
        else
        {
            note.Margin = new Thickness(2, 0);
            group.Children.Add(note);
        }
        return group;
    }

    /// <summary>Reads as a small muted value line with a check or cross mark in front of it</summary>
    public static Control State(string text, bool good)
    {
        var mark = new TextBlock
        {
            Text = good ? "\uF299" : "\uF4A4",
            FontFamily = Icons.Regular, FontSize = 16, LineHeight = 16,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Bound by key rather than set once, so the mark recolours when the theme flips.
        SettingsColors.Bind(mark, TextBlock.ForegroundProperty, good ? "BelsaRelSettings.Ok" : "BelsaRelSettings.Text2");
        var value = SettingsUi.Value(text, SettingsTone.Muted);
        // Keeps the value on one line beside its mark.
        value.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        var stack = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { mark, value },
        };
        // Screen readers get the text instead of the icon-font characters.
        AutomationProperties.SetName(stack, text);
        return stack;
    }

    /// <summary>Runs <paramref name="action"/> each time the window holding <paramref name="control"/>
    /// is activated, for values that change while the user looks at the window; the subscription
    /// lasts while the control is attached</summary>
    public static void RefreshOnActivate(Control control, Action action)
    {
        EventHandler activated = (_, _) => action();
        // The window is remembered because after detaching GetTopLevel no longer finds it.
        // Unsubscribing needs the same window that was subscribed.
        Avalonia.Controls.Window? attached = null;
        control.AttachedToVisualTree += (_, _) =>
        {
            attached = TopLevel.GetTopLevel(control) as Avalonia.Controls.Window;
            // A top level that is not a Window gets no subscription.
            if (attached != null) attached.Activated += activated;
        };
        control.DetachedFromVisualTree += (_, _) =>
        {
            if (attached != null) attached.Activated -= activated;
            attached = null;
        };
    }

    /// <summary>Runs on the UI thread — straight away when already there, posted otherwise</summary>
    public static void OnUi(Action action)
    {
        // Running inline avoids a dispatcher round trip when the caller is already on the UI
        // thread.
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) action();
        else Avalonia.Threading.Dispatcher.UIThread.Post(action);
    }

    /// <summary>Maps the Fluent resource keys the settings cards touch onto the matching
    /// <c>BelsaRelSettings.*</c> brushes, for both themes, so Fluent's own controls (the combo boxes
    /// and buttons) take the kit's colours and follow the theme flip</summary>
    public static void FluentInKitColours(Avalonia.StyledElement root, SettingsAccent? accent = null)
    {
        // Both themes are built up front, so a theme switch needs no rebuild.
        foreach (var dark in new[] { false, true })
        {
            var colors = SettingsColors.Palette(dark, accent ?? Foundation.AppAccent.Settings);
            Avalonia.Media.IBrush Brush(string key) => new Avalonia.Media.SolidColorBrush(colors[key]);
            // A fresh dictionary per theme. The corner radius is the same in both.
            var resources = new Avalonia.Controls.ResourceDictionary
            {
                ["ControlCornerRadius"] = new CornerRadius(9),
            };

            // One brush instance is shared by every key passed to it.
            void Set(Avalonia.Media.IBrush brush, params string[] keys)
            {
                foreach (var fluent in keys) resources[fluent] = brush;
            }

            var surface = Brush("BelsaRelSettings.Surface"), raised = Brush("BelsaRelSettings.Surface2"),
                border = Brush("BelsaRelSettings.Border"), text = Brush("BelsaRelSettings.Text"),
                selected = Brush("BelsaRelSettings.SelectedRow"), accentBrush = Brush("BelsaRelSettings.Accent");

            Set(accentBrush, "SystemControlHighlightAccentBrush");
            Set(selected, "SystemControlHighlightListAccentLowBrush",
                          "SystemControlHighlightListAccentMediumBrush",
                          "SystemControlHighlightListAccentHighBrush");
            Set(raised, "SystemControlHighlightListLowBrush", "SystemControlHighlightListMediumBrush");

            // Fluent's button and combo box keys, so those controls read the kit's colours in both
            // themes.
            Set(surface, "ButtonBackground");
            Set(raised, "ButtonBackgroundPointerOver", "ButtonBackgroundPressed");
            Set(border, "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed");
            Set(text, "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed");
            Set(surface, "ComboBoxBackground", "ComboBoxBackgroundUnfocused", "ComboBoxDropDownBackground");
            Set(raised, "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed",
                        "ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed");
            Set(border, "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed",
                        "ComboBoxDropDownBorderBrush");
            Set(text, "ComboBoxForeground", "ComboBoxItemForegroundSelected",
                      "ComboBoxItemForegroundSelectedPointerOver", "ComboBoxItemForegroundSelectedPressed");
            Set(selected, "ComboBoxItemBackgroundSelected", "ComboBoxItemBackgroundSelectedPointerOver",
                          "ComboBoxItemBackgroundSelectedPressed");
            Set(surface, "ComboBoxBackgroundDisabled");
            Set(border, "ComboBoxBorderBrushDisabled");
            Set(Brush("BelsaRelSettings.Text2"), "ComboBoxForegroundDisabled", "ComboBoxDropDownGlyphForegroundDisabled");

            // Assigning replaces whatever was set for that variant, so a second call, for example
            // with a new accent, swaps the colours.
            root.Resources.ThemeDictionaries[dark ? Avalonia.Styling.ThemeVariant.Dark : Avalonia.Styling.ThemeVariant.Light] = resources;
        }
    }
}
