/*
 * Defines the button sets, answers and icons a message box can use.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BelsaRel.SettingsKit;

namespace BelsaRel.Foundation;

public enum MessageBoxButton { OK, OKCancel, YesNo, YesNoCancel }

/// <summary>
/// None comes first, so it is the default value.
/// </summary>
public enum MessageBoxResult { None, OK, Cancel, Yes, No }

public enum MessageBoxImage { None, Information, Question, Warning, Error }
