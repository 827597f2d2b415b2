using System.ComponentModel;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Settings;

/// <summary>
/// The box on the Shortcuts page that shows one action's shortcut and takes a new one: click it,
/// then press the keys. Backspace or Delete alone clears the shortcut, Esc alone leaves it as it
/// was. The chord goes to Preferences, which saves it; the shortcut manager registers it from
/// there. A chord another action had moves to this one. A chord another program holds is marked.
/// </summary>
public sealed class ShortcutBox : TextBox
{
    private readonly CaptureAction _action;

    public ShortcutBox(CaptureAction action)
    {
        _action = action;
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        IsUndoEnabled = false;
        Cursor = Cursors.Hand;
        TextAlignment = TextAlignment.Center;
        Padding = new Thickness(8, 5, 8, 5);
        ContextMenu = null;
        InputMethod.SetIsInputMethodEnabled(this, false);
        Show();

        PropertyChangedEventHandler changed = (_, e) =>
        {
            if (e.PropertyName != nameof(Preferences.Shortcuts)) return;
            if (Dispatcher.CheckAccess()) Show();
            else Dispatcher.BeginInvoke(Show);
        };
        // Followed only while shown, so Preferences does not keep a closed page alive.
        Loaded += (_, _) => { Preferences.Shared.PropertyChanged -= changed; Preferences.Shared.PropertyChanged += changed; Show(); };
        Unloaded += (_, _) => Preferences.Shared.PropertyChanged -= changed;
        // While the box takes a chord the program's shortcuts are let go, or Windows would hand
        // them to the program rather than the box.
        GotKeyboardFocus += (_, _) => { HotKeyManager.Shared.Unregister(); Text = Strings.Settings_TypeShortcut; };
        LostKeyboardFocus += (_, _) => { HotKeyManager.Shared.Register(); Show(); };
    }

    /// <summary>The action's chord, or nothing when it has none.</summary>
    private void Show()
    {
        var shortcut = Preferences.Shared.ShortcutFor(_action);
        Text = IsKeyboardFocused ? Strings.Settings_TypeShortcut : shortcut?.ToString() ?? "";
        AutomationProperties.SetItemStatus(this, shortcut?.ToString() ?? "");
        // A chord another program holds is marked; the page builds its rows again when that changes.
        var conflict = HotKeyManager.Shared.Conflicts.Contains(_action);
        ToolTip = conflict ? Strings.Settings_ShortcutConflictTip : Strings.Settings_ShortcutTip;
        if (conflict) SetResourceReference(BorderBrushProperty, "SystemFillColorCautionBrush");
        else ClearValue(BorderBrushProperty);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Tab still moves on, so the page stays usable from the keyboard.
        if (e.Key == Key.Tab && Keyboard.Modifiers is ModifierKeys.None or ModifierKeys.Shift)
        {
            base.OnPreviewKeyDown(e);
            return;
        }
        e.Handled = true;
        var key = e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            _ => e.Key,
        };
        var modifiers = Keyboard.Modifiers;
        if (modifiers == ModifierKeys.None)
        {
            if (key == Key.Escape) { Keyboard.ClearFocus(); return; }
            if (key is Key.Back or Key.Delete)
            {
                Preferences.Shared.SetShortcut(_action, null);
                Keyboard.ClearFocus();
                return;
            }
        }
        var chord = new HotKey(modifiers, key);
        if (!chord.IsValid)
        {
            // Only modifiers so far: show them as they are held.
            var held = string.Join("+", new[] { (ModifierKeys.Control, Strings.Key_Ctrl), (ModifierKeys.Alt, Strings.Key_Alt),
                                                (ModifierKeys.Shift, Strings.Key_Shift), (ModifierKeys.Windows, Strings.Key_Win) }
                                            .Where((m) => modifiers.HasFlag(m.Item1)).Select((m) => m.Item2));
            Text = held.Length == 0 ? Strings.Settings_TypeShortcut : held + "+…";
            return;
        }
        var preferences = Preferences.Shared;
        foreach (var (other, held) in preferences.Shortcuts.ToList())
            if (other != _action && held == chord) preferences.SetShortcut(other, null);
        preferences.SetShortcut(_action, chord);
        Keyboard.ClearFocus();
    }
}
