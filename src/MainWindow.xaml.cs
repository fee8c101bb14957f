/*
 * Runs the whole point-of-sale till in one window: the sign-in and device activation forms, the
 * catalogue grid, the cart with its keypad, and a pay overlay that posts the sale to the server.
 * Refresh reads the session context into _me, which then decides the screens, the enabled keys,
 * the float state and the back-office menu. Most server work passes through Busy, which shows the
 * overlay and sends errors to the form or the banner. Every cart edit ends in RenderCart, which
 * rebuilds the rows, sets the keys, restarts the promo timer and calls RenderTotals and RenderPay,
 * so totals, customer display and pay screen follow from one pass. Supervisor actions post to the
 * authorize endpoint before they touch the cart, held bills are saved in the store, and each
 * checkout carries an attempt key that is renewed only after the server accepts it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using static System.Windows.Input.Keyboard;

namespace VelveNia;

public partial class MainWindow : Window
{
    private readonly SecureStore _store = new();
    /// <summary>
    /// Built in the constructor over _store, the same store this window writes the session and
    /// device tokens into; every server call in this window goes through it.
    /// </summary>
    private readonly Api _api;
    /// <summary>
    /// Started by Refresh once the till is shown and stopped by SignedOut and Logout_Click, so a
    /// till sitting on the sign-in form sends no pings.
    /// </summary>
    private readonly DispatcherTimer _heartbeat = new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// The whole catalogue from LoadCatalog, variant children included; the grid and the category
    /// counts filter on ParentId == null, while barcode lookup, price check and held-bill restore
    /// search the full list.
    /// </summary>
    private List<Product> _products = [];
    private List<string> _categories = [];
    /// <summary>
    /// The sale being rung up. A product appears at most once, because Add raises Qty on an
    /// existing line instead of adding a second one; held bills move whole lines in and out of it.
    /// </summary>
    private readonly List<CartLine> _cart = [];
    /// <summary>
    /// Product id of the highlighted line rather than a reference, so the selection survives
    /// RenderCart rebuilding every row; Selected turns it back into a line.
    /// </summary>
    private string? _selectedId;
    /// <summary>
    /// Parked bills, capped at 20 by Hold, written to the store by SaveHeld after every change and
    /// read back by RestoreHeld.
    /// </summary>
    private readonly List<(string Label, List<CartLine> Lines, Customer? Customer)> _held = [];
    /// <summary>
    /// Keypad tiles and their name labels by key id, built once in the constructor; LayoutKeys
    /// places tiles from here and RenderCart toggles their state and text.
    /// </summary>
    private readonly Dictionary<string, Button> _keys = [];
    private readonly Dictionary<string, TextBlock> _keyLabels = [];
    /// <summary>
    /// Set by the first confirmed age check of a sale and cleared by ResetSale, so one confirmation
    /// covers later restricted items; Pay_Click sends it with the checkout.
    /// </summary>
    private bool _ageChecked;
    private CustomerDisplayWindow? _display;

    // Promotions and discounts, recomputed by the server on every cart change.
    private readonly DispatcherTimer _promoTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// JSON of the last request body RefreshPromos priced successfully; an identical body skips the
    /// server call.
    /// </summary>
    private string _promoKey = "";
    /// <summary>
    /// Cart-level discount, or the staff mark set by StaffPurchase; the reason, approver ID and
    /// approval PIN below travel with it to checkout.
    /// </summary>
    private Discount? _discount;
    private string _discountReason = "";
    private string _approvalPin = "";
    private string _approverId = "";
    /// <summary>
    /// Buyer's credentials for a staff purchase. While set, Pay_Click sends these in place of any
    /// discount fields, and the price override, discount and return keys are off.
    /// </summary>
    private (string EmployeeId, string Pin)? _staff;
    /// <summary>
    /// Attached customer; sent to promo pricing and checkout, required for points splits, and kept
    /// with a held bill.
    /// </summary>
    private Customer? _customer;
    /// <summary>
    /// Whether the shop's service charge applies to this sale; ResetSale turns it back on, and
    /// CurrentTotals passes zero basis points while it is off.
    /// </summary>
    private bool _serviceOn = true;
    /// <summary>
    /// Partial payments by other methods. Reads go through ActiveSplits, so points splits drop out
    /// while no customer is attached.
    /// </summary>
    private readonly List<Split> _splits = [];
    /// <summary>
    /// Selected category chip; null stands for All.
    /// </summary>
    private string? _category;
    /// <summary>
    /// Main tender on the pay screen; OpenPay resets it to Cash, and RenderPay falls back to Cash
    /// when the online method is not allowed.
    /// </summary>
    private Method _method;
    /// <summary>
    /// Session context from /api/v1/me, read by nearly every screen; it is null until the first
    /// Refresh, which is why reads use null-conditional access.
    /// </summary>
    private JsonObject? _me;
    /// <summary>
    /// Idempotency key sent with every checkout attempt; it stays the same across failed tries and
    /// changes only after the server accepts a sale.
    /// </summary>
    private string _attemptKey = Guid.NewGuid().ToString();
    /// <summary>
    /// Set by CheckForUpdate when a release is found; Update_Click does nothing while it is null.
    /// </summary>
    private UpdateInfo? _update;
    /// <summary>
    /// Key ids currently placed in KeyPanel, compared by LayoutKeys so the panel is rebuilt only
    /// when the set changes.
    /// </summary>
    private string[] _shownKeys = [];
    /// <summary>
    /// 0 for the first keypad page, 1 for the second; set by the Next and Back keys.
    /// </summary>
    private int _keyPage;

    /// <summary>
    /// Tender picked on the pay screen; Cash is the enum's default value, and OpenPay also sets it
    /// explicitly.
    /// </summary>
    private enum Method
    {
        Cash,
        Card,
        Qr,
        Ewallet,
        Fpx
    }

    /// <summary>
    /// Single list for each method's tile label and the order type sent to checkout; the
    /// constructor builds the tiles from it, and RenderPay and Pay_Click look labels and order
    /// types up by method.
    /// </summary>
    private static readonly (Method Method, string OrderType, string Label)[] Methods =
    [
        (Method.Cash, "CASH", "Cash"),
        (Method.Card, "CARD", "Card"),
        (Method.Qr, "DUITNOW_QR", "DuitNow QR"),
        (Method.Ewallet, "EWALLET", "E-wallet"),
        (Method.Fpx, "FPX", "FPX / DuitNow online")
    ];

    private static readonly FontFamily IconFont = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// When true, CheckForUpdate returns before contacting the release channel.
    /// </summary>
    private static readonly bool IsStoreBuild = false;

    /// <summary>
    /// Wires the window once: display sizing, the status clock, the heartbeat, the pay-method and
    /// quick-cash tiles, the keypad tiles, the promo debounce and the update timer. Nothing here
    /// calls the server; the first Refresh runs on Loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _api = new Api(_store);
        // Only a setting that turns full screen off changes the style here; the resize mode then
        // follows whichever style is in force, the same pairing ToggleFullScreen uses.
        if (!DisplaySettings.Current.StartFullScreen) WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = WindowStyle == WindowStyle.None ? ResizeMode.NoResize : ResizeMode.CanResize;
        // The layout is sized in device-independent units and fitted by ViewBox, so 1080p
        // to 4K and any shape read like the same screen, just bigger or smaller.
        Host.SizeChanged += (_, _) => ApplyDisplay();
        // Runs at SourceInitialized, the first point at which the window has a native handle.
        SourceInitialized += (_, _) => DisplayEngine.ApplyWindow(this, DisplaySettings.Current.UseSoftware(DeviceInfo.Current));
        // First sizing pass before the host has a size, so ApplyDisplay uses its fallback height
        // of 864 and, in Auto shape, a 16:9 ratio; Host.SizeChanged redoes it once the real size
        // is known.
        ApplyDisplay();
        VersionText.Text = "Jalvizo " + Api.Version;
        StatusVersion.Text = "Jalvizo " + Api.Version;
        // Local timer; ticking every 15 seconds keeps the minute shown in the status bar at most
        // 15 seconds late.
        var clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        clock.Tick += (_, _) => ShowTime();
        ShowTime();
        clock.Start();
        // Only attached here; Refresh starts the timer once the device is ready.
        _heartbeat.Tick += async (_, _) => await Heartbeat();

        // Build the payment-method tiles from the list. Adding a method later is one line there.
        foreach (var (method, orderType, label) in Methods)
        {
            // Tag keeps the method, so RenderPay can find and highlight each tile.
            var tile = new Button
            {
                Content = label,
                Tag = method,
                Style = (Style)FindResource("Quiet"),
                Margin = new Thickness(3),
                Padding = new Thickness(4, 14, 4, 14),
                FontSize = 15
            };
            // Choosing a method only redraws the pay screen; nothing is sent until Confirm.
            tile.Click += (_, _) => { _method = method; RenderPay(); };
            MethodPanel.Children.Add(tile);
        }

        // Quick cash buttons: exact + the four most common bills.
        long?[] quick = [null, 1000, 2000, 5000, 10000];
        // Amounts are in cents; null is the Exact button.
        foreach (var amount in quick)
        {
            var b = new Button
            {
                Content = amount == null ? "Exact" : Pos.Money(amount.Value),
                Tag = amount,
                Style = (Style)FindResource("Quiet"),
                Margin = new Thickness(2),
                Padding = new Thickness(2, 8, 2, 8)
            };
            // Exact empties the box, which RenderPay treats as no amount typed and flags no
            // shortfall. A bill writes its value in units, so 2000 cents becomes "20.00".
            b.Click += (_, _) => TenderedBox.Text = amount == null ? "" : (amount.Value / 100M).ToString("0.00");
            QuickCashPanel.Children.Add(b);
        }

        // Breathing room between keystrokes, so a fast barcode scanner is never mistaken
        // for a cashier. Any key within the window restarts the pause.
        _promoTimer.Tick += async (_, _) => { _promoTimer.Stop(); await RefreshPromos(); };

        MoneyBox.MoneyOnBlur(TenderedBox);
        MoneyBox.MoneyOnBlur(SplitAmountBox);

        // Every button on the PinPad. The label is centred in its tile like the other keys.
        (string Id, string Label, string Hint, bool Warn, string Glyph)[] functions =
        [
            ("void", "Void item", "F4", true, "\uE74D"),
            ("last", "Void last", "F5", true, "\uE7A7"),
            ("all", "Void all", "F6", true, "\uE711"),
            ("discount", "Discount", "F7", false, "\uE8EC"),
            ("staff", "Staff purchase", "F3", false, "\uE716"),
            ("minus", "Qty −", "−", false, "\uE738"),
            ("plus", "Qty +", "+", false, "\uE710"),
            ("hold", "Hold", "F9", false, "\uE769"),
            ("recall", "Recall", "F10", false, "\uE81C"),
            ("cash", "Cash in / out", "F2", false, "\uE825"),
            ("price", "Price", "F1", false, "\uE70F"),
            ("nosale", "No sale", "Ctrl+D", false, "\uE785"),
            ("return", "Return", "Ctrl+R", true, "\uE72B"),
            ("float", "Float Money", "Ctrl+F", false, "\uE8EF"),
            ("pricecheck", "Price check", "Ctrl+P", false, "\uE721"),
            ("next", "Next", "", false, "\uE76C"),
            ("back", "Back", "", false, "\uE76B")
        ];
        // Each tile gets an icon, its name and, when there is one, its shortcut under the name.
        // All are registered in _keys and _keyLabels, but none is placed in KeyPanel here; that is
        // LayoutKeys' job.
        foreach (var (id, text, hint, warn, glyph) in functions)
        {
            // Warning keys (the three voids and Return) take the danger colour on icon and text.
            var colour = warn ? (Brush)FindResource("Danger") : (Brush)FindResource("Brand");
            var tile = new Button
            {
                Tag = id,
                Style = (Style)FindResource("Tile"),
                Margin = new Thickness(2.5),
                Padding = new Thickness(12, 6, 8, 6),
                MinHeight = 44,
                FontWeight = FontWeights.SemiBold,
                Background = Brushes.White,
                Foreground = warn ? (Brush)FindResource("Danger") : (Brush)FindResource("Text"),
                BorderBrush = warn
                    ? new SolidColorBrush(Color.FromRgb(245, 208, 208))
                    : (Brush)FindResource("Line"),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                ToolTip = hint.Length > 0 ? text + " (" + hint + ")" : text
            };
            // [icon]  Name
            //         Hint
            // The hint is the F-key a cashier can type instead of clicking.
            var panel = new DockPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var icon = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 17,
                Foreground = colour,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(icon, Dock.Left);
            panel.Children.Add(icon);
            var words = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Cash, Staff and Float show a shorter name on the tile while the tooltip keeps the
            // full one; RenderCart later rewrites label texts such as "Staff ✓" and "Recall (n)"
            // through _keyLabels.
            var label = new TextBlock { Text = id == "cash" ? "Cash" : id == "staff" ? "Staff" : id == "float" ? "Float" : text, FontSize = 13.5, TextTrimming = TextTrimming.CharacterEllipsis };
            words.Children.Add(label);
            if (hint.Length > 0)
                words.Children.Add(new TextBlock { Text = hint, FontSize = 10, FontWeight = FontWeights.Normal, Foreground = (Brush)FindResource("Muted") });
            panel.Children.Add(words);
            _keyLabels[id] = label;
            tile.Content = panel;
            // Clicks and keyboard shortcuts both end in RunKey, so a key behaves the same either
            // way.
            tile.Click += (_, _) => RunKey(id);
            _keys[id] = tile;
        }
        // The navigation keys are the tools for switching pages, so they read as tools.
        foreach (var nav in new[] { "next", "back" })
        {
            _keys[nav].Background = (Brush)FindResource("GoldSoft");
            _keys[nav].BorderBrush = (Brush)FindResource("Gold");
        }
        // Places page one now; RenderCart calls it again once _me says whether a float is needed.
        LayoutKeys();

        // Refresh runs before the update check, so the sign-in or till screen appears first.
        Loaded += async (_, _) => { await Refresh(); await CheckForUpdate(); };
        // Checks every six hours; this timer runs from construction on, whatever screen is
        // showing.
        var updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        updateTimer.Tick += async (_, _) => await CheckForUpdate();
        updateTimer.Start();
    }

    private void ShowTime() => StatusClock.Text = DateTime.Now.ToString("ddd d MMM · HH:mm");

    // ---------- API helpers -------------------------------------------------

    private async Task Busy(Func<Task> work)
    {
        // Wraps a server round trip: shows the busy overlay, clears the old message, sends a
        // sign-in-required failure to SignedOut and any other exception text to ShowError, and
        // always hides the overlay. No exception leaves it, so callers learn of a failure only
        // through a local set inside work, as NoSale's done flag and the captured results in
        // Cash_Click and Pay_Click do.
        BusyOverlay.Visibility = Visibility.Visible;
        ShowError(null);
        try { await work(); }
        catch (ApiException ex) when (ex.Code == "SIGN_IN_REQUIRED") { SignedOut(ex.Message); }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { BusyOverlay.Visibility = Visibility.Collapsed; }
    }

    /// <summary>
    /// Drops the session token and the heartbeat and returns to the sign-in form with the server's
    /// message or a default one; the cart is left as it is.
    /// </summary>
    private void SignedOut(string message)
    {
        _store.SessionToken = null;
        _heartbeat.Stop();
        ShowForm("login");
        ShowError(string.IsNullOrWhiteSpace(message) ? "Signed out. Sign in again." : message);
    }

    /// <summary>
    /// One message, two places: the form's error box while the sign-in screens show, the banner
    /// over the till once PosHost is visible; null hides both.
    /// </summary>
    private void ShowError(string? message)
    {
        FormErrorBox.Visibility = message == null || PosHost.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        FormError.Text = message ?? "";
        BannerBox.Visibility = message == null || PosHost.Visibility != Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        BannerText.Text = message ?? "";
    }

    /// <summary>
    /// Shows one of three forms; any name other than login or activate falls to the shift form and
    /// its "Counter closed" title. The activation subtitle uses the server's device message when
    /// there is one.
    /// </summary>
    private void ShowForm(string which)
    {
        PosHost.Visibility = Visibility.Collapsed;
        FormHost.Visibility = Visibility.Visible;
        LoginForm.Visibility = which == "login" ? Visibility.Visible : Visibility.Collapsed;
        ActivateForm.Visibility = which == "activate" ? Visibility.Visible : Visibility.Collapsed;
        ShiftForm.Visibility = which == "shift" ? Visibility.Visible : Visibility.Collapsed;
        (FormTitle.Text, FormSubtitle.Text) = which switch
        {
            "login" => ("Sign in", "Use your Employee ID and 6-digit PIN."),
            "activate" => (
                "Activate this PC",
                _me?["device"] is not JsonObject d || Pos.Str(d, "message") == null
                    ? "Each POS device needs a licence. Ask the owner of " + (Pos.Str(_me?["shop"], "name") ?? "the shop") + " for an activation code (POS devices in the Owner portal)."
                    : Pos.Str(d, "message")!),
            _ => ("Counter closed", Pos.Str(_me?["outlet"], "name") + " · " + Pos.Str(_me?["businessHours"], "label"))
        };
        // One field per screen, and the cursor already in it.
        if (which == "login") EmployeeIdBox.Focus();
        if (which == "activate") CodeBox.Focus();
    }

    // ---------- Sign-in screens --------------------------------------------

    /// <summary>
    /// Reloads the session context and shows the screen it calls for: sign-in,
    /// activation or the till itself.
    /// </summary>
    private async Task Refresh()
    {
        // Order matters: no token goes to sign-in, a device that is not ready goes to activation,
        // and only then does the catalogue load and the till show. Everything runs inside Busy, so
        // a failed call leaves the error shown on whichever screen was up.
        await Busy(async () =>
        {
            if (_store.SessionToken == null) { ShowForm("login"); return; }
            _me = await _api.Get("/api/v1/me");
            if (!Pos.Bool(_me, "deviceReady")) { ShowForm("activate"); return; }
            // The heartbeat starts only for a ready device.
            _heartbeat.Start();
            await LoadCatalog();
            FormHost.Visibility = Visibility.Collapsed;
            PosHost.Visibility = Visibility.Visible;
            var shift = _me["shift"] as JsonObject;
            ShopText.Text = Pos.Str(_me["shop"], "name");
            RenderClock(_me["clock"] as JsonObject);
            StatusOutlet.Text = Pos.Str(_me["outlet"], "name") ?? "";
            StatusShift.Text = Pos.Str(shift, "number") ?? "No shift";
            StatusStaff.Text = Pos.Str(_me["user"], "name") + " · " + (Pos.Str(_me, "rank") ?? "Staff");
            StatusDevice.Text = Pos.Str(_me["device"], "label") ?? "This PC";
            UpdateDisplayContext();
            StatusDot.Fill = new SolidColorBrush(Color.FromRgb(0x22, 0xc5, 0x5e));
            StatusOnline.Text = "Online";
            ContextText.Text = string.Join(" · ", new[]
            {
                Pos.Str(_me["outlet"], "name"),
                Pos.Str(shift, "number") ?? "No shift",
                Pos.Str(_me["user"], "name") + " (" + (Pos.Str(_me, "rank") ?? "Staff") + ")",
                Pos.Str(_me["device"], "label")
            }.Where(s => s != null));

            // posBlocked takes precedence over a subscription warning. A block text mentioning the
            // float (matched ignoring case), EOD or EOS (matched as written) goes to the status
            // bar and the banner is cleared; any other block text is shown in the banner.
            var blocked = Pos.Str(_me, "posBlocked") ?? Pos.Str(_me["subscription"], "warning");
            if (Pos.Bool(_me, "needsFloat")
                || blocked != null && (blocked.Contains("float", StringComparison.OrdinalIgnoreCase) || blocked.Contains("EOD") || blocked.Contains("EOS")))
            {
                ShowError(null);
                StatusShift.Text = Pos.Bool(_me, "needsFloat") ? "Float Money needed (Ctrl+F)" : "Counter closed for today";
            }
            else if (blocked != null) ShowError(blocked);
            // The render calls come last, so keys, totals and the pay button see the fresh _me and
            // catalogue.
            RenderCategories();
            RenderProducts();
            RenderCart();
            SearchBox.Focus();
        });
    }

    private async Task LoadCatalog()
    {
        var catalog = await _api.Get("/api/v1/catalog");
        // A missing array reads as empty, so an empty catalogue clears the grid rather than
        // failing.
        _products = (catalog["products"] as JsonArray ?? []).Select(p => Product.From(p!)).ToList();
        _categories = (catalog["categories"] as JsonArray ?? []).Select(x => x!.GetValue<string>()).ToList();
        // RestoreHeld needs the products to rebuild held lines, so it runs after they load; it
        // does nothing once _held has entries, so later loads do not add the bills again.
        RestoreHeld();
    }

    /// <summary>
    /// Keeps the till alive with a ping every five minutes. A revoked device or an
    /// ended session stops here, at a screen worth reading.
    /// </summary>
    private async Task Heartbeat()
    {
        // Any status other than VALID sends the till through Refresh, which shows the screen the
        // server now calls for. An unknown device loses its device token before that Refresh.
        // Every other failure is ignored until the next tick.
        try
        {
            var ping = await _api.Post("/api/device/heartbeat", new JsonObject
            {
                ["installId"] = _store.InstallId,
                ["appVersion"] = Api.Version
            });
            if (Pos.Str(ping, "status") != "VALID")
            {
                await Refresh();
                return;
            }
            // An idle till also rechecks its session, so an ended one shows up here.
            await _api.Get("/api/v1/me");
        }
        catch (ApiException ex) when (ex.Code == "SIGN_IN_REQUIRED") { SignedOut(ex.Message); }
        catch (ApiException ex) when (ex.Code == "DEVICE_UNKNOWN")
        {
            _store.DeviceToken = null;
            await Refresh();
        }
        catch { /* offline: the next ping retries */ }
    }

    // ---------- Releases --------------------------------------------------

    /// <summary>
    /// Asks the release channel on open and every six hours. Silence is the point: a till
    /// that could not reach the channel should never nag, and the next check tries again.
    /// </summary>
    private async Task CheckForUpdate()
    {
        // _update stays set once found, and Update_Click reads it.
        if (IsStoreBuild) return;
        _update = await Updater.Check();
        if (_update == null) return;
        UpdateText.Text = "Jalvizo " + _update.Version + " is available.";
        UpdateBar.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Installs the found release: asks first when the cart has items, shows download progress,
    /// then hands over to the installer and shuts the app down. A failure puts the message in the
    /// update bar and re-enables the button for another try.
    /// </summary>
    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_update == null) return;
        if (_cart.Count > 0 && MessageBox.Show(this, Loc.Tx("The cart has items. Update now and clear the cart?"),
            Loc.Tx("Jalvizo"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        UpdateButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateText.Text = "Downloading Jalvizo " + _update.Version + "…";
        try
        {
            // Progress<double> raises its callback on the UI thread that created it, so the bar
            // can be set directly.
            var installer = await Updater.Download(_update,
                new Progress<double>(p => UpdateProgress.Value = p));
            UpdateText.Text = "Installing… Jalvizo will reopen by itself.";
            Updater.Install(installer);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            UpdateText.Text = "The update could not be installed: " + ex.Message;
            UpdateButton.IsEnabled = true;
            UpdateProgress.Visibility = Visibility.Collapsed;
        }
    }

    // ---------- Sign in / first-run activation ------------------------------

    private void EmployeeId_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-');

    /// <summary>
    /// Only ASCII digits get through typing into the PIN box; the Employee ID box above also lets
    /// letters and hyphens through.
    /// </summary>
    private void Pin_PreviewTextInput(object sender, TextCompositionEventArgs e)
        => e.Handled = !e.Text.All(char.IsAsciiDigit);

    /// <summary>
    /// Signs in with one or two calls: the first never forces, and only a SESSION_ACTIVE refusal
    /// the cashier confirms leads to a second call with force set. The token from the result is
    /// stored before Refresh reads the new context.
    /// </summary>
    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        var employeeId = EmployeeIdBox.Text.Trim();
        // The PIN is trimmed as well, so surrounding spaces never reach the server.
        var pin = PinBox.Password.Trim();

        async Task<JsonObject> Login(bool force) => await _api.Post("/api/v1/auth/login", new JsonObject
        {
            ["employeeId"] = employeeId,
            ["pin"] = pin,
            ["ask"] = true,
            // A second till for the same person is refused unless the cashier says to sign
            // the other session out. Nothing else here ever passes force.
            ["force"] = force
        });

        await Busy(async () =>
        {
            JsonObject result;
            try { result = await Login(false); }
            catch (ApiException ex) when (ex.Code == "SESSION_ACTIVE")
            {
                if (MessageBox.Show(this, ex.Message + Loc.Tx("\n\nSign out the other session and continue on this PC?"), Loc.Tx("Another session detected"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                // Answering No returned above before any token was stored, leaving the form as it
                // was.
                result = await Login(true);
            }
            _store.SessionToken = Pos.Str(result, "token");
            PinBox.Clear();
            await Refresh();
        });
    }

    /// <summary>
    /// Posts the code with this install's id and the machine name, then lets Refresh decide whether
    /// the till can open; a refused code stays in the box with the error shown.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        await Busy(async () =>
        {
            await _api.Post("/api/device/activate", new JsonObject
            {
                ["code"] = CodeBox.Text.Trim(),
                ["installId"] = _store.InstallId,
                ["model"] = Environment.MachineName
            });
            CodeBox.Clear();
            await Refresh();
        });
    }

    // ---------- Shift and session ------------------------------------------

    private async void CloseShift_Click(object sender, RoutedEventArgs e)
    {
        // Closes the shift: the dialog gets the shift number, expected cash, closing time, whether
        // this ID may run EOD, the blind flag and the opening float, and only a confirmed dialog
        // posts. On success the cart is cleared, the report is printed or previewed, and the
        // session ends with a summary.
        var shift = _me?["shift"];
        if (shift == null) return;
        var close = Pos.Str(_me?["businessHours"], "close") ?? "";
        // Blind close: the summary shows the counted amount instead of the server's variance.
        var blind = Pos.Bool(_me, "blindClose");
        var dlg = new CloseShiftWindow(Pos.Str(shift, "number") ?? "", Pos.Long(shift, "expectedCashCents"),
            close, Counter("eod"), blind, Pos.Long(shift, "openingFloatCents")) { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        await Busy(async () =>
        {
            var result = await _api.Post("/api/v1/shift/close", new JsonObject
            {
                ["countedCents"] = dlg.CountedCents,
                ["note"] = dlg.Note,
                ["endOfDay"] = dlg.Eod
            });
            // Cleared only after the server accepts the close.
            _cart.Clear();
            ResetSale();
            var totals = (blind ? "counted " + Pos.Money(dlg.CountedCents) : "difference " + Pos.Money(Pos.Long(result, "varianceCents")))
                + " · float " + Pos.Money(Pos.Long(result, "floatCents"))
                + " · sales cash " + Pos.Money(Pos.Long(result, "salesCashCents"));
            // EOS closes the till and keeps today's shift; EOD closes this counter for today.
            var note = dlg.Eod
                ? $"EOD POS done · shift {Pos.Str(result, "number")} · {totals}. This counter is closed for today. A manager now runs EOD in the portal (Back office › End of day)."
                : $"EOS done · shift {Pos.Str(result, "number")} · {totals}. Next staff member: sign in and count the float (Float Money) to start.";
            // The shift report is printed, or shown when no printer takes it.
            if (result["slip"] is JsonObject slip
                && Pos.Str(slip, "text") is { } slipText)
            {
                var slipTitle = Pos.Str(slip, "title") ?? "Shift report";
                if (!Receipts.Print(slipText, slipTitle)) new ReportPreviewWindow(slipTitle, slipText) { Owner = this }.ShowDialog();
            }
            // A failed logout is ignored; SignedOut then clears the local session anyway.
            try { await _api.Post("/api/v1/auth/logout", null); } catch { /* the counter is closed either way */ }
            SignedOut(note);
        });
    }

    /// <summary>
    /// Builds the menu from the backOffice flags in _me; each page opens modal and Refresh runs
    /// when it closes, so changes made there reach the till's context and catalogue.
    /// </summary>
    private void BackOffice_Click(object sender, RoutedEventArgs e)
    {
        var bo = _me?["backOffice"] as JsonObject;
        var options = new List<(string Label, Func<Window> Open)>();
        if (Pos.Bool(bo, "sales")) options.Add(("Sales · void · refund", () => new SalesBackOffice(_api)));
        if (Pos.Bool(bo, "stock")) options.Add(("Stock", () => new StockBackOffice(_api)));
        if (Pos.Bool(bo, "customers")) options.Add(("Customers", () => new CustomersBackOffice(_api, Pos.Bool(bo, "customersEdit"))));
        if (Pos.Bool(bo, "eod")) options.Add(("End of day (EOD)", () => new EodBackOffice(_api)));
        if (options.Count == 0)
        {
            ShowError("No back office pages are allowed for your ID. Ask your Owner or Manager.");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = BackOfficeButton, Placement = PlacementMode.Bottom };
        foreach (var (text, open) in options)
        {
            var item = new MenuItem { Header = text };
            item.Click += async (_, _) =>
            {
                var window = open();
                window.Owner = this;
                window.ShowDialog();
                await Refresh();
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private async void Cash_Click(object sender, RoutedEventArgs e)
    {
        var shift = _me?["shift"];
        if (shift == null) return;
        // Checked on the client from the counter rights; when the server does not report this
        // right, Counter lets it through and the server decides.
        if (!Counter("cashMovement"))
        {
            ShowError("Your ID cannot do cash in / out. Ask a supervisor.");
            return;
        }
        var dlg = new CashMovementWindow(Pos.Long(shift, "expectedCashCents"), Reasons("cash"), Pos.Bool(_me, "blindClose")) { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        // Captured outside Busy so the slip can be printed after the overlay closes; it stays null
        // when the post fails, which skips the slip.
        JsonObject? res = null;
        await Busy(async () =>
        {
            res = await _api.Post("/api/v1/shift/movement", new JsonObject
            {
                ["type"] = dlg.Type,
                ["amountCents"] = dlg.AmountCents,
                ["reason"] = dlg.Reason
            });
            await Refresh();
        });
        var mv = res?["movement"] as JsonObject;
        if (mv == null) return;
        // A slip for a float delivery or a paid-out; offer to print it.
        var slip = Receipts.CashSlip(mv);
        if (!Receipts.Print(slip, Pos.Str(mv, "title") + " " + Pos.Str(mv, "ref")))
            MessageBox.Show(this, slip, Loc.Tx(Pos.Str(mv, "title") ?? "Cash slip"), MessageBoxButton.OK, MessageBoxImage.Information);
        SearchBox.Focus();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await Refresh();

    /// <summary>
    /// Toggles the customer display: a click while it is open closes it. Closed resets the field,
    /// so closing that window by itself works too. After showing it, RenderCart fills it and
    /// Activate gives focus back to the till.
    /// </summary>
    private void Display_Click(object sender, RoutedEventArgs e)
    {
        if (_display != null) { _display.Close(); _display = null; return; }
        _display = new CustomerDisplayWindow(Pos.Str(_me?["shop"], "name") ?? "Jalvizo") { Owner = this };
        _display.Closed += (_, _) => _display = null;
        UpdateDisplayContext();
        _display.Show();
        RenderCart();
        Activate();
    }

    /// <summary>
    /// Does nothing while no display is open.
    /// </summary>
    private void UpdateDisplayContext()
    {
        _display?.SetContext(Pos.Str(_me?["outlet"], "name"), Pos.Str(_me?["user"], "name"), Pos.Str(_me?["device"], "label"));
    }

    /// <summary>
    /// Maps the server's clock state to the button: in shows the local start time when since
    /// parses, break and out have fixed text, and any other state reads as out. The state goes into
    /// the button's Tag for Clock_Click.
    /// </summary>
    private void RenderClock(JsonObject? clock)
    {
        var state = Pos.Str(clock, "state") ?? "out";
        ClockText.Text = state switch
        {
            "in" => "On duty · since " + (DateTime.TryParse(Pos.Str(clock, "since"), out var since)
                    ? since.ToLocalTime().ToString("HH:mm")
                    : ""),
            "break" => "On break",
            _ => "Clock in"
        };
        ClockDot.Fill = new SolidColorBrush(state == "in" ? Color.FromRgb(0x22, 0xc5, 0x5e)
            : state == "break" ? Color.FromRgb(0xf5, 0x9e, 0x0b) : Color.FromRgb(0x8c, 0x85, 0x74));
        ClockButton.Tag = state;
    }

    /// <summary>
    /// Posts a time-clock action, redraws the button from the returned status and shows the
    /// server's message; the banner is cleared as well.
    /// </summary>
    private async Task ClockDo(string action)
    {
        await Busy(async () =>
        {
            var result = await _api.Post("/api/v1/timeclock", new JsonObject { ["action"] = action });
            RenderClock(result["status"] as JsonObject);
            ShowError(null);
            BannerBox.Visibility = Visibility.Collapsed;
            MessageBox.Show(this, Loc.Tx(Pos.Str(result, "message") ?? "Saved"), Loc.Tx("Time clock"), MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    /// <summary>
    /// Clocked out, the button clocks in at once; otherwise a menu offers start or end break and
    /// clock out, chosen from the state stored in the Tag.
    /// </summary>
    private async void Clock_Click(object sender, RoutedEventArgs e)
    {
        var state = ClockButton.Tag as string ?? "out";
        if (state == "out") { await ClockDo("in"); return; }
        var menu = new ContextMenu { PlacementTarget = ClockButton, Placement = PlacementMode.Bottom };
        var breakItem = new MenuItem { Header = state == "break" ? "End break" : "Start break" };
        breakItem.Click += async (_, _) => await ClockDo(state == "break" ? "resume" : "break");
        var clockOut = new MenuItem { Header = "Clock out", Foreground = (Brush)FindResource("Danger") };
        clockOut.Click += async (_, _) => await ClockDo("out");
        menu.Items.Add(breakItem);
        menu.Items.Add(clockOut);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Refresh runs after Busy even when the open fails, so the screen re-reads the server's shift
    /// state either way.
    /// </summary>
    private async void FloatMoney_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new FloatCountWindow { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        await Busy(async () =>
        {
            await _api.Post("/api/v1/shift/open", new JsonObject { ["counts"] = dlg.Counts });
        });
        await Refresh();
    }

    /// <summary>
    /// Logout is best effort: offline, the local session is still cleared, along with the cart and
    /// the sale state.
    /// </summary>
    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        try { await _api.Post("/api/v1/auth/logout", null); } catch { /* offline */ }
        _store.SessionToken = null;
        _heartbeat.Stop();
        _cart.Clear();
        ResetSale();
        ShowForm("login");
    }

    private void DismissBanner_Click(object sender, RoutedEventArgs e) => BannerBox.Visibility = Visibility.Collapsed;

    // ---------- Catalogue ---------------------------------------------------

    private void RenderCategories()
    {
        // One chip per category with All (null) first. Each count covers top-level products only,
        // so variants are not counted twice. A click stores the category and rebuilds both the
        // chips and the grid.
        CategoryPanel.Children.Clear();
        foreach (var cat in new[] { (string?)null }.Concat(_categories))
        {
            var active = _category == cat;
            var count = _products.Count(p => p.ParentId == null && (cat == null || p.Category == cat));
            var face = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            face.Children.Add(new TextBlock { Text = cat ?? "All", FontSize = 14, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            face.Children.Add(new Border
            {
                Background = active ? new SolidColorBrush(Color.FromArgb(0x33, 0xdc, 0xbd, 0x6a)) : (Brush)FindResource("Canvas"),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(5, 0, 5, 1),
                Margin = new Thickness(7, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = count.ToString(),
                    FontSize = 11.5,
                    Foreground = active ? (Brush)FindResource("Gold") : (Brush)FindResource("Muted")
                }
            });
            var chip = new Button
            {
                Content = face,
                Style = (Style)FindResource("Chip"),
                FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal,
                Margin = new Thickness(0, 0, 6, 6),
                Background = active ? (Brush)FindResource("Ink") : Brushes.White,
                Foreground = active ? (Brush)FindResource("Gold") : (Brush)FindResource("Slate900"),
                BorderBrush = active ? (Brush)FindResource("Ink") : (Brush)FindResource("Line"),
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(14, 6, 10, 6)
            };
            chip.Click += (_, _) => { _category = cat; RenderCategories(); RenderProducts(); };
            CategoryPanel.Children.Add(chip);
        }
    }

    private void RenderProducts()
    {
        ProductPanel.Children.Clear();
        var query = SearchBox.Text.Trim().ToLowerInvariant();
        // Only top-level products show. The query matches name or SKU as a lower-case substring,
        // or the barcode exactly as typed after trimming; an empty query shows everything in the
        // category.
        var visible = _products.Where(p => p.ParentId == null
            && (_category == null || p.Category == _category)
            && (query.Length == 0 || p.Name.ToLowerInvariant().Contains(query)
                || p.Sku.ToLowerInvariant().Contains(query) || p.Barcode == SearchBox.Text.Trim()));
        foreach (var p in visible)
        {
            var variants = _products.Where(v => v.ParentId == p.Id).ToList();
            // A parent shows its variants' summed stock and lowest price, which the card prefixes
            // with "from". Example: variants with stock 3 and 5 priced 450 and 520 cents show 8
            // left, from 4.50. With no variants loaded the parent's own price is used.
            var stock = p.HasVariants ? variants.Sum(v => v.Stock) : p.Stock;
            var price = p.HasVariants && variants.Count > 0 ? variants.Min(v => v.PriceCents) : p.PriceCents;
            var card = ProductCard(p, stock, price, variants.Count);
            card.Click += (_, _) =>
            {
                // Plain products go straight to the cart; a parent opens the picker with its
                // variants sorted by Order, and only a picked one is added.
                if (!p.HasVariants) { Add(p); return; }
                var win = new VariantWindow(p, variants.OrderBy(v => v.Order).ToList()) { Owner = this };
                if (win.ShowDialog().GetValueOrDefault() && win.Picked != null) Add(win.Picked);
            };
            ProductPanel.Children.Add(card);
        }
        if (ProductPanel.Children.Count == 0)
            ProductPanel.Children.Add(EmptyState("\uE721", "No products found", "Try another name, SKU or category."));
    }

    /// <summary>
    /// A stable colour pair per category, so a drink always reads as the same tile.
    /// </summary>
    private static (Color From, Color To) TileColors(string category)
    {
        // Hashes the category name (times 31 plus each char, masked to stay non-negative) into a
        // palette index. For "Tea": 84, then 84×31+101 = 2705, then 2705×31+97 = 83952, and 83952
        // % 8 = 0, the first pair. An empty name also gives 0.
        int hash = 0;
        foreach (var ch in category) hash = (hash * 31 + ch) & int.MaxValue;
        return TilePalette[hash % TilePalette.Length];
    }

    /// <summary>
    /// Gradient start and end for each tile; TileColors picks one by hash, so changing the count or
    /// order of entries changes every category's colour.
    /// </summary>
    private static readonly (Color From, Color To)[] TilePalette =
    [
        (Color.FromRgb(184, 145, 58), Color.FromRgb(122, 91, 28)),
        (Color.FromRgb(15, 118, 110), Color.FromRgb(17, 78, 74)),
        (Color.FromRgb(79, 70, 229), Color.FromRgb(49, 46, 129)),
        (Color.FromRgb(190, 18, 60), Color.FromRgb(136, 19, 55)),
        (Color.FromRgb(21, 128, 61), Color.FromRgb(20, 83, 45)),
        (Color.FromRgb(3, 105, 161), Color.FromRgb(12, 74, 110)),
        (Color.FromRgb(194, 65, 12), Color.FromRgb(124, 45, 18)),
        (Color.FromRgb(71, 85, 105), Color.FromRgb(30, 41, 59))
    ];

    /// <summary>
    /// Shared across renders and instances; an entry leaves only when its download or decode fails.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> ImageCache = [];

    /// <summary>
    /// Only absolute https URLs load; anything else returns null and the card keeps its icon or
    /// initials. A cached image is reused across renders.
    /// </summary>
    private static BitmapImage? ProductImage(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return null;
        if (ImageCache.TryGetValue(url, out var cached)) return cached;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = uri;
            // Decoded at 360 pixels wide, enough for the tile, which keeps memory lower than
            // decoding the full photo.
            image.DecodePixelWidth = 360;
            // OnLoad reads the whole image into memory once loaded, so no stream stays open behind
            // it.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            // A failed download or decode removes the entry, so the next render tries the URL
            // again.
            image.DownloadFailed += (_, _) => ImageCache.Remove(url);
            image.DecodeFailed += (_, _) => ImageCache.Remove(url);
            ImageCache[url] = image;
            return image;
        }
        catch { return null; }
    }

    /// <summary>
    /// Builds a product tile in layers: the gradient, the icon or initials, the photo over both,
    /// then the stock badge and the variant count. Later children draw on top, which is why the
    /// order of the Add calls matters.
    /// </summary>
    private Button ProductCard(Product p, int stock, long price, int options)
    {
        var (from, to) = TileColors(p.Category);
        var panel = new StackPanel();
        var artBox = new Grid { Height = 136 };
        artBox.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new LinearGradientBrush(from, to, 45)
        });
        artBox.Children.Add(new TextBlock
        {
            // The icon when the product has one, the initials otherwise.
            // A photo, when there is one, covers them.
            Text = p.Icon ?? (p.Name.Length >= 2 ? p.Name[..2].ToUpperInvariant() : p.Name),
            FontSize = 46,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Opacity = 0.95,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        });
        var image = ProductImage(p.ImageUrl);
        if (image != null)
            artBox.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill }
            });
        // Stock badge only for tracked items; below 10 it uses the warning plate, and zero or less
        // reads "Out". Example: a stock of 3 shows "3 left" on the warning plate.
        if (p.TrackStock)
        {
            // The stock label sits on a plate so it stays readable over a photo.
            bool low = stock < 10;
            artBox.Children.Add(new Border
            {
                Background = low ? new SolidColorBrush(Color.FromRgb(0xfe, 0xf3, 0xc7))
                    : new SolidColorBrush(Color.FromArgb(0xe6, 0xff, 0xff, 0xff)),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 2, 9, 3),
                Margin = new Thickness(8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = stock <= 0 ? "Out" : $"{stock} left",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = low ? new SolidColorBrush(Color.FromRgb(0x92, 0x40, 0x0e)) : (Brush)FindResource("Text")
                }
            });
        }
        // The option count appears only for a parent with variants, bottom left, clear of the
        // stock badge at top right.
        if (options > 0)
            artBox.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x55, 0, 0, 0)),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 2, 9, 3),
                Margin = new Thickness(8),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Child = new TextBlock { Text = $"{options} options", FontSize = 13, Foreground = Brushes.White }
            });
        panel.Children.Add(artBox);
        panel.Children.Add(new TextBlock
        {
            Text = p.Name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 17,
            Foreground = (Brush)FindResource("Text"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 12, 4, 2)
        });
        var prices = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(4, 0, 4, 4) };
        if (options > 0)
            prices.Children.Add(new TextBlock
            {
                Text = "from ",
                FontSize = 14,
                Foreground = (Brush)FindResource("Muted"),
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 1)
            });
        prices.Children.Add(new TextBlock
        {
            Text = Pos.Money(price),
            FontSize = 21,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("Brand")
        });
        panel.Children.Add(prices);
        return new Button
        {
            Content = panel,
            Style = (Style)FindResource("Tile"),
            Background = Brushes.White,
            BorderBrush = (Brush)FindResource("Line"),
            Margin = new Thickness(0, 0, 16, 16),
            Padding = new Thickness(10),
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Top
        };
    }

    /// <summary>
    /// Centred placeholder used by both the product grid and the cart when they have nothing to
    /// show.
    /// </summary>
    private UIElement EmptyState(string glyph, string title, string hint)
    {
        var panel = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(16, 48, 16, 16) };
        panel.Children.Add(new Border
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            Background = (Brush)FindResource("GoldSoft"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = new TextBlock
            {
                Text = glyph,
                FontFamily = IconFont,
                FontSize = 26,
                Foreground = (Brush)FindResource("Brand"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            }
        });
        panel.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Text"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 12, 0, 2)
        });
        panel.Children.Add(new TextBlock
        {
            Text = hint,
            FontSize = 13,
            Foreground = (Brush)FindResource("Muted"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 280
        });
        return panel;
    }

    /// <summary>
    /// The placeholder hint hides once anything is typed, and the grid filters again on every
    /// keystroke.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        RenderProducts();
    }

    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        // A scanner types the code and presses Enter; exact barcode/SKU match adds directly.
        if (e.Key != Key.Enter) return;
        // Exact match only: the barcode as typed, or the SKU ignoring case, among products whose
        // HasVariants is false. No match leaves the text for the grid filter; a match adds the
        // product and clears the box.
        var code = SearchBox.Text.Trim();
        var match = _products.FirstOrDefault(x => !x.HasVariants
            && (x.Barcode == code || string.Equals(x.Sku, code, StringComparison.OrdinalIgnoreCase)));
        if (match == null) return;
        Add(match);
        SearchBox.Clear();
        e.Handled = true;
    }

    // ---------- Keyboard shortcuts ------------------------------------------

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts run only while the till is up and not busy. With the pay overlay open, every
        // key but Escape is left to the overlay; F11 works on every screen.
        if (PosHost.Visibility == Visibility.Visible && BusyOverlay.Visibility != Visibility.Visible)
        {
            if (PayOverlay.Visibility == Visibility.Visible)
            {
                if (e.Key == Key.Escape) { ClosePay(); e.Handled = true; }
                return;
            }
            // F10 arrives as Key.System with the real key in SystemKey, so it is unwrapped before
            // matching.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Requires Control alone, so Ctrl+Shift+D is not No sale.
            bool ctrl = Modifiers == ModifierKeys.Control;
            var fn = ctrl && key == Key.D ? "nosale"
                : ctrl && key == Key.R ? "return"
                : ctrl && key == Key.F ? "float"
                : ctrl && key == Key.P ? "pricecheck"
                : key switch
                {
                    Key.F1 => "price",
                    Key.F2 => "cash",
                    Key.F3 => "staff",
                    Key.F4 => "void",
                    Key.F5 => "last",
                    Key.F6 => "all",
                    Key.F7 => "discount",
                    Key.F8 => "customer",
                    Key.F9 => "hold",
                    Key.F10 => "recall",
                    Key.F12 => "pay",
                    _ => null
                };
            // A key whose case guard fails in RunKey does nothing, but the press is still marked
            // handled.
            if (fn != null) { RunKey(fn); e.Handled = true; return; }
        }
        if (e.Key == Key.F11) ToggleFullScreen();
    }

    // ---------- Window controls --------------------------------------------

    /// <summary>
    /// Sizes the layout in logical units from the screen shape, the text scale and the
    /// host's size; the ViewBox then fits it to the screen.
    /// </summary>
    private void ApplyDisplay()
    {
        // Computes the logical size of Root from the aspect ratio, the scale percentage and the
        // host size, then a column count for the product grid.
        var ds = DisplaySettings.Current;
        // Auto uses the host's own ratio, or 16:9 while the host has no size yet.
        double shape = ds.Shape switch
        {
            ScreenShape.Wide16x9 => 16.0 / 9,
            ScreenShape.Wide16x10 => 16.0 / 10,
            ScreenShape.Classic4x3 => 4.0 / 3,
            ScreenShape.Classic5x4 => 5.0 / 4,
            ScreenShape.Ultrawide21x9 => 21.0 / 9,
            _ => Host?.ActualWidth > 0 && Host.ActualHeight > 0 ? Host.ActualWidth / Host.ActualHeight : 16.0 / 9
        };
        shape = Math.Clamp(shape, 1.2, 2.5); // 5:4 ... 21:9

        // Scale runs from 70 to 160 percent; a larger scale makes the logical layout smaller, so
        // everything looks bigger once fitted.
        double scale = Math.Clamp(ds.ScalePercent, 70, 160) / 100.0;
        double logicalHeight = ds.FollowSystem && Host != null && Host.ActualHeight > 0 ? Host.ActualHeight : 864;
        // With a fixed shape, the height is limited so the layout still fits the host's width.
        if (ds.FollowSystem && ds.Shape != ScreenShape.Auto && Host is { ActualWidth: > 0, ActualHeight: > 0 })
            logicalHeight = Math.Min(Host.ActualHeight, Host.ActualWidth / shape);
        // Worked example: 16:9, scale 100, FollowSystem off gives height 864 and width 1536. At
        // scale 160 the height falls to 540 and the width to 960, so the minimums lift the width
        // to 1100 (height 618.75) and then the height to 700 (width about 1244).
        double height = logicalHeight / scale;
        double width = height * shape;
        // 1100 and 700 are what the cart, the keypad and the products still fit in.
        if (width < 1100) { width = 1100; height = width / shape; }
        if (height < 700) { height = 700; width = height * shape; }
        width = Math.Round(width);
        height = Math.Round(height);
        if (Root.Width != width) Root.Width = width;
        if (Root.Height != height) Root.Height = height;

        // The sign-in card keeps a wider right margin on a wide layout.
        FormHost.Margin = new Thickness(0, 0, width < 1400 ? 48 : 132, 0);

        // The product panel's own share, minus category rail and cart.
        double products = width - Math.Max(380, width / 2.6) - 1;
        // Example at 1536 wide: the cart side takes max(380, 590.8), leaving 944.2, and (944.2 −
        // 32) / 210 gives 4 columns, within the clamp of 4 to 6. A fixed column setting overrides
        // this.
        int columns = ds.ProductColumns > 0 ? ds.ProductColumns
            : Math.Clamp((int)((products - 32) / 210), 4, 6);
        if (ProductPanel.Columns != columns) ProductPanel.Columns = columns;
    }

    /// <summary>
    /// Settings apply live through the callback, and the layout is recomputed with them.
    /// </summary>
    private void DisplaySettings_Click(object sender, RoutedEventArgs e)
    {
        new DisplaySettingsWindow(s => { DisplayEngine.Apply(s); ApplyDisplay(); }) { Owner = this }.ShowDialog();
        if (PosHost.Visibility == Visibility.Visible) SearchBox.Focus();
    }

    private void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void FullScreen_Click(object sender, RoutedEventArgs e) => ToggleFullScreen();

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private void ToggleFullScreen()
    {
        // A borderless style marks full screen here, as it does in the constructor.
        var maximised = WindowStyle == WindowStyle.None;
        // Restored first and maximized last, so the maximize is applied with the new style in
        // place; either way the window ends maximized.
        WindowState = WindowState.Normal;
        WindowStyle = maximised ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        ResizeMode = maximised ? ResizeMode.CanResize : ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
    }

    // ---------- Cart ---------------------------------------------------------

    private void Add(Product p)
    {
        // One confirmation per sale, even across several age-restricted lines.
        if (p.MinAge > 0 && !_ageChecked && !AskAge(p.MinAge, p.Name)) return;
        // Merges by product id: a second scan raises the quantity and leaves any overridden price
        // on the line. The added product becomes the selection.
        var existing = _cart.FirstOrDefault(l => l.Product.Id == p.Id);
        if (existing == null) _cart.Add(new CartLine(p));
        else existing.Qty++;
        _selectedId = p.Id;
        RenderCart();
    }

    /// <summary>
    /// Asks the cashier to check the customer's ID for an age-restricted item. One
    /// confirmation covers the rest of the sale.
    /// </summary>
    private bool AskAge(int age, string name)
    {
        // Works out the latest birth date that qualifies, age years back from today, for the
        // cashier to compare with the ID. No is the default button, so a stray Enter does not pass
        // the check.
        var mustBeBornBy = DateTime.Today.AddYears(-age).ToString("dd MMM yyyy");
        var ok = MessageBox.Show(this,
            Loc.Tx($"{name} is for customers aged {age} and above.\n\nCheck the customer's IC: they must be born on or before {mustBeBornBy}.\n\nYes = IC checked ({age}+)    No = not old enough"),
            Loc.Tx($"Age check · {age}+"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        if (ok) _ageChecked = true;
        return ok;
    }

    /// <summary>
    /// Clears everything that belongs to one sale, apart from the cart itself.
    /// </summary>
    private void ResetSale()
    {
        // Leaves _cart and _held alone; callers clear the cart themselves when a sale ends. The
        // service charge goes back on for the next sale.
        _selectedId = null;
        _discount = null; _discountReason = ""; _approvalPin = ""; _approverId = "";
        _staff = null; _ageChecked = false; _customer = null; _serviceOn = true;
        _splits.Clear();
    }

    /// <summary>
    /// Dispatches a key id. Guards on the case labels make a key do nothing when it has nothing to
    /// act on, such as Void item with no selection or Void last on an empty cart; unknown ids fall
    /// through.
    /// </summary>
    private void RunKey(string id)
    {
        switch (id)
        {
            case "void" when Selected is CartLine line:
                VoidLine(line); break;
            // Voids the last line in the cart, which is the last new product rather than the last
            // scan: rescanning an earlier product only raises that line's quantity.
            case "last" when _cart.Count > 0:
                VoidLine(_cart[^1]); break;
            case "all" when _cart.Count > 0:
                if (MessageBox.Show(this, Loc.Tx("Void all items and cancel this sale?"), Loc.Tx("Void all"),
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) break;
                // The audit detail reads like "3 lines", and the amount is the sum of Unit × Qty
                // over every line.
                Guarded("cancel_sale", $"{_cart.Count} line{(_cart.Count == 1 ? "" : "s")}",
                    _cart.Sum(l => l.Unit * l.Qty), () => { _cart.Clear(); ResetSale(); RenderCart(); });
                break;
            case "staff": StaffPurchase(); break;
            // Shortcuts reuse the click handlers with a fresh event object.
            case "cash": Cash_Click(this, new RoutedEventArgs()); break;
            case "discount": OpenDiscount(); break;
            case "customer": PickCustomer(); break;
            case "minus" when Selected is { Qty: > 1 } less:
                // Dropping a qty is a void of that item, and the audit log must say one was.
                Guarded("void_item", less.Product.Name + " × 1", less.Unit, () => { less.Qty--; RenderCart(); });
                break;
            case "plus" when Selected is CartLine more:
                more.Qty++; RenderCart(); break;
            case "hold": Hold(); break;
            case "recall": Recall(); break;
            case "pay": OpenPay(); break;
            case "price": OverridePrice(); break;
            case "pricecheck": PriceCheck(); break;
            // Next and Back only change the page; LayoutKeys swaps the eight tiles.
            case "next": _keyPage = 1; LayoutKeys(); break;
            case "back": _keyPage = 0; LayoutKeys(); break;
            // Float runs only while the server says a float is needed.
            case "float" when Pos.Bool(_me, "needsFloat"): FloatMoney_Click(this, new RoutedEventArgs()); break;
            case "nosale": NoSale(); break;
            case "return": ReturnNoReceipt(); break;
        }
        if (id == "recall") return; // the menu gives the focus back when it closes
        // Closing a dialog gives focus back on its own. A key the cashier pressed with the
        // mouse has left the keyboard on a tile, which a scanner's next barcode then fires.
        if (PayOverlay.Visibility != Visibility.Visible) SearchBox.Focus();
    }

    /// <summary>
    /// Opens a keypad menu and gives the search box the focus back when it closes.
    /// </summary>
    private void OpenKeyMenu(ContextMenu menu)
    {
        // An empty menu is not shown. The focus handler skips the search box while the pay overlay
        // is open, so it does not take focus from the tendered box.
        if (menu.Items.Count == 0) return;
        menu.Closed += (_, _) => { if (PayOverlay.Visibility != Visibility.Visible) SearchBox.Focus(); };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Price lookup, from the keypad or its shortcut. The search box's own text
    /// pre-fills it, since a cashier at the counter holding up a product types there.
    /// </summary>
    private void PriceCheck()
    {
        var typed = SearchBox.Text.Trim();
        var win = new PriceCheckWindow(_api, typed.Length > 0 ? typed : null) { Owner = this };
        if (!win.ShowDialog().GetValueOrDefault()) return;
        // The product the window asks to add is looked up in the local catalogue; an id not loaded
        // here is ignored.
        if (win.AddProductId != null)
        {
            var p = _products.FirstOrDefault(x => x.Id == win.AddProductId);
            if (p != null) { SearchBox.Clear(); Add(p); }
        }
    }

    /// <summary>
    /// Voids a whole line through the supervisor flow; afterwards the last line becomes the
    /// selection, or none when the cart is empty.
    /// </summary>
    private void VoidLine(CartLine line) => Guarded("void_item", $"{line.Product.Name} × {line.Qty}",
        line.Unit * line.Qty, () =>
        {
            _cart.Remove(line);
            _selectedId = _cart.Count > 0 ? _cart[^1].Product.Id : null;
            RenderCart();
        });

    // ---------- Supervisor controls ----------------------------------------

    private bool Counter(string key) => (_me?["counter"] as JsonObject)?[key] != null
        ? Pos.Bool(_me?["counter"] as JsonObject, key)
        : true; // permissions not reported: the server still decides at the last step

    /// <summary>
    /// Page one and page two of the keypad, eight tiles each. The float sets put Float first on
    /// page one and drop Void all to make room; both second pages hold the same keys.
    /// </summary>
    private static readonly string[] MainKeys =
        ["void", "minus", "plus", "discount", "all", "hold", "recall", "next"];
    private static readonly string[] MainKeys2 =
        ["pricecheck", "last", "price", "staff", "cash", "nosale", "return", "back"];
    private static readonly string[] FloatKeys =
        ["float", "void", "minus", "plus", "discount", "hold", "recall", "next"];
    private static readonly string[] FloatKeys2 =
        ["pricecheck", "last", "price", "staff", "cash", "nosale", "return", "back"];

    /// <summary>
    /// Eight keys per page: the Float key leads page one while a float is needed, and
    /// Next and Back switch between the pages.
    /// </summary>
    private void LayoutKeys()
    {
        // Picks the set by page and float state and rebuilds KeyPanel only when it differs from
        // the shown one, so the frequent calls from RenderCart cost nothing when nothing changed.
        // SequenceEqual compares the ids, not the array instances.
        var floatNeeded = Pos.Bool(_me, "needsFloat");
        var keys = _keyPage == 0 ? (floatNeeded ? FloatKeys : MainKeys) : (floatNeeded ? FloatKeys2 : MainKeys2);
        if (keys.SequenceEqual(_shownKeys)) return;
        _shownKeys = keys;
        KeyPanel.Children.Clear();
        foreach (var id in keys) KeyPanel.Children.Add(_keys[id]);
    }

    /// <summary>
    /// Reason list for a dialog from the reasons object in _me under kind; a missing list gives
    /// none, and non-string or empty entries are skipped.
    /// </summary>
    private List<string> Reasons(string kind) => (_me?["reasons"]?[kind] as JsonArray ?? [])
        .Select(x => x is JsonValue v && v.TryGetValue<string>(out var s) ? s : "").Where(t => t.Length > 0).ToList();

    /// <summary>
    /// Adds the approver's ID and PIN when the dialog collected them.
    /// </summary>
    private static void AddApproval(JsonObject body, CounterWindow dlg)
    {
        // No PIN collected means no approver fields in the body at all.
        if (dlg.ApprovalPin.Length == 0) return;
        body["approverId"] = dlg.ApproverId;
        body["approvalPin"] = dlg.ApprovalPin;
    }

    /// <summary>
    /// Every supervisor key ends in an ID and a reason that the server checks and
    /// keeps in the audit log.
    /// </summary>
    private async void Guarded(string action, string detail, long cents, Action run)
    {
        // Runs a supervisor action: the dialog collects a reason and is told whether this ID lacks
        // the matching counter right, and the authorize call must succeed before run changes the
        // cart. A cancelled dialog or a refused call leaves the cart untouched.
        var permission = action == "void_item" ? "voidItem" : "cancelSale";
        var dlg = new CounterWindow(action == "void_item" ? "Void item" : "Cancel sale", detail + " · " + Pos.Money(cents), Reasons("void"), !Counter(permission)) { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        var body = new JsonObject { ["action"] = action, ["detail"] = detail, ["amountCents"] = cents, ["reason"] = dlg.Reason };
        AddApproval(body, dlg);
        await Busy(async () =>
        {
            await _api.Post("/api/v1/pos/authorize", body);
            run();
        });
    }

    /// <summary>Replaces the list price of the selected line, with a reason.</summary>
    private async void OverridePrice()
    {
        // Not offered during a staff purchase. The authorize body carries the list price as the
        // amount and the new price separately.
        if (Selected is not CartLine line || _staff != null) return;
        var dlg = new CounterWindow("Price override", line.Product.Name, Reasons("price"), !Counter("priceOverride"), line.Product.PriceCents) { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        var body = new JsonObject
        {
            ["action"] = "price_override",
            ["detail"] = line.Product.Name,
            ["amountCents"] = line.Product.PriceCents,
            ["reason"] = dlg.Reason,
            ["productId"] = line.Product.Id,
            ["priceCents"] = dlg.PriceCents
        };
        AddApproval(body, dlg);
        await Busy(async () =>
        {
            await _api.Post("/api/v1/pos/authorize", body);
            // Setting the list price back clears the override instead of storing an equal one, so
            // the override badge disappears.
            line.PriceCents = dlg.PriceCents == line.Product.PriceCents ? null : dlg.PriceCents;
            RenderCart();
        });
    }

    /// <summary>
    /// Opens the drawer with no sale after an authorized reason. The slip prints only when the
    /// server accepted the request, and done is how that is learned through Busy.
    /// </summary>
    private async void NoSale()
    {
        var dlg = new CounterWindow("No sale", "Open the cash drawer without a sale. This is logged with your ID.", Reasons("noSale"), !Counter("noSale"), null, false, "Confirm")
        { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        var body = new JsonObject { ["action"] = "no_sale", ["detail"] = "Drawer opened without a sale", ["amountCents"] = 0L, ["reason"] = dlg.Reason };
        AddApproval(body, dlg);
        var done = false;
        await Busy(async () => { await _api.Post("/api/v1/pos/authorize", body); done = true; });
        if (!done) return;
        Receipts.Print(Receipts.Simple(Pos.Str(_me?["shop"], "name") ?? "", "NO SALE",
            ("Date", DateTime.Now.ToString("dd/MM/yyyy HH:mm")), ("Reason", dlg.Reason)), "No sale");
        SearchBox.Focus();
    }

    /// <summary>
    /// A return without the original slip, refunded in cash at today's price. The
    /// dialog decides whether the stock goes back on the shelf.
    /// </summary>
    private async void ReturnNoReceipt()
    {
        // Refunds the cart as a return without receipt; not offered during a staff purchase or on
        // an empty cart. The priced copy uses new CartLines with only product and quantity, no
        // discount, cash pricing and no service charge or splits.
        if (_cart.Count == 0 || _staff != null) return;
        // Priced at today's list price, without overrides, discounts or service charge.
        var cents = Pos.PriceCart([.. _cart.Select(l => new CartLine(l.Product, l.Qty))], null, true, 0, 0).Total;
        var qty = _cart.Sum(l => l.Qty);
        var dlg = new CounterWindow("Return without receipt", $"{qty} item{(qty == 1 ? "" : "s")} at today's price. Give the customer {Pos.Money(cents)} from the drawer.", Reasons("refund"), !Counter("returnNoReceipt"), null, true, "Refund " + Pos.Money(cents))
        { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        var body = new JsonObject
        {
            ["lines"] = new JsonArray([.. _cart.Select(l => (JsonNode?)new JsonObject
            {
                ["productId"] = l.Product.Id,
                ["qty"] = l.Qty
            })]),
            ["restock"] = dlg.Restock,
            ["reason"] = dlg.Reason
        };
        AddApproval(body, dlg);
        JsonObject? res = null;
        // Slip lines are taken before Busy clears the cart; each is quantity × list price.
        var lines = _cart.Select(l => ($"{l.Qty} × {l.Product.Name}", Pos.Money(l.Product.PriceCents * l.Qty))).ToList();
        // The cart is cleared and Refresh runs only after the server records the return.
        await Busy(async () => { res = await _api.Post("/api/v1/returns", body); _cart.Clear(); ResetSale(); RenderCart(); await Refresh(); });
        if (res == null) return;
        if (!Receipts.Print(Receipts.Simple(Pos.Str(_me?["shop"], "name") ?? "", "RETURN · NO RECEIPT",
            new[] { ("Refund no.", Pos.Str(res, "number") ?? ""), ("Date", DateTime.Now.ToString("dd/MM/yyyy HH:mm")) }
                .Concat(lines).Append(("Cash refund", Pos.Money(Pos.Long(res, "amountCents")))).Append(("Reason", dlg.Reason))),
            "Return " + Pos.Str(res, "number")))
            MessageBox.Show(this, Loc.Tx($"Return {Pos.Str(res, "number")}: give the customer {Pos.Money(Pos.Long(res, "amountCents"))} from the drawer."),
                Loc.Tx("Return without receipt"), MessageBoxButton.OK, MessageBoxImage.Information);
        SearchBox.Focus();
    }

    /// <summary>
    /// A staff purchase: the buying employee signs with their own Employee ID and PIN,
    /// and the server prices their discount. Pressing the key again on a staged purchase
    /// backs out of it.
    /// </summary>
    private void StaffPurchase()
    {
        // The rate is in basis points, so 1000 reads as "10% off". The first press stages the
        // buyer's credentials; a second press before paying drops them together with the discount
        // mark.
        if (_cart.Count == 0) return;
        var percent = Pos.Long(_me, "staffDiscountBps");
        if (_staff != null)
        {
            // A second press before submitting is a change of mind, not of account.
            _staff = null;
            _discount = null;
            RenderCart();
            return;
        }
        // Refused for an ID without the right, or when the shop's staff rate is zero.
        if (!Counter("staffPurchase") || percent <= 0)
        {
            ShowError("Staff purchase is not available for your ID.");
            return;
        }
        var dlg = new CredentialWindow($"Staff purchase · {(decimal)percent / 100:0.##}% off",
            "The buying employee types their own Employee ID and 6-digit login PIN. You cannot ring your own staff purchase.",
            "Employee ID", "Their PIN", 6) { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        _staff = (dlg.Id, dlg.Pin);
        // The server prices the discount; this only marks the sale on the way there.
        _discount = new Discount(true, percent);
        _discountReason = _approvalPin = _approverId = "";
        RenderCart();
    }

    // ---------- Held bills --------------------------------------------------

    private void Hold()
    {
        // Parks the current cart with its customer, starts a clean sale, and saves the held list
        // at once.
        if (_cart.Count == 0) return;
        if (_held.Count >= 20) { ShowError("Up to 20 bills can be held. Recall one first."); return; }
        _held.Add(HeldOfCart());
        _cart.Clear();
        ResetSale();
        SaveHeld();
        RenderCart();
    }

    /// <summary>
    /// The label is the customer's name, or "Bill n" with n one more than the count already held,
    /// plus the time. Lines are copied with quantity and overridden price; promotions are priced
    /// again by RefreshPromos after a recall.
    /// </summary>
    private (string Label, List<CartLine> Lines, Customer? Customer) HeldOfCart() =>
        ($"{_customer?.Name ?? $"Bill {_held.Count + 1}"} · {DateTime.Now:HH:mm}",
            _cart.Select(l => new CartLine(l.Product, l.Qty, l.PriceCents)).ToList(), _customer);

    /// <summary>
    /// Lists the held bills by the recall key. Picking one brings it back to the cart
    /// and holds whatever was being rung up instead.
    /// </summary>
    private void Recall()
    {
        // Lists held bills with item count and total. Picking one swaps it with the current cart:
        // the chosen bill leaves the list and a non-empty cart is held in its place.
        if (_held.Count == 0) return;
        var menu = new ContextMenu { PlacementTarget = _keys["recall"], Placement = PlacementMode.Top };
        foreach (var bill in _held.ToList())
        {
            var header = new StackPanel();
            header.Children.Add(new TextBlock { Text = bill.Label, FontWeight = FontWeights.SemiBold });
            header.Children.Add(new TextBlock
            {
                Text = $"{bill.Lines.Sum(l => l.Qty)} items",
                FontSize = 12,
                FontWeight = FontWeights.Normal,
                Foreground = (Brush)FindResource("Muted")
            });
            var item = new MenuItem
            {
                Header = header,
                InputGestureText = Pos.Money(Pos.TotalsOf(bill.Lines).Total),
                Icon = new TextBlock { Text = "\uE81C", FontFamily = IconFont, FontSize = 18, Foreground = (Brush)FindResource("Brand") }
            };
            item.Click += (_, _) =>
            {
                _held.Remove(bill);
                if (_cart.Count > 0) _held.Add(HeldOfCart());
                _cart.Clear();
                _cart.AddRange(bill.Lines);
                // ResetSale runs before the customer is set, since it would otherwise clear the
                // recalled customer.
                ResetSale();
                _customer = bill.Customer;
                _selectedId = _cart.Count > 0 ? _cart[^1].Product.Id : null;
                SaveHeld();
                RenderCart();
            };
            menu.Items.Add(item);
        }
        OpenKeyMenu(menu);
    }

    /// <summary>
    /// Saves the held bills, so a till that restarts can show them again. An overridden
    /// price is kept with its line.
    /// </summary>
    private void SaveHeld()
    {
        // Writes every held bill to the store as JSON: product id, quantity, an overridden price
        // only when present, the label, and the customer's id, name, phone and points.
        var json = new JsonArray();
        foreach (var bill in _held)
        {
            var lines = new JsonArray();
            foreach (var l in bill.Lines)
            {
                var line = new JsonObject
                {
                    ["productId"] = l.Product.Id,
                    ["qty"] = l.Qty
                };
                if (l.PriceCents is { } price) line["priceCents"] = price;
                lines.Add(line);
            }
            var node = new JsonObject { ["label"] = bill.Label, ["lines"] = lines };
            if (bill.Customer is { } c)
                node["customer"] = new JsonObject
                {
                    ["id"] = c.Id, ["name"] = c.Name, ["phone"] = c.Phone, ["loyaltyPoints"] = c.LoyaltyPoints
                };
            json.Add(node);
        }
        _store.Held = json.ToJsonString();
    }

    private void RestoreHeld()
    {
        // Restores only into an empty list, so a later catalogue load cannot double the bills. A
        // duplicate product id makes ToDictionary throw before any bill is read, and the catch
        // leaves the list empty; any other failure stops the restore where it happened.
        if (_held.Count > 0 || string.IsNullOrEmpty(_store.Held)) return;
        try
        {
            if (JsonNode.Parse(_store.Held) is not JsonArray json) return;
            // Lines whose product no longer exists are dropped, not restored.
            var byId = _products.ToDictionary(p => p.Id);
            foreach (var node in json)
            {
                // Quantities below 1 come back as 1, and lines whose product is no longer in the
                // catalogue are dropped.
                var lines = (node?["lines"] as JsonArray ?? [])
                    .Select(l => byId.TryGetValue(Pos.Str(l, "productId") ?? "", out var p)
                        ? new CartLine(p, (int)Math.Max(1, Pos.Long(l, "qty")),
                            l?["priceCents"] == null ? null : Pos.Long(l, "priceCents"))
                        : null)
                    .OfType<CartLine>().ToList();
                var customerNode = node?["customer"] as JsonObject;
                // A customer is rebuilt only when the saved one has an id.
                Customer? customer = customerNode != null && Pos.Str(customerNode, "id") != null
                    ? Customer.From(customerNode) : null;
                // A bill with no lines left is skipped.
                if (lines.Count > 0) _held.Add((Pos.Str(node, "label") ?? $"Bill {_held.Count + 1}", lines, customer));
            }
        }
        catch { /* an unreadable snapshot is no snapshot */ }
    }

    /// <summary>
    /// Null when nothing is selected or the selected product is no longer in the cart.
    /// </summary>
    private CartLine? Selected => _cart.FirstOrDefault(l => l.Product.Id == _selectedId);

    /// <summary>
    /// The one figure the keypad, the service row, the Pay screen and the customer display
    /// all agree on, kept in one place so it cannot drift between them.
    /// </summary>
    private int ServiceBps => (int)Pos.Long(_me?["shop"], "serviceChargeBps");

    /// <summary>
    /// A points split counts only while a customer is attached to the sale. Dropped here
    /// rather than refused, so clearing the customer quietly removes it.
    /// </summary>
    private List<Split> ActiveSplits => [.. _splits.Where(s => s.Method != "POINTS" || _customer != null)];

    /// <summary>
    /// Every cart figure passes through here: the cash flag goes to Pos.PriceCart as given, the
    /// service rate is zero while switched off, and the split amounts are summed for the pricing
    /// call.
    /// </summary>
    private Totals CurrentTotals(bool cash, IEnumerable<Split>? splits = null) =>
        Pos.PriceCart(_cart, _discount, cash, _serviceOn ? ServiceBps : 0, (splits ?? []).Sum(s => s.AmountCents));

    /// <summary>
    /// Asks the server which promotions the cart earns and shows them on its lines. The cart as
    /// last priced is kept, so the same cart is never asked twice. Offline, the lines keep what
    /// they had: the server prices the sale at checkout anyway.
    /// </summary>
    private async Task RefreshPromos()
    {
        // Builds the body the server prices and uses its JSON as the cart's fingerprint: the same
        // lines, quantities, overrides and customer mean no call.
        var body = new JsonObject
        {
            ["lines"] = new JsonArray([.. _cart.Select(l => (JsonNode?)new JsonObject
            {
                ["productId"] = l.Product.Id,
                ["qty"] = l.Qty,
                ["priceCents"] = l.PriceCents
            })]),
            ["customerId"] = _customer?.Id
        };
        var key = body.ToJsonString();
        if (key == _promoKey) return;
        // An empty cart is recorded without a call, so the next non-empty cart is always asked.
        if (_cart.Count == 0) { _promoKey = key; return; }
        try
        {
            var priced = (await _api.Post("/api/v1/cart/price", body))["lines"] as JsonArray ?? [];
            // Each line takes the promo from the reply line with the same product id, which holds
            // because the cart has one line per product.
            foreach (var line in _cart)
            {
                var promo = priced.FirstOrDefault(p => Pos.Str(p, "productId") == line.Product.Id);
                line.Promo = Pos.Long(promo, "promoCents");
                line.PromoNames = Pos.Str(promo, "promoNames") ?? "";
            }
            // Stored only after success, so the next RenderCart, even one that only moves the
            // selection, asks again.
            _promoKey = key;
            RenderCart();
        }
        catch (ApiException) { /* offline: the lines keep their promotions */ }
    }

    private void OpenDiscount()
    {
        if (_cart.Count == 0) return;
        // The limit is in basis points, 1000 before any session context is loaded.
        var limit = (int)(_me == null ? 1000 : Pos.Long(_me, "discountLimitBps"));
        var dlg = new DiscountWindow(_cart, _discount, _discountReason, limit, Reasons("discount")) { Owner = this };
        if (!dlg.ShowDialog().GetValueOrDefault()) return;
        _discount = dlg.Result;
        // Clearing the discount in the dialog also clears its reason and approval.
        _discountReason = _discount == null ? "" : dlg.Reason;
        _approvalPin = _discount == null ? "" : dlg.ApprovalPin;
        _approverId = _discount == null ? "" : dlg.ApproverId;
        RenderCart();
    }

    /// <summary>
    /// A cancelled picker keeps the current customer; a pick replaces it, and RenderCart then
    /// prices promotions for the new one.
    /// </summary>
    private void PickCustomer()
    {
        var win = new CustomerWindow(_api) { Owner = this };
        if (!win.ShowDialog().GetValueOrDefault() || win.Picked == null) return;
        _customer = win.Picked;
        RenderCart();
    }

    private void Customer_Click(object sender, RoutedEventArgs e) => PickCustomer();

    /// <summary>
    /// Removing the customer also drops any points splits, through ActiveSplits.
    /// </summary>
    private void CustomerRemove_Click(object sender, RoutedEventArgs e)
    {
        _customer = null;
        RenderCart();
    }

    /// <summary>
    /// Read from the checkbox and re-rendered, so the totals, the customer display and the pay
    /// screen follow.
    /// </summary>
    private void Service_Click(object sender, RoutedEventArgs e)
    {
        _serviceOn = ServiceCheck.IsChecked == true;
        RenderCart();
    }

    private void Tendered_TextChanged(object sender, TextChangedEventArgs e) => RenderPay();

    /// <summary>
    /// Enter in the tendered box confirms only when the Confirm button would be enabled.
    /// </summary>
    private void Tendered_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || !ConfirmPayButton.IsEnabled) return;
        e.Handled = true;
        Pay_Click(sender, e);
    }

    // ---------- Cart ---------------------------------------------------------

    private void RenderCart()
    {
        // Rebuilds every row from scratch, then refreshes the keypad state, the customer line and
        // the totals. Every cart change ends here, which also restarts the promo debounce.
        CartPanel.Children.Clear();
        if (_cart.Count == 0)
            CartPanel.Children.Add(EmptyState("\uE7BF", "No items yet", "Click a product or scan a barcode to start the sale."));
        // n numbers the rows from 1 in cart order.
        int n = 0;
        foreach (var line in _cart.ToList())
        {
            n++;
            var selected = line.Product.Id == _selectedId;
            // The row's content: quantity badge on the left, line total on the right,
            // name and details between.
            var mat = new DockPanel();
            var (from, to) = TileColors(line.Product.Category);
            mat.Children.Add(Docked(new Border
            {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                // The quantity stays readable: white on the gradient, colour on tint.
                Background = selected ? (Brush)FindResource("GoldGradient")
                    : new SolidColorBrush(Color.FromArgb(0x22, from.R, from.G, from.B)),
                Child = new TextBlock
                {
                    Text = $"{line.Qty}×",
                    FontSize = 13,
                    FontWeight = FontWeights.Bold,
                    Foreground = selected ? Brushes.White : new SolidColorBrush(from),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                }
            }, Dock.Left));
            mat.Children.Add(Docked(new TextBlock
            {
                Text = Pos.Money(line.Unit * line.Qty),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Text"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            }, Dock.Right));
            var info = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = $"{n}. {line.Product.Name}",
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource("Text"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            var meta = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            meta.Children.Add(new TextBlock { Text = Pos.Money(line.Unit) + " each", Foreground = (Brush)FindResource("Muted"), FontSize = 14 });
            if (line.PriceCents != null)
                meta.Children.Add(new Border
                {
                    Background = (Brush)FindResource("GoldSoft"),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 0, 5, 1),
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock { Text = "Price override · was " + Pos.Money(line.Product.PriceCents), FontSize = 11, Foreground = (Brush)FindResource("Brand") }
                });
            info.Children.Add(meta);
            if (line.Promo > 0)
                info.Children.Add(new TextBlock
                {
                    Text = line.PromoNames + " · −" + Pos.Money(line.Promo),
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = (Brush)FindResource("Success")
                });
            if (line.Product.MinAge > 0)
                meta.Children.Add(new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(254, 226, 226)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(5, 0, 5, 1),
                    Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = $"{line.Product.MinAge}+",
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = (Brush)FindResource("Danger")
                    }
                });
            mat.Children.Add(info);
            var row = new Button
            {
                Content = mat,
                Style = (Style)FindResource("Row"),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 11, 18, 11),
                Background = selected ? (Brush)FindResource("GoldSoft") : Brushes.White,
                BorderBrush = selected ? (Brush)FindResource("Brand") : (Brush)FindResource("Line"),
                BorderThickness = new Thickness(selected ? 4 : 0, 0, 0, 1),
                Cursor = System.Windows.Input.Cursors.Hand,
                Focusable = false
            };
            // Selecting a row only moves the selection. The row cannot take focus, so the search
            // box keeps it for the scanner.
            row.Click += (_, _) => { _selectedId = line.Product.Id; RenderCart(); };
            CartPanel.Children.Add(row);
        }
        // Price the cart after a 250 ms pause, so a burst of scans asks the server once.
        _promoTimer.Stop();
        // Stop then Start restarts the 250 ms wait, so scans 100 ms apart keep pushing the call
        // back until the burst ends.
        _promoTimer.Start();
        var units = _cart.Sum(l => l.Qty);
        ItemsText.Text = units == 0 ? "" : $"{units} item{(units == 1 ? "" : "s")}";
        // Key state follows the cart: void and plus need a selection, minus a quantity above 1,
        // and price, discount and return are off during a staff purchase.
        var selectedLine = Selected;
        _keys["void"].IsEnabled = selectedLine != null;
        _keys["last"].IsEnabled = _cart.Count > 0;
        _keys["all"].IsEnabled = _cart.Count > 0;
        _keys["discount"].IsEnabled = _cart.Count > 0 && _staff == null;
        _keys["staff"].IsEnabled = _cart.Count > 0 && Counter("staffPurchase")
            && Pos.Long(_me, "staffDiscountBps") > 0;
        _keys["cash"].IsEnabled = Counter("cashMovement") && _me?["shift"] is JsonObject;
        _keys["float"].IsEnabled = Pos.Bool(_me, "needsFloat");
        // Runs after the float state is read, so the Float tile appears or leaves with the right
        // page.
        LayoutKeys();
        _keys["price"].IsEnabled = selectedLine != null && _staff == null;
        _keys["return"].IsEnabled = _cart.Count > 0 && _staff == null;
        _keyLabels["staff"].Text = _staff == null ? "Staff" : "Staff ✓";
        _keys["hold"].IsEnabled = _cart.Count > 0;
        _keys["minus"].IsEnabled = selectedLine is { Qty: > 1 };
        _keys["plus"].IsEnabled = selectedLine != null;
        _keys["recall"].IsEnabled = _held.Count > 0;
        _keyLabels["recall"].Text = _held.Count > 0 ? $"Recall ({_held.Count})" : "Recall";
        // A tile turns gold while it is working, so the cashier sees a discount on the bill without opening it.
        _keys["discount"].Background = _discount == null ? Brushes.White : (Brush)FindResource("GoldSoft");
        _keys["discount"].BorderBrush = _discount == null ? (Brush)FindResource("Line") : (Brush)FindResource("Gold");
        _keyLabels["discount"].Text = _discount == null ? "Discount" : "Discount ✓";
        _keys["float"].Background = Pos.Bool(_me, "needsFloat") ? (Brush)FindResource("GoldSoft") : Brushes.White;
        _keys["float"].BorderBrush = Pos.Bool(_me, "needsFloat") ? (Brush)FindResource("Gold") : (Brush)FindResource("Line");

        CustomerText.Text = _customer is { } c ? $"{c.Name}{(c.Phone == null ? "" : " · " + c.Phone)} · {c.LoyaltyPoints} pts" : "Customer (optional) · F8";
        CustomerText.Foreground = _customer == null ? (Brush)FindResource("Slate500") : (Brush)FindResource("Slate900");
        CustomerRemoveButton.Visibility = _customer == null ? Visibility.Collapsed : Visibility.Visible;

        RenderTotals();
    }

    /// <summary>
    /// Sets the dock side and returns the element, so it can be added inline.
    /// </summary>
    private static UIElement Docked(UIElement e, Dock d) { DockPanel.SetDock(e, d); return e; }

    private void RenderTotals()
    {
        // The cart panel always shows cash pricing with no splits; the pay screen recomputes with
        // the chosen method and splits.
        var t = CurrentTotals(true);
        SubtotalText.Text = Pos.Money(t.Subtotal);
        PromoRow.Visibility = t.Promo > 0 ? Visibility.Visible : Visibility.Collapsed;
        PromoText.Text = "−" + Pos.Money(t.Promo);
        DiscountRow.Visibility = t.Discount > 0 ? Visibility.Visible : Visibility.Collapsed;
        DiscountText.Text = "−" + Pos.Money(t.Discount);
        // The service charge row shows only when the shop charges one.
        ServiceRow.Visibility = ServiceBps > 0 ? Visibility.Visible : Visibility.Collapsed;
        ServiceCheck.Content = $"Service charge {ServiceBps / 100M:0.##}%";
        ServiceCheck.IsChecked = _serviceOn;
        ServiceText.Text = Pos.Money(t.Service);
        TaxText.Text = Pos.Money(t.Tax);
        RoundingText.Text = Pos.Money(t.Rounding);
        TotalText.Text = Pos.Money(t.Total);
        // Pay stays off for an empty cart or while the server reports a POS block.
        var ready = _cart.Count > 0 && Pos.Str(_me, "posBlocked") == null;
        PayButton.Content = "Pay  ·  F12";
        PayButton.IsEnabled = ready;
        _display?.ShowCart(_cart, t, _customer);
        RenderPay();
    }

    private void OpenPay_Click(object sender, RoutedEventArgs e) => OpenPay();
    private void ClosePay_Click(object sender, RoutedEventArgs e) => ClosePay();

    /// <summary>
    /// Opens the pay overlay with Cash, no splits and empty boxes. A cart never age-checked in this
    /// sale asks once first, with the highest minimum age among its lines; a No keeps the overlay
    /// shut.
    /// </summary>
    private void OpenPay()
    {
        if (_cart.Count == 0 || Pos.Str(_me, "posBlocked") != null) return;
        if (!_ageChecked)
        {
            // A recalled bill can hold age-restricted items nobody was asked about in this sale.
            var restricted = _cart.FirstOrDefault(l => l.Product.MinAge > 0);
            if (restricted != null && !AskAge(_cart.Max(l => l.Product.MinAge), restricted.Product.Name)) return;
        }
        _method = Method.Cash;
        _splits.Clear();
        TenderedBox.Clear();
        SplitAmountBox.Clear();
        SplitBox.Visibility = Visibility.Collapsed;
        SplitErrorText.Visibility = Visibility.Collapsed;
        PayOverlay.Visibility = Visibility.Visible;
        RenderPay();
        TenderedBox.Focus();
    }

    private void ClosePay()
    {
        PayOverlay.Visibility = Visibility.Collapsed;
        SearchBox.Focus();
    }

    /// <summary>
    /// Offers the non-cash methods, plus Points when the customer has a balance, with the first
    /// option preselected.
    /// </summary>
    private void SplitOpen_Click(object sender, RoutedEventArgs e)
    {
        SplitMethodBox.ItemsSource = SplitOptions();
        SplitMethodBox.SelectedIndex = 0;
        SplitBox.Visibility = Visibility.Visible;
        SplitAmountBox.Focus();
    }

    // One tap for the common case: pay with the points a customer can already see, rather
    // than making them recall a number. The cashier can still lower it before adding.
    private void UsePoints_Click(object sender, RoutedEventArgs e)
    {
        // Pre-fills a points split with the customer's points or the amount left less one cent,
        // whichever is smaller; points count as cents one to one. Example: 2500 points and 18.30
        // left gives 1829, shown as "18.29"; 900 points gives "9.00".
        if (_customer == null) return;
        var options = SplitOptions();
        SplitMethodBox.ItemsSource = options;
        SplitMethodBox.SelectedIndex = options.FindIndex(o => o.Method == "POINTS");
        var remaining = CurrentTotals(_method == Method.Cash, ActiveSplits).BeforeRounding
            - ActiveSplits.Sum(s => s.AmountCents);
        // One cent is left to pay by a different method.
        SplitAmountBox.Text = (Math.Min(_customer.LoyaltyPoints, Math.Max(0L, remaining - 1)) / 100M).ToString("0.00");
        SplitBox.Visibility = Visibility.Visible;
        SplitAmountBox.Focus();
    }

    /// <summary>
    /// Split methods, each with a zero amount. Cash is not offered because the main method pays
    /// what is left; Points appears only for a customer with a positive balance.
    /// </summary>
    private List<Split> SplitOptions()
    {
        var options = new List<Split>
        {
            new("CARD", "Card", 0),
            new("DUITNOW_QR", "DuitNow QR", 0),
            new("EWALLET", "E-wallet", 0)
        };
        if (_customer is { LoyaltyPoints: > 0 } c)
            options.Add(new("POINTS", $"Points ({c.LoyaltyPoints} = {Pos.Money(c.LoyaltyPoints)})", 0));
        return options;
    }

    private void SplitAmount_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SplitAdd_Click(sender, e);
    }

    /// <summary>
    /// Checks in order: a method, a positive amount, less than what is left before rounding, enough
    /// points across all points splits, and at most four splits. The first failure is shown and
    /// nothing is added. Example: with 18.30 left, 18.30 is refused and 18.29 accepted.
    /// </summary>
    private void SplitAdd_Click(object sender, RoutedEventArgs e)
    {
        var method = SplitMethodBox.SelectedItem as Split;
        var amount = Pos.ParseCents(SplitAmountBox.Text);
        var already = ActiveSplits;
        var paid = already.Sum(s => s.AmountCents);
        var totals = CurrentTotals(_method == Method.Cash, already);
        // Points already used in earlier splits count against the balance, so two splits of 600
        // with 1000 points fail on the second.
        var spentOnPoints = already.Where(s => s.Method == "POINTS").Sum(s => s.AmountCents);
        // The server enforces every one of these; this message just stops a bad tap.
        string? error = method == null ? "Choose a payment method"
            : amount == null || amount <= 0 ? "Enter a valid split amount"
            : amount >= totals.BeforeRounding - paid ? "A split must be less than the amount left to pay"
            : method.Method == "POINTS" && (_customer == null || spentOnPoints + amount > _customer.LoyaltyPoints)
                ? $"Only {_customer?.LoyaltyPoints ?? 0} points available"
            : _splits.Count >= 4 ? "At most 4 split payments" : null;
        SplitErrorText.Text = error ?? "";
        SplitErrorText.Visibility = error == null ? Visibility.Collapsed : Visibility.Visible;
        if (error != null || method == null || amount == null) return;
        // Points splits get the fixed label Points; the others keep the option's label.
        _splits.Add(new Split(method.Method, method.Method == "POINTS" ? "Points" : method.Label, amount.Value));
        SplitAmountBox.Clear();
        SplitBox.Visibility = Visibility.Collapsed;
        RenderPay();
        TenderedBox.Focus();
    }

    /// <summary>
    /// Redraws the pay overlay from the current method and active splits: totals and amount due,
    /// tile highlights, split rows, quick-cash buttons, the change line, and finally whether
    /// Confirm may be pressed.
    /// </summary>
    private void RenderPay()
    {
        var active = ActiveSplits;
        var t = CurrentTotals(_method == Method.Cash, active);
        PayTotalText.Text = Pos.Money(t.Total);
        DueRow.Visibility = active.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        DueLabel.Text = "Left to pay · " + Methods.First(m => m.Method == _method).Label;
        DueText.Text = Pos.Money(t.Due);
        // The online method is offered only when the server enables it and no split is present; if
        // it was chosen and a split was added since, the method falls back to Cash.
        var onlineReady = Pos.Bool(_me, "onlineEnabled") && active.Count == 0;
        if (_method == Method.Fpx && !onlineReady) _method = Method.Cash;
        SplitLinks.Visibility = _method == Method.Fpx ? Visibility.Collapsed : Visibility.Visible;
        if (_method == Method.Fpx) SplitBox.Visibility = Visibility.Collapsed;
        foreach (var child in MethodPanel.Children)
        {
            if (child is Button b)
            {
                var tag = (Method)b.Tag;
                if (tag == Method.Fpx)
                    b.Visibility = onlineReady ? Visibility.Visible : Visibility.Collapsed;
                var chosen = tag == _method;
                b.Background = chosen ? new SolidColorBrush(Color.FromRgb(251, 247, 236)) : (Brush)FindResource("Slate50");
                b.BorderBrush = chosen ? (Brush)FindResource("Indigo") : (Brush)FindResource("Slate200");
                b.BorderThickness = new Thickness(chosen ? 2 : 1);
                b.FontWeight = chosen ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }
        SplitList.Children.Clear();
        foreach (var s in active)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            // A small ✕ removes the split.
            var remove = new Button
            {
                Content = "✕",
                Foreground = Brushes.Firebrick,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0, 8, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Removing a split only redraws; the totals are recomputed from what remains.
            remove.Click += (_, _) => { _splits.Remove(s); RenderPay(); };
            row.Children.Add(Docked(remove, Dock.Left));
            row.Children.Add(Docked(new TextBlock { Text = "−" + Pos.Money(s.AmountCents) }, Dock.Right));
            row.Children.Add(new TextBlock { Text = "Paid · " + s.Label + (s.Method == "POINTS" ? $" ({s.AmountCents} pts)" : ""), Foreground = (Brush)FindResource("Slate500") });
            SplitList.Children.Add(row);
        }
        // Shown from 100 points up.
        UsePointsButton.Visibility = _customer is { LoyaltyPoints: >= 100 } ? Visibility.Visible : Visibility.Collapsed;
        UsePointsButton.Content = _customer == null ? "" : $"Use points ({_customer.LoyaltyPoints})";
        // Splits that reach or pass the amount due block Confirm until one is removed. This
        // message is cleared only when it is the one shown, so a validation message from SplitAdd
        // stays.
        bool overPaid = active.Count > 0 && t.Due <= 0;
        if (overPaid)
        {
            SplitErrorText.Text = "Split payments cover the whole bill. Remove one.";
            SplitErrorText.Visibility = Visibility.Visible;
        }
        else if (SplitErrorText.Text == "Split payments cover the whole bill. Remove one." || SplitErrorText.Text == Loc.Tx("Split payments cover the whole bill. Remove one."))
        {
            SplitErrorText.Text = "";
            SplitErrorText.Visibility = Visibility.Collapsed;
        }
        int shown = 0;
        // Exact always shows; a bill shows only when it covers the amount due, and at most three
        // do. With 15.50 due, 10.00 hides while 20.00, 50.00 and 100.00 show; with 5.00 due,
        // 100.00 is the fourth that covers it and hides.
        foreach (var child in QuickCashPanel.Children)
            if (child is Button b) b.Visibility = b.Tag is not long q || q >= t.Due && shown++ < 3 ? Visibility.Visible : Visibility.Collapsed;
        CashPanel.Visibility = _method == Method.Cash ? Visibility.Visible : Visibility.Collapsed;
        // An amount that is not a number blocks the sale like an underpayment does.
        var raw = TenderedBox.Text.Trim();
        var tendered = Pos.ParseCents(raw);
        bool invalidAmount = raw.Length > 0 && tendered == null;
        // Cash only: text that does not parse, or an amount below what is due, is a shortfall and
        // disables Confirm. An empty box is neither.
        bool shortFall = _method == Method.Cash && (invalidAmount || tendered is { } tt && tt < t.Due);
        ChangeText.Text = _method != Method.Cash || raw.Length == 0 ? ""
            : invalidAmount ? "Invalid amount"
            : shortFall ? "Short " + Pos.Money(t.Due - tendered!.Value)
            : "Change " + Pos.Money(tendered!.Value - t.Due);
        ChangeText.Foreground = shortFall ? Brushes.Firebrick : Brushes.SeaGreen;
        ConfirmPayButton.Content = _method == Method.Fpx ? "Show payment QR" : "Confirm " + Pos.Money(t.Total);
        ConfirmPayButton.IsEnabled = _cart.Count > 0 && !shortFall && !overPaid
            && Pos.Str(_me, "posBlocked") == null;
    }

    /// <summary>
    /// Sends the sale under one attempt key, so a retried request cannot ring it twice.
    /// The key is renewed once a sale goes through.
    /// </summary>
    private async void Pay_Click(object sender, RoutedEventArgs e)
    {
        // Builds the checkout body from the cart (id, quantity, overridden price only when set),
        // the method's order type and the attempt key, then adds tendered cash, customer, staff or
        // discount data, the service and age flags and the splits.
        if (_cart.Count == 0) return;
        var orderType = Methods.First(m => m.Method == _method).OrderType;
        var splits = ActiveSplits;
        // Label for the display and the sale window: split labels then the main method, duplicates
        // dropped. A Card split paid with Card gives "Card"; a Points split with Cash gives
        // "Points + Cash".
        var methodLabel = string.Join(" + ", splits.Select(s => s.Label)
            .Append(Methods.First(m => m.Method == _method).Label).Distinct());
        var lines = new JsonArray();
        foreach (var l in _cart)
        {
            var line = new JsonObject
            {
                ["productId"] = l.Product.Id,
                ["qty"] = l.Qty
            };
            if (l.PriceCents is { } price) line["priceCents"] = price;
            lines.Add(line);
        }
        var body = new JsonObject
        {
            ["lines"] = lines,
            ["method"] = orderType,
            ["idempotencyKey"] = _attemptKey
        };
        // Tendered cash is sent only for Cash and only when the box parses.
        if (_method == Method.Cash && Pos.ParseCents(TenderedBox.Text) is { } tendered)
            body["tenderedCents"] = tendered;
        if (_customer != null) body["customerId"] = _customer.Id;
        // A staff purchase replaces the discount fields; the two never go together.
        if (_staff != null)
            // The buyer's own login, checked by the server.
            body["staffPurchase"] = new JsonObject { ["employeeId"] = _staff.Value.EmployeeId, ["pin"] = _staff.Value.Pin };
        else if (_discount != null)
        {
            body["discount"] = _discount.Json();
            if (_discountReason.Length > 0) body["discountReason"] = _discountReason;
            if (_approvalPin.Length > 0) body["approvalPin"] = _approvalPin;
            if (_approverId.Length > 0) body["approverId"] = _approverId;
        }
        // True only when the shop charges one and the cashier left it on.
        body["serviceCharge"] = _serviceOn && ServiceBps > 0;
        body["ageChecked"] = _ageChecked;
        // Splits paid by other methods; the method named on the sale pays what is left.
        if (splits.Count > 0)
            body["splits"] = new JsonArray([.. splits.Select(s => (JsonNode?)new JsonObject
            {
                ["method"] = s.Method,
                ["amountCents"] = s.AmountCents
            })]);

        // An online sale is a two-call flow: create the sale, then show the QR.
        if (_method == Method.Fpx)
        {
            await PayOnline(body);
            return;
        }

        JsonObject? sale = null;
        await Busy(async () =>
        {
            // Everything after the checkout call runs only when it succeeded: a new attempt key,
            // an empty cart, fresh stock and a fresh _me. A failed try keeps the old key, so
            // retrying cannot ring the sale twice.
            sale = await _api.Post("/api/v1/checkout", body);
            _attemptKey = Guid.NewGuid().ToString();
            _cart.Clear();
            ResetSale();
            TenderedBox.Clear();
            await LoadCatalog(); // stock counts may have changed
            RenderProducts();
            RenderCart();
            _me = await _api.Get("/api/v1/me"); // the drawer's expected cash now holds this sale
        });
        // The overlay closes whether or not the sale went through; a failure's message is already
        // in the banner.
        PayOverlay.Visibility = Visibility.Collapsed;
        // sale is set as soon as checkout returns, so a failure in the reloads that follow still
        // shows the sale window.
        if (sale == null) return;
        // The customer display shows the paid total and the change.
        _display?.ShowPaid(Pos.Long(sale, "totalCents"), sale["changeCents"] == null ? null : Pos.Long(sale, "changeCents"), methodLabel);
        new SaleWindow(_api, Pos.Str(sale, "saleId"), Pos.Str(sale, "number"),
            methodLabel, Pos.Long(sale, "totalCents"),
            sale["tenderedCents"] == null ? null : Pos.Long(sale, "tenderedCents"),
            sale["changeCents"] == null ? null : Pos.Long(sale, "changeCents"))
        { Owner = this }.ShowDialog();
        SearchBox.Focus();
    }

    /// <summary>
    /// Creates an online (FPX / DuitNow) sale and shows its payment QR until the sale
    /// is paid or cancelled.
    /// </summary>
    private async Task PayOnline(JsonObject body)
    {
        // Creates the online sale and clears the cart, then shows the QR dialog until it ends.
        // Stock is reloaded afterwards either way; a completed sale opens the sale window and a
        // voided one reports the cancellation.
        JsonObject? bill = null;
        await Busy(async () =>
        {
            bill = await _api.Post("/api/v1/checkout/online", body);
            // As with a cash sale, the attempt key is renewed only after the server creates the
            // bill.
            _attemptKey = Guid.NewGuid().ToString();
            _cart.Clear();
            ResetSale();
            TenderedBox.Clear();
            RenderCart();
        });
        PayOverlay.Visibility = Visibility.Collapsed;
        if (bill == null) return;
        var dlg = new OnlineWindow(_api, Pos.Str(bill, "saleId"), Pos.Str(bill, "number"),
            Pos.Long(bill, "totalCents"), Pos.Str(bill, "qr") ?? "") { Owner = this };
        dlg.ShowDialog();
        await Busy(async () => { await LoadCatalog(); RenderProducts(); });
        if (dlg.Status == "COMPLETED")
            new SaleWindow(_api, Pos.Str(bill, "saleId"), Pos.Str(bill, "number"),
                "FPX / DuitNow online", Pos.Long(bill, "totalCents"), null, null) { Owner = this }.ShowDialog();
        else if (dlg.Status == "VOIDED")
            ShowError(Pos.Str(bill, "number") + " canceled. Stock returned.");
        SearchBox.Focus();
    }
}
