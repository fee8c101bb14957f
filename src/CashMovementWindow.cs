/*
 * Dialog for recording a cash movement. The two radio buttons set Type, and the amount is either
 * typed or filled in by a quick button. Record checks the amount, the drawer balance and the
 * reason, then sets AmountCents and closes with DialogResult true. Callers should read Type,
 * AmountCents and Reason only after a true result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VelveNia;

public sealed class CashMovementWindow : DialogBase
{
    private readonly ComboBox _reason;

    public string Type { get; private set; } = "";

    public long AmountCents { get; private set; }

    public string Reason => _reason.Text.Trim();

    public CashMovementWindow(long inDrawerCents, List<string> reasons, bool blindClose) : base("Cash in / out", 420)
    {
        Heading("Cash in / out");
        var cashOut = Add(new RadioButton { Content = "Cash out — remove a note", GroupName = "ct" });
        var cashIn = Add(new RadioButton { Content = "Cash in — add a note", GroupName = "ct" });
        cashOut.Checked += (_, _) => Type = "PAYOUT";
        cashIn.Checked += (_, _) => Type = "PAYIN";
        // This is set after the Checked handlers are attached, so Type starts as "PAYOUT";
        // otherwise it would stay empty until a button is clicked.
        cashOut.IsChecked = true;
        TextBox amount = Add(new TextBox { Margin = new Thickness(0, 0, 0, 8) });

        var quick = new List<Button>();
        foreach (long n in new long[] { 5_000, 10_000, 20_000 })
            quick.Add(Btn((n / 100m).ToString("0.00"), false, (_, _) => amount.Text = (n / 100m).ToString("0.00")));
        FooterStart(quick.ToArray());

        // Typing a reason is allowed only when no reasons list is given; with a list the cashier
        // must pick one of its entries.
        _reason = Add(new ComboBox { ItemsSource = reasons, IsEditable = reasons.Count == 0, Margin = new Thickness(0, 0, 0, 8) });

        TextBlock error = Add(new TextBlock { Foreground = System.Windows.Media.Brushes.Firebrick });

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Record", true, (_, _) =>
            {
                long? cents = Pos.ParseCents(amount.Text);
                if (cents is null or <= 0) { error.Text = "Enter an amount, e.g. 100.00"; return; }
                // Pay-ins and blind closes skip the drawer check; otherwise, with 10_000 cents in
                // the drawer, an amount of 15_000 is refused.
                if (Type != "PAYIN" && !blindClose && cents > inDrawerCents) { error.Text = "More than the cash in the drawer."; return; }
                if (!_reason.IsEditable && Reason.Length == 0) { error.Text = "Choose a reason."; return; }
                // A payout always needs a reason, even when the combo is editable.
                if (Type == "PAYOUT" && Reason.Length == 0) { error.Text = "Write what was paid."; return; }
                AmountCents = cents.Value;
                DialogResult = true;
            }));
        Loaded += (_, _) => amount.Focus();
    }
}
