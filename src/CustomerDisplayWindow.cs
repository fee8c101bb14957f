/*
 * Builds and drives a customer-facing WPF window that switches between a welcome screen, a live
 * cart with totals, and a payment-received screen. The constructor assembles a fixed four-row
 * layout inside a Viewbox. Callers then steer it with SetContext for outlet, cashier and counter,
 * ShowCart on each cart change, and ShowPaid after payment. The cart and message views share one
 * grid cell and only their Visibility is toggled, so each public method that changes screens sets
 * both. Two dispatcher timers run on the UI thread: one refreshes the clock, and the other is a
 * one-shot countdown back to Idle whose IsEnabled flag also marks that the paid screen is still
 * up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace VelveNia;

/// <summary>
/// The second ("customer") screen, shown on the customer-facing monitor while the cashier works
/// on the control monitor. It shows a welcome note carrying the cashier's name and the live cart:
/// item · qty · amount, then subtotal, promotions, discount, service charge, SST, rounding and
/// the total to pay. Once the sale is paid it shows "Thank you".
/// The window is placed on the monitor to the right of the primary one when there is one.
/// Everything is laid out on a design surface scaled with a Viewbox, and the cart shows its
/// newest nine lines.
/// </summary>
public sealed class CustomerDisplayWindow : Window
{
    /// <summary>
    /// The palette brushes are created once and frozen so every element built below can share the
    /// same instances; SummaryRow relies on that sharing when it compares a brush by reference
    /// against Muted.
    /// </summary>
    private static readonly Brush White = Brushes.White; // frozen
    private static readonly Brush Gold = Frozen(Color.FromRgb(220, 189, 106));
    private static readonly Brush Muted = Frozen(Color.FromRgb(163, 156, 140));
    private static readonly Brush Faint = Frozen(Color.FromRgb(107, 101, 89));
    private static readonly Brush Green = Frozen(Color.FromRgb(52, 211, 153));
    /// <summary>
    /// Low-alpha white and gold fills (alpha 18, 36 and 10 out of 255) let the dark gradient
    /// background show through cards, outlines and striped rows.
    /// </summary>
    private static readonly Brush Panel = Frozen(Color.FromArgb(18, 255, 255, 255));
    private static readonly Brush PanelLine = Frozen(Color.FromArgb(36, 220, 189, 106));
    private static readonly Brush RowAlt = Frozen(Color.FromArgb(10, 255, 255, 255)); // alternating table row

    // Glyphs from the Segoe icon fonts.
    private static readonly FontFamily Icons =
        new("Segoe Fluent Icons, Segoe MDL2 Assets");

    /// <summary>
    /// _root is the design surface: the SizeChanged handler sets its Width and Height, and the
    /// Viewbox scales it to the window.
    /// </summary>
    private readonly Grid _root;
    private readonly TextBlock _shopText, _outletText, _clock, _date;
    private readonly TextBlock _cashier, _customer, _points;
    private readonly TextBlock _footerRight;
    private readonly StackPanel _lines, _summary;
    private readonly TextBlock _total, _count;
    private readonly Border _save;
    private readonly TextBlock _saveText;
    // Welcome / paid screen.
    private readonly Grid _cartView;
    private readonly StackPanel _messageView;
    private readonly Border _messageIcon;
    private readonly TextBlock _messageGlyph;
    private readonly TextBlock _kicker, _big, _sub;
    /// <summary>
    /// One-shot countdown started by ShowPaid; while it is enabled the paid screen counts as
    /// active, and its Tick stops it and calls Idle.
    /// </summary>
    private readonly DispatcherTimer _back;
    /// <summary>
    /// Clock refresh; with an HH:mm display and a 15-second interval, a minute change shows up at
    /// most 15 seconds late.
    /// </summary>
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Kept for Idle, which writes it as the welcome headline each time it runs.
    /// </summary>
    private readonly string _shop;
    /// <summary>
    /// Null when no usable cashier name was given; Idle and ShowPaid then leave the cashier
    /// sentence out.
    /// </summary>
    private string? _cashierName;
    /// <summary>
    /// Set by ShowCart from the customer passed with the cart and cleared by Idle, so ShowPaid
    /// thanks whichever customer the last cart carried.
    /// </summary>
    private string? _customerName;

    /// <summary>
    /// Every field is created first, then the window chrome and layout; _shop must be assigned
    /// before SetContext and Idle run at the end, because both end up writing it to the welcome
    /// headline.
    /// </summary>
    public CustomerDisplayWindow(string shop)
    {
        _root = new();
        _shopText = Text(28, FontWeights.SemiBold, White);
        _outletText = Text(14, FontWeights.Normal, Gold);
        _clock = Text(26, FontWeights.SemiBold, White);
        _date = Text(13, FontWeights.Normal, Muted);
        _cashier = Text(19, FontWeights.SemiBold, White);
        _customer = Text(19, FontWeights.SemiBold, White);
        _points = Text(13, FontWeights.Normal, Green);
        _footerRight = Text(12, FontWeights.Normal, Faint);
        _lines = new();
        _summary = new();
        _total = Text(64, FontWeights.Bold, White);
        _count = Text(14, FontWeights.Normal, Muted);
        _save = new()
        {
            Background = Frozen(Color.FromArgb(34, 52, 211, 153)),
            CornerRadius = new(10),
            Padding = new(14, 6, 14, 6),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new(0, 12, 0, 0),
        };
        _saveText = Text(17, FontWeights.SemiBold, Green);
        _cartView = new();
        _messageView = new() { VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        _messageIcon = new()
        {
            Width = 96, Height = 96, CornerRadius = new(48),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new(0, 0, 0, 22),
        };
        _messageGlyph = new()
        {
            FontFamily = Icons, FontSize = 40,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        _kicker = Text(15, FontWeights.SemiBold, Gold);
        _big = Text(44, FontWeights.Bold, White);
        _sub = Text(22, FontWeights.Normal, Muted);
        _back = new() { Interval = TimeSpan.FromSeconds(12) };
        _tick = new() { Interval = TimeSpan.FromSeconds(15) };
        _shop = shop;

        Title = "Jalvizo · Customer display";
        // Chromeless on the customer's monitor.
        WindowStyle = WindowStyle.None;
        ShowInTaskbar = false;
        FontFamily = new("Segoe UI");
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        Background = new LinearGradientBrush(Color.FromRgb(10, 10, 11), Color.FromRgb(35, 28, 16), 45);

        // Fill the secondary monitor exactly when there is one; with a single monitor it is
        // shown as a plain (resizable) window.
        double primaryWidth = SystemParameters.PrimaryScreenWidth;
        // A virtual screen more than 100 units wider than the primary is taken as a second
        // monitor. Example: a 1920 primary plus a 1280-wide second gives 3200 > 2020, so the
        // window starts at VirtualScreenLeft + 1920 with width 1280 and the full virtual height.
        if (SystemParameters.VirtualScreenWidth > primaryWidth + 100)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = SystemParameters.VirtualScreenLeft + primaryWidth;
            Top = 0;
            Width = SystemParameters.VirtualScreenWidth - primaryWidth;
            Height = SystemParameters.VirtualScreenHeight;
            ResizeMode = ResizeMode.NoResize;
            // Maximizing once loaded lets the chromeless window cover the monitor it was placed
            // on.
            Loaded += (_, _) => WindowState = WindowState.Maximized;
        }
        else
        {
            // Restores the border removed above, so the single-monitor fallback can be moved and
            // resized.
            WindowStyle = WindowStyle.SingleBorderWindow;
            Width = 1280;
            Height = 800;
        }

        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });                       // brand header
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });                       // cashier / customer chips
        _root.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });  // cart or welcome
        _root.RowDefinitions.Add(new() { Height = GridLength.Auto });                       // footer

        // Header — the shop name, the outlet and a round brand mark on the left, the live
        // clock on the right edge.
        var clocked = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        _clock.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _date.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        clocked.Children.Add(_clock);
        clocked.Children.Add(_date);
        var header = new DockPanel();
        // In a DockPanel the last child fills the leftover space, so the docked pieces are added
        // first and the brand stack last.
        header.Children.Add(Docked(clocked, Dock.Right));
        // The logo on a soft gold round. Quietly absent when it will not load.
        var markHost = new Border { Width = 52, Height = 52, CornerRadius = new(14), Background = Frozen(Color.FromArgb(31, 220, 189, 106)), Margin = new(0, 0, 16, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // If the pack resource cannot be loaded the exception is swallowed and the rounded gold
        // square stays empty.
        try { markHost.Child = new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")), Width = 38, Height = 38 }; }
        catch { }
        header.Children.Add(Docked(markHost, Dock.Left));
        var brand = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        brand.Children.Add(_shopText);
        brand.Children.Add(_outletText);
        header.Children.Add(brand);
        var head = new Border { Padding = new(44, 22, 44, 20), BorderBrush = PanelLine, BorderThickness = new(0, 0, 0, 1), Child = header };
        Place(head, 0);

        // The cashier who is serving and the customer.
        var identity = new Grid { Margin = new(44, 18, 44, 0) };
        identity.ColumnDefinitions.Add(new());
        identity.ColumnDefinitions.Add(new() { Width = new(16) });
        identity.ColumnDefinitions.Add(new());
        // Only the customer chip takes the extra points line; the two chips sit in the star
        // columns on either side of a 16-unit gap.
        identity.Children.Add(InfoChip("\uE77B", "SERVED BY", _cashier, null));
        var customerChip = InfoChip("\uE716", "CUSTOMER", _customer, _points);
        Grid.SetColumn(customerChip, 2);
        identity.Children.Add(customerChip);
        Place(identity, 1);

        // Cart view: item list on the left (the big part a customer is judging), then a
        // summary panel — SUBTOTAL / SST / "TOTAL TO PAY" / saved — on the right.
        _cartView.Margin = new(44, 18, 44, 18);
        // Item list and summary split the width 1.55 : 1 around a 24-unit gutter.
        _cartView.ColumnDefinitions.Add(new() { Width = new(1.55, GridUnitType.Star) });
        _cartView.ColumnDefinitions.Add(new() { Width = new(24) });
        _cartView.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

        var items = new DockPanel();
        var tableHead = TableRow(Text(11, FontWeights.SemiBold, Gold, "ITEM"), Text(11, FontWeights.SemiBold, Gold, "QTY"), Text(11, FontWeights.SemiBold, Gold, "AMOUNT"));
        // The 22-unit side margin matches each item row's inset, ScrollViewer padding 8 plus row
        // padding 14, so the header labels line up over their columns.
        tableHead.Margin = new(22, 16, 22, 10);
        items.Children.Add(Docked(tableHead, Dock.Top));
        items.Children.Add(Docked(new Border { Height = 1, Background = PanelLine, Margin = new(22, 0, 22, 4) }, Dock.Top));
        // The list fills what is left below the header and divider; scrollbars are hidden because
        // ShowCart keeps the list to the newest lines.
        items.Children.Add(new ScrollViewer { Content = _lines, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, Padding = new(8, 0, 8, 8) });
        _cartView.Children.Add(Card(items, new(0)));

        var side = new DockPanel();
        var summaryFoot = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom };
        summaryFoot.Children.Add(new Border { Height = 1, Background = PanelLine, Margin = new(0, 12, 0, 16) });
        var totalHead = new DockPanel();
        _count.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _count.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        totalHead.Children.Add(Docked(_count, Dock.Right));
        totalHead.Children.Add(Text(13, FontWeights.SemiBold, Gold, "TOTAL TO PAY"));
        summaryFoot.Children.Add(totalHead);
        _total.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        _total.Margin = new(0, 4, 0, 0);
        summaryFoot.Children.Add(_total);
        _save.Child = _saveText;
        summaryFoot.Children.Add(_save);
        side.Children.Add(Docked(Text(11, FontWeights.SemiBold, Gold, "SUMMARY"), Dock.Top));
        // Docked at the bottom before _summary is added, so the summary rows fill the middle
        // between the SUMMARY label and the total block.
        side.Children.Add(Docked(summaryFoot, Dock.Bottom));
        _summary.Margin = new(0, 10, 0, 0);
        side.Children.Add(_summary);
        var summaryCard = Card(side, new(26, 18, 26, 22));
        Grid.SetColumn(summaryCard, 2);
        _cartView.Children.Add(summaryCard);

        // Welcome / paid view.
        _messageIcon.Child = _messageGlyph;
        _messageView.Children.Add(_messageIcon);
        foreach (var tb in new[] { _kicker, _big, _sub })
        {
            tb.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            tb.TextAlignment = TextAlignment.Center;
            tb.TextWrapping = TextWrapping.Wrap;
            _messageView.Children.Add(tb);
        }
        _big.Margin = new(0, 6, 0, 0); // the message headline sits just under its icon
        _sub.Margin = new(0, 14, 0, 0);

        // Both views occupy the single cell of this grid; the public methods flip their Visibility
        // so only one shows at a time.
        var stage = new Grid();
        stage.Children.Add(_cartView);
        stage.Children.Add(_messageView);
        Place(stage, 2);

        var foot = new DockPanel { Margin = new(44, 10, 44, 16) };
        foot.Children.Add(Docked(_footerRight, Dock.Right));
        foot.Children.Add(Text(12, FontWeights.Normal, Faint, "Powered by Jalvizo"));
        Place(foot, 3);

        // Fit-without-distortion: the design surface is at least 1100×640 and takes the
        // window's aspect ratio, then the Viewbox scales it to the window (recomputed on
        // every resize).
        var scaler = new Viewbox { Stretch = System.Windows.Media.Stretch.Uniform, Child = _root };
        var board = new Grid();
        board.Children.Add(scaler);
        Content = board;
        // Sizing rule, traced: an 800×600 board gives width 1100, height 640 and aspect 1.333;
        // since 1100/640 = 1.72 is wider than 1.333, height becomes 1100/1.333 = 825, and the
        // 1100×825 surface is scaled down uniformly to 800×600. A 1920×1080 board already meets
        // both minimums and keeps its own size.
        SizeChanged += (_, _) =>
        {
            // Skips the passes where the window has no size yet, such as before the first layout.
            if (ActualWidth <= 0 || ActualHeight <= 0) return;
            double width = Math.Max(1100, board.ActualWidth);
            double height = Math.Max(640, board.ActualHeight);
            double aspect = board.ActualWidth / Math.Max(1, board.ActualHeight);
            if (width / height > aspect) height = width / aspect; else width = height * aspect;
            _root.Width = Math.Round(width); _root.Height = Math.Round(height);
        };

        // Fills the cashier chip with "Counter", hides the outlet line and empties the footer; the
        // message view is still visible by default here and no countdown runs, so this also runs
        // Idle once.
        SetContext(null, null, null);
        _shopText.Text = shop;

        // Stops before calling Idle so the countdown fires only once per ShowPaid.
        _back.Tick += (_, _) => { _back.Stop(); Idle(); };
        // The clock ticks even while the welcome screen sits between transactions.
        _tick.Tick += (_, _) => UpdateClock();
        UpdateClock();
        _tick.Start();

        // Stopping both timers on close keeps them from ticking into a window that is gone.
        Closed += (_, _) => { _tick.Stop(); _back.Stop(); };
        Idle();
    }

    /// <summary>
    /// Updates who and where; any argument may be null. Example: outlet "Mall" with a null counter
    /// gives a footer of just "Mall", and a whitespace-only cashier becomes null and shows as
    /// "Counter".
    /// </summary>
    public void SetContext(string? outlet, string? cashier, string? counter)
    {
        _cashierName = string.IsNullOrWhiteSpace(cashier) ? null : cashier.Trim();
        _outletText.Text = outlet ?? "";
        _outletText.Visibility = string.IsNullOrEmpty(outlet) ? Visibility.Collapsed : Visibility.Visible;
        _cashier.Text = _cashierName ?? "Counter";
        _footerRight.Text = string.Join("  ·  ", new[] { outlet, counter }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Redraws the welcome text with the new cashier only while the welcome screen is up; a
        // running countdown means the paid screen is showing, and it is left alone until it
        // returns to Idle itself.
        if (_messageView.Visibility == Visibility.Visible && !_back.IsEnabled) Idle();
    }

    /// <summary>Welcome screen: "Welcome" + shop name + the cashier who is at the counter.</summary>
    public void Idle()
    {
        // Clears the customer so the chip reverts to the walk-in look, and a ShowPaid that follows
        // without a fresh cart thanks no one by name.
        _customerName = null;
        SetCustomer(null);
        _cartView.Visibility = Visibility.Collapsed;
        _messageView.Visibility = Visibility.Visible;
        // A new frozen brush is built on each call here, rather than taken from the shared
        // palette.
        _messageIcon.Background = Frozen(Color.FromArgb(31, 220, 189, 106));
        _messageGlyph.Text = "\uE719";
        _messageGlyph.Foreground = Gold;
        _kicker.Text = "WELCOME";
        _big.Text = _shop;
        // With a cashier set, the cashier's name sentence sits above the items hint on a second
        // line.
        _sub.Text = _cashierName is null ? "Your items and total will show here."
                  : "Your cashier today is " + _cashierName + ".\nYour items and total will show here.";
    }

    /// <summary>
    /// An empty cart counts as no sale: it returns to welcome unless the paid screen's countdown is
    /// running, so clearing the cart right after payment does not cut the thank-you short.
    /// </summary>
    public void ShowCart(IReadOnlyList<CartLine> cart, Totals t, Customer? customer = null)
    {
        if (cart.Count == 0)
        {
            if (!_back.IsEnabled) Idle();
            return;
        }
        // Any non-empty cart ends a paid screen early, since the next sale has begun.
        _back.Stop();
        _customerName = customer?.Name;
        SetCustomer(customer);
        _cartView.Visibility = Visibility.Visible;
        _messageView.Visibility = Visibility.Collapsed;

        // Rows are rebuilt from the cart on every call rather than patched.
        _lines.Children.Clear();
        int shown = 0;
        // The newest nine lines are the live ones a customer should see.
        foreach (CartLine l in cart.Skip(Math.Max(0, cart.Count - 9)))
        {
            // The item cell stacks the product name, trimmed with an ellipsis when too long, over
            // a smaller second line.
            var item = new StackPanel();
            item.Children.Add(new TextBlock { Text = l.Product.Name, FontSize = 21, FontWeight = FontWeights.SemiBold, Foreground = White, TextTrimming = TextTrimming.CharacterEllipsis });
            // The promotions it gets and what they save, or else the unit price, as a second line.
            item.Children.Add(l.Promo > 0
                ? Text(14, FontWeights.SemiBold, Green, l.PromoNames + "  −" + Pos.Money(l.Promo))
                : Text(14, FontWeights.Normal, Muted, Pos.Money(l.Unit) + " each"));
            var qty = Text(21, FontWeights.SemiBold, White, l.Qty.ToString());
            // Amount is Unit × Qty before promotions, e.g. 450 × 3 = 1350; the promotion saving is
            // shown under the name and in the summary, not in this figure.
            var amount = Text(21, FontWeights.SemiBold, White, Pos.Money(l.Unit * l.Qty));
            var row = TableRow(item, qty, amount);
            _lines.Children.Add(new Border
            {
                Background = shown++ % 2 == 1 ? RowAlt : Brushes.Transparent,
                CornerRadius = new(10),
                Padding = new(14, 10, 14, 10),
                Child = row,
            });
        }

        // Rebuilt from scratch each render: the summary panel never leaks rows between sales.
        _summary.Children.Clear();
        // Subtotal and SST always appear, even at zero; the other rows appear only when non-zero,
        // and rounding may be negative, so it is tested with != 0.
        SummaryRow("Subtotal", Pos.Money(t.Subtotal), Muted);
        if (t.Promo > 0) SummaryRow("Promotions", "−" + Pos.Money(t.Promo), Green);
        if (t.Discount > 0) SummaryRow("Discount", "−" + Pos.Money(t.Discount), Green);
        if (t.Service > 0) SummaryRow("Service charge", Pos.Money(t.Service), Muted);
        SummaryRow("SST", Pos.Money(t.Tax), Muted);
        if (t.Rounding != 0) SummaryRow("Rounding", Pos.Money(t.Rounding), Muted);
        // The count sums quantities across the whole cart, not just the nine rows drawn, so 12
        // lines of quantity 2 read "24 items".
        int units = cart.Sum(x => x.Qty);
        _count.Text = units == 1 ? "1 item" : $"{units} items";
        _total.Text = Pos.Money(t.Total);
        // Savings combine promotions and discount, e.g. 300 + 200 = 500, and the badge is hidden
        // when that comes to zero.
        long saved = t.Promo + t.Discount;
        _saveText.Text = "You save " + Pos.Money(saved);
        _save.Visibility = saved > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Shows the paid screen with the amount, the payment method and any change, then goes back
    /// to the welcome screen after twelve seconds unless a new sale starts first.
    /// </summary>
    public void ShowPaid(long total, long? change, string method)
    {
        // Leaves the cart rows and customer chip as ShowCart set them; only the two views are
        // swapped.
        _cartView.Visibility = Visibility.Collapsed;
        _messageView.Visibility = Visibility.Visible;
        _messageIcon.Background = Frozen(Color.FromArgb(38, 52, 211, 153));
        _messageGlyph.Text = "\uE73E";
        _messageGlyph.Foreground = Green;
        _kicker.Text = "PAYMENT RECEIVED";
        // Uses the name remembered from the last ShowCart; a null or empty name gives a plain
        // "Thank you".
        _big.Text = _customerName is { Length: > 0 } customer ? "Thank you, " + customer : "Thank you";
        // Extra lines are added only when present: change only when it is non-null and above zero,
        // and the served-by line only when a cashier name is set.
        _sub.Text = Pos.Money(total) + "  ·  paid by " + method
                  + (change is > 0 ? "\nChange " + Pos.Money(change.Value) : "")
                  + (_cashierName is null ? "" : "\nServed by " + _cashierName);
        // Stop then Start restarts the 12-second wait from zero, so a repeated ShowPaid extends
        // rather than shortens the paid screen.
        _back.Stop();
        _back.Start();
    }

    /// <summary>
    /// Null means a walk-in, shown in muted text with the points line collapsed; otherwise the name
    /// shows in white and the points are formatted with N0, which adds group separators and drops
    /// decimals.
    /// </summary>
    private void SetCustomer(Customer? c)
    {
        _customer.Text = c is null ? "Walk-in customer" : c.Name;
        _customer.Foreground = c is null ? Muted : White;
        _points.Text = c is null ? "" : $"{c.LoyaltyPoints:N0} points";
        _points.Visibility = c is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Sets the row and adds the element to _root; rows 0 to 3 are the header, identity chips,
    /// stage and footer.
    /// </summary>
    private void Place(UIElement e, int row)
    {
        Grid.SetRow(e, row);
        _root.Children.Add(e);
    }

    /// <summary>
    /// Freezing makes the brush read-only so it can be shared among many elements.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Text made here trims with an ellipsis rather than wrapping; the message view switches its
    /// three lines to wrapping afterwards.
    /// </summary>
    private static TextBlock Text(double size, FontWeight weight, Brush color, string text = "") =>
        new() { Text = text, FontSize = size, FontWeight = weight, Foreground = color, TextTrimming = TextTrimming.CharacterEllipsis };

    /// <summary>
    /// Returns its argument so the dock side can be set inline inside Children.Add.
    /// </summary>
    private static UIElement Docked(UIElement e, Dock d)
    {
        DockPanel.SetDock(e, d);
        return e;
    }

    /// <summary>
    /// Only the padding varies per card; background, outline and 18-unit corners are the same for
    /// every card.
    /// </summary>
    private static Border Card(UIElement child, Thickness padding) =>
        new() { Background = Panel, BorderBrush = PanelLine, BorderThickness = new(1), CornerRadius = new(18), Padding = padding, Child = child };

    /// <summary>A round gold glyph badge beside a small "SERVED BY" / "CUSTOMER" label and its value line.</summary>
    private static Border InfoChip(string glyph, string label, TextBlock value, TextBlock? extra)
    {
        // Inside the chip the badge docks left and the optional extra docks right before the label
        // stack is added, so the stack fills the space between them.
        var row = new DockPanel();
        var badge = new Border
        {
            Width = 40, Height = 40, CornerRadius = new(20),
            Background = Frozen(Color.FromArgb(31, 220, 189, 106)),
            Margin = new(0, 0, 14, 0),
            Child = new TextBlock { Text = glyph, FontFamily = Icons, FontSize = 17, Foreground = Gold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center },
        };
        row.Children.Add(Docked(badge, Dock.Left));
        // The served-by chip passes null here and gets no right-hand line.
        if (extra is not null)
        {
            extra.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            row.Children.Add(Docked(extra, Dock.Right));
        }
        var stack = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
        stack.Children.Add(Text(11, FontWeights.SemiBold, Gold, label));
        stack.Children.Add(value);
        row.Children.Add(stack);
        return Card(row, new(16, 12, 20, 12));
    }

    /// <summary>A name / qty / amount row that lines up in the header and the item list alike.</summary>
    private static Grid TableRow(UIElement item, TextBlock qty, TextBlock amount)
    {
        // The first column is star-sized and takes whatever the fixed 90 and 170 columns leave, so
        // the header and every item row share the same qty and amount positions when they have the
        // same width.
        var row = new Grid();
        row.ColumnDefinitions.Add(new());
        row.ColumnDefinitions.Add(new() { Width = new(90) });
        row.ColumnDefinitions.Add(new() { Width = new(170) });
        qty.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        qty.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        amount.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        amount.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        row.Children.Add(item);
        Grid.SetColumn(qty, 1);
        Grid.SetColumn(amount, 2);
        row.Children.Add(qty);
        row.Children.Add(amount);
        return row;
    }

    /// <summary>
    /// A value passed as Muted is drawn in white so figures stand out from their muted labels; any
    /// other brush, such as Green for savings, is kept. The check is by reference, so it matches
    /// only the shared Muted instance.
    /// </summary>
    private void SummaryRow(string label, string value, Brush valueColor)
    {
        var row = new DockPanel { Margin = new(0, 5, 0, 5) };
        row.Children.Add(Docked(Text(16, FontWeights.SemiBold, ReferenceEquals(valueColor, Muted) ? White : valueColor, value), Dock.Right));
        row.Children.Add(Text(16, FontWeights.Normal, Muted, label));
        _summary.Children.Add(row);
    }

    /// <summary>
    /// The time uses HH:mm, a 24-hour clock; the date's day and month names come from the culture
    /// in Loc.DateCulture.
    /// </summary>
    private void UpdateClock()
    {
        _clock.Text = DateTime.Now.ToString("HH:mm");
        _date.Text = DateTime.Now.ToString("dddd, d MMMM yyyy", Loc.DateCulture);
    }
}
