/*
 * Modal WPF dialogs built on DialogBase. Each constructor stacks its controls top to bottom with
 * Add, Heading and Row, and checks the input in a local Save or Confirm handler. Results go into
 * private-set properties, and then DialogResult is set to true. A caller should read those
 * properties only after the dialog returns true. Cancel sets DialogResult to false and leaves them
 * at their defaults. The receipt dialog differs: its buttons call the API while it is open, and
 * only New sale closes it.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelveNia;

/// <summary>
/// Collects an optional new price, a reason, an optional restock choice and optional supervisor
/// approval. The constructor arguments decide which of these controls exist, and the nullable
/// fields stay null for any section that is not shown.
/// </summary>
public sealed class CounterWindow : DialogBase
{
    private readonly TextBox? price;
    private readonly TextBlock err;
    private readonly ComboBox reason;
    private readonly TextBox? id;
    private readonly PasswordBox? pin;
    private readonly CheckBox? restock;
    public long PriceCents { get; private set; }
    public string Reason { get; private set; } = "";
    public string ApproverId { get; private set; } = "";
    public string ApprovalPin { get; private set; } = "";
    public bool Restock { get; private set; } = true;

    public CounterWindow(
        string   title,
        string   detail,
        List<string> reasons,
        bool     needApproval,
        long?    currentPrice = null,
        bool     isReturn = false,
        string   confirm = "Confirm")
        : base(title, 460)
    {
        Heading(title);
        Add(new TextBlock { Text = detail, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });

        // Save treats a null price box as "no price change" and skips price validation entirely.
        price = null;
        if (currentPrice is { } current)
        {
            Add(new TextBlock { Text = "New price (RM, before SST) · now " + Pos.Money(current) });
            price = MoneyBox.MoneyOnBlur(Add(new TextBox { Margin = new Thickness(0, 4, 0, 10) }));
        }
        Add(new TextBlock { Text = "Reason" });
        // The reason box is free text only when no reasons are supplied. With a list, the cashier
        // must pick an entry.
        reason = Add(new ComboBox { ItemsSource = reasons, IsEditable = reasons.Count == 0, Margin = new Thickness(0, 4, 0, 10) });
        restock = isReturn ? Add(new CheckBox { Content = "Put the items back in stock", IsChecked = true, Margin = new Thickness(0, 0, 0, 10) }) : null;

        id = null; pin = null;
        if (needApproval)
        {
            Add(new TextBlock
            {
                Text       = "Your ID cannot do this. A supervisor enters their Employee ID and approval PIN.",
                Foreground = Brushes.DarkGoldenrod,
                TextWrapping = TextWrapping.Wrap,
                Margin     = new Thickness(0, 0, 0, 8),
            });
            Add(new TextBlock { Text = "Supervisor ID" });
            id  = Add(new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 20, Margin = new Thickness(0, 4, 0, 8) });
            Add(new TextBlock { Text = "Approval PIN" });
            pin = Add(new PasswordBox { MaxLength = 8, Margin = new Thickness(0, 4, 0, 4) });
        }
        err = Add(new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });

        // Pressing Enter in the PIN box runs the same Save as Confirm, so approval can be finished
        // from the keyboard.
        if (pin is not null)
            pin.KeyDown += (_, e) => { if (e.Key == Key.Return) Save(); };

        void Save()
        {
            if (price is not null)
            {
                if (Pos.ParseCents(price.Text) is not { } cents)
                { err.Text = "Enter the new price, e.g. 4.50"; return; }
                // An unchanged price is rejected. When currentPrice is null, the price box does
                // not exist and this check never runs.
                if (cents == currentPrice)
                { err.Text = "That is already the price."; return; }
                PriceCents = cents;
            }
            // A picked list entry comes through SelectedItem, and typed text comes through Text
            // when the box is editable.
            var chosen = (reason.SelectedItem as string ?? reason.Text ?? "").Trim();
            // An empty reason is accepted only when there is no list, no price change and no
            // return. In every other case a reason is required.
            if (chosen.Length == 0 && (reasons.Count > 0 || price is not null || isReturn))
            { err.Text = "Choose a reason."; return; }
            // The supervisor ID must have at least 2 characters after trimming. The PIN must be 4
            // to 8 ASCII digits, where MaxLength caps it at 8. For example, "123" fails and "1234"
            // passes.
            if (id is not null && pin is not null
                && (id.Text.Trim().Length < 2 || pin.Password.Length < 4 || !pin.Password.All(char.IsAsciiDigit)))
            { err.Text = "Enter the supervisor's ID and approval PIN."; return; }
            Reason     = chosen;
            // When no restock checkbox is shown, Restock becomes false, which overwrites its
            // default of true.
            Restock    = restock?.IsChecked == true;
            ApproverId = id?.Text.Trim().ToUpperInvariant() ?? "";
            ApprovalPin = pin?.Password ?? "";
            DialogResult = true;
        }

        Row(Btn("Cancel", false, (_, _) => DialogResult = false), Btn(confirm, true, (_, _) => Save()));
        // Focus goes to the price box when there is one, and to the reason box otherwise.
        Loaded += (_, _) => (price as UIElement ?? reason).Focus();
    }
}

/// <summary>
/// Asks for an ID and a numeric PIN. The labels and the PIN length come from the caller, and the
/// trimmed, upper-cased ID and the PIN are exposed after Confirm.
/// </summary>
public sealed class CredentialWindow : DialogBase
{
    public string Id  { get; private set; } = "";
    public string Pin { get; private set; } = "";

    public CredentialWindow(string title, string explain, string idLabel, string pinLabel, int pinMax)
        : base(title, 440)
    {
        Heading(title);
        Add(new TextBlock { Text = explain, Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        Add(new TextBlock { Text = idLabel });
        var id = Add(new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 20, Margin = new Thickness(0, 4, 0, 10) });
        Add(new TextBlock { Text = pinLabel });
        var pin = Add(new PasswordBox { MaxLength = pinMax, Margin = new Thickness(0, 4, 0, 4) });
        var err = Add(new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });
        pin.KeyDown += (_, e) => { if (e.Key == Key.Return) Save(); };

        void Save()
        {
            // The minimum PIN length is the smaller of 4 and pinMax. With pinMax 3, three digits
            // are enough. With pinMax 6, four to six digits are needed.
            if (id.Text.Trim().Length < 2 || pin.Password.Length < Math.Min(4, pinMax) || !pin.Password.All(char.IsAsciiDigit))
            { err.Text = $"Enter the {idLabel.ToLowerInvariant()} and {pinLabel.ToLowerInvariant()}."; return; }
            Id = id.Text.Trim().ToUpperInvariant(); Pin = pin.Password; DialogResult = true;
        }
        Row(Btn("Cancel", false, (_, _) => DialogResult = false), Btn("Confirm", true, (_, _) => Save()));
        Loaded += (_, _) => id.Focus();
    }
}

/// <summary>
/// Ends the signed-in member's shift. Two levels, chosen with radio buttons because they are not
/// equal: EOS is everyday, EOD is once per counter per day.
/// </summary>
public sealed class CloseShiftWindow : DialogBase
{
    private readonly TextBox _note;

    public long CountedCents { get; private set; }
    public string Note => _note.Text.Trim();
    public bool Eod { get; private set; }

    public CloseShiftWindow(string number, long expectedCents, string closingTime, bool canEod = true,
        bool blind = false, long floatCents = 0)
        : base("End shift", 500)
    {
        // The note box is created first so that the Note property can read it. It is added to the
        // layout only after the cash section, so it appears near the bottom.
        _note = new TextBox { Margin = new Thickness(0, 0, 0, 4) };

        Heading("Shift " + number);

        var shift = Add(new RadioButton { Content = "EOS · end my shift (hand over)", IsChecked = true, FontSize = 15, Margin = new Thickness(0, 0, 0, 4) });
        // When canEod is false, the EOD option is disabled and its tooltip explains why. The Eod
        // result can then only be false.
        var eod = Add(new RadioButton
        {
            Content = closingTime.Length > 0
                ? "EOD POS · close this counter for today (" + closingTime + ")"
                : "EOD POS · close this counter for today",
            FontSize = 15,
            Margin = new Thickness(0, 0, 0, 4),
            IsEnabled = canEod,
            ToolTip = canEod ? null : "Your ID cannot close the counter. Ask a supervisor.",
        });
        var explain = Add(new TextBlock { Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });

        // The explanation text follows whichever radio button is checked.
        void RefreshExplanation()
        {
            explain.Text =
                eod.IsChecked == true ? "At closing time: counts the drawer and closes this counter's last shift. The counter's total for the day goes to EOD in the portal. On the next business day, staff press Float Money to open the counter again."
              :                         "Counts the drawer and ends your shift. The float is kept apart from the sales cash; you are signed out, and the next staff member counts their own float (Float Money) to start.";
        }
        shift.Checked += (_, _) => RefreshExplanation();
        eod.Checked += (_, _) => RefreshExplanation();

        // This call fills the text for the initial EOS choice. Checked only fires on later
        // changes, so without it the text would start empty.
        RefreshExplanation();

        // A blind close hides the expected amount. The difference line at 218 also stays blank, so
        // the counter cannot aim for a target.
        Add(new TextBlock
        {
            Text       = blind
                ? "Blind close: count every note and coin. A manager checks the variance."
                : "Expected cash in drawer: " + Pos.Money(expectedCents),
            Foreground = Brushes.SlateGray,
            TextWrapping = TextWrapping.Wrap,
            Margin     = new Thickness(0, 0, 0, 12),
        });

        Add(new TextBlock { Text = "Cash counted (RM)" });
        var counted = MoneyBox.MoneyOnBlur(Add(new TextBox { Margin = new Thickness(0, 4, 0, 4) }));
        var diff = Add(new TextBlock { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) });

        // The float goes back as the float; only the rest is handed in as sales cash.
        var floatLine = new TextBlock { FontSize = 14 };
        var salesLine = new TextBlock { FontSize = 14, FontWeight = FontWeights.SemiBold };
        var split = new StackPanel();
        split.Children.Add(new TextBlock
        {
            Text       = "CASH SPLIT",
            FontSize   = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Application.Current.FindResource("Brand"),
            Margin     = new Thickness(0, 0, 0, 4),
        });
        split.Children.Add(floatLine);
        split.Children.Add(salesLine);
        Add(new Border
        {
            Background   = new SolidColorBrush(Color.FromRgb(251, 245, 230)),
            CornerRadius = new CornerRadius(10),
            Padding      = new Thickness(14, 10, 14, 10),
            Margin       = new Thickness(0, 0, 0, 12),
            Child        = split,
        });

        // Sales cash is the counted total minus the float. For example, 35000 counted minus a
        // 20000 float gives 15000. The result goes negative when less than the float is counted.
        void ShowSplit(long? countedCents)
        {
            floatLine.Text = "Float returned:  " + Pos.Money(floatCents) + "  (put back as the float / to the safe)";
            salesLine.Text = countedCents is { } total
                ? "Sales cash handed in:  " + Pos.Money(total - floatCents)
                : "Sales cash handed in:  enter the cash counted";
        }
        ShowSplit(null);

        // The split and the difference update on every keystroke. Text that cannot be parsed
        // clears the difference and shows the prompt in the split.
        counted.TextChanged += (_, _) =>
        {
            var cents = Pos.ParseCents(counted.Text);
            ShowSplit(cents);
            diff.Text = cents is null || blind ? "" : "Difference " + Pos.Money(cents.Value - expectedCents);
            // The difference is green only on an exact match and orange otherwise. This colour is
            // set even when the text is blank.
            diff.Foreground = cents == expectedCents ? Brushes.SeaGreen : Brushes.DarkOrange;
        };

        Add(new TextBlock { Text = "Note (optional)" });
        Add(_note);

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Confirm", true, (_, _) =>
            {
                // Confirm parses the count again because TextChanged only displays results and
                // never blocks closing.
                if (Pos.ParseCents(counted.Text) is not { } cents)
                {
                    diff.Text = "Enter the cash counted, e.g. 350.00";
                    diff.Foreground = Brushes.Firebrick;
                    return;
                }

                CountedCents = cents;
                // An unchecked or indeterminate EOD button counts as EOS.
                Eod = eod.IsChecked.GetValueOrDefault();
                DialogResult = true;
            }));
        Loaded += (_, _) => counted.Focus();
    }
}

/// <summary>The receipt after a payment.</summary>
public sealed class SaleWindow : DialogBase
{
    /// <summary>
    /// Shows the payment summary. Received and Change lines appear only when those amounts are
    /// passed. Both buttons fetch the receipt from the API on every click, and only New sale closes
    /// the dialog.
    /// </summary>
    public SaleWindow(Api api, string saleId, string number, string method,
        long total, long? tendered, long? change)
        : base("Payment received", 420)
    {
        Heading("Payment received");
        Line("Receipt", number);
        Line("Paid by", method);
        Line("Total", Pos.Money(total), bold: true);
        if (tendered is not null) Line("Received", Pos.Money(tendered.Value));
        if (change is not null) Line("Change", Pos.Money(change.Value), bold: true, brush: Brushes.SeaGreen);

        var status = Add(new TextBlock { Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        // The async handler catches every exception and shows it in the status line, so a failed
        // print leaves the dialog open and lets the user retry.
        Row(Btn("Print receipt", false, async (_, _) =>
        {
            try
            {
                status.Text = "Preparing receipt…";
                // The response's shop and receipt nodes are passed together to Receipts.Text to
                // build the printable text.
                var shown = await api.Get("/api/v1/sales/" + saleId + "/receipt");
                var text = Receipts.Text(shown["shop"], shown["receipt"]);
                // Receipts.Print returning false is reported as cancelled, not as an error.
                status.Text = Receipts.Print(text, "Receipt " + number)
                    ? "Sent to the printer." : "Printing cancelled.";
            }
            catch (Exception ex)
            {
                status.Text = "Receipt could not be printed: " + ex.Message;
            }
        }),
            Btn("WhatsApp", false, async (_, _) =>
        {
            try
            {
                var shown = await api.Get("/api/v1/sales/" + saleId + "/receipt");
                var link = Pos.Str(shown["receipt"], "receiptUrl");
                // Without a receiptUrl in the response, WhatsApp is not opened.
                if (link is null)
                {
                    status.Text = "Receipt link is not available.";
                    return;
                }
                // The whole message is escaped for the query string. The wa.me link has no phone
                // number, so the user picks the chat. With UseShellExecute, the system's default
                // handler opens the link.
                var message = Uri.EscapeDataString("Your receipt " + number + ": " + link);
                Process.Start(new ProcessStartInfo("https://wa.me/?text=" + message) { UseShellExecute = true });
                status.Text = "WhatsApp opened with the receipt link.";
            }
            catch (Exception ex)
            {
                status.Text = "Could not open WhatsApp: " + ex.Message;
            }
        }),
            Btn("New sale", true, (_, _) => DialogResult = true));
    }
}
