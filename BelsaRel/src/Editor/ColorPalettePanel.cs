/*
 * Builds a popup panel for picking a color from preset swatches, a saturation/value square, a hue
 * bar and a hex box. The current color comes from an optional getter, or else from the document's
 * fill or stroke color. Changes go back through the matching setter. The fields _hue, _saturation
 * and _value are shared by the drag handlers, PlaceMarkers and Sync. Drags write those fields and
 * set the color on every mouse event, and Sync reads the current color back into them. For
 * document-backed panels Set does not call Sync, so highlights and markers refresh only when Sync
 * is called from outside.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using BelsaRel.Foundation;
using BelsaRel.Resources;

namespace BelsaRel.Editor;

internal sealed class ColorPalettePanel : Border
{
    private readonly EditorDocument _document;
    private readonly bool _isFill;
    /// <summary>
    /// Each swatch's color paired with its border, so Sync can highlight the one equal to Current;
    /// the null entry is the no-fill swatch.
    /// </summary>
    private readonly List<(Color? Color, Border Swatch)> _swatches = [];
    private readonly Rectangle _hueFill = new();
    private readonly Canvas _markers = new() { IsHitTestVisible = false };
    private readonly Ellipse _svMarker = Marker(12);
    private readonly Rectangle _hueMarker = new()
    {
        Width = 6,
        Height = 16,
        RadiusX = 2,
        RadiusY = 2,
        Stroke = Brushes.White,
        StrokeThickness = 2,
        IsHitTestVisible = false,
        Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0, Opacity = 0.5 },
    };
    private readonly Canvas _hueMarkers = new() { IsHitTestVisible = false };
    private readonly TextBox _hex = new() { Width = 96, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Hue is in degrees from 0 to under 360; saturation and value run from 0 to 1. These fields
    /// are kept between Sync calls, so a hue survives while the color is gray or black.
    /// </summary>
    private double _hue;
    private double _saturation = 1;
    private double _value = 1;
    /// <summary>
    /// While set, Sync only updates swatch borders and leaves the HSV fields and hex text alone, so
    /// the values being dragged are not replaced by ones read back from the color.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// True when this drag opened a document change, so EndDrag must close it.
    /// </summary>
    private bool _ownsChange;
    /// <summary>
    /// These sizes drive both the layout and the mapping from pointer position to saturation, value
    /// and hue.
    /// </summary>
    private const double PickerWidth = 188;
    private const double PickerHeight = 112;
    private const double HueHeight = 12;

    // An optional color source other than the document; sets route through the
    // callback and are followed by Sync.
    private readonly Func<Color>? _get;
    private readonly Action<Color>? _set;

    /// <summary>
    /// Chains with isFill false, so there is no no-fill swatch and every read and write goes
    /// through the callbacks.
    /// </summary>
    public ColorPalettePanel(EditorDocument document, Func<Color> get, Action<Color> set)
        : this(document, isFill: false)
    {
        _get = get;
        _set = set;
    }

    /// <summary>
    /// With isFill the panel gets a leading no-fill swatch and reads and writes the document's fill
    /// color instead of its stroke color.
    /// </summary>
    public ColorPalettePanel(EditorDocument document, bool isFill = false)
    {
        _document = document;
        _isFill = isFill;
        Background = Palette.Panel;
        BorderBrush = Palette.PanelBorder;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(10);
        Padding = new Thickness(14);
        Margin = new Thickness(10);
        Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.25 };
        SetValue(TextElement.ForegroundProperty, Palette.Text);

        var presets = new UniformGrid { Columns = 5, HorizontalAlignment = HorizontalAlignment.Left };
        if (isFill)
        {
            presets.Children.Add(Swatch(null));
        }
        foreach (var color in ColorMath.AnnotationPalette)
        {
            presets.Children.Add(Swatch(color));
        }

        var content = new StackPanel { Width = PickerWidth };
        content.Children.Add(presets);
        content.Children.Add(new TextBlock
        {
            Text = Strings.Editor_CustomColor,
            FontSize = 12,
            Foreground = Palette.SecondaryText,
            Margin = new Thickness(0, 12, 0, 6),
        });
        content.Children.Add(SaturationValueArea());
        content.Children.Add(HueBar());
        content.Children.Add(HexRow());
        Child = content;
    }

    /// <summary>
    /// The getter returns a non-null Color when present; only the document fill path can yield
    /// null.
    /// </summary>
    private Color? Current =>
        _get?.Invoke() ?? (_isFill ? _document.FillColor : _document.Color);

    /// <summary>
    /// Routes to the callback, the fill setter or the stroke setter. Null reaches only
    /// SetFillColor; the callback and stroke paths drop it.
    /// </summary>
    private void Set(Color? color)
    {
        if (_set != null)
        {
            if (color is Color c) _set(c);
            Sync();
            return;
        }
        if (_isFill)
        {
            _document.SetFillColor(color);
            return;
        }
        if (color is Color c2)
        {
            _document.SetColor(c2);
        }
    }

    public void Sync()
    {
        var current = Current;
        foreach (var (color, swatch) in _swatches)
        {
            // Plain equality, so when the fill is null the null swatch is the one highlighted.
            swatch.BorderBrush = color == current ? ColorMath.Brush(WindowHelpers.AccentColor) : Brushes.Transparent;
        }
        if (_dragging)
        {
            return;
        }
        if (current is not Color c)
        {
            if (!_hex.IsKeyboardFocused)
            {
                _hex.Text = "";
            }
            PlaceMarkers();
            return;
        }
        // HSV is recomputed only when the stored values no longer produce the current color, so a
        // round trip through Color does not shift the markers.
        if (ColorMath.FromHsv(_hue, _saturation, _value) != c)
        {
            var (hue, sat, v) = ColorMath.ToHsv(c);
            // Hue has no meaning at zero saturation or value, so the previous hue is kept and the
            // hue marker does not jump to zero.
            if (sat > 0 && v > 0)
            {
                _hue = hue;
            }
            _saturation = sat;
            _value = v;
        }
        // Leaves text alone while the user is typing in the box.
        if (!_hex.IsKeyboardFocused)
        {
            _hex.Text = ColorMath.Hex(c);
        }
        PlaceMarkers();
    }

    private Border Swatch(Color? color)
    {
        var circle = new Ellipse
        {
            Width = 22,
            Height = 22,
            Fill = color is Color c ? ColorMath.Brush(c) : Brushes.White,
            Stroke = ColorMath.Brush(Color.FromArgb(50, 128, 128, 128)),
            StrokeThickness = 1,
        };
        UIElement face = circle;
        if (color is null)
        {
            face = new Grid
            {
                Width = 26,
                Height = 26,
                Children =
                {
                    circle,
                    new Line
                    {
                        X1 = 7, Y1 = 19, X2 = 19, Y2 = 7,
                        Stroke = Palette.Red,
                        StrokeThickness = 1.6,
                        StrokeStartLineCap = PenLineCap.Round,
                        StrokeEndLineCap = PenLineCap.Round,
                    },
                },
            };
        }
        var swatch = new Border
        {
            Child = face,
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            BorderThickness = new Thickness(2.5),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            Margin = new Thickness(2),
            Cursor = Cursors.Hand,
            ToolTip = color is Color tip ? ColorMath.Hex(tip) : Strings.Editor_FillNone,
        };
        // Screen readers get the same name as the tooltip: the hex code, or the no-fill string.
        AutomationProperties.SetName(swatch, (string)swatch.ToolTip!);
        swatch.MouseLeftButtonUp += (_, e) =>
        {
            Set(color);
            e.Handled = true;
        };
        _swatches.Add((color, swatch));
        return swatch;
    }

    private FrameworkElement SaturationValueArea()
    {
        // The white layer fades left to right and the black layer darkens top to bottom over the
        // hue fill. The top-left corner is white, the bottom edge is black and the top-right
        // corner is the pure hue, matching the mapping in the drag callback.
        var white = new LinearGradientBrush(Colors.White, Color.FromArgb(0, 255, 255, 255), new Point(0, 0), new Point(1, 0));
        var black = new LinearGradientBrush(Color.FromArgb(0, 0, 0, 0), Colors.Black, new Point(0, 0), new Point(0, 1));
        var area = new Grid
        {
            Width = PickerWidth,
            Height = PickerHeight,
            Background = Brushes.Transparent,
            Cursor = Cursors.Cross,
            ClipToBounds = false,
        };
        _hueFill.RadiusX = _hueFill.RadiusY = 6;
        area.Children.Add(_hueFill);
        area.Children.Add(new Rectangle { Fill = white, RadiusX = 6, RadiusY = 6 });
        area.Children.Add(new Rectangle { Fill = black, RadiusX = 6, RadiusY = 6 });
        _markers.Children.Add(_svMarker);
        area.Children.Add(_markers);
        TrackDrag(area, p =>
        {
            // Example: a point at (94, 28) gives saturation 94/188 = 0.5 and value 1 − 28/112 =
            // 0.75.
            _saturation = Math.Clamp(p.X / PickerWidth, 0, 1);
            _value = 1 - Math.Clamp(p.Y / PickerHeight, 0, 1);
        });
        return area;
    }

    private FrameworkElement HueBar()
    {
        var stops = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        // Seven stops at 0, 60 … 360 degrees, placed at offsets i/6, so the bar starts and ends on
        // red.
        for (var i = 0; i <= 6; i++)
        {
            stops.GradientStops.Add(new GradientStop(ColorMath.FromHsv(i * 60, 1, 1), i / 6.0));
        }
        stops.Freeze();
        var bar = new Grid
        {
            Width = PickerWidth,
            Height = HueHeight,
            Margin = new Thickness(0, 10, 0, 0),
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
        };
        bar.Children.Add(new Rectangle { Fill = stops, RadiusX = 6, RadiusY = 6 });
        _hueMarkers.Children.Add(_hueMarker);
        bar.Children.Add(_hueMarkers);
        // The clamp at 0.9999 keeps hue below 360; at the right edge x = 188 it gives about
        // 359.96.
        TrackDrag(bar, p => _hue = Math.Clamp(p.X / PickerWidth, 0, 0.9999) * 360);
        return bar;
    }

    private FrameworkElement HexRow()
    {
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var label = new TextBlock
        {
            Text = Strings.Editor_Hex,
            FontSize = 12,
            Foreground = Palette.SecondaryText,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(_hex, Dock.Right);
        row.Children.Add(_hex);
        row.Children.Add(label);
        // Enter and losing focus both commit the text; Enter is marked handled.
        _hex.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            e.Handled = true;
            ApplyHex();
        };
        _hex.LostKeyboardFocus += (_, _) => ApplyHex();
        return row;
    }

    private void ApplyHex()
    {
        // Text that fails to parse or equals the current color is replaced by the current hex, or
        // by an empty string when there is no color.
        if (ColorMath.TryParseHex(_hex.Text, out var color) && color != Current)
        {
            Set(color);
        }
        else
        {
            _hex.Text = Current is Color c ? ColorMath.Hex(c) : "";
        }
    }

    /// <summary>
    /// Shared by the square and the hue bar. The update callback turns a pointer position into the
    /// HSV fields, and each event then redraws the markers and sets the color.
    /// </summary>
    private void TrackDrag(FrameworkElement element, Action<Point> update)
    {
        void Apply(MouseEventArgs e)
        {
            update(e.GetPosition(element));
            PlaceMarkers();
            Set(ColorMath.FromHsv(_hue, _saturation, _value));
        }
        element.MouseLeftButtonDown += (_, e) =>
        {
            e.Handled = true;
            // Set before the first Apply so any Sync triggered by the callback route skips the HSV
            // fields.
            _dragging = true;
            // Only a document-backed drag that no other change already holds
            // opens a change of its own.
            _ownsChange = _set == null && !_document.IsChanging;
            if (_ownsChange)
            {
                _document.BeginChange();
            }
            // Capture keeps moves flowing while the pointer is outside the element, and releasing
            // it raises LostMouseCapture, which ends the drag.
            element.CaptureMouse();
            Apply(e);
        };
        element.MouseMove += (_, e) =>
        {
            if (element.IsMouseCaptured)
            {
                Apply(e);
            }
        };
        element.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            // Releasing capture ends the drag through LostMouseCapture. If capture was already
            // gone, EndDrag is called directly.
            if (element.IsMouseCaptured)
            {
                element.ReleaseMouseCapture();
            }
            else
            {
                EndDrag();
            }
        };
        element.LostMouseCapture += (_, _) => EndDrag();
    }

    /// <summary>
    /// Guarded by _dragging, so the release path and the lost-capture path can both call it without
    /// closing the change twice.
    /// </summary>
    private void EndDrag()
    {
        if (!_dragging)
        {
            return;
        }
        _dragging = false;
        if (_ownsChange)
        {
            _document.EndChange();
        }
        _ownsChange = false;
        // The callback route skipped hex and HSV updates during the drag, so they are refreshed
        // here.
        if (_set != null)
        {
            Sync();
        }
    }

    /// <summary>
    /// Markers are centered on their points. Saturation 1 and value 1 put the 12-wide marker at
    /// left 188 − 6 = 182 and top 0 − 6 = −6. Hue 180 puts the hue marker at 94 − 3 = 91.
    /// </summary>
    private void PlaceMarkers()
    {
        _hueFill.Fill = ColorMath.Brush(ColorMath.FromHsv(_hue, 1, 1));
        _svMarker.Fill = ColorMath.Brush(ColorMath.FromHsv(_hue, _saturation, _value));
        Canvas.SetLeft(_svMarker, _saturation * PickerWidth - _svMarker.Width / 2);
        Canvas.SetTop(_svMarker, (1 - _value) * PickerHeight - _svMarker.Height / 2);
        Canvas.SetLeft(_hueMarker, _hue / 360 * PickerWidth - _hueMarker.Width / 2);
        // Centers the 16-high marker on the 12-high bar: (12 − 16) / 2 = −2.
        Canvas.SetTop(_hueMarker, -2);
    }

    /// <summary>
    /// A white-ringed circle with a soft shadow. It does not take hits, so clicks reach the area
    /// underneath.
    /// </summary>
    private static Ellipse Marker(double size) => new()
    {
        Width = size,
        Height = size,
        Stroke = Brushes.White,
        StrokeThickness = 2,
        IsHitTestVisible = false,
        Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 0, Opacity = 0.5 },
    };
}
