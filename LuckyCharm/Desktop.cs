using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LuckyCharm;

// The charm hanging on the desktop: a borderless, transparent, topmost window over the primary work
// area, with the charm hung from its top edge. Clicks pass through everywhere but on the charm and
// near its thread.
public sealed class Desktop : IDisposable
{
    readonly Model model;
    readonly Licensing license;
    readonly Window window;
    readonly CharmVisual visual;
    // An almost invisible halo under the charm: where its alpha is not zero, the transparent window
    // catches the pointer instead of letting it through.
    readonly Image halo = new() { Stretch = Stretch.None, Cursor = Cursors.Hand };
    bool ticking;
    long haloAt;
    // A press on the thread holds the charm by its loop; this keeps the loop where it was against
    // the pointer.
    Vector offset;
    Point press;
    long pressTime;

    public Desktop(Model model, Licensing license)
    {
        this.model = model;
        this.license = license;
        visual = new CharmVisual(model, new Physics());
        var canvas = new Canvas();
        canvas.Children.Add(halo);
        var root = new Grid();
        root.Children.Add(canvas);
        root.Children.Add(visual);
        window = new Window
        {
            WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
            Topmost = true, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
            ShowActivated = false, Title = "Lucky Charm", Content = root
        };
        window.MouseLeftButtonDown += Press;
        window.MouseMove += Move;
        window.MouseLeftButtonUp += Up;
        license.Changed += Update;
        model.Changed += Changed;
        Update();
    }

    bool Showing => license.Active && model.Visible;

    /// <summary>
    /// Shows the window while the licence is active and the charm is meant to be out, and hides it
    /// otherwise. A fresh showing drops the charm in, or hangs it at rest without animations.
    /// </summary>
    void Update()
    {
        if (Showing == window.IsVisible) return;
        if (!Showing)
        {
            window.Hide();
            return;
        }
        var area = SystemParameters.WorkArea;
        window.Left = area.Left;
        window.Top = area.Top;
        window.Width = area.Width;
        window.Height = area.Height;
        window.Show();
        // Laid out now, so the charm is hung, at the Screen position it has now, before it drops in.
        window.UpdateLayout();
        Changed();
        if (SystemParameters.ClientAreaAnimation) visual.Physics.DropIn();
    }

    /// <summary>
    /// A new design or Screen position from any page. CharmVisual re-hangs only on a new frame
    /// size, so the anchor is moved here and the charm follows it. A charm shown or hidden goes
    /// through Update, which configures a fresh showing itself.
    /// </summary>
    void Changed()
    {
        if (Showing != window.IsVisible)
        {
            Update();
            return;
        }
        if (!window.IsVisible) return;
        visual.Physics.AnchorX = visual.ActualWidth * model.Anchor;
        visual.Configure();
        Motion();
    }

    public void Toggle() => model.ShowCharm(!model.Visible);

    /// <summary>
    /// The worn charm's ritual: its effects, the swing unless the effects acted without asking for
    /// a push, its chime, and what the charm keeps of it.
    /// </summary>
    public void Ritual()
    {
        if (!window.IsVisible) return;
        var charm = model.Design.Charm;
        // The effects follow the charm only while the ticker runs, so they are brought up to date
        // before the ritual asks them.
        visual.UseEffect();
        var (acted, pushing) = visual.Fx.Ritual();
        if (!acted || pushing) visual.Physics.Ritual(charm);
        Chime.Play(SoundFor(charm));
        // Daruma gets its next eye painted, round again after both; the Drishti Bommai steps its
        // glow through the colour cycle.
        if (charm == "daruma") model.DarumaEyes = (model.DarumaEyes + 1) % 3;
        if (charm == "drishtiBommai") model.ColorCycle = (model.ColorCycle + 1) % 7;
        model.Save();
        Motion();
    }

    /// <summary>
    /// Which of Chime's voices a charm rings with: the glass nazar rings glass, the wooden daruma
    /// thuds, charms from the Bells drawer ring a bell, and the rest chime.
    /// </summary>
    public static string SoundFor(string charmId) => charmId switch
    {
        "nazar" => "glass",
        "daruma" => "thud",
        _ => Catalog.Current.charms.Find(c => c.id == charmId)?.collection == "Bells" ? "bell" : "chime"
    };

    void Press(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2)
        {
            Ritual();
            return;
        }
        var physics = visual.Physics;
        var p = e.GetPosition(visual);
        if ((p - visual.Center).Length <= physics.Size * 0.6) offset = new Vector();
        else if (Touch.OnCord(physics.RopePoints, physics.Center, physics.Size, (p.X, p.Y)))
        {
            var loop = physics.RopePoints[^1];
            offset = new Point(loop.X, loop.Y) - p;
        }
        else return;
        press = p;
        pressTime = Environment.TickCount64;
        physics.Grab(p.X + offset.X, p.Y + offset.Y);
        window.CaptureMouse();
        window.Cursor = Cursors.SizeAll;
        Wake();
    }

    void Move(object sender, MouseEventArgs e)
    {
        if (!visual.Physics.Dragging) return;
        var p = e.GetPosition(visual) + offset;
        visual.Physics.Drag(p.X, p.Y);
        Wake();
    }

    void Up(object sender, MouseButtonEventArgs e)
    {
        var physics = visual.Physics;
        if (!physics.Dragging) return;
        physics.Release();
        window.ReleaseMouseCapture();
        window.Cursor = null;
        var p = e.GetPosition(visual);
        // A quick click is a poke, as in the previews.
        if (Environment.TickCount64 - pressTime < 260 && (p - press).Length < 6) physics.Poke(p.X, p.Y);
        Motion();
    }

    /// <summary>
    /// Motion follows the Windows animation setting: without it the charm comes to rest at once.
    /// </summary>
    void Motion()
    {
        if (!SystemParameters.ClientAreaAnimation) visual.Physics.Settle();
        Wake();
    }

    /// <summary>
    /// Runs the charm's ticker, and the halo's alongside it until the charm comes to rest. Effects
    /// that go on playing keep only the charm's ticker running, since they move no part of the halo.
    /// </summary>
    void Wake()
    {
        visual.Wake();
        if (ticking) return;
        ticking = true;
        CompositionTarget.Rendering += Frame;
    }

    void Frame(object? sender, EventArgs e)
    {
        // The halo follows a moving charm ten times a second, and once more where it comes to rest.
        var rest = visual.Physics.Settled;
        if (rest || Environment.TickCount64 - haloAt >= 100) Halo();
        if (!rest) return;
        ticking = false;
        CompositionTarget.Rendering -= Frame;
    }

    /// <summary>
    /// Draws the charm and its thread within Touch's box, and grows what is drawn into the halo.
    /// </summary>
    void Halo()
    {
        haloAt = Environment.TickCount64;
        var physics = visual.Physics;
        var (minX, minY, maxX, maxY) = Touch.Bounds(physics.RopePoints, physics.Center, physics.Size);
        int left = (int)Math.Max(0, Math.Floor(minX)), top = (int)Math.Max(0, Math.Floor(minY));
        int w = (int)Math.Min(visual.ActualWidth, Math.Ceiling(maxX)) - left;
        int h = (int)Math.Min(visual.ActualHeight, Math.Ceiling(maxY)) - top;
        if (w <= 0 || h <= 0)
        {
            halo.Source = null;
            return;
        }
        var drawing = new DrawingVisual();
        using (var dc = drawing.RenderOpen())
        {
            dc.PushTransform(new TranslateTransform(-left, -top));
            visual.Draw(dc);
            dc.Pop();
        }
        var bitmap = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(drawing);
        int stride = w * 4;
        var frame = new byte[stride * h];
        bitmap.CopyPixels(frame, stride, 0);
        // The halo reaches 8 px past what is drawn, the same 8 px that OnCord allows.
        var mask = new byte[stride * h];
        Touch.Mask(frame, stride, w, h, 8, new byte[w * h], mask);
        halo.Source = BitmapSource.Create(w, h, 96, 96, PixelFormats.Pbgra32, null, mask, stride);
        Canvas.SetLeft(halo, left);
        Canvas.SetTop(halo, top);
    }

    public void Dispose()
    {
        license.Changed -= Update;
        model.Changed -= Changed;
        if (ticking) CompositionTarget.Rendering -= Frame;
        ticking = false;
        window.Close();
    }
}
