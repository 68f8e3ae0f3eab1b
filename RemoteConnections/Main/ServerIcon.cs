/*
 * Draws a square server icon directly in OnRender, in layers: two translucent shadow rectangles, a
 * gradient plate, a rim highlight, the kind's symbol with a soft shadow, and a status pip when a
 * state is set. Setting Kind or State redraws only when the value changes. While loaded, the icon
 * also redraws on every theme change. Symbol geometries are parsed once per kind and cached frozen
 * for all icons.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using RemoteConnections.Core;
using RemoteConnections.Foundation;

namespace RemoteConnections.Main;

/// <summary>
/// Server icon: a dark plate with a gradient glyph for the server kind, and a
/// status pip once a session is live.
/// </summary>
public sealed class ServerIcon : FrameworkElement
{
	private ServerKind _kind;
	private SessionState? _state;

	public ServerIcon(ServerKind kind, double size, SessionState? state = null)
	{
		_kind = kind;
		_state = state;
		Width = size;
		Height = size;
		SnapsToDevicePixels = true;
		// Subscribing on Loaded and unsubscribing on Unloaded keeps the static theme event from
		// referencing icons that left the tree.
		Loaded += (_, _) => AppTheme.Changed += InvalidateVisual;
		Unloaded += (_, _) => AppTheme.Changed -= InvalidateVisual;
	}

	public ServerKind Kind
	{
		get => _kind;
		set { if (_kind != value) { _kind = value; InvalidateVisual(); } }
	}

	public SessionState? State
	{
		get => _state;
		set { if (_state != value) { _state = value; InvalidateVisual(); } }
	}

	/// <summary>
	/// Filled lazily by Symbol, with one frozen geometry per kind shared by every icon.
	/// </summary>
	private static readonly Dictionary<ServerKind, Geometry> Symbols = [];

	internal static Geometry Symbol(ServerKind kind)
	{
		if (Symbols.TryGetValue(kind, out Geometry? cached)) { return cached; }
		Geometry geometry = Geometry.Parse(ServerKinds.Symbol(kind));
		// Freezing makes the cached geometry immutable, so all icons can reuse the same instance.
		geometry.Freeze();
		Symbols[kind] = geometry;
		return geometry;
	}

	protected override void OnRender(DrawingContext dc)
	{
		// The smaller side is used, so a non-square element still draws a square plate.
		double size = Math.Min(Width, Height);
		bool dark = AppTheme.IsDark;
		// The corner radius is 27% of the size; for example, size 22 gives a radius of 5.94.
		double radius = size * 0.27;
		Rect plate = new(0, 0, size, size);

		// Shadow, then the dark plate.
		Brush shadow = Frozen(Color.FromArgb((byte)(dark ? 60 : 18), 0, 0, 0));
		Brush depth = Frozen(Color.FromArgb((byte)(dark ? 40 : 12), 0, 0, 0));
		// The shadow offset is never below half a pixel; at size 22, size/50 is 0.44, so 0.5 is
		// used.
		double drop = Math.Max(0.5, size / 50);
		dc.DrawRoundedRectangle(depth, null, new Rect(-size / 60, drop * 0.5, size + size / 30, size + drop), radius * 1.05, radius * 1.05);
		dc.DrawRoundedRectangle(shadow, null, new Rect(0, drop, size, size), radius, radius);
		(Rgb a, Rgb b) = ServerKinds.Tile(dark);
		dc.DrawRoundedRectangle(Gradient(ToColor(a), ToColor(b)), null, plate, radius, radius);

		// Glossy top rim highlight.
		double rim = Math.Max(0.5, size / 60);
		Brush shine = Gradient(
			Color.FromArgb((byte)(dark ? 56 : 230), 255, 255, 255),
			Color.FromArgb((byte)(dark ? 77 : 20), 0, 0, 0));
		dc.DrawRoundedRectangle(null, new(shine, rim), Rect.Inflate(plate, -rim / 2, -rim / 2), radius - rim / 2, radius - rim / 2);

		// Kind glyph with a gradient and backdrop shadow.
		(Rgb top, Rgb bottom) = ServerKinds.Colors(_kind);
		double glyphSize = size * 0.58;
		TransformGroup scale = new();
		// The symbol path is drawn on a 24-unit grid; at size 22, glyphSize is 12.76, the scale is
		// about 0.53 and the offset is 4.62 on each axis, which centres it.
		scale.Children.Add(new ScaleTransform(glyphSize / 24, glyphSize / 24));
		scale.Children.Add(new TranslateTransform((size - glyphSize) / 2, (size - glyphSize) / 2));
		Geometry glyph = Symbol(_kind);
		// The first pass draws the glyph shifted down by size/60 in the bottom colour at alpha 70,
		// as a shadow; each push needs its pop.
		dc.PushTransform(new TranslateTransform(0, size / 60));
		dc.PushTransform(scale);
		dc.DrawGeometry(Frozen(Color.FromArgb(70, ToColor(bottom).R, ToColor(bottom).G, ToColor(bottom).B)), null, glyph);
		dc.Pop();
		dc.Pop();
		dc.PushTransform(scale);
		dc.DrawGeometry(Gradient(ToColor(top), ToColor(bottom)), null, glyph);
		dc.Pop();

		// Status pip.
		if (_state is { } state)
		{
			double pip = Math.Max(7, size * 0.3);
			// The centre lies size/10 beyond the corner; at size 22, pip is max(7, 6.6) = 7 and
			// the centre is 20.7, so the pip overhangs the right and bottom edges.
			Point center = new(size - pip / 2 + size / 10, size - pip / 2 + size / 10);
			// The halo uses the theme background brush when one is found, ringing the pip off from
			// the plate.
			Brush halo = Application.Current?.TryFindResource("SolidBackgroundFillColorBaseBrush") as Brush
				?? Frozen(dark ? Color.FromRgb(32, 32, 32) : Colors.White);
			dc.DrawEllipse(halo, null, center, pip / 2, pip / 2);
			// The inner radius, pip/2 minus 18% of pip, leaves a visible halo ring. Any state
			// other than Connected uses the connecting brush.
			dc.DrawEllipse(state == SessionState.Connected ? Ui.ConnectedBrush : Ui.ConnectingBrush,
				null, center, pip / 2 - pip * 0.18, pip / 2 - pip * 0.18);
		}
	}

	private static Color ToColor(Rgb rgb) => Color.FromRgb(rgb.R8, rgb.G8, rgb.B8);

	private static Brush Gradient(Color top, Color bottom)
	{
		LinearGradientBrush brush = new(top, bottom, new Point(0, 0), new Point(0, 1));
		brush.Freeze();
		return brush;
	}

	private static Brush Frozen(Color color) => Ui.Frozen(color);
}
