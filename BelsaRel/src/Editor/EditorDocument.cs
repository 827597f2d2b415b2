using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelsaRel.Core;
using BelsaRel.Foundation;

namespace BelsaRel.Editor;

/// <summary>
/// The editor's document. Owns the captured image, the annotation list, and all editing state,
/// behind one rule that keeps undo/redo honest: every mutation happens through <see cref="Mutate"/> or inside a
/// <see cref="BeginChange"/>/<see cref="EndChange"/> bracket.
/// </summary>
internal sealed class EditorDocument
{
    /// <summary>
    /// Undo keeps at most this many steps. Past the limit the oldest step is dropped first, so a
    /// long session loses its earliest history but never its latest.
    /// </summary>
    private const int UndoLimit = 200;

    private readonly List<EditorState> _undo = new();
    private readonly List<EditorState> _redo = new();
    private EditorState _exportedState = new();
    /// <summary>
    /// The state when the open bracket began. Null means no BeginChange/EndChange bracket is open.
    /// </summary>
    private EditorState? _changeBase;
    private Tool _tool = Tool.Arrow;
    private Tool _previousTool = Tool.Arrow;
    private bool _isPickingColor;
    /// <summary>
    /// The render used for color picking, paired with the State instance it came from. It is reused
    /// only while State is that same instance.
    /// </summary>
    private (EditorState State, PixelReader Pixels)? _sampled;
    private Guid? _selectedId;
    private Guid? _editingTextId;
    private Rect? _cropDraft;
    private bool _showsBackgroundPanel;
    private Rect? _pixelSelection;
    /// <summary>
    /// Index in ImageEdits of the edit that the current pixel selection's move wrote. Later drags
    /// change that edit instead of adding a new one.
    /// </summary>
    private int? _floatingMove;
    private bool _isMovingSelection;
    private CutDraft? _cutDraft;
    private CutSeam _cutSeam;
    private bool _isSimplifying;
    private SelectionFill _selectionFill;
    /// <summary>
    /// The state before a canvas-size preview started. While this is set, State holds preview
    /// output that is not on the undo stack.
    /// </summary>
    private EditorState? _canvasPreviewBase;

    /// <summary>
    /// The picture without markup: only the annotations that mask or fill are kept, and the
    /// background and edge effects are turned off. Never what the editor shows and never saved.
    /// </summary>
    public BitmapSource PictureWithoutMarkup() => Renderer.RenderImage(WithoutMarkup(State), Sources, true);

    /// <summary>
    /// Keeps only filled boxes, pixelations and blurs, and turns off the background and all edge
    /// effects.
    /// </summary>
    public static EditorState WithoutMarkup(EditorState state) => state with
    {
        Annotations = ImmutableList.Create(state.Annotations.Where(KeepsWithoutMarkup).ToArray()),
        Background = state.Background with { IsEnabled = false },
        Edges = new EdgeEffects(null, false, null, TiltAmount.Small)
    };

    /// <summary>
    /// Whether an annotation is pictured for what it masks or is (a filled box, a pixelation or a
    /// blur), so the picture without markup keeps it.
    /// </summary>
    public static bool KeepsWithoutMarkup(Annotation annotation) => annotation.Shape is BoxShape box &&
        box.Kind is BoxKind.FilledRectangle or BoxKind.Pixelate or BoxKind.Blur;

    /// <summary>
    /// Whether the canvas carries a picture the user dropped in.
    /// </summary>
    public bool HasAddedPicture =>
        State.Annotations.Any(a => a.Shape is PictureShape);

    /// <summary>
    /// The pair behind Save as two: the screenshot part without markup, and the first added
    /// picture with the masking annotations over it. Null when no picture was added.
    /// </summary>
    public (BitmapSource Screenshot, BitmapSource AddedPicture)? FirstAndAddedPictures()
    {
        // This binds both the first annotation holding a picture and that picture's shape. Only
        // the first added picture is ever split out.
        if (State.Annotations.FirstOrDefault(a => a.Shape is PictureShape) is not
            { Shape: PictureShape added } first)
            return null;

        // The crop of the composed image, in image coordinates. The rendered bitmaps start at its
        // top-left corner.
        Rect crop = Composition.Make(ImageSize, State, Scale, false).CropRect;
        BitmapSource screenshot = PictureWithoutMarkup();
        // The part of the original screenshot that is still inside the crop. If nothing of it
        // remains, the whole render is used instead.
        Rect originalPart = Rect.Intersect(
            CanvasEdits.OriginalRect(State.ImageEdits, Sources.BaseWidth, Sources.BaseHeight), crop);
        BitmapSource screenshotPart = IsArea(originalPart) ? Part(screenshot, originalPart, crop) : screenshot;

        EditorState withoutMarkup = WithoutMarkup(State);
        // The render holds the picture with no border or shadow, plus each masking annotation that
        // overlaps it. They follow the picture in the list so they draw over it.
        EditorState separatePicture = withoutMarkup with
        {
            Annotations = ImmutableList.Create(new List<Annotation>
            {
                first with { Shape = added with { Border = false }, Shadow = false }
            }.Concat(State.Annotations.Where(a => KeepsWithoutMarkup(a)
                && a.Bounds.IntersectsWith(added.Rect))).ToArray())
        };
        BitmapSource rendered = Renderer.RenderImage(separatePicture, Sources, true);
        Rect part = Rect.Intersect(added.Rect, crop);
        // If the picture lies outside the crop, its own pixels are used. If those can't be found,
        // the screenshot is used.
        BitmapSource picture = IsArea(part) ? Part(rendered, part, crop)
            : OwnPicture(added) ?? screenshot;
        return (screenshotPart, picture);
    }

    /// <summary>
    /// Anything under one unit on a side counts as no area, so Part never gets a zero-sized slice.
    /// </summary>
    private static bool IsArea(Rect r) => !r.IsEmpty && r.Width >= 1 && r.Height >= 1;

    private BitmapSource Part(BitmapSource rendered, Rect part, Rect crop)
    {
        // The part is in image coordinates and the bitmap starts at the crop origin, so it is
        // moved by minus the crop origin. It is then clipped to the bitmap.
        Int32Rect inBitmap = ImageEdits.PixelRect(Rect.Intersect(
            Geo.Translated(part, new Vector(-crop.X, -crop.Y)),
            new Rect(0, 0, rendered.PixelWidth, rendered.PixelHeight)));
        byte[] all = ImageEdits.Pixels(rendered);
        // At least 1×1, so an empty clip gives a blank one-pixel image rather than a zero-sized
        // bitmap.
        int width = Math.Max(inBitmap.Width, 1), height = Math.Max(inBitmap.Height, 1);
        byte[] slice = new byte[width * height * 4];
        for (int row = 0; row < inBitmap.Height; row++)
            Buffer.BlockCopy(all, ((inBitmap.Y + row) * rendered.PixelWidth + inBitmap.X) * 4, slice,
                row * width * 4, inBitmap.Width * 4);
        // DPI scales with the capture, for example 192 at Scale 2. The slice then keeps the same
        // size in points as on screen.
        return ImageEdits.Image(slice, width, height, 96 * Scale, 96 * Scale);
    }

    private BitmapSource? OwnPicture(PictureShape picture)
    {
        BitmapSource? source = Sources.Pictures.Image(picture.Key);
        if (source == null)
            return null;
        // An unturned picture is returned as stored, without copying its pixels.
        if (picture.Orientation.IsIdentity)
            return source;
        var (outWidth, outHeight) = picture.Orientation.Size(source.PixelWidth, source.PixelHeight);
        return ImageEdits.Image(picture.Orientation.Apply(ImageEdits.Pixels(source),
            source.PixelWidth, source.PixelHeight), outWidth, outHeight, source.DpiX, source.DpiY);
    }

    public EditorDocument(Capture capture)
    {
        Capture = capture;
        Sources = new ImageSources(capture.Image, capture.Scale);
    }

    /// <summary>Restores a previously saved editing session.</summary>
    public EditorDocument(Capture capture, EditorState state, IReadOnlyDictionary<string, byte[]>? pictures = null)
        : this(capture)
    {
        if (pictures != null)
            Sources.Pictures.AddRange(pictures);
        State = state;
        // The restored state counts as already saved, so HasUnexportedChanges starts false.
        _exportedState = state;
    }

    public event Action? Changed;

    public Capture Capture { get; }
    public ImageSources Sources { get; }
    public double Scale => Sources.Scale;
    public Rect ImageRect => new(ImageSize);

    public EditorState State { get; private set; } = new();
    public Size ImageSize
    {
        get
        {
            var (width, height) = Sources.SizeFor(State.ImageEdits);
            return new Size(width, height);
        }
    }

    public Color Color { get; private set; } = ColorMath.AnnotationPalette[0];
    public double Size { get; private set; } = 5;
    public TextStyle TextStyle { get; private set; }
    public bool Shadow { get; private set; } = true;
    public bool Dashed { get; private set; }
    public Color? FillColor { get; private set; }
    public double FillOpacity { get; private set; } = 0.3;
    public double Magnification { get; private set; } = 2;
    public LoupeShape LoupeShape { get; private set; }
    public StampEntry Stamp { get; private set; } = Stamps.Entries[0];

    public Rect? PixelSelection
    {
        get => _pixelSelection;
        private set
        {
            if (_pixelSelection == value) return;
            _pixelSelection = value;
            // A new selection starts a new cut. Only a selection set during MoveSelection keeps
            // the floating move.
            if (!_isMovingSelection) _floatingMove = null;
            Notify();
        }
    }

    public Tool Tool
    {
        get => _tool;
        set
        {
            if (value == _tool) return;
            Tool previous = _tool;
            _tool = value;
            // Entering crop remembers the tool to return to. The draft starts at the existing
            // crop, or at the whole image.
            if (value == Tool.Crop)
            {
                _previousTool = previous;
                _cropDraft = State.Crop ?? ImageRect;
                _selectedId = null;
            }
            else
            {
                _cropDraft = null;
            }
            // Any tool switch ends color picking and drops the pixel selection and the cut draft.
            IsPickingColor = false;
            PixelSelection = null;
            _cutDraft = null;
            Sources.Prepare(value);
            Notify();
        }
    }

    public bool IsPickingColor
    {
        get => _isPickingColor;
        set
        {
            // Color picking can't be turned on while cropping.
            value = value && _tool != Tool.Crop;
            if (_isPickingColor == value) return;
            _isPickingColor = value;
            _sampled = null;
            Notify();
        }
    }

    /// <summary>The tool whose options belong on screen: the selected annotation's while one is selected.</summary>
    public Tool StyleTool => SelectedAnnotation?.Tool ?? _tool;

    public Guid? SelectedId
    {
        get => _selectedId;
        set
        {
            if (_selectedId != value) { _selectedId = value; Notify(); }
        }
    }

    public Guid? EditingTextId
    {
        get => _editingTextId;
        set
        {
            if (_editingTextId != value) { _editingTextId = value; Notify(); }
        }
    }

    public Rect? CropDraft
    {
        get => _cropDraft;
        set
        {
            if (_cropDraft != value) { _cropDraft = value; Notify(); }
        }
    }

    /// <summary>Whether the side panel's background section is open.</summary>
    public bool ShowsBackgroundPanel
    {
        get => _showsBackgroundPanel;
        set
        {
            if (_showsBackgroundPanel != value) { _showsBackgroundPanel = value; Notify(); }
        }
    }

    public CutDraft? CutDraft
    {
        get => _cutDraft;
        set
        {
            if (_cutDraft != value) { _cutDraft = value; Notify(); }
        }
    }

    public CutSeam CutSeam
    {
        get => _cutSeam;
        set
        {
            if (_cutSeam != value) { _cutSeam = value; Notify(); }
        }
    }

    /// <summary>True while the text is being read for simplifying.</summary>
    public bool IsSimplifying
    {
        get => _isSimplifying;
        private set
        {
            if (_isSimplifying != value) { _isSimplifying = value; Notify(); }
        }
    }

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    /// <summary>
    /// Value equality on the state record. Undoing back to the saved state clears this flag again.
    /// </summary>
    public bool HasUnexportedChanges => !State.Equals(_exportedState);

    public Annotation? SelectedAnnotation => _selectedId is { } id ? Find(id) : null;

    private void Notify() => Changed?.Invoke();

    // MARK: - Mutation

    public void BeginChange()
    {
        // ??= keeps the earliest base, so nested BeginChange calls don't move the point that undo
        // returns to.
        _changeBase ??= State;
    }

    public bool IsChanging => _changeBase != null;

    public void EndChange()
    {
        if (_changeBase is not { } before) return;
        _changeBase = null;
        // A bracket that changed nothing adds no undo step and leaves redo intact.
        if (!before.Equals(State))
        {
            _undo.Add(before);
            if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
            _redo.Clear();
        }
        Notify();
    }

    public void Mutate(Func<EditorState, EditorState> body)
    {
        // Inside an open bracket, the change joins that bracket's single undo step. Otherwise it
        // becomes its own step.
        bool standalone = _changeBase == null;
        if (standalone) BeginChange();
        State = body(State);
        if (standalone) EndChange();
        Notify();
    }

    public void Undo()
    {
        // The preview is dropped first so its unrecorded state never reaches the redo stack.
        // EndChange then closes an open bracket, so its edits become the step being undone.
        CancelCanvasSize();
        EndChange();
        if (_undo.Count == 0) return;
        _redo.Add(State);
        State = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        PixelSelection = null;   // coordinates belong to the image they were made on
        ValidateSelection();
        Notify();
    }

    public void Redo()
    {
        // Same order as Undo. The preview is dropped and the open bracket closed before the stacks
        // are touched.
        CancelCanvasSize();
        EndChange();
        if (_redo.Count == 0) return;
        _undo.Add(State);
        State = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        PixelSelection = null;
        ValidateSelection();
        Notify();
    }

    private void ValidateSelection()
    {
        // The restored state may lack the selected annotation. Text editing always ends, because
        // the text it targeted may differ.
        if (_selectedId is { } id && IndexOf(id) < 0) _selectedId = null;
        _editingTextId = null;
    }

    /// <summary>Records the current state as saved to disk.</summary>
    public void MarkExported()
    {
        _exportedState = State;
        Notify();
    }

    // MARK: - Annotations

    public int IndexOf(Guid id) => State.Annotations.FindIndex(a => a.Id == id);

    public Annotation? Find(Guid id)
    {
        int index = IndexOf(id);
        return index < 0 ? null : State.Annotations[index];
    }

    public void Update(Guid id, Func<Annotation, Annotation> body)
    {
        int index = IndexOf(id);
        if (index < 0) return;
        Mutate(state => state with { Annotations = state.Annotations.SetItem(index, body(state.Annotations[index])) });
    }

    public void Add(Annotation annotation)
    {
        Mutate(state => state with { Annotations = state.Annotations.Add(annotation) });
    }

    public void Remove(Guid id)
    {
        Mutate(state => state with { Annotations = state.Annotations.RemoveAll(a => a.Id == id) });
        // These are cleared after Mutate, so the extra Notify reports the dropped selection.
        if (_selectedId == id) _selectedId = null;
        if (_editingTextId == id) _editingTextId = null;
        Notify();
    }

    public void DeleteSelection()
    {
        if (_selectedId is { } id) Remove(id);
    }

    /// <summary>Selects an annotation and takes over its style as the one the next drawn shape copies.</summary>
    public void Select(Guid? id)
    {
        _selectedId = id;
        // Only annotations with UsesStyle hand their style over. Any other id is just selected.
        if (id is { } value && Find(value) is { UsesStyle: true } annotation)
        {
            Color = annotation.Color;
            Size = annotation.Size;
            Shadow = annotation.Shadow;
            TextStyle = annotation.TextStyle;
            // Options that belong to one kind of tool are copied only from annotations of that
            // kind, so the other tools keep their own settings.
            if (annotation.Shape is ArrowShape) ArrowStyle = annotation.ArrowStyle;
            if (ToolInfo.UsesDash(annotation.Tool)) Dashed = annotation.Dashed;
            if (annotation.Tool == Tool.Magnify)
            {
                Magnification = annotation.Magnification;
                LoupeShape = annotation.LoupeShape;
            }
            // A stamp is matched by symbol and by whether it is a keycap. A keycap's entry is
            // rebuilt with the annotation's own text.
            if (annotation.Shape is StampShape stamp
                && Stamps.Entries.FirstOrDefault(e => e.Symbol == stamp.Symbol && e.IsKeyCap == (stamp.Text != null)) is { } entry)
                Stamp = entry.IsKeyCap ? new StampEntry("keycap", stamp.Text) : entry;
            if (ToolInfo.UsesFill(annotation.Tool))
            {
                FillColor = annotation.FillColor;
                FillOpacity = annotation.FillOpacity;
            }
        }
        Notify();
    }

    public int NextCounterNumber()
        => State.Annotations.Select(a => (a.Shape as CounterShape)?.Number ?? 0).DefaultIfEmpty(0).Max() + 1;

    /// <summary>A fresh annotation for the active tool at <paramref name="point"/>, or null if the tool isn't an annotation tool.</summary>
    public Annotation? NewAnnotation(Point point)
    {
        var rect = new Rect(point, point);
        AnnotationShape? shape = _tool switch
        {
            Tool.Rectangle => new BoxShape(BoxKind.Rectangle, rect),
            Tool.FilledRectangle => new BoxShape(BoxKind.FilledRectangle, rect),
            Tool.Ellipse => new BoxShape(BoxKind.Ellipse, rect),
            Tool.Line => new LineShape(point, point),
            Tool.Arrow => new ArrowShape(point, point),
            Tool.Text => new TextShape(point, ""),
            Tool.Pixelate => new BoxShape(BoxKind.Pixelate, rect),
            Tool.Blur => new BoxShape(BoxKind.Blur, rect),
            Tool.Counter => new CounterShape(point, NextCounterNumber()),
            Tool.Highlighter => new StrokeShape(true, ImmutableArray.Create(point)),
            Tool.Pencil => new StrokeShape(false, ImmutableArray.Create(point)),
            Tool.Spotlight => new BoxShape(BoxKind.Spotlight, rect),
            Tool.Callout => new CalloutShape(rect, point, ""),
            Tool.Magnify => new MagnifyShape(rect, point),
            Tool.Stamp => new StampShape(rect, Stamp.Symbol, Stamp.Text),
            _ => null
        };
        if (shape == null) return null;
        // Options that don't apply to the tool get neutral values (Plain, no dash, no fill, 0.3,
        // 2, Rectangle), not the current settings.
        return new Annotation(shape, Color, Size, Shadow, TextStyle, Scale)
        {
            ArrowStyle = _tool == Tool.Arrow ? ArrowStyle : ArrowStyle.Plain,
            Dashed = ToolInfo.UsesDash(_tool) && Dashed,
            FillColor = ToolInfo.UsesFill(_tool) ? FillColor : null,
            FillOpacity = ToolInfo.UsesFill(_tool) ? FillOpacity : 0.3,
            Magnification = _tool == Tool.Magnify ? Magnification : 2,
            LoupeShape = _tool == Tool.Magnify ? LoupeShape : LoupeShape.Rectangle,
        };
    }

    public ArrowStyle ArrowStyle { get; private set; }

    /// <summary>One call for everything the next drawn shape copies.</summary>
    public void ApplyQuickStyle(QuickStyle style)
    {
        // Each setter may update the selection through Mutate. The bracket folds them all into one
        // undo step.
        bool standalone = _changeBase == null;
        if (standalone) BeginChange();
        SetColor(style.Color);
        SetSize(style.Size);
        SetShadow(style.Shadow);
        if (style.TextStyle is { } textStyle) SetTextStyle(textStyle);
        if (style.ArrowStyle is { } arrowStyle) SetArrowStyle(arrowStyle);
        if (style.Dashed is { } dashed) SetDashed(dashed);
        // Fill color is applied only when the style carries an opacity, and it is applied after
        // the opacity.
        if (style.FillOpacity is { } opacity)
        {
            SetFillOpacity(opacity);
            SetFillColor(style.FillColor);
        }
        if (standalone) EndChange();
    }

    // MARK: - Color Picker

    /// <summary>The color under a canvas point, sampled from the rendered image.</summary>
    public Color? ColorAt(Point canvas)
    {
        // Any Mutate replaces State, so a reference check is enough to tell when to render again.
        if (!_sampled.HasValue || !ReferenceEquals(_sampled.Value.State, State))
            _sampled = (State, new PixelReader(Renderer.RenderImage(State, Sources, false)));
        return _sampled.Value.Pixels.ColorAt(canvas);
    }

    public bool PickColor(Point canvas, bool fill)
    {
        Color? color = ColorAt(canvas);
        // Picking ends even when no color could be read at that point.
        IsPickingColor = false;
        if (color is not { } sampled) return false;
        if (fill) SetFillColor(sampled); else SetColor(sampled);
        return true;
    }

    public void SetColor(Color value)
    {
        Color = value;
        if (_selectedId is { } id) Update(id, a => a with { Color = value });
        Notify();
    }

    public void SetArrowStyle(ArrowStyle value)
    {
        ArrowStyle = value;
        UpdateSelected(a => a.Shape is ArrowShape ? a with { ArrowStyle = value } : a);
        Notify();
    }

    public void SetDashed(bool value)
    {
        Dashed = value;
        UpdateSelected(a => ToolInfo.UsesDash(a.Tool) ? a with { Dashed = value } : a);
        Notify();
    }

    public void SetFillColor(Color? value)
    {
        FillColor = value;
        UpdateSelected(a => ToolInfo.UsesFill(a.Tool) ? a with { FillColor = value } : a);
        Notify();
    }

    public void SetFillOpacity(double value)
    {
        // Opacity is kept within 0 to 1 for both the setting and the selected annotation.
        value = Math.Clamp(value, 0, 1);
        FillOpacity = value;
        UpdateSelected(a => ToolInfo.UsesFill(a.Tool) ? a with { FillOpacity = value } : a);
        Notify();
    }

    private void UpdateSelected(Func<Annotation, Annotation> body)
    {
        if (_selectedId is { } id) Update(id, body);
    }

    /// <summary>Snapshots the document's current style for <paramref name="tool"/>.</summary>
    public QuickStyle CurrentStyle(Tool tool) =>
        QuickStyle.Make(Color, Size, Shadow, tool, TextStyle, ArrowStyle, Dashed, FillColor, FillOpacity);

    public void SetSize(double value)
    {
        Size = value;
        if (_selectedId is { } id) Update(id, a => a with { Size = value });
        Notify();
    }

    public void SetShadow(bool value)
    {
        Shadow = value;
        if (_selectedId is { } id) Update(id, a => a with { Shadow = value });
        Notify();
    }

    public void SetTextStyle(TextStyle value)
    {
        TextStyle = value;
        if (_selectedId is { } id) Update(id, a => a with { TextStyle = value });
        Notify();
    }

    // MARK: - Crop

    /// <summary>Applies the crop draft, snapped to whole pixels; a draft too small cancels the crop.</summary>
    public void ApplyCrop()
    {
        Rect image = ImageRect;
        // The draft is clipped to the image first. Under 4 points on either side cancels the crop,
        // which is under 8 pixels at Scale 2.
        Rect crop = _cropDraft is { } draft ? Rect.Intersect(draft, image) : Rect.Empty;
        if (crop.IsEmpty || crop.Width < 4 * Scale || crop.Height < 4 * Scale)
        {
            CancelCrop();
            return;
        }
        // Snapping to whole pixels can round past the image edge, so the result is clipped again.
        Rect rounded = Rect.Intersect(Geo.Integral(crop), image);
        // A crop covering the whole image is stored as no crop.
        Mutate(state => state with { Crop = rounded == image ? null : rounded });
        // Runs after the mutation. The Tool setter clears the draft and returns to the tool used
        // before cropping.
        Tool = _previousTool;
    }

    public void CancelCrop()
    {
        Tool = _previousTool;
    }

    /// <summary>Reads the text lines in the layer image.</summary>
    public Task<IReadOnlyList<OcrLine>> ReadLinesAsync() => SmartTools.ReadLinesAsync(LayerImage(), Scale);

    /// <summary>Redacts the given matches with annotations in the given style.</summary>
    public void Redact(IReadOnlyList<RedactionMatch> matches, RedactionStyle style)
    {
        IReadOnlyList<Annotation> added = SmartRedact.Annotations(matches, style, State.Annotations, Scale);
        if (added.Count == 0) return;
        Mutate(state => state with { Annotations = state.Annotations.AddRange(added) });
        _selectedId = null;
        Notify();
    }

    /// <summary>Covers readable text lines with bars. Returns how many bars were added — zero when
    /// the picture had no words.</summary>
    public int Simplify(IReadOnlyList<OcrLine> lines)
    {
        IReadOnlyList<Annotation> bars = SimplifyBars.Annotations(lines, LayerPixels(), Scale, ImageRect);
        // No bars means no mutation, so no empty undo step is recorded.
        if (bars.Count == 0) return 0;
        Mutate(state => state with { Annotations = state.Annotations.AddRange(bars) });
        _selectedId = null;
        Notify();
        return bars.Count;
    }

    /// <summary>The toolbar's command: reads the lines, then simplifies them.</summary>
    public async Task<int> SimplifyAsync()
    {
        IsSimplifying = true;
        // The flag is reset even when reading the lines throws.
        try { return Simplify(await ReadLinesAsync()); }
        finally { IsSimplifying = false; }
    }

    public void UpdateBackground(Func<BackgroundSettings, BackgroundSettings> body)
    {
        Mutate(state => state with { Background = body(state.Background) });
    }

    public void SetBackgroundEnabled(bool enabled)
    {
        // Points on a 1x screen; otherwise a hi-DPI capture lands a whole screen of air around the picture.
        Size cropped = State.Crop?.Size ?? ImageSize;
        Size points = new Size(cropped.Width / Scale, cropped.Height / Scale);
        UpdateBackground(background => background with
        {
            Padding = enabled && !background.IsEnabled ? BackgroundSettings.SuggestedPadding(points) : background.Padding,
            IsEnabled = enabled
        });
    }

    public void SetMagnification(double value)
    {
        Magnification = value;
        UpdateSelected(a => a.Shape is MagnifyShape ? a with { Magnification = value } : a);
        Notify();
    }

    public void SetLoupeShape(LoupeShape value)
    {
        LoupeShape = value;
        UpdateSelected(a => a.Shape is MagnifyShape ? a with { LoupeShape = value } : a);
        Notify();
    }

    public void SetStamp(StampEntry entry)
    {
        Stamp = entry;
        // The stamp keeps its height and top-left corner. Only its width follows the new entry.
        UpdateSelected(a => a.Shape is StampShape shape ? a with { Shape = StampShapeFor(entry, shape.Rect.Height, shape.Rect.TopLeft) } : a);
        Notify();
    }

    public void SetStampText(string text)
    {
        if (!Stamp.IsKeyCap) return;
        Stamp = new StampEntry("keycap", text);
        // Only keycap stamps take text. Other selected stamps are left as they are.
        UpdateSelected(a => a.Shape is StampShape { Symbol: "keycap" } shape
            ? a with { Shape = StampShapeFor(Stamp, shape.Rect.Height, shape.Rect.TopLeft) }
            : a);
        Notify();
    }

    /// <summary>A stamp spanning <paramref name="height"/> with <paramref name="origin"/> as its corner.</summary>
    public static StampShape StampShapeFor(StampEntry entry, double height, Point origin)
    {
        // Non-keycap stamps are square. A keycap's width comes from its text.
        double width = entry.IsKeyCap ? Stamps.KeyCapWidth(entry.Text ?? "", height) : height;
        return new StampShape(new Rect(origin, new Size(width, height)), entry.Symbol, entry.Text);
    }

    /// <summary>Gives a callout, magnifier or stamp that was placed without being dragged to a size
    /// its default size at <paramref name="origin"/>. Returns null for any other shape.</summary>
    public static Annotation? FinishPlacing(Annotation annotation, Point origin)
    {
        double scale = annotation.Scale;
        if (annotation.Shape is CalloutShape bubble)
        {
            Rect bubbleRect = bubble.Rect;
            // Under 8 points on either side means the callout wasn't dragged, so it gets the
            // default size at the origin.
            if (bubbleRect.Width < 8 * scale || bubbleRect.Height < 8 * scale)
                bubbleRect = new Rect(origin, Annotation.DefaultCalloutSize(annotation.FontSize));
            Annotation sized = annotation with { Shape = bubble with { Rect = bubbleRect } };
            return sized with
            {
                // The bubble's own size decides the tail's start point, so it goes on after the resize.
                Shape = bubble with
                {
                    Rect = bubbleRect,
                    Tail = Annotation.DefaultCalloutTail(sized.CalloutBubble, annotation.FontSize, scale)
                }
            };
        }
        if (annotation.Shape is MagnifyShape magnifier)
        {
            Rect source = magnifier.Source;   // centered on origin when the drag left none
            // A source under 6 points wide becomes a 60-point square centered on the origin. At
            // Scale 2 with origin (100,100) that is (40,40,120,120).
            if (source.Width < 6 * scale)
                source = new Rect(origin.X - 30 * scale, origin.Y - 30 * scale, 60 * scale, 60 * scale);
            return annotation with { Shape = new MagnifyShape(source, Geo.Center(source)) };
        }
        if (annotation.Shape is StampShape stamp)
        {
            if (stamp.Rect.Height >= 8 * scale) return annotation;   // dragged to a size already
            double height = Stamps.DefaultSide(annotation.Size, scale);
            StampEntry entry = new(stamp.Symbol, stamp.Text);
            double width = entry.IsKeyCap ? Stamps.KeyCapWidth(stamp.Text ?? "", height) : height;
            return annotation with
            {
                Shape = StampShapeFor(entry, height, new Point(origin.X - width / 2, origin.Y - height / 2))
            };
        }
        return null;
    }

    /// <summary>
    /// Points converted to pixels. Size 5 gives 26 points, which is 52 pixels at Scale 2.
    /// </summary>
    public double EraserWidth => EraserWidthFor(Size) * Scale;

    /// <summary>Width (on-screen points) of an erase stroke for a given size.</summary>
    public static double EraserWidthFor(double size) => size * 4 + 6;

    /// <summary>Starts an erase stroke — one undoable edit per press.</summary>
    public void BeginErasing(Point point)
    {
        // The bracket is left open, so every ContinueErasing joins one undo step. It closes at the
        // next EndChange.
        BeginChange();
        Mutate(state => state with
        {
            ImageEdits = state.ImageEdits.Add(new EraseEdit(
                ImmutableArray.Create(point), EraserWidth))
        });
    }

    public void ContinueErasing(Point point)
    {
        // A point is added only while the last image edit is an erase stroke. Otherwise the point
        // is ignored.
        if (State.ImageEdits.LastOrDefault() is not EraseEdit stroke) return;
        Mutate(state => state with
        {
            ImageEdits = state.ImageEdits.SetItem(
                state.ImageEdits.Count - 1, stroke with { Points = stroke.Points.Add(point) })
        });
    }

    // MARK: - Selection and Cut-Out

    /// <summary>Selects image pixels — clipped to the image and snapped to whole pixels; too small discards it.</summary>
    public void SelectPixels(Rect? rect)
    {
        if (rect is not { } value) { PixelSelection = null; return; }
        // The rect is snapped, then clipped to the image. Under 2 points on either side clears the
        // selection.
        Rect inImage = Rect.Intersect(Geo.Integral(value), ImageRect);
        PixelSelection = !inImage.IsEmpty && inImage.Width >= 2 * Scale && inImage.Height >= 2 * Scale ? inImage : null;
    }

    /// <summary>
    /// Moves the selected pixels by a whole-pixel <paramref name="delta"/>. First move cuts them: records one edit (clear the
    /// rect to the surrounding border color, then paint the rect back shifted — later edits cover earlier ones, so the frame is
    /// filled around the old spot and the content shows at the new one) and remembers its index; later moves just adjust that
    /// edit's offset — many small drags ride one undo step and stay movable.
    /// </summary>
    public void MoveSelection(Vector delta)
    {
        // A zero move would write an edit that changes nothing, so it is skipped.
        if (PixelSelection is not { } source || delta.Length == 0) return;
        // Stops the PixelSelection setter from forgetting the floating move when the selection is
        // moved below.
        _isMovingSelection = true;   // a selection that moves is the same selection
        try
        {
            // The remembered edit is reused only if its index still exists and it is still a move
            // edit. Otherwise a new cut is made.
            ImageEdit? moved = _floatingMove is { } index && index < State.ImageEdits.Count
                ? State.ImageEdits[index] switch
                {
                    MoveEdit edit => edit with { Offset = edit.Offset + delta },
                    SmartMoveEdit edit => edit with { Offset = edit.Offset + delta },
                    _ => null
                }
                : null;
            if (moved != null)
                Mutate(state => state with { ImageEdits = state.ImageEdits.SetItem(_floatingMove!.Value, moved) });
            else
            {
                PixelBuffer current = CurrentPixels();
                ImageEdit edit = SelectionFill == SelectionFill.Border
                    ? new MoveEdit(source, delta, ImageEdits.SurroundingColor(source, current.Pixels, current.Width, current.Height, Scale))
                    : new SmartMoveEdit(source, delta, SmartFilled(source, current).Pixels);
                Mutate(state => state with { ImageEdits = state.ImageEdits.Add(edit) });
                // The new edit is the last one, so its index is remembered for the next drag.
                _floatingMove = State.ImageEdits.Count - 1;
            }
            PixelSelection = Geo.Translated(source, delta);
        }
        finally { _isMovingSelection = false; }
    }

    /// <summary>
    /// Computes a smart fill for the selection, showing the wait cursor while a large one is filled.
    /// </summary>
    private static SmartFillEdit SmartFilled(Rect selection, PixelBuffer current)
    {
        // Large means at least 40000 pixels of area, for example a 200×200 selection.
        bool busy = selection.Width * selection.Height >= 200 * 200;
        Cursor? previous = Mouse.OverrideCursor;
        if (busy) Mouse.OverrideCursor = Cursors.Wait;
        try { return ImageEdits.SmartFilled(selection, current); }
        finally { if (busy) Mouse.OverrideCursor = previous; }
    }

    /// <summary>How the selection hole is left — border is emptier, the other guesses from what's around.</summary>
    public SelectionFill SelectionFill
    {
        get => _selectionFill;
        set
        {
            if (_selectionFill != value) { _selectionFill = value; Notify(); }
        }
    }

    /// <summary>Fills the selected pixels with the surrounding border color or a smart fill.</summary>
    public void DeleteSelectedPixels()
    {
        if (PixelSelection is not { } value) return;
        PixelBuffer current = CurrentPixels();
        ImageEdit edit = SelectionFill == SelectionFill.Border
            ? new ClearEdit(value, ImageEdits.SurroundingColor(value, current.Pixels, current.Width, current.Height, Scale))
            : SmartFilled(value, current);
        Mutate(state => state with { ImageEdits = state.ImageEdits.Add(edit) });
        // After a fill, the next move of this selection cuts again instead of shifting an earlier
        // edit.
        _floatingMove = null;
    }

    /// <summary>The selected region with this document's tools already applied — the copy panel's picture of it.</summary>
    public BitmapSource? SelectedPixels() =>
        PixelSelection is { } rect ? Renderer.RenderImageLayer(State, Sources, rect) : null;

    private PixelBuffer CurrentPixels()
    {
        BitmapSource image = CurrentImage();
        return new PixelBuffer(ImageEdits.Pixels(image), image.PixelWidth, image.PixelHeight);
    }

    public BitmapSource CurrentImage()
    {
        Sources.Use(State.ImageEdits);
        return Sources.Current;
    }

    /// <summary>The image with its edits and placed pictures applied — what reading and simplifying work on.</summary>
    public BitmapSource LayerImage()
    {
        Sources.Use(State.ImageEdits);
        Sources.UsePictures(State.Annotations);
        return Sources.Layer;
    }

    private PixelBuffer LayerPixels()
    {
        BitmapSource image = LayerImage();
        return new PixelBuffer(ImageEdits.Pixels(image), image.PixelWidth, image.PixelHeight);
    }

    // MARK: - Cutting a Section Out

    /// <summary>Cuts a draft out of the image — one undoable step that also carries
    /// the seam mark and the annotations and crop along. Ignored if the kept parts
    /// would be left too small.</summary>
    public void CutOut(CutDraft draft, CutSeam seam)
    {
        Size imageSize = ImageSize;
        // A horizontal cut removes rows, so it is measured against the height. A vertical cut is
        // measured against the width.
        double imageExtent = draft.Axis == CutAxis.Horizontal ? imageSize.Height : imageSize.Width;
        double start = Geo.Round(draft.Start), length = Geo.Round(draft.Length);
        // Both kept and removed parts must be at least 2 points. At Scale 2, cutting 97 rows from
        // a 100-row image leaves 3 and is ignored.
        if (length < 2 * Scale || start < 0 || start + length > imageExtent
            || imageExtent - length < 2 * Scale) return;

        Mutate(state => state with
        {
            ImageEdits = state.ImageEdits.Add(new CutEdit(draft.Axis, start, length, seam)),
            Annotations = ImmutableList.Create(state.Annotations
                .Select(a => BelsaRel.Editor.CutOut.Shifted(a, draft.Axis, start, length)).OfType<Annotation>().ToArray()),
            Crop = BelsaRel.Editor.CutOut.ShiftedCrop(state.Crop, draft.Axis, start, length, Scale)
        });
        // The cut may have removed the selected annotation.
        if (_selectedId is { } id && IndexOf(id) < 0) _selectedId = null;
        PixelSelection = null;   // coordinates belong to the image before the cut
        Notify();
    }

    // MARK: - Edge Effects

    public void UpdateEdges(Func<EdgeEffects, EdgeEffects> body)
    {
        Mutate(state => state with { Edges = body(state.Edges) });
    }

    /// <summary>Whether the editor shows the picture as its perspective will export: panel open, perspective chosen, and not cropping.</summary>
    public bool ShowsPerspectivePreview =>
        _showsBackgroundPanel && State.Edges.Perspective != null && _tool is not Tool.Crop;

    // MARK: - Rotating and Flipping

    /// <summary>Turns or mirrors the whole image as one undoable step. Drops any canvas-size
    /// preview first.</summary>
    public void Orient(ImageOrientation step)
    {
        // Turning is ignored while cropping and for a step that changes nothing.
        if (step.IsIdentity || _tool == Tool.Crop) return;
        // The preview is dropped and the open bracket closed, so the turn is an undo step of its
        // own.
        CancelCanvasSize();
        EndChange();
        // The size is taken before the turn. Both the state and the selection are remapped against
        // the old size.
        Size size = ImageSize;
        Rect? selection = PixelSelection;   // the selection is re-aimed here
        Mutate(state => CanvasEdits.Oriented(state, step, size));
        PixelSelection = selection is { } r ? CanvasEdits.Oriented(r, step, size) : null;
        _cutDraft = null;
        Notify();
    }

    public void RotateLeft() => Orient(ImageOrientation.RotateLeft);
    public void RotateRight() => Orient(ImageOrientation.RotateRight);
    public void FlipHorizontal() => Orient(ImageOrientation.FlipHorizontal);
    public void FlipVertical() => Orient(ImageOrientation.FlipVertical);

    // MARK: - Canvas Size

    public bool IsPreviewingCanvas => _canvasPreviewBase != null;

    /// <summary>Shows the picture at a different canvas size — live, every annotation keeping its
    /// place, confirmed with <see cref="ApplyCanvasSize"/> or dropped with <see cref="CancelCanvasSize"/>.
    /// Successive calls re-preview from the same base.</summary>
    public void PreviewCanvasSize(CanvasInsets insets, Color? fill)
    {
        if (_tool == Tool.Crop) return;
        // Only the first preview call saves the base and closes the open bracket.
        if (_canvasPreviewBase == null)
        {
            EndChange();
            _canvasPreviewBase = State;
            PixelSelection = null;   // coordinates belong to the image as it was
            _selectedId = null;
        }
        // Every call builds from the base, so insets are absolute and never add up across calls.
        Size size = ImageSizeOf(_canvasPreviewBase);
        // Set directly, with no undo entry. ApplyCanvasSize records the base as one step.
        State = CanvasEdits.WithCanvas(_canvasPreviewBase, size, insets, fill, Scale);
        Notify();
    }

    public void ApplyCanvasSize()
    {
        if (_canvasPreviewBase is not { } before) return;
        _canvasPreviewBase = null;
        // Same rule as EndChange: a change is recorded only if the state differs, capped at the
        // limit, and redo is cleared.
        if (!before.Equals(State))
        {
            _undo.Add(before);
            if (_undo.Count > UndoLimit) _undo.RemoveAt(0);
            _redo.Clear();
        }
        Notify();
    }

    public void CancelCanvasSize()
    {
        if (_canvasPreviewBase is not { } before) return;
        _canvasPreviewBase = null;
        // Returns to the base with no undo entry.
        State = before;
        Notify();
    }

    /// <summary>Changes the image's canvas size in one step — <see cref="PreviewCanvasSize"/> + apply.</summary>
    public void ResizeCanvas(CanvasInsets insets, Color? fill)
    {
        PreviewCanvasSize(insets, fill);
        ApplyCanvasSize();
    }

    private Size ImageSizeOf(EditorState state)
    {
        var (width, height) = Sources.SizeFor(state.ImageEdits);
        return new Size(width, height);
    }

    // MARK: - Pictures

    /// <summary>Places an image on the canvas as one undoable step and selects it.
    /// Returns the new annotation's ID.</summary>
    public Guid AddPicture(byte[] data, BitmapSource image, double pictureScale,
        ImageOrientation orientation = default)
    {
        // The preview is dropped, the bracket closed and cropping left, so placing a picture is
        // its own undo step.
        CancelCanvasSize();
        EndChange();
        if (_tool == Tool.Crop) CancelCrop();
        string key = Sources.Pictures.Add(data, image);
        var (width, height) = orientation.Size(image.PixelWidth, image.PixelHeight);
        var (pictureWidth, pictureHeight) = PictureLayout.Size(width, height, pictureScale, Scale);
        Annotation picture = new(new PictureShape(Rect.Empty, key, orientation), Color, Size, Shadow,
            TextStyle.Plain, Scale);
        // The stage size before the picture is added is what WithPicture lays out against.
        Size size = ImageSize;
        PixelSelection = null;   // coordinates belong to the stage as it was
        Mutate(state => CanvasEdits.WithPicture(state, size, picture, pictureWidth, pictureHeight, Scale));
        Select(picture.Id);
        return picture.Id;
    }

    /// <summary>The data of the pictures still placed, by key.</summary>
    public IReadOnlyDictionary<string, byte[]> UsedPictures() => Sources.Pictures.Used(State.Annotations);

    /// <summary>Draws a frame around the selected picture.</summary>
    public void SetPictureBorder(bool border) => UpdateSelected(a => a.Shape is PictureShape p
        ? a with { Shape = p with { Border = border } }
        : a);

    /// <summary>The image with all annotations and background baked in.</summary>
    public BitmapSource RenderedImage() => Renderer.RenderImage(State, Sources, true);
}
