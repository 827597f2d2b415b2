using System.Diagnostics;
using System.Windows;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Capturing;

/// <summary>Acts on recognised codes: copy them, open an address. Opening asks first, with the address in full.</summary>
internal sealed class CodeActions
{
    /// <summary>
    /// Cancel is the preselected answer, so a stray Enter leaves the address unopened.
    /// </summary>
    internal const MessageBoxResult OpenDefault = MessageBoxResult.Cancel;
    internal static readonly (string Label, MessageBoxResult Result)[] OpenChoices =
    [
        (Strings.Codes_OpenButton, MessageBoxResult.OK),
        (Strings.Dialog_Cancel, MessageBoxResult.Cancel),
    ];

    /// <summary>Copy the text, marked as a secret if it is one; see ClipboardText.</summary>
    public Action<string, bool> CopyText { get; init; } = ClipboardText.Set;

    public Action<string, string> Confirm { get; init; } = (title, detail) =>
        Toast.Show(title, detail, "\uED14");

    /// <summary>
    /// Whether to open this address: the address in full, with cancelling as the default, so nothing opens by accident.
    /// </summary>
    public Func<Window, Uri, bool> AskToOpen { get; init; } = AskToOpenAddress;

    /// <summary>
    /// The shell opens the address with its default handler; AbsoluteUri is the same string the
    /// dialog shows, so what opens is exactly what was approved.
    /// </summary>
    public Action<Uri> Launch { get; init; } = address =>
        Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true });

    public Action<Window, Exception> Report { get; init; } = (owner, error) =>
        MessageDialog.Show(owner, error.Message, "BelsaRel Capture", MessageBoxButton.OK, MessageBoxImage.Warning);

    /// <summary>
    /// Only OK opens; every other result counts as a refusal.
    /// </summary>
    public static bool AskToOpenAddress(Window owner, Uri address) =>
        MessageDialog.Ask(owner, Strings.Codes_OpenTitle, OpenMessage(address), MessageBoxImage.Question, defaultResult: OpenDefault, buttons: OpenChoices)
        == MessageBoxResult.OK;

    /// <summary>The dialog's body: the address in full, then why it is being asked about.</summary>
    public static string OpenMessage(Uri address) =>
        address.AbsoluteUri + "\n\n" + Strings.Codes_OpenCheck;
}
