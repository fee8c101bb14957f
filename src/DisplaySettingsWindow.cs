/*
 * Builds the display settings dialog in its constructor and keeps an edit copy of the current
 * display settings that is previewed live while choices change. The constructor clones the current
 * settings twice, one copy kept untouched for rollback and one to edit, reads device information
 * once, then builds cards for the Windows display, language, layout, graphics, PC details and
 * requirement checks. With _loading set, it fills the controls from the edit copy and then clears
 * the flag, so control events only update settings after that point. Save stores and applies the
 * edit copy; any other close restores the untouched copy and previews it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelveNia;

/// <summary>
/// Lets staff lay Jalvizo out for their screen (display mode, zoom, screen shape, product
/// columns and graphics), previews changes on the screen behind, and shows an automatic
/// requirements check so they can tell whether the hardware is up to it.
/// </summary>
public sealed partial class DisplaySettingsWindow : DialogBase
{
    /// <summary>
    /// Snapshot taken at open and restored on any close without Save.
    /// </summary>
    private readonly DisplaySettings _original;
    /// <summary>
    /// Working copy that Changed writes into and that is previewed and finally saved.
    /// </summary>
    private readonly DisplaySettings _edit;
    /// <summary>
    /// Caller's callback that applies a settings object to the screen behind; called on each
    /// change, on save and on an unsaved close.
    /// </summary>
    private readonly Action<DisplaySettings> _preview;
    /// <summary>
    /// Read once at construction; labels, Auto descriptions and checks all use this snapshot, so
    /// hardware changes while the dialog is open are not shown.
    /// </summary>
    private readonly DeviceInfo _device;
    private readonly ComboBox _mode, _shape, _scale, _columns, _render, _effects, _gpu;
    private readonly CheckBox _full;
    private readonly TextBlock _effective;
    /// <summary>
    /// _loading silences Changed while controls are filled programmatically; _saved tells the
    /// Closed handler whether to roll back.
    /// </summary>
    private bool _loading, _saved;

    public DisplaySettingsWindow(Action<DisplaySettings> preview) : base("Display settings", 880)
    {
        // Two separate clones, so edits to _edit cannot alter the rollback copy.
        _original = DisplaySettings.Current.Clone();
        _edit = DisplaySettings.Current.Clone();
        _device = DeviceInfo.Refresh();
        // Created before the cards because the layout card adds it later and UpdateEffective
        // writes into it.
        _effective = new TextBlock { FontSize = 12, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        // Set before any combo box is built, so selection events raised while the form is
        // populated do not reach Changed.
        _loading = true;
        _preview = preview;

        Heading("Display settings");
        Subtitle("Jalvizo follows this PC's Windows display (System › Display › Display resolution and Scale). "
               + "Adjust it to suit you: changes show straight away on the screen behind, and Save keeps them on this PC.");

        // Prefers the monitor flagged primary, else the first; null when none were detected, which
        // the texts below handle.
        var primary = _device.Monitors.FirstOrDefault(m => m.Primary) ?? _device.Monitors.FirstOrDefault();

        var monitor = Card();
        var head = new DockPanel();
        var open = Link("Open Windows display settings", "ms-settings:display");
        open.Margin = new Thickness(12, 0, 0, 0);
        open.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(open, Dock.Right);
        head.Children.Add(open);
        var left = new StackPanel();
        left.Children.Add(new TextBlock { Text = "WINDOWS DISPLAY", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Brand") });
        // Scale is a fraction shown as a whole percent, for example 1.25 gives 125%; the touch
        // note is added only for touch devices.
        left.Children.Add(new TextBlock
        {
            Text = primary == null ? "Not detected" : $"{primary.Width} × {primary.Height}  ·  Scale {primary.Scale * 100:0}%  ·  {primary.Hz} Hz"
                 + (_device.Touch ? "  ·  touch" : ""),
            FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 2, 0, 0)
        });
        // Effective size has no decimals, and the screen count appears only when more than one
        // monitor is present.
        left.Children.Add(new TextBlock
        {
            Text = primary == null ? ""
                 : $"Workspace {primary.EffectiveWidth:0} × {primary.EffectiveHeight:0} after Windows scaling"
                 + (_device.Monitors.Count > 1 ? $"  ·  {_device.Monitors.Count} screens connected" : ""),
            FontSize = 12.5, Foreground = MutedBrush, Margin = new Thickness(0, 2, 0, 0)
        });
        head.Children.Add(left);
        monitor.Children.Add(head);

        Section("Language / Bahasa", "\uE774");
        var language = Card();
        var langBox = new ComboBox { FontSize = 14, Padding = new Thickness(8, 6, 8, 6), MinWidth = 260, HorizontalAlignment = HorizontalAlignment.Left };
        // Items follow the order of Loc.Languages, so the selected index maps straight back to a
        // language code.
        foreach (var (_, name) in Loc.Languages) langBox.Items.Add(name);
        // FindIndex gives -1 when the saved code is not listed, which leaves nothing selected.
        langBox.SelectedIndex = System.Array.FindIndex(Loc.Languages, l => l.Code == Loc.Saved);
        var langNote = new TextBlock { FontSize = 12, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var restart = new Button { Content = "Restart Jalvizo now", Style = (Style)Application.Current.FindResource("Quiet"),
            Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        restart.Click += (_, _) => App.Restart();
        // Shows the pending note and restart button only when the saved language differs from the
        // one running now.
        void LangChanged()
        {
            var pending = Loc.Saved != Loc.Current;
            langNote.Text = pending ? "Saved. The new language shows after Jalvizo reopens. Printed receipts stay in English."
                : "Screens, buttons and messages. Printed receipts stay in English.";
            restart.Visibility = pending ? Visibility.Visible : Visibility.Collapsed;
        }
        // Saves on selection rather than on dialog Save, so Cancel does not undo a language
        // change.
        langBox.SelectionChanged += (_, _) =>
        {
            // Guards against -1, which would index outside Loc.Languages.
            if (langBox.SelectedIndex < 0) return;
            Loc.Save(Loc.Languages[langBox.SelectedIndex].Code);
            LangChanged();
        };
        // Run once directly so note and button visibility match the state at open.
        LangChanged();
        language.Children.Add(langBox);
        language.Children.Add(langNote);
        language.Children.Add(restart);

        Section("Size and layout", "\uE7F4");
        var layout = Card();
        // Tag types here (bool, int and the enums) must match the casts in Changed.
        _mode = Choice(layout, "Display mode",
            "Follow Windows uses the resolution and scale set in Windows, like any Windows app. Fit to screen keeps one fixed layout and stretches it to the whole screen.",
            (true, "Follow Windows: resolution and scale (recommended)"),
            (false, "Fit to screen: same layout on every screen"));
        // Load replaces a saved percent outside DisplaySettings.Scales with 100; a value in Scales
        // but not listed here falls back to 80 through Select.
        _scale = Choice(layout, "Zoom",
            "Relative to Windows. Larger is easier to tap on touch screens; smaller shows more products.",
            (80, "80%: more on screen"), (90, "90%"), (100, "100%: as Windows (recommended)"), (110, "110%"),
            (125, "125%: larger, for touch"), (150, "150%: largest"));
        _shape = Choice(layout, "Screen shape",
            "Auto uses the shape of this screen with no black bars. Pick a fixed shape only for a known counter screen.",
            (ScreenShape.Auto, "Auto: this screen (recommended)"),
            (ScreenShape.Wide16x9, "16:9: 1920 × 1080, 1366 × 768, most monitors and all-in-ones"),
            (ScreenShape.Wide16x10, "16:10: 1280 × 800, 1920 × 1200, laptops and tablets"),
            (ScreenShape.Classic4x3, "4:3: 1024 × 768, 15\" POS touch screens"),
            (ScreenShape.Classic5x4, "5:4: 1280 × 1024, 17\" / 19\" POS monitors"),
            (ScreenShape.Ultrawide21x9, "21:9: 2560 × 1080 ultrawide"));
        // A value of 0 stands for Auto.
        _columns = Choice(layout, "Product columns", "How many product cards in each row.",
            (0, "Auto: 4 or more, by screen width"), (3, "3 columns"), (4, "4 columns"), (5, "5 columns"), (6, "6 columns"));
        _full = new CheckBox { Content = "Start Jalvizo in full screen (F11 switches at any time)", Margin = new Thickness(0, 14, 0, 0), FontSize = 14 };
        // Click is used, not Checked, so setting IsChecked in Load raises nothing; only user
        // clicks reach Changed.
        _full.Click += (_, _) => Changed();
        layout.Children.Add(_full);
        layout.Children.Add(_effective);

        Section("Graphics and performance", "\uE950");
        var performance = Card();
        // The Auto label is fixed for this device: GPU when RenderTier is at least 2 and a GPU
        // driver is present, otherwise CPU.
        _render = Choice(performance, "Graphics rendering",
            "GPU uses DirectX on Intel, AMD or NVIDIA graphics. CPU only is a safe mode for old or faulty drivers (flicker, black or frozen screen).",
            (RenderChoice.Auto, _device.RenderTier >= 2 && !_device.NoGpuDriver ? "Auto: GPU on this PC (recommended)" : "Auto: CPU on this PC (no GPU acceleration found)"),
            (RenderChoice.Gpu, "GPU: hardware acceleration (DirectX)"),
            (RenderChoice.Cpu, "CPU only: compatibility mode"));
        _effects = Choice(performance, "Visual effects",
            "Shadows look best on newer graphics. Reduced is faster on entry-level Intel HD / UHD, AMD APUs, CPU-only and Remote Desktop.",
            (EffectsChoice.Auto, "Auto: by this PC's graphics"),
            (EffectsChoice.Full, "Full: shadows and depth"),
            (EffectsChoice.Reduced, "Reduced: flat and fastest"));
        // The hint depends on whether the device reports two graphics processors.
        _gpu = Choice(performance, "Graphics card in use",
            _device.Hybrid ? "This PC has two graphics processors. Power saving uses the built-in Intel / AMD graphics; High performance uses the dedicated AMD Radeon / NVIDIA card. Applies after reopening Jalvizo."
                      : "Only matters on PCs with two graphics processors (built-in plus a dedicated card). Applies after reopening Jalvizo.",
            (GpuPreference.Windows, "Let Windows decide"),
            (GpuPreference.PowerSaving, "Power saving: built-in graphics"),
            (GpuPreference.HighPerformance, "High performance: dedicated graphics"));
        var drivers = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        drivers.Children.Add(Link("Windows graphics settings", "ms-settings:display-advancedgraphics"));
        drivers.Children.Add(Link("Intel graphics drivers", "https://www.intel.com/content/www/us/en/support/detect.html"));
        drivers.Children.Add(Link("AMD graphics drivers", "https://www.amd.com/en/support/download/drivers.html"));
        drivers.Children.Add(Link("NVIDIA drivers", "https://www.nvidia.com/en-us/drivers/"));
        performance.Children.Add(drivers);

        Section("This PC", "\uE7F8");
        var about = Card();
        InfoRow(about, "Processor", $"{_device.CpuName}  ·  {_device.Threads} threads", Badge(_device.CpuVendor));
        // One row per detected GPU; VRAM and driver parts appear only when known, meaning a
        // positive size or a non-empty driver string.
        foreach (var g in _device.Gpus)
        {
            InfoRow(about, "Graphics", g.Name + (g.VramBytes > 0 ? "  ·  " + DeviceInfo.Size(g.VramBytes) : "")
                + (g.Driver.Length > 0 ? "  ·  driver " + g.Driver : ""), Badge(g.Vendor));
        }
        // Placeholder row so the section still has a graphics line when none was found.
        if (_device.Gpus.Count == 0) InfoRow(about, "Graphics", "Not detected", null);
        InfoRow(about, "Acceleration", _device.RenderLabel + (_device.RemoteSession ? "  ·  Remote Desktop" : ""), null);
        InfoRow(about, "Memory", $"{_device.RamGb:0.#} GB", null);
        InfoRow(about, "Windows", $"{_device.OsName}  ·  {_device.OsArch}  ·  app {_device.AppArch}" + (_device.Emulated ? " (emulated)" : ""), null);
        foreach (var m in _device.Monitors)
            InfoRow(about, m.Name, $"{m.Width} × {m.Height}  ·  {m.Hz} Hz  ·  {m.Scale * 100:0}% scale" + (m.Primary ? "  ·  main" : ""), null);

        Section("System check", "\uE9D9");
        var check = Card();
        // One row per requirement result computed from the device snapshot.
        foreach (var c in _device.Checks()) CheckRow(check, c);

        // Fills the controls from the edit copy, then clears _loading and draws the summary once,
        // since Changed did not run during loading.
        Load(_edit);
        _loading = false;
        UpdateEffective();

        FooterStart(Btn("Copy system info", false, (_, _) =>
        {
            // Clipboard access can throw when another process holds it; the error is reported in a
            // message box instead of escaping the handler.
            try { Clipboard.SetText(_device.Summary()); System.Windows.MessageBox.Show(this, Loc.Tx("System info copied. Paste it into your message to Jalvizo support."), Loc.Tx("Display settings"), MessageBoxButton.OK, MessageBoxImage.Information); }
            catch (Exception ex) { System.Windows.MessageBox.Show(this, Loc.Tx($"System info was not copied: {ex.Message}"), Loc.Tx("Display settings"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }), Btn("Reset to Windows", false, (_, _) =>
        {
            // Builds recommended settings for this device but keeps the current full-screen
            // choice, loads them with Changed silenced, then calls Changed once to copy, publish
            // and preview them.
            var recommended = DisplaySettings.Recommend(_device);
            recommended.StartFullScreen = _edit.StartFullScreen;
            Load(recommended);
            Changed();
        }));
        Row(
            Btn("Cancel", false, (_, _) => Close()),
            Btn("Save", true, (_, _) => SaveAndClose()));
        // Runs on every close, title bar included; without a save it restores the snapshot both as
        // current settings and on screen.
        Closed += (_, _) =>
        {
            if (!_saved)
            {
                DisplaySettings.Current = _original;
                _preview(_original);
            }
        };
    }

    /// <summary>
    /// _saved is set first so the Closed handler, raised once DialogResult closes the window, does
    /// not roll back.
    /// </summary>
    private void SaveAndClose()
    {
        _saved = true;
        DisplaySettings.Current = _edit;
        _edit.Save();
        _preview(_edit);
        // The notice is shown only when ApplyGpuPreference returns true.
        if (DisplayEngine.ApplyGpuPreference(_edit.Gpu))
            System.Windows.MessageBox.Show(this, Loc.Tx("Saved. The graphics card choice applies the next time Jalvizo opens."), Loc.Tx("Display settings"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes a window opened with ShowDialog, which raises Closed.
        DialogResult = true;
    }

    /// <summary>
    /// Selects each control from s while _loading is set, so the selection handlers do nothing;
    /// Changed must be called afterwards for the values to reach _edit.
    /// </summary>
    private void Load(DisplaySettings s)
    {
        _loading = true;
        Select(_mode, s.FollowSystem);
        Select(_shape, s.Shape);
        Select(_scale, DisplaySettings.Scales.Contains(s.ScalePercent) ? s.ScalePercent : 100);
        Select(_columns, s.ProductColumns);
        Select(_render, s.Render);
        Select(_effects, s.Effects);
        Select(_gpu, s.Gpu);
        _full.IsChecked = s.StartFullScreen;
        _loading = false;
    }
}
