/*
 * Draws a charm hanging from a cord, driven by a Physics simulation, and layers charm effects on
 * top. Configure feeds the element's size and the current design into Physics. In preview mode a
 * CompositionTarget.Rendering ticker advances the physics and the effects each frame, and stops
 * once both are idle. OnRender draws the rope, either as beads or as a stack of pens, then the
 * charm art, then the effects. The charm art gets a shadow, a yawed solid, a sheen, a frame and
 * painted overlays. Catalog art, rendered emoji and cropped photos are cached, and every step
 * reads the design through Drawn, so a Showing override reaches all of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Text.Json;

namespace LuckyCharm;

/// Renders the charm and its thread. The charm simulates 2D in place; this
/// presents it with a cheap yaw about the thread axis.
public sealed class CharmVisual : FrameworkElement
{
    /// When set, overrides the model's charm — for the gallery and for the
    /// momentary swap preview (where Model.Charm hasn't changed yet).
    public string? Showing;

    /// The design being drawn, with `Showing` swapped in as the charm when set.
    Design Drawn => Showing != null ? model.Design with { Charm = Showing } : model.Design;

    /// Preview mode: hangs from the middle of the frame and runs its own ticker.
    public bool Preview;
    /// <summary>
    /// Shared with Fx, which is built from the same Physics and from ArtPoint so effects can follow
    /// points on the art.
    /// </summary>
    public readonly Physics Physics;

    readonly Model model;
    /// <summary>
    /// Id of the charm that last got a drop-in in preview, so reconfiguring the same charm does not
    /// replay the drop.
    /// </summary>
    string? dropped;
    /// <summary>
    /// previewTicking keeps Rendering from being subscribed twice; previewLast of zero marks the
    /// first frame after a start.
    /// </summary>
    bool previewTicking; TimeSpan previewLast;

    public readonly CharmEffects Fx;
    /// <summary>
    /// Key of the charm and effect kind last handed to Fx.SetCharm.
    /// </summary>
    string? fxFor;

    /// <summary>
    /// Set by Draw when no art could be loaded; the next successful Draw clears it and plays the
    /// drop-in.
    /// </summary>
    public bool WaitingForArt;

    public CharmVisual(Model model, Physics physics)
    {
        this.model = model;
        Physics = physics;
        // Clicks pass through the charm to whatever lies beneath.
        IsHitTestVisible = false;
        Fx = new(physics, ArtPoint);
        // The handlers are attached to the static Catalog.Arrived only while the element is
        // loaded, and unloading also stops the ticker, so neither event keeps calling into a
        // detached element.
        Loaded += delegate { Catalog.Arrived += InvalidateVisual; };
        Unloaded += delegate { Catalog.Arrived -= InvalidateVisual; StopPreview(); };
    }

    public Point Center => new(Physics.Center.X, Physics.Center.Y);
    /// <summary>
    /// First throws when no catalog entry has the drawn charm's id.
    /// </summary>
    public CharmDefinition Charm => model.Catalog.First(c => c.id == Drawn.Charm);
    /// <summary>
    /// Keyed by file path, or by "emoji|" plus the emoji text for rendered emoji.
    /// </summary>
    readonly Dictionary<string, BitmapSource> images = [];

    (double width, double height, string? charm) hungFor;
    (string key, BitmapSource image) crop;

    public void Configure()
    {
        // Called from OnRenderSizeChanged, so it runs again once real layout sizes arrive.
        if (ActualWidth < 10 || ActualHeight < 10) return;        // not laid out yet

        var design = Drawn; var charm = Charm;

        // Preview mode hangs the charm from the middle of the frame.
        var hung = (ActualWidth, ActualHeight, Preview ? charm.id : null);
        // Outside preview the charm slot is null, so only a size change takes the full Configure
        // path; every other call goes to Resize.
        if (hung != hungFor)
        {
            hungFor = hung;
            // Anchor x is half the width in preview, otherwise the model's fraction: width 400
            // with Anchor 0.25 puts the anchor at 100.
            Physics.Configure(ActualWidth, ActualHeight, ActualWidth * (Preview ? 0.5 : model.Anchor),
                Preview ? 0 : -2, design.Size, design.Length * 0.6,
                charm.loopY ?? 0.02, charm.massY ?? 0.5);
            // The drop-in plays only when system animations are on, and once per charm id.
            if (Preview && SystemParameters.ClientAreaAnimation && dropped != charm.id)
            {
                dropped = charm.id;
                Physics.DropIn();
            }
        }
        else
        {
            // Preserve motion when the user resizes the frame slider.
            Physics.Resize(ActualWidth, ActualHeight, design.Size, design.Length * 0.6);
            // With animations off the resized sim is settled at once instead of swinging.
            if (!SystemParameters.ClientAreaAnimation) Physics.Settle();
        }

        // Only preview runs its own ticker.
        if (Preview) StartPreview();
        InvalidateVisual();
    }

    /// Restarts the frame ticker after the sim has been disturbed.
    public void Wake() => StartPreview();

    void StartPreview()
    {
        if (previewTicking) return;
        // A zeroed previewLast makes the first frame use a nominal 1/60 s step.
        previewTicking = true; previewLast = TimeSpan.Zero;
        CompositionTarget.Rendering += PreviewFrame;
    }

    void StopPreview()
    {
        if (!previewTicking) return;
        previewTicking = false;
        CompositionTarget.Rendering -= PreviewFrame;
    }

    void PreviewFrame(object? _, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Later frames use the real gap: 33 ms between renders gives dt 0.033.
        var dt = previewLast == TimeSpan.Zero ? 1.0 / 60 : (now - previewLast).TotalSeconds;
        Physics.Tick(dt);
        // UseEffect runs before Fx.Tick so a charm swap installs the new effect before it is
        // advanced.
        UseEffect();
        Fx.Tick(dt, Physics.Settled);
        previewLast = now;
        InvalidateVisual();
        // The ticker stops only when the sim has settled and no effect is busy; Wake or Configure
        // restarts it.
        if (Physics.Settled && !Fx.Busy) StopPreview();
    }

    public void UseEffect()
    {
        var d = Charm;
        // The key joins the id with the fx JSON value kind, and a null fx adds nothing, so
        // SetCharm runs only when either changes.
        if (fxFor == d.id + d.fx?.ValueKind) return;
        fxFor = d.id + d.fx?.ValueKind;
        Fx.SetCharm(d);
    }

    /// World-space rect of the charm artwork, matching Draw()'s placement.
    Rect ArtRect(BitmapSource image)
    {
        double s = Physics.Size;
        // Fits the image inside an s-by-s box keeping its aspect: s 100 and a 200×400 image give
        // scale 0.25 and a 50×100 rect at x −25.
        double scale = Math.Min(s / image.PixelWidth, s / image.PixelHeight);
        var artRect = new Rect(-image.PixelWidth * scale / 2,
            -s * Physics.MassY + (s - image.PixelHeight * scale) / 2,
            image.PixelWidth * scale, image.PixelHeight * scale);
        if (Drawn.Charm != "photo" && Drawn.Charm != "emoji")
            artRect.X += (0.5 - Depth.HookX(image)) * artRect.Width;
        return artRect;
    }

    /// Point on the charm artwork at fractional (0..1) coordinates, tracking the
    /// sim's roll and yaw.
    public Point ArtPoint(double fx, double fy)
    {
        var image = Image();
        // With no art, effects are anchored at the sim centre.
        if (image is null) return Center;
        var a = ArtRect(image);
        // The fractional point is squeezed by cos(Yaw) first, then rotated by the roll angle and
        // moved to the sim centre, the same order Draw uses.
        double x = (a.X + a.Width * fx) * Math.Cos(Physics.Yaw);
        double y = a.Y + a.Height * fy;
        double ca = Math.Cos(Physics.Angle), sa = Math.Sin(Physics.Angle);
        return new Point(Physics.Center.X + x * ca - y * sa,
                         Physics.Center.Y + x * sa + y * ca);
    }

    public void DrawFx(DrawingContext dc)
    {
        var image = Image();
        if (image is null) return;
        var artRect = ArtRect(image);

        double yaw = Math.Cos(Physics.Yaw);
        dc.PushTransform(new TranslateTransform(Physics.Center.X, Physics.Center.Y));
        dc.PushTransform(new RotateTransform(Physics.Angle * 180 / Math.PI));
        // Ambience draws in the charm's rotated frame; Show is drawn after both pops, in element
        // coordinates.
        Fx.Ambience.Draw(dc, artRect, yaw);
        dc.Pop(); dc.Pop();

        Fx.Show.Draw(dc);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        Configure();
    }

    BitmapSource? Image()
    {
        var design = Drawn;
        var d = Charm;
        // Resolution order: emoji text is rendered, a photo uses the saved card, and any other
        // charm uses its catalog art path.
        if (design.Charm == "emoji") return Emoji(design.Emoji);

        // The photo is the saved card in the app's Photos folder.
        string? path = design.Charm == "photo" && design.Photo is not null
            ? Path.Combine(Model.DirectoryPath, "Photos", design.Photo + ".png")
            : Catalog.Art(d);
        // Returns null when there is no path or the file is missing; Draw treats that as waiting
        // for art.
        if (path is null || !File.Exists(path)) return null;

        if (!images.TryGetValue(path, out var image))
        {
            var loaded = Catalog.Decode(path);
            if (loaded is null) return null;
            // The cache is emptied wholesale once it holds more than 32 entries.
            if (images.Count > 32) images.Clear();
            image = images[path] = loaded;
        }
        // Only photos are cropped and clipped; other art is returned as loaded.
        if (design.Charm != "photo") return image;

        // Crop to the chosen zoom and offset, then clip to the frame shape.
        var key = $"{path}|{design.Shape}|{design.Zoom}|{design.CropX}|{design.CropY}";
        // A single crop is kept and rebuilt whenever path, shape, zoom or crop offsets change.
        if (crop.key != key)
        {
            // The visible square side is the shorter edge divided by Zoom: 1000×800 at zoom 2
            // gives 400, and CropX 0.5 starts it at (1000−400)×0.5 = 300.
            double visible = Math.Min(image.PixelWidth, image.PixelHeight) / design.Zoom;
            var source = new CroppedBitmap(image, new Int32Rect(
                (int)((image.PixelWidth - visible) * design.CropX),
                (int)((image.PixelHeight - visible) * design.CropY),
                Math.Max(1, (int)visible), Math.Max(1, (int)visible)));
            source.Freeze();

            // The crop is always rendered into a 512-pixel square, whatever the source size.
            var imageBounds = new Rect(0, 0, 512, 512);
            var clip = Frame(design.Shape, imageBounds);
            var writer = new DrawingVisual();
            using (var dc = writer.RenderOpen())
            {
                if (clip is not null) dc.PushClip(clip);
                dc.DrawImage(source, imageBounds);
                if (clip is not null) dc.Pop();
            }
            var rendered = new RenderTargetBitmap(512, 512, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(writer);
            rendered.Freeze();
            crop = (key, rendered);
        }
        return crop.image;
    }

    static Geometry? Frame(string shape, Rect r)
    {
        // "round" clips to an ellipse, "heart" to a heart path, and any other shape is left
        // unclipped.
        if (shape == "round") return new EllipseGeometry(r);
        if (shape != "heart") return null;
        var heart = Geometry.Parse(
            "M .5,1 C .1,.65 0,.45 0,.25 C 0,-.05 .35,-.05 .5,.2 C .65,-.05 1,-.05 1,.25 C 1,.45 .9,.65 .5,1 Z").Clone();
        // The heart path is drawn in the unit square; the clone can take a transform, which maps
        // (0,0) to r's top-left and (1,1) to its bottom-right.
        heart.Transform = new MatrixTransform(r.Width, 0, 0, r.Height, r.X, r.Y);
        return heart;
    }

    BitmapSource Emoji(string value)
    {
        // Emoji renders share the images cache, so they are cleared along with file art when it
        // fills.
        var key = "emoji|" + value;
        if (images.TryGetValue(key, out var image)) return image;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            DrawText(dc, value, 28, 20, 170, Brushes.DarkGreen);
        }
        var bitmap = new RenderTargetBitmap(256, 256, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return images[key] = bitmap;
    }

    /// <summary>
    /// Turns the rope polyline into cubic Bézier control points in Catmull-Rom fashion, with the
    /// neighbours clamped at the ends. For points (0,0),(10,0),(20,0) and i 0, the missing previous
    /// point becomes p[0], so the first control point is (1.67,0).
    /// </summary>
    static Point[] Smooth((double X, double Y)[] p, int i) =>
    [
        new(p[i].X + (p[i + 1].X - p[Math.Max(i - 1, 0)].X) / 6, p[i].Y + (p[i + 1].Y - p[Math.Max(i - 1, 0)].Y) / 6),
        new(p[i + 1].X - (p[Math.Min(i + 2, p.Length - 1)].X - p[i].X) / 6, p[i + 1].Y - (p[Math.Min(i + 2, p.Length - 1)].Y - p[i].Y) / 6),
        new(p[i + 1].X, p[i + 1].Y),
    ];

    static Pen Stroke(Brush brush, double width, params double[] dash)
    {
        // Dash entries are multiples of the pen width, as WPF DashStyle measures them.
        var pen = new Pen(brush, width) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        if (dash.Length > 0) { pen.DashStyle = new DashStyle(dash, 0); pen.DashCap = PenLineCap.Round; }
        return pen;
    }

    static SolidColorBrush Rgb(byte r, byte g, byte b, byte a = 255)
        => new(Color.FromArgb(a, r, g, b));

    /// The cord pens, rebuilt only when the cord style or colour changes.
    (string cordStyle, string cord) penKey;
    /// <summary>
    /// One frozen shadow pen is shared by every instance.
    /// </summary>
    static readonly Pen RopeShadow =
        Frozen(Stroke(Rgb(0, 0, 0, 50), 4.5));
    static readonly Transform RopeShadowOffset = Frozen(new TranslateTransform(0.8, 1.5));
    /// <summary>
    /// Pens are drawn in array order, so the first is the bottom layer of the cord.
    /// </summary>
    Pen[] pens = [];

    void DrawRope(DrawingContext dc)
    {
        var points = Physics.RopePoints;
        var path = new PathFigure { StartPoint = new Point(points[0].X, points[0].Y) };
        for (int i = 0; i < points.Length - 1; i++)
        {
            var curve = Smooth(points, i);
            path.Segments.Add(new BezierSegment(curve[0], curve[1], curve[2], true));
        }
        var rope = new PathGeometry([path]);
        var design = Drawn;

        // A bead cord from the catalog replaces the pen styles entirely.
        if (Catalog.Cord(design.CordStyle) is { } beads)
        {
            DrawBeads(dc, rope, beads);
            return;
        }

        // The default style parses design.Cord with BrushConverter, so the pens are rebuilt only
        // when the style or colour changes.
        if (penKey != (design.CordStyle, design.Cord))
        {
            penKey = (design.CordStyle, design.Cord);
            // Dash lengths are in pen widths: the chain's beads sit 7.5 px apart, and the kalava's
            // gold twist runs 2.5 px on and 5.5 px off.
            pens = design.CordStyle switch
            {
                "chain" =>
                [
                    Stroke(Rgb(138, 106, 42), 1.2),
                    Stroke(Rgb(156, 122, 53), 5.4, 0.02, 7.5 / 5.4),
                    Stroke(Rgb(239, 210, 138), 3, 0.03, 2.5),
                ],
                "kalava" =>
                [
                    Stroke(Rgb(158, 31, 24), 3.4),
                    Stroke(Rgb(231, 182, 35), 3.4, 2.5 / 3.4, 5.5 / 3.4),
                    Stroke(Rgb(255, 255, 255, 64), 0.8),
                ],
                "leather" =>
                [
                    Stroke(Rgb(46, 28, 16), 4.4),
                    Stroke(Rgb(122, 74, 42), 3),
                    Stroke(Rgb(201, 148, 104, 115), 0.8),
                ],
                _ =>
                [
                    Stroke(Rgb(0, 0, 0, 56), 4.1),
                    Stroke((Brush)new BrushConverter().ConvertFromString(design.Cord)!, 3),
                    Stroke(Rgb(255, 255, 255, 90), 0.8, 3.75, 4.375),
                ],
            };
            foreach (var pen in pens) pen.Freeze();
        }
        // The shadow is the rope drawn again, offset by (0.8, 1.5) under the real strokes.
        dc.PushTransform(RopeShadowOffset);
        dc.DrawGeometry(null, RopeShadow, rope);
        dc.Pop();
        foreach (var pen in pens) dc.DrawGeometry(null, pen, rope);
    }

    void DrawBeads(DrawingContext dc, PathGeometry rope, BeadCord cord)
    {
        // Bead brushes are rebuilt per cord id; the bead fill is the fallback colour at 0.8 shade
        // and the sheen is the full colour.
        if (beadKey != cord.id)
        {
            beadKey = cord.id;
            beadPens = (Frozen(Stroke(Hex(cord.thread), 1.1)),
                Hex(cord.fallback, 0.8), Hex(cord.fallback), cord.spacer is null ? null : Hex(cord.spacer));
        }
        var (thread, bead, sheen, spacer) = beadPens;
        dc.DrawGeometry(null, thread, rope);
        var art = BeadArt(cord);
        // Pitch is bead plus gap: bead 6 and gap 2 give pitch 8, with the first bead at 4 along
        // the rope.
        double diameter = cord.bead, pitch = cord.bead + cord.gap;

        // Points along the flattened rope.
        double travelled = 0, next = pitch / 2;
        // The flattened figures are joined into one point list so beads are spaced by true arc
        // length.
        var points = new List<Point>();
        foreach (var figure in rope.GetFlattenedPathGeometry().Figures)
        {
            points.Add(figure.StartPoint);
            foreach (var segment in figure.Segments)
                if (segment is PolyLineSegment line) points.AddRange(line.Points);
                else if (segment is LineSegment point) points.Add(point.Point);
        }
        for (int i = 1; i < points.Count; i++)
        {
            var p = points[i - 1]; double length = (points[i] - p).Length;
            // Places every bead whose arc position falls within this segment; zero-length segments
            // are skipped so nothing divides by zero.
            while (length > 0 && next <= travelled + length)
            {
                // Interpolates within the segment: travelled 10, length 5 and next 12 give
                // fraction 0.4.
                var at = p + (points[i] - p) * ((next - travelled) / length);

                // Beads sit every half pitch when spacers exist; the step index (next -
                // pitch/2)/(pitch/2) alternates bead and spacer, so odd steps draw a 1.5 radius
                // spacer. Example: pitch = 10 puts positions at 5, 10, 15, giving steps 0, 1, 2:
                // bead, spacer, bead.
                if (spacer is not null && (int)Math.Round((next - pitch / 2) / (pitch / 2)) % 2 == 1)
                    dc.DrawEllipse(spacer, null, at, 1.5, 1.5);
                else if (art is not null)
                {
                    // Bead art is scaled so its larger side equals the bead diameter.
                    double fit = diameter / Math.Max(art.PixelWidth, art.PixelHeight);
                    dc.DrawImage(art, new Rect(at.X - art.PixelWidth * fit / 2, at.Y - art.PixelHeight * fit / 2,
                        art.PixelWidth * fit, art.PixelHeight * fit));
                }
                else
                {
                    dc.DrawEllipse(bead, null, at, diameter / 2, diameter / 2);
                    dc.DrawEllipse(sheen, null, at, diameter / 2 - 0.6, diameter / 2 - 0.6);
                }
                // With spacers every stop is half a pitch, alternating bead and spacer.
                next += spacer is null ? pitch : pitch / 2;
            }
            travelled += length;
        }
    }

    /// <summary>
    /// Bead art is shared across instances, keyed by path and decoded at 64 pixels.
    /// </summary>
    static readonly Dictionary<string, BitmapSource> beadArt = [];
    (Pen thread, Brush bead, Brush sheen, Brush? spacer) beadPens;
    string? beadKey;

    static BitmapSource? BeadArt(BeadCord cord)
    {
        if (Catalog.Bead(cord) is not { } path) return null;
        return beadArt.TryGetValue(path, out var art) ? art : beadArt[path] = Catalog.Decode(path, 64)!;
    }

    static Brush Hex(string hex, double shade = 1)
    {
        // Skips the leading character and multiplies each channel by shade: 0xC08040 at 0.8 gives
        // (153, 102, 51).
        int value = Convert.ToInt32(hex[1..], 16);
        return Frozen(new SolidColorBrush(Color.FromRgb(
            (byte)(((value >> 16) & 255) * shade), (byte)(((value >> 8) & 255) * shade), (byte)((value & 255) * shade))));
    }

    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Effects are drawn last, so they sit over both rope and charm.
        Draw(dc);
        DrawFx(dc);
    }

    /// The thread and the charm are one image, carried by the same motion.
    public void Draw(DrawingContext dc)
    {
        var design = Drawn;
        DrawRope(dc);
        var image = Image();
        // The rope is still drawn while art is missing.
        if (image is null) { WaitingForArt = true; return; }
        if (WaitingForArt)
        {
            // First good art after a missing/drawn-only charm gets the same
            // hanging motion as gallery/style apply, without waiting for layout.
            WaitingForArt = false;
            // Layout will not call Configure again for this, so the drop-in is started here and
            // the preview ticker is woken to play it.
            if (SystemParameters.ClientAreaAnimation)
            {
                Physics.DropIn();
                if (Preview) Wake();
            }
        }

        double s = Physics.Size;
        var (cx, cy) = Physics.Center;
        // The hook box is s square, with its top at −s×MassY above the pivot; a MassY of 0.5
        // centres the charm on it.
        var hook = new Rect(-s / 2, -s * Physics.MassY, s, s);
        double scale = Math.Min(s / image.PixelWidth, s / image.PixelHeight);
        var artRect = new Rect(-image.PixelWidth * scale / 2,
            hook.Y + (s - image.PixelHeight * scale) / 2,
            image.PixelWidth * scale, image.PixelHeight * scale);
        if (design.Charm != "photo" && design.Charm != "emoji")
            artRect.X += (0.5 - Depth.HookX(image)) * artRect.Width;

        Geometry? frame = design.Charm == "photo" ? Frame(design.Shape, artRect) : null;
        var parts = Depth.Layers(image);

        double yaw = Math.Cos(Physics.Yaw);
        double offset = Math.Sin(Physics.Yaw);
        // Total half-depth is split evenly between the depth layers.
        double thickness = Depth.HalfDepth * s / parts.Length;

        // Soft shadow, offset below the charm and squeezed with the turn.
        var shadow = Depth.Shadow(image);
        // The shadow picture has a ShadowPad margin in layer pixels, scaled here to the art's drawn
        // width.
        double margin = Depth.ShadowPad * artRect.Width / parts[^1].PixelWidth;
        dc.PushTransform(new TranslateTransform(cx + 3, cy + 9));
        dc.PushTransform(new RotateTransform(Physics.Angle * 180 / Math.PI));
        // The shadow narrows with the turn but never below 20% width, so it stays visible edge-on.
        dc.PushTransform(new ScaleTransform(Math.Max(Math.Abs(yaw), 0.2), 1));
        dc.DrawImage(shadow, new Rect(artRect.X - margin, artRect.Y - margin,
            artRect.Width + 2 * margin, artRect.Height + 2 * margin));
        dc.Pop(); dc.Pop(); dc.Pop();

        dc.PushTransform(new TranslateTransform(cx, cy));
        dc.PushTransform(new RotateTransform(Physics.Angle * 180 / Math.PI));
        // Ambience behind the art is drawn first, in the rotated frame, so the solid covers it.
        Fx.Ambience.DrawBehind(dc, artRect, yaw);

        var (top, texture) = Depth.Solid(image, Physics.Yaw, -artRect.X / artRect.Width);
        // trim converts layer pixels to drawn units, and the texture offset from Depth.Solid is
        // scaled the same way.
        double trim = artRect.Width / parts[0].PixelWidth;
        dc.DrawImage(top, new Rect(texture * trim, artRect.Y,
            top.PixelWidth * trim, artRect.Height));

        // The edge shift flips sign with the visible face, so the face moves toward the side
        // nearer the viewer.
        double edge = (yaw > 0 ? 1 : -1) * parts.Length * thickness;
        // Squeezes x by cos(Yaw) and shifts it by edge×sin(Yaw); at 60° yaw the face is drawn at
        // half width.
        dc.PushTransform(new MatrixTransform(yaw, 0, 0, 1, edge * offset, 0));
        // The sheen is masked to the alpha of the last depth layer, so it shows only on the art.
        dc.PushOpacityMask(new ImageBrush(parts[^1]));
        // Angle slides it across the face as it turns, like a true hologram.
        double slide = 0.5 + Physics.Angle * 0.7 + offset * 0.9;
        // The band is 0.24 wide and centred on slide, which is 0.5 when both angle and yaw are
        // zero.
        dc.DrawRectangle(new LinearGradientBrush
        {
            StartPoint = new(slide - 0.12, 0), EndPoint = new(slide + 0.12, 0.1),
            GradientStops = { new(Colors.Transparent, 0), new(Colors.White, 0.5), new(Colors.Transparent, 1) },
            Opacity = 0.35,
        }, null, artRect);
        dc.Pop();

        // yaw > 0 means the front face is showing; the frame edge and the overlays below appear
        // only then.
        if (frame is not null && yaw > 0)                        // the frame's painted edge
            dc.DrawGeometry(null, new Pen(Brushes.DarkGoldenrod, 5), frame);

        // Effects that sit on the painted face, masked to the artwork.
        if (Fx.Ambience.DrawsOnArt)
        {
            // The mask uses absolute units, so the flat image lines up exactly with artRect.
            dc.PushOpacityMask(new ImageBrush(Depth.Flat(image))
            {
                Viewport = artRect, ViewportUnits = BrushMappingMode.Absolute,
            });
            Fx.Ambience.DrawOnArt(dc, artRect, 1);
            dc.Pop();
        }

        // Eye 0 sits at 37% of the width and any later eye at 63%, both at 39% of the height.
        if (yaw > 0)
        {
            // Daruma: the painted eyes.
            if (design.Charm == "daruma")
                for (int eye = 0; eye < model.DarumaEyes; eye++)
                    dc.DrawEllipse(Brushes.Black, null,
                        new Point(artRect.X + artRect.Width * (eye == 0 ? 0.37 : 0.63),
                            artRect.Y + artRect.Height * 0.39), artRect.Width * 0.045, artRect.Width * 0.045);

            // Drishti Bommai: a tinted glow that follows the colour cycle.
            if (design.Charm == "drishtiBommai" && model.ColorCycle > 0)
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(30, (byte)(model.ColorCycle * 35), 80, 180)),
                    null, new Point(artRect.X + artRect.Width / 2, artRect.Y + artRect.Height / 2), s * 0.3, s * 0.35);

            if (design.Tag is not "")
            {
                // The tag is a fixed 45×25 label placed near the bottom of the hook box.
                var tag = new Rect(s * 0.12, hook.Bottom - 30, 45, 25);
                dc.DrawRoundedRectangle(Brushes.Tan, null, tag, 5, 5);
                DrawText(dc, design.Tag, tag.X + 5, tag.Y + 4, 11, Brushes.Black);
            }
        }
        // These three pops close the translate, the rotate and the yaw matrix; the opacity masks
        // were already popped.
        dc.Pop(); dc.Pop(); dc.Pop();
    }

    void DrawText(DrawingContext dc, string value, double x, double y, double size, Brush brush)
    {
        // The text uses the Segoe UI Emoji typeface and this element's DPI, so emoji glyphs scale
        // correctly.
        dc.DrawText(new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI Emoji"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
    }
}
