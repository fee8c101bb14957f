using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VelveNia;

public sealed class OnlineWindow : DialogBase
{
    // Shown scan-to-pay code. Polls the server until the payment is completed or voided.
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly TextBlock _status;
    public string? Status { get; private set; }
    public OnlineWindow(Api api, string saleId, string number, long total, string qr)
        : base("Scan to pay", 380)
    {
        Heading("Scan to pay");
        Add(new TextBlock { Text = "FPX / DuitNow via Billplz", Foreground = Brushes.SlateGray });
        // With no comma, IndexOf gives -1 and the whole string is decoded as base64. Any decode or
        // image failure lands in the catch, which shows a message instead of the code.
        try
        {
            // The image arrives as a data: URL; strip the prefix and decode.
            var bytes = Convert.FromBase64String(qr[(qr.IndexOf(',') + 1)..]);
            var img = new BitmapImage();
            img.BeginInit(); img.StreamSource = new MemoryStream(bytes);
            // OnLoad decodes the whole image at EndInit, so the image does not depend on the
            // MemoryStream afterwards. It must be set before EndInit to take effect.
            img.CacheOption = BitmapCacheOption.OnLoad; img.EndInit();
            Add(new Image { Source = img, Width = 240, Height = 240, Margin = new Thickness(0, 12, 0, 12) });
        }
        catch { Add(new TextBlock { Text = "QR code could not be shown.", Foreground = Brushes.Firebrick }); }
        Add(new TextBlock { Text = Pos.Money(total), FontSize = 26, FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        Add(new TextBlock { Text = number, FontFamily = new FontFamily("Consolas"), Foreground = Brushes.SlateGray,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
        _status = Add(new TextBlock { Text = "Awaiting payment…", Foreground = Brushes.DarkOrange,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap });
        _timer.Tick += async (_, _) => await Poll(api.Get("/api/v1/checkout/online/" + saleId));
        // Polling starts only once the window is shown and stops on close, so no request runs
        // against a closed window.
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
        // Cancel returns the sale's stock.
        Row(Btn("Cancel payment", false, async (_, _) =>
        {
            // No is the default result, so Enter or closing the box never cancels the payment.
            if (MessageBox.Show(this, Loc.Tx("Cancel this payment? Stock will be returned."),
                Loc.Tx("Cancel payment"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
                != MessageBoxResult.Yes) return;
            await Poll(api.Post("/api/v1/checkout/online/" + saleId, new JsonObject { ["action"] = "cancel" }));
        }), Btn("Check status", true, async (_, _) =>
            await Poll(api.Post("/api/v1/checkout/online/" + saleId, new JsonObject { ["action"] = "refresh" }))));
    }
    /// <summary>
    /// Any other status leaves the window open. A server "error" text or an exception message
    /// replaces the status line and nothing else changes.
    /// </summary>
    private async Task Poll(Task<JsonObject> call)
    {
        try
        {
            var o = await call;
            var status = Pos.Str(o, "status");
            if (status is "COMPLETED" or "VOIDED")
            {
                // Both outcomes close the dialog with DialogResult true, so the caller tells them
                // apart by Status. Stopping the timer first keeps a later tick from polling again.
                Status = status; _timer.Stop(); DialogResult = true;
            }
            else if (Pos.Str(o, "error") is { } err) _status.Text = err;
        }
        catch (Exception e) { _status.Text = e.Message; }
    }
}
public sealed class ReportPreviewWindow : DialogBase
{
    // Closing the window when the printer cancelled leaves the cashier with nowhere to see
    // what their sale was.
    public ReportPreviewWindow(string title, string text) : base(title, 460)
    {
        Heading(title);
        Subtitle("Printing was cancelled. Print it again, or keep this copy on screen.");
        var panel = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(247, 245, 240)), CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14), Child = Loc.Keep(new TextBlock
            { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, TextWrapping = TextWrapping.NoWrap })
        };
        Add(panel);
        // The window stays open when Receipts.Print returns false, so the copy remains visible.
        Row(Btn("Close", false, (_, _) => Close()),
            Btn("Print", true, (_, _) => { if (Receipts.Print(text, title)) Close(); }));
    }
}
public sealed class DisplaySettings
{
    // Where the touch screen is wide but unusable as one line (1920x515 here): a tile board
    // makes every region a card instead of a letter-box strip.
    public ScreenShape Shape { get; set; }
    public int ProductColumns { get; set; }    // fixed product-grid width inside the board
    // "Automatic" decides from the device; the other two force a rendering path.
    public RenderChoice Render { get; set; }
    public EffectsChoice Effects { get; set; }
    // Which adapter the process runs on.
    public GpuPreference Gpu { get; set; }
    public bool FollowSystem { get; set; } = true;
    public int ScalePercent { get; set; } = 100;
    public bool StartFullScreen { get; set; } = true;
    public static readonly int[] Scales = { 80, 90, 100, 110, 125, 150 };

    static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveNia", "display.json");
    /// <summary>
    /// Enums are stored by name, so renaming a member makes older files fail to load, which falls
    /// back to all defaults.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    { WriteIndented = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };
    // Edits nothing until Save; shells read this rather than the file.
    public static DisplaySettings Current { get; set; } = Load() ?? new DisplaySettings();
    /// <summary>
    /// This is true once any file exists, even one that failed to load.
    /// </summary>
    public static bool Saved => File.Exists(FilePath);

    static DisplaySettings? Load()
    {
        // A missing or unreadable file gives null, and Current then uses defaults. Properties
        // absent from the file keep their initializer values.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<DisplaySettings>(File.ReadAllText(FilePath), Json) : null; }
        catch { return null; }
    }
    public void Save()
    {
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }
        catch { /* an unwritable settings folder must not kill the POS */ }
    }
    public DisplaySettings Clone() => (DisplaySettings)MemberwiseClone();
    // The rule the checkout shells share: cheap path on weak or unreadable GPUs.
    public bool UseSoftware(DeviceInfo d)
        => Render == RenderChoice.Cpu || (Render == RenderChoice.Auto && (d.RenderTier == 0 || d.NoGpuDriver));
    /// <summary>
    /// Under Auto, software rendering always implies reduced effects. For example, Render Cpu with
    /// Effects Auto gives true.
    /// </summary>
    public bool ReducedEffects(DeviceInfo d)
        => Effects == EffectsChoice.Reduced || (Effects == EffectsChoice.Auto
            && (d.RenderTier < 2 || d.NoGpuDriver || UseSoftware(d) || d.RamGb < 5.5 || d.Threads <= 2 || d.RemoteSession));
    // The preset everything starts from: software rendering on weak or driverless GPUs,
    // and nothing else changed.
    public static DisplaySettings Recommend(DeviceInfo d)
    {
        var r = new DisplaySettings();
        // This is the same test UseSoftware applies under Auto, but it pins Cpu so the choice is
        // explicit.
        if (d.RenderTier == 0 || d.NoGpuDriver) r.Render = RenderChoice.Cpu;
        return r;
    }
    /// <summary>
    /// Any shape not listed, including the default, shows as "Auto".
    /// </summary>
    public string ShapeLabel => Shape switch
    {
        ScreenShape.Wide16x9 => "16:9", ScreenShape.Wide16x10 => "16:10", ScreenShape.Classic4x3 => "4:3",
        ScreenShape.Classic5x4 => "5:4", ScreenShape.Ultrawide21x9 => "21:9", _ => "Auto"
    };
}
public sealed record GpuInfo(string Name, string Vendor, long VramBytes, string Driver, string DriverDate);
public sealed record MonitorInfo(string Name, int Width, int Height, int Hz, double Scale, bool Primary)
{
    /// <summary>
    /// Scales below 1 count as 1. For example, 3840 at scale 1.5 gives 2560, and at scale 0 it
    /// stays 3840.
    /// </summary>
    public double EffectiveWidth => Width / Math.Max(1, Scale);
    public double EffectiveHeight => Height / Math.Max(1, Scale);
}
public sealed record RequirementCheck(string Item, string Found, string Minimum, string Recommended,
    int Level, string? Advice = null);
