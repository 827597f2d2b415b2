/*
 * Plays a capture animation on a WPF element. At each time `t`, `CaptureMotion.Frame` returns a
 * list of sprites, and each sprite is drawn into its own fixed `DrawingVisual`, which sits inside
 * a `ContainerVisual` used for clipping. `_drawn` records the last sprite shown in each slot, so
 * `Show` skips slots that have not changed. Picture slots redraw their image only when the crop or
 * part changes; between frames only their transform, clip and opacity move. `HologramBitmap.Make`
 * builds the hologram image, either on a worker thread from the constructor or on demand in
 * `ShowPicture`.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using BelsaRel.Core;

namespace BelsaRel.QuickAccess;

/// Draws the frames of a capture animation as a set of visuals, one per sprite, redrawing only the sprites that changed since the last frame.
internal sealed class MotionStage : FrameworkElement
{
	static readonly Color CardBackground = Color.FromRgb(0x21, 0x21, 0x21);

	static readonly Color CardBorder = Color.FromArgb(0x48, 0x80, 0x80, 0x80);

	static readonly Color BackBorder = Color.FromRgb(0xDC, 0xE1, 0xEB);

	static readonly Color IrisColor = Color.FromRgb(0x0A, 0x0A, 0x0E);

	static readonly Color RingColor = Color.FromRgb(0x5A, 0x96, 0xFF);

	static readonly Color BeamColor = Color.FromRgb(0x3C, 0xDC, 0xFF);

	static readonly Color ScanColor = Color.FromRgb(0x78, 0xF0, 0xFF);

	readonly VisualCollection _children;

	readonly ContainerVisual[] _clips;

	readonly DrawingVisual[] _slots;

	/// <summary>
	/// Last sprite shown in each slot. The constructor seeds it with Opacity -1 to mark the slot as
	/// never drawn.
	/// </summary>
	readonly MotionSprite[] _drawn;

	/// <summary>
	/// Created on first use in `ShowPicture` and then reused, so each frame sets only its matrix.
	/// </summary>
	readonly MatrixTransform[] _transforms;

	readonly BitmapSource _picture;

	/// <summary>
	/// Set from the constructor argument, by the background task, or lazily in `ShowPicture`.
	/// </summary>
	BitmapSource? _hologram;

	readonly MotionInput _input;

	public CaptureAnimation Animation { get; }

	public bool Reduced { get; }

	/// <summary>
	/// Computed on each read from the animation and the reduced flag.
	/// </summary>
	public double Duration => CaptureMotion.Duration(Animation, Reduced);

	/// <summary>
	/// Counts calls to `Show`.
	/// </summary>
	public int Frames { get; private set; }

	public MotionStage(BitmapSource picture, CaptureAnimation animation, MotionInput input, bool reduced, BitmapSource? hologram = null)
	{
		_picture = picture;
		_hologram = hologram;

		_input = input;

		Animation = animation;

		Reduced = reduced;

		_children = new VisualCollection(this);

		// The background build runs only when the picture is frozen, because only frozen
		// freezables can be read from another thread.
		if (hologram is null && animation == CaptureAnimation.Hologram && !reduced && picture.IsFrozen)
		{
			Task.Run(() => HologramBitmap.Make(picture)).ContinueWith(made =>
			{
				if (made.IsCompletedSuccessfully)
				{
					Dispatcher.BeginInvoke(() =>
					{
						// Keeps a bitmap that was already set. A failed build is dropped, and the
						// hologram sprites then stay hidden.
						if (_hologram is null)
						{
							_hologram = made.Result;
						}
					});
				}
			}, TaskScheduler.Default);
		}

		IsHitTestVisible = false;

		RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

		// The frame at t = 0 fixes the slot count for the lifetime of the element. Later frames
		// are matched to slots by index, up to the shorter length.
		var sprites = CaptureMotion.Frame(animation, input, 0, reduced);

		_clips = new ContainerVisual[sprites.Length];

		_slots = new DrawingVisual[sprites.Length];

		_drawn = new MotionSprite[sprites.Length];

		_transforms = new MatrixTransform[sprites.Length];

		for (var i = 0; i < sprites.Length; i++)
		{
			var slot = new DrawingVisual();

			RenderOptions.SetBitmapScalingMode(slot, BitmapScalingMode.HighQuality);

			var clip = new ContainerVisual();

			clip.Children.Add(slot);

			_slots[i] = slot;

			_clips[i] = clip;

			_children.Add(clip);

			// Opacity -1 makes the first `Show` treat each slot as changed and makes `ShowPicture`
			// draw its image.
			_drawn[i] = sprites[i] with { Opacity = -1 };
		}

		Show(0);
	}

	/// <summary>
	/// Returns 0 while `_children` is still unset during construction.
	/// </summary>
	protected override int VisualChildrenCount => _children?.Count ?? 0;

	protected override Visual GetVisualChild(int index) => _children[index];

	public void Show(double t)
	{
		var sprites = CaptureMotion.Frame(Animation, _input, t, Reduced);

		for (var i = 0; i < Math.Min(sprites.Length, _slots.Length); i++)
		{
			var sprite = sprites[i];

			var before = _drawn[i];

			// Sprites are compared with ==, so an unchanged sprite costs no work.
			if (sprite == before)
			{
				continue;
			}

			if (sprite.Clip != before.Clip)
			{
				_clips[i].Clip = sprite.Clip is { } clip ? Frozen(new RectangleGeometry(Rect(clip))) : null;
			}

			_drawn[i] = sprite;

			if (sprite.Part is MotionPart.Picture or MotionPart.Hologram)
			{
				ShowPicture(i, sprite, before);
			}
			else
			{
				Draw(_slots[i], sprite);
			}
		}

		Frames++;
	}

	/// <summary>
	/// Turns a picture or hologram sprite into a transform on a drawing that is already built. The
	/// image is drawn once at its own size, cropped, and the matrix maps that size onto the sprite
	/// box.
	/// </summary>
	void ShowPicture(int index, MotionSprite sprite, MotionSprite before)
	{
		var slot = _slots[index];

		// A hologram missing from a frozen picture means the background build is still running,
		// and the sprite is hidden until it finishes.
		var source = sprite.Part == MotionPart.Hologram
			? _hologram ?? (!_picture.IsFrozen ? _hologram = HologramBitmap.Make(_picture) : null)
			: _picture;

		if (source is null)
		{
			slot.Opacity = 0;

			// Resets the slot to "never drawn" so the image is drawn once the bitmap exists.
			_drawn[index] = sprite with { Opacity = -1 };

			return;
		}

		var sourceWidth = source.Width;

		var sourceHeight = source.Height;

		// A crop with zero or negative size means the whole picture. Crop values are fractions of
		// the source size.
		var cropRect = sprite.Crop is { Width: > 0, Height: > 0 } crop ? crop : new MotionRect(0, 0, 1, 1);

		// The .001 floor keeps the scale divisions below finite.
		var width = Math.Max(.001, cropRect.Width * sourceWidth);

		var height = Math.Max(.001, cropRect.Height * sourceHeight);

		// Drawing content is rebuilt only on the first draw or when the crop or part changes.
		if (before.Opacity < 0 || sprite.Crop != before.Crop || sprite.Part != before.Part)
		{
			using var dc = slot.RenderOpen();

			if (cropRect == new MotionRect(0, 0, 1, 1))
			{
				dc.DrawImage(source, new Rect(0, 0, width, height));
			}
			else
			{
				var brush = new ImageBrush(source)
				{
					Viewbox = new Rect(cropRect.X, cropRect.Y, cropRect.Width, cropRect.Height),

					ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,

					Stretch = Stretch.Fill,
				};

				RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.HighQuality);

				brush.Freeze();

				dc.DrawRectangle(brush, null, new Rect(0, 0, width, height));
			}
		}

		if (sprite.Opacity <= 0 || sprite.Box.Width <= 0 || sprite.Box.Height <= 0)
		{
			slot.Opacity = 0;

			return;
		}

		var box = sprite.Box;

		// For example, with an 800×600 source, no crop and a 200×150 box at (10,20), both scales
		// are .25 and the translation is (10,20).
		var scaleX = box.Width / width;

		var scaleY = box.Height / height;

		var matrix = Matrix.Identity;

		matrix.Scale(scaleX, scaleY);

		if (sprite.Angle != 0)
		{
			// Matrix operations append. After scaling, the image is centred on the origin,
			// rotated, and moved to the box centre.
			matrix.Translate(-box.Width / 2, -box.Height / 2);

			matrix.Rotate(sprite.Angle);

			matrix.Translate(box.CenterX, box.CenterY);
		}
		else
		{
			matrix.Translate(box.Left, box.Top);
		}

		var transform = _transforms[index] ??= new MatrixTransform();

		transform.Matrix = matrix;

		slot.Transform = transform;

		// The clip is in unscaled image units, so the radius is divided by the scale. A radius of
		// 8 at scale .25 becomes 32 here and shows as 8.
		slot.Clip = sprite.Radius > 0 ? Frozen(new RectangleGeometry(new Rect(0, 0, width, height), sprite.Radius / scaleX, sprite.Radius / scaleY)) : null;

		slot.Opacity = Math.Clamp(sprite.Opacity, 0, 1);
	}

	/// <summary>
	/// `RenderOpen` clears the old content, so a sprite with zero opacity leaves the slot empty.
	/// </summary>
	static void Draw(DrawingVisual slot, MotionSprite sprite)
	{
		using var dc = slot.RenderOpen();

		var opacity = Math.Clamp(sprite.Opacity, 0, 1);

		if (opacity <= 0)
		{
			return;
		}

		var box = sprite.Box;

		var rotated = sprite.Angle != 0;

		if (rotated)
		{
			// Rotates about the box centre, and the matching `Pop` below undoes it.
			dc.PushTransform(new RotateTransform(sprite.Angle, box.CenterX, box.CenterY));
		}

		switch (sprite.Part)
		{
			case MotionPart.Halo:
				SoftShadow(dc, box, sprite.Radius, sprite.Blur, opacity);
				break;
			case MotionPart.Card:
				var card = Rect(box.Inflate(1.0));
				// Insetting by half the 1-wide pen keeps the stroke inside the rectangle, and the
				// radius shrinks to match.
				dc.DrawRoundedRectangle(Brush(CardBackground, opacity), PenOf(CardBorder, opacity, 1), Inset(card, .5), sprite.Radius - .5, sprite.Radius - .5);
				break;
			case MotionPart.ContentBackground:
				dc.DrawRoundedRectangle(Brush(Colors.White, opacity), null, Rect(box), sprite.Radius, sprite.Radius);
				break;
			case MotionPart.Back:
				dc.DrawRoundedRectangle(Brush(Colors.White, opacity), PenOf(BackBorder, opacity, 1), Inset(Rect(box), .5), sprite.Radius, sprite.Radius);
				break;
			case MotionPart.MaskFill:
				dc.DrawRectangle(Brush(Colors.White, opacity), null, Rect(box));
				break;
			case MotionPart.CornerMask:
				var target = new EllipseGeometry(new Point(box.CenterX, box.CenterY), sprite.Hole, sprite.Hole);
				dc.DrawGeometry(Brush(IrisColor, opacity), null, new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(Rect(box)), target));
				break;
			case MotionPart.Ring:
				var radius = Math.Max(0d, box.Width / 2 - 2);

				var center = new Point(box.CenterX, box.CenterY);

				// A wide faint stroke that grows with Blur sits under a 4-wide stroke at .85 of
				// the opacity.
				dc.DrawEllipse(null, PenOf(RingColor, opacity * .25, 4 + 2 * sprite.Blur * 1.2), center, radius, radius);

				dc.DrawEllipse(null, PenOf(RingColor, opacity * .85, 4), center, radius, radius);
				break;
			case MotionPart.Beam:
			case MotionPart.Scan:
				Glow(dc, new Point(box.Left, box.Top), new Point(box.Right, box.Bottom), sprite.Part == MotionPart.Beam ? BeamColor : ScanColor, opacity, sprite.Radius, sprite.Blur);
				break;
		}

		if (rotated)
		{
			dc.Pop();
		}
	}

	/// <summary>
	/// Stacks one rounded rectangle per entry in `normals`, each grown or shrunk by normal × sigma.
	/// The entries are symmetric about zero, so half the layers shrink the box and half grow it.
	/// Overlap makes the middle darkest and lets the edges fade.
	/// </summary>
	static void SoftShadow(DrawingContext dc, MotionRect box, double radius, double sigma, double alpha)
	{
		ReadOnlySpan<Double> normals = [-1.6449, -1.0364, -0.6745, -0.3853, -0.1257, 0.1257, 0.3853, 0.6745, 1.0364, 1.6449];

		// Each layer's alpha is set so that all layers stacked reach `alpha`. For alpha .5 with
		// ten layers, layer = 1 − .5^0.1 ≈ .067. The .99 clamp keeps each layer below fully
		// opaque.
		var layer = 1 - Math.Pow(1 - Math.Clamp(alpha, 0, .99), 1d / normals.Length);

		var brush = Brush(Colors.Black, layer);

		foreach (var normal in normals)
		{
			var inset = normal * sigma;

			var ring = box.Inflate(inset);

			// Shrunk layers that collapse are skipped, so a small box never reaches the full
			// alpha.
			if (ring.Width <= 0 || ring.Height <= 0)
			{
				continue;
			}

			var r = Math.Max(0, radius + inset);

			dc.DrawRoundedRectangle(brush, null, Rect(ring), r, r);
		}
	}

	static void Glow(DrawingContext dc, Point from, Point to, Color color, double alpha, double width, double sigma)
	{
		if (from == to)
		{
			return;
		}

		ReadOnlySpan<Double> weights = [.6, 1.2, 2.0];

		foreach (var weight in weights)
		{
			// Three halo strokes at 10% alpha sit under the core line. For width 2 and sigma 5
			// they are 8, 14 and 22 wide.
			dc.DrawLine(PenOf(color, alpha * .10, width + 2 * sigma * weight), from, to);
		}

		dc.DrawLine(PenOf(color, alpha, width), from, to);
	}

	static Rect Rect(MotionRect r) => new(r.X, r.Y, Math.Max(0, r.Width), Math.Max(0, r.Height));

	/// <summary>
	/// Returns the rectangle unchanged when it is too small to inset.
	/// </summary>
	static Rect Inset(Rect r, double by) => r.Width > 2 * by && r.Height > 2 * by ? new Rect(r.X + by, r.Y + by, r.Width - 2 * by, r.Height - 2 * by) : r;

	/// <summary>
	/// Scales the colour's own alpha. For example, CardBorder alpha 72 at opacity .5 gives 36.
	/// </summary>
	static SolidColorBrush Brush(Color color, double opacity) => Frozen(new SolidColorBrush(Color.FromArgb((byte)Math.Round(color.A * Math.Clamp(opacity, 0, 1)), color.R, color.G, color.B)));

	static Pen PenOf(Color color, double opacity, double thickness) => Frozen(new Pen(Brush(color, opacity), thickness)
	{
		StartLineCap = PenLineCap.Flat,

		EndLineCap = PenLineCap.Flat,
	});

	/// <summary>
	/// Freezing makes the object immutable. It also lets the hologram bitmap cross from the worker
	/// thread.
	/// </summary>
	static T Frozen<T>(T freezable) where T : Freezable
	{
		freezable.Freeze();

		return freezable;
	}
}

/// Renders a tinted, semi-transparent luminance copy of a picture, drawn on every third row only.
internal static class HologramBitmap
{
	public static BitmapSource Make(BitmapSource picture)
	{
		// The three accepted 32-bit formats share a byte layout. Every other format is converted
		// to Bgra32 first.
		var source = picture.Format == PixelFormats.Bgra32 || picture.Format == PixelFormats.Bgr32 || picture.Format == PixelFormats.Pbgra32
			? picture
			: new FormatConvertedBitmap(picture, PixelFormats.Bgra32, null, 0);

		var premultiplied = source.Format == PixelFormats.Pbgra32;

		var width = source.PixelWidth;

		var height = source.PixelHeight;

		var result = new WriteableBitmap(width, height, picture.DpiX, picture.DpiY, PixelFormats.Pbgra32, null);

		// Maps each luma value to a finished pixel. 0xD2 is 210, so scaling each channel by
		// 210/255 premultiplies it for Pbgra32. For 255 this gives red 49, green 181 and blue 210.
		var luma = new int[256];

		for (var i = 0; i < 256; i++)
		{
			var red = i * 60 / 255;

			var green = i * 220 / 255;

			var blue = i;

			luma[i] = unchecked((int)0xD2000000u) | (red * 210 / 255) << 16 | (green * 210 / 255) << 8 | (blue * 210 / 255);
		}

		var row = new uint[width];

		var output = new int[width];

		result.Lock();

		try
		{
			// Only rows 0, 3, 6 and so on are written.
			for (var y = 0; y < height; y += 3)
			{
				source.CopyPixels(new Int32Rect(0, y, width, 1), row, width * 4, 0);

				for (var x = 0; x < width; x++)
				{
					var pixel = row[x];

					var b = (int)(pixel & 0xFF);

					var g = (int)((pixel >> 8) & 0xFF);

					var r = (int)((pixel >> 16) & 0xFF);

					if (premultiplied)
					{
						var a = (int)(pixel >> 24);

						// Un-premultiplies partly transparent pixels. For example, a = 128 and r =
						// 64 give 127.
						if (a > 0 && a < 255)
						{
							r = r * 255 / a;

							g = g * 255 / a;

							b = b * 255 / a;
						}
					}

					// Weighted sum divided by 1000, with +500 for rounding and a cap at 255 so the
					// value stays inside the table.
					var value = Math.Min(255, (r * 299 + g * 587 + b * 114 + 500) / 1000);

					output[x] = luma[value];
				}

				// Copies the row to its place in the back buffer, using the bitmap's stride, not
				// width × 4.
				Marshal.Copy(output, 0, result.BackBuffer + y * result.BackBufferStride, width);
			}

			result.AddDirtyRect(new Int32Rect(0, 0, width, height));
		}
		finally
		{
			result.Unlock();
		}

		result.Freeze();

		return result;
	}
}
