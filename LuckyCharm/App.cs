/*
 * Runs a single-instance WPF tray app that hangs a charm on the desktop: Main takes a named mutex,
 * then OnStartup wires the model, licensing, updates, tray icon, global hotkeys and a one-second
 * timer. The main window comes from Navigation, a sidebar of catalog drawers plus Studio and
 * Settings pages, each built on first selection and then reused. Gate swaps between that sidebar
 * layout and a welcome screen whenever the licence's Active state flips. Pages write through
 * model.Edit and re-read the shared Model on its Changed and DropChanged events. ShowDrop opens at
 * most one new-charms window over the shell, and static helpers build the cards, pills and chips
 * every page uses.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace LuckyCharm;

public sealed class App : Application
{
    /// <summary>
    /// Held for the whole process so a second launch sees the name taken and exits at once.
    /// </summary>
    static Mutex? singleton;
    /// <summary>
    /// Read once when the type loads; when true, the timer skips update checks and Settings shows
    /// notes in place of the startup box and the update row.
    /// </summary>
    readonly static bool Store = Native.Packaged();
    /// <summary>
    /// These are assigned in OnStartup, or in Account for status and account, before any handler
    /// can read them.
    /// </summary>
    Model model = null!;
    Licensing license = null!;
    Desktop desktop = null!;
    Forms.NotifyIcon tray = null!;
    Window shell = null!;
    TextBlock status = null!;
    StackPanel account = null!;
    DispatcherTimer timer = null!;
    Updates updates = null!;
    /// <summary>
    /// Set by updates.Notify: an empty string means a balloon click installs the update, any other
    /// text is opened as a link, and null makes the click do nothing.
    /// </summary>
    string? balloonLink;
    /// <summary>
    /// Both start at DateTime.MinValue, so the first timer tick runs the catalog refresh and the
    /// update check right away.
    /// </summary>
    DateTime nextUpdateCheck;
    DateTime nextCatalogCheck;

    [STAThread]
    public static void Main()
    {
        // The uninstall path releases the licence synchronously and exits before the mutex is
        // taken or any window is made.
        if (Environment.GetCommandLineArgs().Contains("--uninstall"))
        {
            new Licensing().ReleaseForUninstall().GetAwaiter().GetResult();
            return;
        }
        // The mutex is requested as initially owned; first is false when another process already
        // holds the name, and that launch returns without running.
        singleton = new Mutex(true, @"Local\LuckyCharm", out var first);
        if (!first) return;
        new App().Run();
        // Keeps the mutex reachable until Run returns, so it is not collected and released while
        // the app is still open.
        GC.KeepAlive(singleton);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeMode = ThemeMode.System;
        // Each value is packed as 0xRRGGBB and split by shifts, e.g. 0xB0445C gives R 0xB0, G
        // 0x44, B 0x5C; the resources override the system accent colours for this app.
        foreach (var (key, value) in new (string, int)[] {
            ("SystemAccentColor", 0xB0445C), ("SystemAccentColorLight1", 0xC85E75),
            ("SystemAccentColorLight2", 0xE27A94), ("SystemAccentColorLight3", 0xF0A5B8),
            ("SystemAccentColorDark1", 0x9A2F48), ("SystemAccentColorDark2", 0x7F2239),
            ("SystemAccentColorDark3", 0x641A2D),
        })
            Resources[key] = Color.FromRgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        // Any exception that reaches the dispatcher is logged and marked handled, so the app keeps
        // running instead of closing.
        DispatcherUnhandledException += (_, args) =>
        {
            try
            {
                // Bounded: a bad screen logging in a loop must not fill the disk.
                var log = System.IO.Path.Combine(Model.DirectoryPath, "errors.log");
                // Appends only while the log is under 1 << 20 bytes (1,048,576); once it reaches
                // that size, new errors are dropped.
                if (!File.Exists(log) || new FileInfo(log).Length < 1 << 20)
                    File.AppendAllText(log, $"{DateTime.Now:u} {args.Exception}\n");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            args.Handled = true;
        };
        // Closing the window only hides it, so the app lives in the tray until Shutdown is called
        // from the menu, the flyout or an update install.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        model = new Model();
        // The saved setting decides whether sounds play from the start, not only once the box is
        // clicked.
        Chime.Enabled = model.Sound;
        // Licensing must exist before Updates, which takes its configured website, and before
        // Desktop.
        license = new Licensing();
        updates = new Updates(license.Config.website, Model.DirectoryPath);
        updates.Notify += (title, body, link) =>
        {
            balloonLink = link;
            tray.ShowBalloonTip(10000, title, body, Forms.ToolTipIcon.None);
        };
        desktop = new Desktop(model, license);
        // Flyout supplies the theme brushes and Dark flag used across every page.
        shell = new Window { Title = "Lucky Charm", Width = 1080, Height = 740, MinWidth = 900, MinHeight = 620, Background = Flyout.Paper, WindowStartupLocation = WindowStartupLocation.CenterScreen };
        // Navigation reads model, license and desktop, so it has to run after they are set.
        shell.Content = Navigation();
        // The native handle exists only from SourceInitialized on, so the title-bar call and the
        // hotkey registration below both wait for this event.
        shell.SourceInitialized += (_, _) => Native.DarkTitleBar(shell, Flyout.Dark);
        // Cancelling the close and hiding the window keeps the shell and its lazily built pages
        // alive for the next Open.
        shell.Closing += (_, args) => { args.Cancel = true; shell.Hide(); };

        tray = new()
        {
            Text = "Lucky Charm",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Visible = true,
            ContextMenuStrip = new()
        };
        tray.ContextMenuStrip.Items.Add("Open Lucky Charm", null, (_, _) => Open());
        tray.ContextMenuStrip.Items.Add("Show or hide charm", null, (_, _) => desktop.Toggle());
        tray.ContextMenuStrip.Items.Add("Perform ritual", null, (_, _) => desktop.Ritual());
        tray.ContextMenuStrip.Items.Add("Quit", null, (_, _) => Shutdown());
        // The flyout receives Open and Shutdown as callbacks; a left click on the tray icon
        // toggles it, while a right click shows the context menu.
        var flyout = new Flyout(model, license, desktop, Open, Shutdown);
        tray.MouseClick += (_, e) => { if (e.Button == Forms.MouseButtons.Left) flyout.Toggle(); };

        // Hotkeys are bound to the shell's window handle; Hook turns their ids into actions, id 1
        // toggling the charm and id 2 running its ritual.
        shell.SourceInitialized += (_, _) =>
        {
            var handle = new WindowInteropHelper(shell).Handle;
            HwndSource.FromHwnd(handle).AddHook(Hook);
            // Ctrl+Shift, without auto-repeat.
            if (!Native.RegisterHotKey(handle, 1, 0x4006, 0x44) ||
                !Native.RegisterHotKey(handle, 2, 0x4006, 0x53))
                MessageBox.Show("A shortcut is already in use. You can still use the tray menu.", "Lucky Charm");
        };
        // SystemEvents raise on another thread, so Resume is marshalled to the dispatcher; Unwrap
        // awaits the task Resume itself returns, not just the dispatch.
        Microsoft.Win32.SystemEvents.PowerModeChanged += async (_, args) =>
        {
            if (args.Mode == Microsoft.Win32.PowerModes.Resume)
                await Dispatcher.InvokeAsync(() => license.Resume()).Task.Unwrap();
        };
        // Reconnecting to the session re-runs Resume for the same reason as waking from sleep.
        Microsoft.Win32.SystemEvents.SessionSwitch += async (_, args) =>
        {
            if (args.Reason is Microsoft.Win32.SessionSwitchReason.SessionUnlock or
                Microsoft.Win32.SessionSwitchReason.RemoteConnect or
                Microsoft.Win32.SessionSwitchReason.ConsoleConnect)
                await Dispatcher.InvokeAsync(() => license.Resume()).Task.Unwrap();
        };
        tray.BalloonTipClicked += async (_, _) =>
        {
            if (balloonLink == "") await updates.Install(Shutdown);
            else if (balloonLink is not null) Updates.Open(balloonLink);
        };

        // Only an https website is used for the catalog; trailing slashes are trimmed and one is
        // added, so an address ending in one or more slashes ends in exactly one.
        if (license.Config.website.StartsWith("https://"))
            Catalog.Website = license.Config.website.TrimEnd('/') + "/";

        timer = new() { Interval = TimeSpan.FromSeconds(1) };
        // The handler is async void, so a later tick can start while an earlier await is still
        // pending; each next-check time is moved forward before its await so a slow refresh is not
        // started again.
        timer.Tick += async (_, _) =>
        {
            await license.Tick();
            // Catalog and update checks each run at most once every six hours; license.Tick runs
            // on every one-second tick.
            if (DateTime.UtcNow >= nextCatalogCheck)
            {
                nextCatalogCheck = DateTime.UtcNow.AddHours(6);
                await Catalog.Refresh();
            }
            // Packaged builds never self-update here.
            if (!Store && DateTime.UtcNow >= nextUpdateCheck)
            {
                nextUpdateCheck = DateTime.UtcNow.AddHours(6);
                await updates.Check();
            }
        };
        timer.Start();
        shell.Show();
        // Resume runs after the window is shown, so ShowDrop, reached through Gate, can find the
        // shell visible.
        license.Resume();
    }

    nint Hook(nint hwnd, int msg, nint w, nint l, ref bool handled)
    {
        // The hotkey id arrives in wParam; any other message passes on unhandled.
        if (msg == 0x0312) // WM_HOTKEY
        {
            if (w.ToInt32() == 1) desktop.Toggle();
            if (w.ToInt32() == 2) desktop.Ritual();
            handled = true;
        }
        return IntPtr.Zero;
    }

    void Open()
    {
        shell.Show();
        shell.Activate();
        // ShowDrop only opens its window while the shell is visible, so it has to come after Show.
        ShowDrop();
    }

    static TextBlock Text(string value, double size = 14) => new()
    {
        Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 12), Foreground = Flyout.Ink
    };

    /// <summary>
    /// Glyph codes in the icon font keyed by drawer id; Navigation falls back to a default glyph
    /// for ids missing here.
    /// </summary>
    static readonly Dictionary<string, string> DrawerIcons = new()
    {
        ["World"] = "\uE774", ["Faith & blessings"] = "\uE735", ["Originals"] = "\uE734",
        ["Little Joys"] = "\uEB51", ["Life Goals"] = "\uE734", ["Dream Cars"] = "\uE804",
        ["Dream Bikes"] = "\uE806", ["Celebrations"] = "\uE787", ["Fireworks"] = "\uE945",
        ["Lantern Light"] = "\uEA80", ["Christmas"] = "\uE8EC", ["Initials"] = "\uE8D2",
        ["Zodiac"] = "\uE708", ["Plush Moodies"] = "\uE76E", ["Phone Strap Core"] = "\uE8EA",
        ["Beauty Bag"] = "\uE719", ["Snack Shelf"] = "\uE7BF", ["Screen Dreams"] = "\uE714",
        ["Aesthetic Cores"] = "\uE790", ["Handmade Tassels"] = "\uE70F", ["Coffee Bar"] = "\uEC32",
        ["Planets"] = "\uE706", ["Good Vibes"] = "\uE8E1", ["Clay Cuties"] = "\uE716",
        ["Bells"] = "\uEA8F", ["Door Charms"] = "\uE80F", ["Personal"] = "\uE77B"
    };
    /// <summary>Minimal sidebar: recolours in place. Selected = paper card, hover = a quiet tint.</summary>
    static readonly Style SidebarItem = (Style)XamlReader.Parse(
        $"<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
        $"xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ListBoxItem'>" +
        $"<Setter Property='Foreground' Value='{Flyout.Ink}'/>" +
        $"<Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ListBoxItem'>" +
        $"<Border x:Name='b' Background='Transparent' CornerRadius='10' Padding='{{TemplateBinding Padding}}' Margin='0,1,0,1'>" +
        $"<ContentPresenter/></Border>" +
        $"<ControlTemplate.Triggers>" +
        $"<MultiTrigger><MultiTrigger.Conditions><Condition Property='IsMouseOver' Value='True'/><Condition Property='IsEnabled' Value='True'/></MultiTrigger.Conditions>" +
        $"<Setter TargetName='b' Property='Background' Value='{(Flyout.Dark ? "#2A2130" : "#EFE6DA")}'/></MultiTrigger>" +
        $"<Trigger Property='IsSelected' Value='True'><Setter TargetName='b' Property='Background' Value='{Flyout.Paper}'/>" +
        $"<Setter Property='Foreground' Value='{Flyout.RoseText}'/></Trigger>" +
        $"</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>");
    /// <summary>
    /// The first font is tried first, with the second as a fallback where it is missing.
    /// </summary>
    static readonly FontFamily Icons = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// A no-op until Navigation replaces it with one that selects a drawer; ShowDrop's chips and
    /// buttons call it.
    /// </summary>
    Action<string> openDrawer = _ => { };

    /// <summary>
    /// Alpha 36 of 255 is roughly 14% opacity over whatever lies beneath.
    /// </summary>
    static Brush Tint { get; } = Frozen(new SolidColorBrush(Color.FromArgb(36, 0xB0, 0x44, 0x5C)));
    /// <summary>
    /// Frozen so a single effect object can be shared by every drawer tile.
    /// </summary>
    static readonly DropShadowEffect Lift = Frozen(new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = Flyout.Dark ? 0.35 : 0.08 });

    /// <summary>
    /// Builds the Studio page: a live preview on the left and a scrolling stack of editing cards on
    /// the right. Sync pushes the model into the controls, and the syncing flag stops the change
    /// events that this triggers from writing back into the model.
    /// </summary>
    FrameworkElement Studio()
    {
        // Shared by Sync, Edit and the anchor slider: while true, control events are ignored so
        // that Sync's updates do not loop back through model.Edit.
        var syncing = false;
        var grid = new Grid { Background = Flyout.Cream };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

        // A preview CharmVisual with its own Physics, separate from the desktop charm, that
        // reconfigures on every model change.
        var preview = new CharmVisual(model, new Physics()) { Preview = true };
        model.Changed += preview.Configure;
        var performOnModel = Secondary("✨  Perform", () =>
        {
            preview.Physics.Ritual(model.Design.Charm);
            Chime.Play(Desktop.SoundFor(model.Design.Charm));
            // With client-area animation off, Settle brings the physics to rest at once instead of
            // animating.
            if (!SystemParameters.ClientAreaAnimation) preview.Physics.Settle();
            preview.Wake();
        });
        performOnModel.Margin = new Thickness(0);
        var hint = Note("Grab it, poke it, or double-click for its ritual.");
        hint.Margin = new Thickness(2, 0, 0, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        var stageHead = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(performOnModel, Dock.Right);
        stageHead.Children.Add(performOnModel);
        stageHead.Children.Add(hint);
        var left = new DockPanel { Margin = new Thickness(24, 24, 12, 24) };
        DockPanel.SetDock(stageHead, Dock.Bottom);
        left.Children.Add(stageHead);
        left.Children.Add(Stage(Grabbable(preview, () => model.Design.Charm)));
        grid.Children.Add(left);

        var choices = new ComboBox
        {
            ItemsSource = model.Catalog, DisplayMemberPath = "name",
            SelectedValuePath = "id", SelectedValue = model.Design.Charm
        };
        AutomationProperties.SetName(choices, "Your charm");
        // Only a string id is accepted, so a cleared selection makes no edit.
        choices.SelectionChanged += (_, _) => { if (choices.SelectedValue is string id) Edit(model.Design with { Charm = id }); };
        var tag = new TextBox { Text = model.Design.Tag, MaxLength = 3 };
        AutomationProperties.SetName(tag, "Initials, up to three characters");
        tag.TextChanged += (_, _) => Edit(model.Design with { Tag = tag.Text });
        var emoji = new TextBox { Text = model.Design.Emoji };
        AutomationProperties.SetName(emoji, "Custom emoji");
        // Text past 16 characters is cut before storing, e.g. a 20-character entry stores its
        // first 16; Sync then writes those 16 back into the box because they differ from its text.
        emoji.TextChanged += (_, _) => Edit(model.Design with
        {
            Emoji = emoji.Text.Length <= 16 ? emoji.Text : emoji.Text[..16]
        });

        var cords = Model.Cords;
        // Chips are built in the order of Model.Cords, and Sync relies on the same index in both
        // arrays.
        var styleChips = cords.Select(c => Chip(c.label, () => Edit(model.Design with { CordStyle = c.id }))).ToArray();
        // Swatch index i lines up with Model.Colors and Model.ColorNames.
        var swatches = Model.Colors.Select((hex, i) => Swatch(hex, i)).ToArray();
        var colour = Field("Colour", Row(swatches));
        var length = Slider(140, 380, model.Design.Length, "Cord length", v => Edit(model.Design with { Length = v }));
        // The anchor goes through model.MoveAnchor rather than a design edit, so it needs its own
        // syncing check.
        var anchor = Slider(0.08, 0.92, model.Anchor, "Screen position", v => { if (!syncing) model.MoveAnchor(v); });
        var size = Slider(90, 190, model.Design.Size, "Charm size", v => Edit(model.Design with { Size = v }));
        var photo = Secondary("Choose a photo…", () =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Photos|*.jpg;*.jpeg;*.png" };
            if (dialog.ShowDialog() != true) return;
            // ImportPhoto may throw for an unreadable file; the message is shown and the design is
            // left unchanged.
            try
            {
                var file = model.ImportPhoto(dialog.FileName);
                // A new photo switches the charm to the photo charm and resets the crop to 1× zoom
                // centred at 0.5, 0.5.
                Edit(model.Design with { Photo = file, Charm = "photo", Zoom = 1, CropX = .5, CropY = .5 });
            }
            catch (Exception error) { MessageBox.Show(error.Message, "Could not open photo"); }
        });
        photo.HorizontalAlignment = HorizontalAlignment.Left;
        photo.Margin = new Thickness(0, 0, 0, 14);
        // Pairs of stored shape id and label; Sync matches chips to these by index.
        var shapes = new[] { ("round", "Round"), ("heart", "Heart"), ("cutout", "Cutout") };
        var shapeChips = shapes.Select(x => Chip(x.Item2, () => Edit(model.Design with { Shape = x.Item1 }))).ToArray();
        var zoom = Slider(1, 3, model.Design.Zoom, "Crop zoom", v => Edit(model.Design with { Zoom = v }));
        var cropX = Slider(0, 1, model.Design.CropX, "Horizontal crop", v => Edit(model.Design with { CropX = v }));
        var cropY = Slider(0, 1, model.Design.CropY, "Vertical crop", v => Edit(model.Design with { CropY = v }));
        var crop = new StackPanel();
        crop.Children.Add(Field("Frame", Row(shapeChips)));
        crop.Children.Add(Field("Zoom", zoom));
        crop.Children.Add(Field("Horizontal crop", cropX));
        crop.Children.Add(Field("Vertical crop", cropY));
        var name = new TextBox { Text = "My little ritual", MaxLength = 32, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(name, "Look name");
        var saved = new StackPanel();
        var saveRow = new DockPanel();
        // Saves the current design under the typed name, then redraws the list so the new row
        // appears and the save row hides at three.
        var save = Primary("Save this look", () =>
        {
            model.SavePreset(name.Text);
            RebuildPresets();
        });
        save.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(save, Dock.Right);
        saveRow.Children.Add(save);
        saveRow.Children.Add(name);
        var undo = Secondary("Undo", model.UndoLast);
        undo.Margin = new Thickness(0);
        undo.VerticalAlignment = VerticalAlignment.Top;
        var head = new DockPanel();
        DockPanel.SetDock(undo, Dock.Right);
        head.Children.Add(undo);
        head.Children.Add(Heading("So very you.", "Choose your charm, cord and size. Your desktop charm changes as you go."));
        var right = new StackPanel { Margin = new Thickness(12, 24, 24, 24) };
        right.Children.Add(head);
        right.Children.Add(Card("Charm", Field("Charm", choices), Field("Initials", tag), Field("Your emoji (for the Emoji charm)", emoji)));
        right.Children.Add(Card("Cord", Field("Style", Row(styleChips)), colour, Field("Length", length), Field("Screen position", anchor)));
        right.Children.Add(Card("Size", Field("Charm size", size)));
        right.Children.Add(Card("Photo locket", photo, crop, Note("Your photos stay on this PC.")));
        right.Children.Add(Card("Saved looks · up to 3", saved, saveRow));
        var pane = new ScrollViewer { Content = right, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetColumn(pane, 1);
        grid.Children.Add(pane);

        // Copies the model into every control. Each write can fire a change event, and syncing
        // stays true until finally, even if a write throws, so those events are dropped.
        void Sync()
        {
            syncing = true;
            try
            {
                var d = model.Design;
                choices.SelectedValue = d.Charm;
                // Text is only replaced when it differs, which avoids resetting the caret while
                // the user is typing.
                if (tag.Text != d.Tag) tag.Text = d.Tag;
                if (emoji.Text != d.Emoji) emoji.Text = d.Emoji;
                for (var i = 0; i < styleChips.Length; i++) Paint(styleChips[i], cords[i].id == d.CordStyle);
                for (var i = 0; i < swatches.Length; i++)
                    swatches[i].BorderBrush = Model.Colors[i] == d.Cord ? Flyout.Ink : Brushes.Transparent;
                // The colour picker is shown only for the silk cord style.
                colour.Visibility = d.CordStyle == "silk" ? Visibility.Visible : Visibility.Collapsed;
                length.Value = d.Length;
                anchor.Value = model.Anchor;
                size.Value = d.Size;
                for (var i = 0; i < shapeChips.Length; i++) Paint(shapeChips[i], shapes[i].Item1 == d.Shape);
                // Crop controls appear only once a photo is set, and the button text changes to
                // offer replacing it.
                crop.Visibility = d.Photo is null ? Visibility.Collapsed : Visibility.Visible;
                photo.Content = d.Photo is null ? "Choose a photo…" : "Replace photo…";
                zoom.Value = d.Zoom;
                cropX.Value = d.CropX;
                cropY.Value = d.CropY;
            }
            finally { syncing = false; }
        }
        // Runs once so the controls match the model before the page first shows.
        Sync();

        // Rebuilds all preset rows from scratch; called at build time, after a save and after each
        // removal.
        void RebuildPresets()
        {
            saved.Children.Clear();
            foreach (var preset in model.Presets.ToList())
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
                var wear = Secondary("Wear", () => Edit(preset.Design));
                // Removal saves the model straight away and redraws the list.
                var remove = Secondary("Remove", () => { model.Presets.Remove(preset); model.Save(); RebuildPresets(); });
                remove.Margin = new Thickness(0);
                // Docked right in the order added, so Remove ends up rightmost, Wear left of it,
                // and the name fills what is left.
                DockPanel.SetDock(remove, Dock.Right);
                DockPanel.SetDock(wear, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(wear);
                var label = Flyout.Label(preset.Name, 14, Flyout.Ink);
                label.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(label);
                saved.Children.Add(row);
            }
            // Three saved looks is the limit; the save row is hidden once the count reaches it.
            saveRow.Visibility = model.Presets.Count < 3 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Every control writes through here, so edits caused by Sync never reach the model.
        void Edit(Design design)
        {
            if (!syncing) model.Edit(design);
        }

        // Subscribed after the first Sync; from then on every model change refreshes the controls.
        model.Changed += Sync;
        RebuildPresets();
        return grid;

        static WrapPanel Row(Button[] items)
        {
            var panel = new WrapPanel();
            foreach (var item in items) panel.Children.Add(item);
            return panel;
        }

        // The callback gets the new value on every ValueChanged, including the ones Sync causes,
        // which is why callers go through Edit or check syncing.
        Slider Slider(double min, double max, double value, string name, Action<double> change)
        {
            var slider = new Slider { Minimum = min, Maximum = max, Value = value };
            AutomationProperties.SetName(slider, name);
            slider.ValueChanged += (_, _) => change(slider.Value);
            return slider;
        }

        Button Swatch(string hex, int i)
        {
            var swatch = new Button
            {
                Template = Flyout.Round, Width = 30, Height = 30, Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(3), BorderThickness = new Thickness(2),
                Background = Brushes.Transparent, Cursor = Cursors.Hand, ToolTip = Model.ColorNames[i],
                Content = new Ellipse { Fill = (Brush)new BrushConverter().ConvertFromString(hex)! }
            };
            // The accessible name combines the colour's name with "cord", since the swatch itself
            // shows only colour.
            AutomationProperties.SetName(swatch, Model.ColorNames[i] + " cord");
            swatch.Click += (_, _) => Edit(model.Design with { Cord = hex });
            return swatch;
        }
    }

    /// <summary>
    /// Builds the Settings page. The account panel comes in as a slot, not built here, because Gate
    /// moves a single account panel between this slot and the welcome screen.
    /// </summary>
    FrameworkElement Settings(ContentControl accountSlot)
    {
        var startup = new CheckBox { Content = "Launch at login", Margin = new Thickness(0, 0, 0, 10) };
        // The box starts checked when the per-user Run key holds a LuckyCharm value of any
        // content.
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                   @"Software\Microsoft\Windows\CurrentVersion\Run"))
            startup.IsChecked = key?.GetValue("LuckyCharm") is not null;
        startup.Click += (_, _) =>
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run")!;
            // The path is quoted so a path containing spaces still launches; passing false to
            // DeleteValue means an absent value is not an error.
            if (startup.IsChecked == true) key.SetValue("LuckyCharm", "\"" + Environment.ProcessPath + "\"");
            else key.DeleteValue("LuckyCharm", false);
        };
        var sound = new CheckBox { Content = "Play charm sounds", IsChecked = model.Sound };
        // The choice takes effect at once through Chime.Enabled and is saved with the model.
        sound.Click += (_, _) =>
        {
            model.Sound = sound.IsChecked == true;
            Chime.Enabled = model.Sound;
            model.Save();
        };
        var keys = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        keys.Children.Add(Secondary("Show or hide  ·  Ctrl+Shift+D", desktop.Toggle));
        keys.Children.Add(Primary("Perform ritual  ·  Ctrl+Shift+S", desktop.Ritual));
        var check = Secondary("Check for updates", async () =>
        {
            // Check returns whether an update was found; if so it is installed straight away, with
            // Shutdown passed in for closing the app.
            if (await updates.Check()) await updates.Install(Shutdown);
            else MessageBox.Show("No update found. You have the latest version.", "Lucky Charm");
        });
        check.Margin = new Thickness(0);
        var version = Flyout.Label($"Version {Updates.Current.ToString(3)}", 14, Flyout.Ink);
        version.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel();
        DockPanel.SetDock(check, Dock.Right);
        row.Children.Add(check);
        row.Children.Add(version);
        var panel = new StackPanel { Margin = new Thickness(32, 28, 32, 28), MaxWidth = 640 };
        panel.Children.Add(Heading("A little less fuss.", "Shortcuts, startup and your account."));
        panel.Children.Add(Card("Charm", keys, Note("Motion follows your Windows animation setting.")));
        // Packaged builds cannot set their own Run key here, so a note stands in for the checkbox.
        panel.Children.Add(Card("Startup and sound", Store ? Note("Lucky Charm starts with Windows. To change that, open Windows Settings → Apps → Startup.") : startup, sound));
        panel.Children.Add(Card("Updates", Store ? Note("Version " + Updates.Current.ToString(3) + " · updates arrive through the Microsoft Store.") : row));
        panel.Children.Add(Card("Account", accountSlot));
        return panel;
    }

    /// <summary>
    /// Builds the one account panel, stored in the account field. Gate places it in either the
    /// Settings slot or the welcome screen, and a WPF element can have only one parent, so Gate
    /// empties one slot before filling the other.
    /// </summary>
    FrameworkElement Account()
    {
        account = new StackPanel { MaxWidth = 480, HorizontalAlignment = HorizontalAlignment.Left };
        account.Children.Add(Heading("Your little collection.", "One purchase. Mac and Windows. Every future desktop update."));
        var email = new TextBox();
        AutomationProperties.SetName(email, "Purchase email");
        var password = new PasswordBox();
        AutomationProperties.SetName(password, "Password");
        account.Children.Add(Field("Purchase email", email));
        account.Children.Add(Field("Password", password));
        account.Children.Add(new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                Primary("Sign in", async () => { var p = password.Password; password.Clear(); await license.SignIn(email.Text, p); }),
                Secondary("Forgot password?", async () => await license.Reset(email.Text))
            }
        });
        // When the licence service is not configured, a fixed message replaces the licence message
        // until the next Changed event.
        status = Text(license.Configured ? license.Message : "Account service is not configured for this build.");
        // A polite live region lets screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        account.Children.Add(status);
        // Every licence change rewrites the status from license.Message.
        license.Changed += () => status.Text = license.Message;
        account.Children.Add(new WrapPanel
        {
            Margin = new Thickness(0, 0, 0, 10),
            Children =
            {
                Secondary("Retry connection", async () => await license.Resume()),
                Secondary("Sign out", async () => await license.SignOut()),
                Secondary("Contact support", () => Process.Start(new ProcessStartInfo("mailto:help@charms.example") { UseShellExecute = true }))
            }
        });
        account.Children.Add(Note("Internet is needed only to sign in. After that, Lucky Charm works offline. One computer at a time: to switch, sign out here first. Your local photos and settings are preserved."));
        return account;
    }

    /// <summary>
    /// The null-conditional calls cover fields still unset if startup stopped early; both hotkeys
    /// are unregistered from the shell handle they were bound to.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        timer?.Stop();
        tray?.Dispose();
        desktop?.Dispose();
        var handle = new WindowInteropHelper(shell).Handle;
        Native.UnregisterHotKey(handle, 1);
        Native.UnregisterHotKey(handle, 2);
        base.OnExit(e);
    }

    /// <summary>
    /// Builds the sidebar and content host. Item rows store a factory in Tag that builds their page
    /// on first selection and caches it. Gate switches between the licensed layout and the welcome
    /// screen, and the SelectionChanged handler swaps content and records drawer visits.
    /// </summary>
    FrameworkElement Navigation()
    {
        var page = new Grid();
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });
        page.ColumnDefinitions.Add(new ColumnDefinition());
        var content = new ContentControl();
        // Row order matters: index 0 is the brand, index 1 the Collection header, and drawers
        // start at index 2, which openDrawer and the selection handler both assume.
        var list = new ListBox
        {
            Background = Flyout.Cream, BorderThickness = new Thickness(0),
            Padding = new Thickness(10, 18, 10, 18),
            ItemContainerStyle = SidebarItem
        };
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 6) };
        var logo = Flyout.Art(model, model.Catalog.Find(c => c.id == "nazar"), 30);
        logo.Margin = new Thickness(0, 0, 8, 0);
        brand.Children.Add(logo);
        var brandName = Flyout.Label("Lucky Charm", 19, Flyout.Ink, family: true);
        brandName.VerticalAlignment = VerticalAlignment.Center;
        brand.Children.Add(brandName);
        // Disabled and not focusable, so the brand row cannot be selected or tabbed to.
        list.Items.Add(new ListBoxItem { Content = brand, IsEnabled = false, Focusable = false });
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        void Header(string text)
        {
            var label = Flyout.Label(text.ToUpperInvariant(), 11, Flyout.Muted);
            label.FontWeight = FontWeights.SemiBold;
            list.Items.Add(new ListBoxItem
            {
                Content = label, IsEnabled = false, Focusable = false,
                Padding = new Thickness(10, 16, 0, 4)
            });
        }
        // Adds one selectable row; its page is not built until the row is first selected, and then
        // kept.
        void Item(string label, string icon, Func<FrameworkElement> build, UIElement? badge = null)
        {
            FrameworkElement? page = null; // built on first arrival
            var header = new DockPanel();
            header.Children.Add(new TextBlock
            {
                Text = icon, FontFamily = Icons, FontSize = 15, Width = 26,
                VerticalAlignment = VerticalAlignment.Center
            });
            if (badge is not null)
            {
                DockPanel.SetDock(badge, Dock.Right);
                header.Children.Add(badge);
            }
            header.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            var row = new ListBoxItem
            {
                Content = header,
                Tag = new Func<FrameworkElement>(() => page ??= build()),
                Padding = new Thickness(10, 8, 10, 8), FontSize = 14,
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            AutomationProperties.SetName(row, label);
            list.Items.Add(row);
        }
        var drawers = Catalog.Drawers;
        var badges = new Dictionary<string, FrameworkElement>();
        Header("Collection");
        foreach (var (id, label) in drawers)
        {
            var badge = NewBadge();
            badges[id] = badge;
            // Every drawer gets a badge, so ShowNew can show or hide any of them without a null
            // check.
            Item(label, DrawerIcons.GetValueOrDefault(id, "\uE734"), () => Drawer(id), badge);
        }
        // Shows the NEW badge on exactly the drawers that model.NewDrawers reports, and hides the
        // rest.
        void ShowNew()
        {
            var fresh = model.NewDrawers();
            foreach (var (id, mark) in badges) mark.Visibility = fresh.Contains(id) ? Visibility.Visible : Visibility.Collapsed;
        }
        ShowNew();
        model.DropChanged += ShowNew;
        // Maps a drawer id to its row, e.g. the third drawer (index 2) selects row 4; an unknown
        // id gives -1, which Math.Max turns into the first drawer.
        openDrawer = id => list.SelectedIndex = 2 + Math.Max(0, drawers.FindIndex(d => d.id == id));

        Header("Make it yours");
        Item("Studio", "\uE790", Studio);
        var accountSlot = new ContentControl();
        // Built eagerly, unlike the other pages, because Gate needs it for the welcome screen
        // before Settings is ever opened.
        var accountPage = Account();
        Item("Settings", "\uE713", () => Settings(accountSlot));
        var welcome = Welcome();
        // Relies on Welcome's grid having its first ContentControl child as the slot for the
        // account panel.
        var welcomeSlot = ((Grid)welcome).Children.OfType<ContentControl>().First();

        // Null at first so the first Gate call always applies a layout; afterwards Gate acts only
        // when Active changes.
        var unlocked = default(bool?);
        // Without the early return, every licence change, even one that leaves Active as it was,
        // would reset the selected page.
        void Gate()
        {
            if (unlocked == license.Active) return;
            unlocked = license.Active;
            if (license.Active)
            {
                welcomeSlot.Content = null;
                accountSlot.Content = accountPage; // Account owns one updatable panel
                list.Visibility = Visibility.Visible; page.ColumnDefinitions[0].Width = new GridLength(220);
                Grid.SetColumn(content, 1); Grid.SetColumnSpan(content, 1);
                // Opens on the drawer of the charm being worn.
                openDrawer(model.Catalog.FirstOrDefault(c => c.id == model.Design.Charm)?.collection ?? "World");
                ShowDrop();
                return;
            }
            accountSlot.Content = null;
            welcomeSlot.Content = accountPage;
            // The sidebar column is collapsed to zero width and the selection cleared, so the
            // welcome screen spans both columns.
            list.Visibility = Visibility.Collapsed; page.ColumnDefinitions[0].Width = new GridLength(0);
            list.SelectedIndex = -1;
            content.Content = welcome;
            Grid.SetColumn(content, 0); Grid.SetColumnSpan(content, 2);
        }

        // A selection with no factory in its Tag, such as -1 after Gate clears it, leaves the
        // content as it is.
        list.SelectionChanged += (_, _) =>
        {
            if (list.SelectedItem is ListBoxItem { Tag: Func<FrameworkElement> factory })
                content.Content = factory();
            var index = list.SelectedIndex - 2;
            // Drawer visits are recorded only once the drop has been seen, so browsing while it is
            // still unseen does not mark charms as opened.
            if (index >= 0 && index < drawers.Count && !model.DropUnseen) model.OpenInDrop(drawers[index].id);
        };
        page.Children.Add(list);
        page.Children.Add(content);
        Grid.SetColumn(content, 1);
        // Applied once here and again on each licence change.
        Gate();
        license.Changed += Gate;
        return page;
    }

    /// <summary>
    /// Shows the new-charms window when the licence is active, the drop is unseen, no drop window
    /// is already open and the shell is visible. Returns early, leaving the drop unseen, when the
    /// catalog has no drop or none of its featured ids match a catalog charm.
    /// </summary>
    void ShowDrop()
    {
        if (!license.Active || !model.DropUnseen || dropWindow is not null
            || !shell.IsVisible) return;
        var drop = Catalog.Current.drop;
        if (drop is null) return;
        // Featured ids are looked up in the catalog; OfType drops the nulls that Find returns for
        // unknown ids.
        var featured = drop.featured.Select(id => model.Catalog.Find(c => c.id == id)).OfType<CharmDefinition>().ToList();
        if (featured.Count == 0) return;
        var window = new Window
        {
            Owner = shell, Title = "New charms", Width = 580, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Flyout.Paper, ShowInTaskbar = false
        };
        window.SourceInitialized += (_, _) => Native.DarkTitleBar(window, Flyout.Dark);

        // Wears the chosen charm, shows the desktop charm if it is hidden, then closes, and the
        // Closed handler marks the drop seen.
        void Open(CharmDefinition chosen)
        {
            model.Edit(model.Design with { Charm = chosen.id });
            if (!model.Visible) desktop.Toggle();
            window.Close();
        }

        var kicker = Flyout.Label("NEW IN LUCKY CHARM", 11, Flyout.RoseText);
        kicker.FontWeight = FontWeights.Bold;
        var headline = new TextBlock { FontFamily = new FontFamily("Georgia"), FontSize = 28, FontWeight = FontWeights.SemiBold,
            Foreground = Flyout.Ink, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        headline.Inlines.Add(new Run(drop.title));
        if (!string.IsNullOrEmpty(drop.accent)) headline.Inlines.Add(new Run(" " + drop.accent) { FontStyle = FontStyles.Italic, Foreground = Flyout.RoseText });
        var note = new TextBlock { Text = drop.text, FontSize = 14, Foreground = Flyout.Muted, TextWrapping = TextWrapping.Wrap };
        // One column per featured charm, so the ornaments share the width evenly.
        var ring = new UniformGrid { Columns = featured.Count, Margin = new Thickness(8, 0, 8, 12) };
        for (var i = 0; i < featured.Count; i++)
        {
            var c = featured[i];
            // Hangs from a short ribbon of its own and slowly swings back and
            // forth, each one starting at a different point of the swing.
            var hanger = new StackPanel { RenderTransformOrigin = new Point(0.5, 0) };
            hanger.Children.Add(new Border { Width = 1.5, Height = 18, Background = Flyout.Line });
            hanger.Children.Add(Flyout.Art(model, c, 86));
            var swing = new RotateTransform();
            hanger.RenderTransform = swing;
            // A negative BeginTime starts each swing part-way in, e.g. i = 2 begins 1.0 s into its
            // cycle; with animations off the charms hang still.
            if (SystemParameters.ClientAreaAnimation)
                swing.BeginAnimation(RotateTransform.AngleProperty, new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = -7, To = 7, AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                    Duration = TimeSpan.FromSeconds(1.3), BeginTime = TimeSpan.FromSeconds(-i * 0.5),
                    EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
                });
            var ornament = new Button
            {
                Template = Flyout.Plain, Content = hanger, Background = Brushes.Transparent,
                Cursor = Cursors.Hand, ToolTip = $"Hang the {c.name}"
            };
            AutomationProperties.SetName(ornament, $"Hang the {c.name}");
            ornament.Click += (_, _) => Open(c);
            ring.Children.Add(ornament);
        }
        // Counts, for each drawer, the catalog charms that are both in that drawer and listed in
        // the drop, and keeps only drawers with at least one.
        var drawers = Catalog.Drawers.Select(d => (d.id, d.label, charms: model.Catalog.Count(c => c.collection == d.id && drop.charms.Contains(c.id)))).Where(d => d.charms > 0).ToList();
        var chips = new WrapPanel { Margin = new Thickness(0, 14, 0, 6) };
        foreach (var d in drawers)
        {
            // Chip text is the drawer label and count, e.g. "Planets · 3"; clicking it closes the
            // window and opens that drawer.
            var chip = Chip($"{d.label} · {d.charms}", () => { window.Close(); openDrawer(d.id); });
            chip.Background = Tint; chip.Foreground = Flyout.RoseText; chip.BorderBrush = Brushes.Transparent;
            chips.Children.Add(chip);
        }
        // With no matching drawers, FirstOrDefault yields a default tuple whose id is null, so
        // World is opened.
        var look = Secondary("Look around", () => { window.Close(); openDrawer(drawers.FirstOrDefault().id ?? "World"); });
        var hang = Primary("Hang " + featured[0].name, () => Open(featured[0]));
        // IsDefault makes Enter hang the first featured charm.
        hang.IsDefault = true;
        hang.Margin = new Thickness(0);
        var ribbon = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(hang, Dock.Right);
        ribbon.Children.Add(hang);
        look.HorizontalAlignment = HorizontalAlignment.Left;
        ribbon.Children.Add(look);
        window.Content = new StackPanel
        {
            Margin = new Thickness(28, 24, 28, 24),
            Children =
            {
                kicker, headline, note,
                new Border { Background = Flyout.Stage, BorderBrush = Flyout.Line, BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(18), Margin = new Thickness(0, 18, 0, 0), Padding = new Thickness(0, 0, 0, 4), Child = ring },
                chips,
                ribbon
            }
        };
        // Any close, including the title-bar button, frees the slot and marks the drop seen, so it
        // is not offered again.
        window.Closed += (_, _) => { dropWindow = null; model.SeeDrop(); };
        // Set before Show, so a reentrant call during showing already finds a window open.
        dropWindow = window;
        window.Show();
    }
    /// <summary>
    /// Holds the open drop window, if any, so repeated Open calls and Gate cycles never stack a
    /// second one.
    /// </summary>
    Window? dropWindow; // one at a time, even across reopenings and Gate cycles


    /// <summary>
    /// Freezes in place and returns the same object, for use in static initialisers.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    static Border Stage(UIElement child) => new()
    {
        Child = child, Background = Flyout.Stage, BorderBrush = Flyout.Line,
        BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), ClipToBounds = true
    };

    static Border Card(string title, params UIElement[] rows)
    {
        var panel = new StackPanel();
        // An empty title leaves the card without a heading.
        if (title != "")
        {
            var heading = Flyout.Label(title.ToUpperInvariant(), 11, Flyout.Muted);
            heading.FontWeight = FontWeights.SemiBold;
            heading.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(heading);
        }
        foreach (var row in rows) panel.Children.Add(row);
        return new Border
        {
            Child = panel, Background = Flyout.Paper, BorderBrush = Flyout.Line,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16),
            Padding = new Thickness(18, 16, 18, 16), Margin = new Thickness(0, 0, 0, 14)
        };
    }

    static StackPanel Field(string label, UIElement control)
    {
        var title = Flyout.Label(label, 12, Flyout.Muted);
        title.Margin = new Thickness(0, 0, 0, 6);
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
        panel.Children.Add(title);
        panel.Children.Add(control);
        return panel;
    }

    static StackPanel Heading(string text, string sub)
    {
        var head = Flyout.Label(text, 30, Flyout.Ink, family: true);
        var subline = new TextBlock { Text = sub, FontSize = 14, Foreground = Flyout.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 20) };
        panel.Children.Add(head);
        panel.Children.Add(subline);
        return panel;
    }

    static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Flyout.Muted,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14)
    };

    /// <summary>
    /// Filled rose pill; Secondary is the outlined paper version of the same pill.
    /// </summary>
    static Button Primary(string label, Action act)
    {
        var button = Pill(label, Flyout.Rose, Brushes.White);
        button.Click += (_, _) => act();
        return button;
    }

    static Button Secondary(string label, Action act)
    {
        var button = Pill(label, Flyout.Paper, Flyout.Ink);
        button.BorderBrush = Flyout.Line;
        button.BorderThickness = new Thickness(1);
        button.Click += (_, _) => act();
        return button;
    }

    static Button Chip(string label, Action act)
    {
        var button = new Button
        {
            Template = Flyout.Round, Content = label, Padding = new Thickness(13, 6, 13, 7),
            Margin = new Thickness(0, 0, 6, 6), FontSize = 13, Cursor = Cursors.Hand,
            BorderThickness = new Thickness(1)
        };
        button.Click += (_, _) => act();
        return button;
    }

    /// <summary>
    /// Shows a chip as selected or not; Sync calls it for each style and frame chip on every model
    /// change.
    /// </summary>
    static void Paint(Button chip, bool on)
    {
        chip.Background = on ? Flyout.Rose : Flyout.Paper;
        chip.Foreground = on ? Brushes.White : Flyout.Ink;
        chip.BorderBrush = on ? Flyout.Rose : Flyout.Line;
        chip.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
    }
    static Button Pill(string label, Brush back, Brush fore) => new()
    {
        Template = Flyout.Plain, Content = label, Background = back, Foreground = fore,
        Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 8, 0),
        FontSize = 14, FontWeight = FontWeights.SemiBold,
        HorizontalContentAlignment = HorizontalAlignment.Center, Cursor = Cursors.Hand
    };

    /// <summary>
    /// Starts collapsed; ShowNew in Navigation and Drawer sets each badge's visibility.
    /// </summary>
    static Border NewBadge() => new()
    {
        Background = Flyout.Rose, CornerRadius = new CornerRadius(8),
        Padding = new Thickness(6, 1, 6, 2), VerticalAlignment = VerticalAlignment.Center,
        Visibility = Visibility.Collapsed,
        Child = new TextBlock { Text = "NEW", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
    };

    /// <summary>
    /// Builds one drawer page: a grid of charm tiles and a side panel that previews the browsed
    /// charm. browsing is shared by every closure here, and Show redraws the panel and tile
    /// highlights on each click and model change.
    /// </summary>
    FrameworkElement Drawer(string drawer)
    {
        var charms = model.Catalog.Where(c => c.collection == drawer).ToList();
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        // Starts on the worn charm if it belongs to this drawer, otherwise on the drawer's first
        // charm, so the drawer must hold at least one charm.
        var browsing = charms.Any(c => c.id == model.Design.Charm) ? model.Design.Charm : charms[0].id;
        // Showing lets the preview draw the browsed charm instead of the worn one.
        var preview = new CharmVisual(model, new Physics()) { Preview = true, Showing = browsing, Height = 300 };
        model.Changed += preview.Configure;
        var info = new StackPanel { Margin = new Thickness(20) };
        info.Children.Add(Stage(Grabbable(preview, () => browsing)));
        var name = Flyout.Label("", 28, Flyout.Ink, family: true);
        name.Margin = new Thickness(0, 18, 0, 6);
        info.Children.Add(name);
        var origin = Flyout.Label("", 12, Flyout.RoseText);
        origin.FontWeight = FontWeights.SemiBold;
        info.Children.Add(new Border
        {
            Background = Tint, CornerRadius = new CornerRadius(10), Padding = new Thickness(9, 3, 9, 4),
            HorizontalAlignment = HorizontalAlignment.Left, Child = origin
        });
        var story = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Flyout.Muted, FontSize = 13, Margin = new Thickness(0, 10, 0, 16) };
        info.Children.Add(story);
        var ritual = Pill("", Flyout.Paper, Flyout.Ink);
        ritual.BorderBrush = Flyout.Line;
        ritual.BorderThickness = new Thickness(1);
        var hang = Pill("", Flyout.Rose, Brushes.White);
        var controls = new UniformGrid { Columns = 2 };
        controls.Children.Add(hang);
        controls.Children.Add(ritual);
        info.Children.Add(controls);

        var border = new Border
        {
            Child = info, Background = Flyout.Paper, BorderBrush = Flyout.Line, BorderThickness = new Thickness(1, 0, 0, 0)
        };
        Grid.SetColumn(border, 1);

        var wrap = new WrapPanel { Margin = new Thickness(16) };
        var marks = new Dictionary<string, FrameworkElement>();
        // Marks the tiles whose ids model.NewCharms reports as new and hides the other badges.
        void ShowNew() { var fresh = model.NewCharms(); foreach (var (id, mark) in marks) mark.Visibility = fresh.Contains(id) ? Visibility.Visible : Visibility.Collapsed; }
        foreach (var c in charms)
        {
            var tile = new StackPanel();
            var art = Flyout.Art(model, c, 118);
            art.Margin = new Thickness(0, 4, 0, 8);
            tile.Children.Add(art);
            var tileLabel = Flyout.Label(c.name, 13, Flyout.Ink, false, true);
            tileLabel.FontWeight = FontWeights.SemiBold;
            tile.Children.Add(tileLabel);
            var badge = NewBadge();
            badge.HorizontalAlignment = HorizontalAlignment.Left;
            badge.VerticalAlignment = VerticalAlignment.Top;
            marks[c.id] = badge;
            var mark = new Grid();
            mark.Children.Add(tile);
            mark.Children.Add(badge);
            var button = new Button
            {
                Template = Flyout.Soft, Tag = c.id, Content = mark,
                Width = 150, Height = 178, Margin = new Thickness(7), Padding = new Thickness(10),
                Background = Flyout.Paper, Cursor = Cursors.Hand, Effect = Lift
            };
            AutomationProperties.SetName(button, c.name);
            AutomationProperties.SetHelpText(button, "Double-click to hang it on your desktop");
            // A single click only browses and records a visit in the drop; it does not change what
            // is worn.
            button.Click += (_, _) => { browsing = c.id; Show(); model.OpenInDrop(c.id); };
            // A double click also raises Click first, so the charm is browsed and then worn.
            button.MouseDoubleClick += (_, _) => Open();
            wrap.Children.Add(button);
        }

        // Refreshes the preview, texts and button states for browsing, and outlines the browsed
        // tile.
        void Show()
        {
            preview.Showing = browsing;
            preview.Configure();
            var charm = model.Catalog.First(x => x.id == browsing);
            name.Text = charm.name;
            origin.Text = charm.origin;
            story.Text = charm.story;
            ritual.Content = "✨  " + charm.ritualTitle;
            // Hang is disabled only when the browsed charm is the worn one and the desktop charm
            // is visible.
            var showing = browsing == model.Design.Charm && model.Visible;
            hang.Content = showing ? "✓  On desktop" : "Hang it";
            hang.IsEnabled = !showing;
            // Every child of wrap is a tile Button with a string Tag, which the cast relies on.
            foreach (Button child in wrap.Children)
            {
                var on = (string)child.Tag == browsing;
                child.BorderBrush = on ? Flyout.RoseText : Flyout.Line;
                child.BorderThickness = new Thickness(on ? 2 : 1);
                child.Background = on ? Flyout.Stage : Flyout.Paper;
            }
        }

        // Wears the browsed charm and shows the desktop charm if it is hidden.
        void Open()
        {
            model.Edit(model.Design with { Charm = browsing });
            if (!model.Visible) desktop.Toggle();
        }

        hang.Click += (_, _) => Open();
        ritual.Click += (_, _) =>
        {
            preview.Physics.Ritual(browsing);
            Chime.Play(Desktop.SoundFor(browsing));
            if (!SystemParameters.ClientAreaAnimation) preview.Physics.Settle();
            preview.Wake();
        };
        // Each model change, such as wearing or hiding a charm, refreshes this drawer's panel.
        model.Changed += () => Show();
        model.DropChanged += ShowNew;
        Show();
        ShowNew();

        grid.Children.Add(new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = Flyout.Cream });
        grid.Children.Add(border);
        return grid;
    }

    /// <summary>
    /// Builds the signed-out screen: a dark gradient column with a beaded ribbon and a large charm,
    /// and a paper column whose centred ContentControl is the slot Navigation fills with the
    /// account panel.
    /// </summary>
    FrameworkElement Welcome()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var column = new DockPanel { LastChildFill = false };
        var copy = new StackPanel { Margin = new Thickness(0, 0, 0, 44) };
        DockPanel.SetDock(copy, Dock.Bottom);
        copy.Children.Add(Flyout.Label("Lucky Charm", 30, System.Windows.Media.Brushes.White, true, true));
        copy.Children.Add(Flyout.Label("A little luck, hung up.", 14, Flyout.Hex(0xE7D6B0), false, true));
        var ribbon = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        DockPanel.SetDock(ribbon, Dock.Top);
        // Nine beads, the last one without a bottom margin so the charm follows straight on.
        for (var i = 0; i < 9; i++)
            ribbon.Children.Add(new Ellipse { Width = 5, Height = 5, Fill = Flyout.Hex(0xB58A3C), Margin = new Thickness(0, 0, 0, i < 8 ? 5 : 0) });
        var star = model.Catalog.Find(c => c.id == "nazar");
        var charm = Flyout.Art(model, star, 290);
        // The charm is pulled up by its loop height so it hangs from the last bead, e.g. the
        // fallback 0.02 gives a top margin of -(290 × 0.02 + 2) = -7.8.
        var loopShift = star?.loopY ?? 0.02;
        charm.Margin = new Thickness(8, -(290 * loopShift + 2), 0, 0);
        ribbon.Children.Add(charm);
        column.Children.Add(copy);
        column.Children.Add(ribbon);
        grid.Children.Add(new Border
        {
            Child = column,
            Background = new RadialGradientBrush(Color.FromRgb(0x5C, 0x29, 0x3D), Color.FromRgb(0x1D, 0x16, 0x21))
            { Center = new Point(0.5, 0.4), GradientOrigin = new Point(0.5, 0.4), RadiusX = 0.9, RadiusY = 0.7 }
        });
        var outro = new ContentControl { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(56, 0, 48, 0) };
        Grid.SetColumn(outro, 1);
        // The paper background goes in before the slot so it sits underneath it; [^1] is that
        // just-added border.
        grid.Children.Add(new Border { Background = Flyout.Paper });
        Grid.SetColumn(grid.Children[^1], 1);
        grid.Children.Add(outro);
        return grid;
    }

    /// <summary>
    /// Wraps a preview in a focusable host for mouse and keyboard play. charm is read at each
    /// ritual, so the current id is used even after the browsed or worn charm changes.
    /// </summary>
    static FrameworkElement Grabbable(CharmVisual v, Func<string> charm)
    {
        var host = new Border { Child = v, Background = Brushes.Transparent, Focusable = true, FocusVisualStyle = null };
        AutomationProperties.SetName(host, "Charm preview");
        AutomationProperties.SetHelpText(host, "Arrow keys nudge the charm, Enter performs its ritual, Escape resets it.");
        var press = new Point();
        var pressTime = 0L;
        void Ritual()
        {
            v.Physics.Ritual(charm());
            Chime.Play(Desktop.SoundFor(charm()));
            Motion();
        }
        // With animations off the physics is settled at once; Wake and InvalidateVisual make the
        // preview redraw either way.
        void Motion()
        {
            if (!SystemParameters.ClientAreaAnimation) v.Physics.Settle();
            v.Wake();
            v.InvalidateVisual();
        }
        host.MouseLeftButtonDown += (_, e) =>
        {
            host.Focus();
            // A double click runs the ritual instead of starting a drag.
            if (e.ClickCount == 2) { Ritual(); return; }
            var p = e.GetPosition(v);
            // Presses outside 0.6 × the charm size from its centre are ignored, e.g. size 100
            // allows presses within 60 px.
            if ((p - v.Center).Length > v.Physics.Size * 0.6) return;
            press = p; pressTime = Environment.TickCount64;
            v.Physics.Grab(p.X, p.Y);
            // Capturing the mouse keeps drag moves and the release coming even when the pointer
            // leaves the host.
            host.CaptureMouse();
            host.Cursor = Cursors.SizeAll;
            v.Wake();
        };
        host.MouseMove += (_, e) =>
        {
            if (!v.Physics.Dragging) return;
            var p = e.GetPosition(v);
            v.Physics.Drag(p.X, p.Y);
            v.Wake();
        };
        host.MouseLeftButtonUp += (_, e) =>
        {
            if (!v.Physics.Dragging) return;
            v.Physics.Release();
            host.ReleaseMouseCapture();
            host.Cursor = null;
            var p = e.GetPosition(v);
            // A quick click is a poke.
            if (Environment.TickCount64 - pressTime < 260 && (p - press).Length < 6)
                v.Physics.Poke(p.X, p.Y);
            Motion();
        };
        host.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Left: v.Physics.Impulse(-260, 0, 0, 0); break;
                case Key.Right: v.Physics.Impulse(260, 0, 0, 0); break;
                case Key.Up: v.Physics.Impulse(0, -260, 0, 0); break;
                // Down uses a smaller impulse (160) than the other arrows (260).
                case Key.Down: v.Physics.Impulse(0, 160, 0, 0); break;
                case Key.Enter: Ritual(); e.Handled = true; return;
                case Key.Escape: v.Physics.Settle(); v.InvalidateVisual(); e.Handled = true; return;
                // Other keys stay unhandled, so Tab and similar keys keep working.
                default: return;
            }
            // Only the arrow keys reach here; Enter and Escape returned above, Escape having
            // settled the charm directly without Motion.
            e.Handled = true;
            Motion();
        };
        return host;
    }
}
