// Item and sale discounts: the cashier's own limit, and a manager's approval above it.

using System.Windows;
using System.Windows.Controls;

namespace VelveNia;

public sealed class DiscountWindow : DialogBase
{
    private readonly ComboBox _reason;

    /// <summary>
    /// Null both when no discount was entered and when Close is used, so the caller can clear an
    /// existing discount.
    /// </summary>
    public Discount? Result { get; private set; }

    /// The discount reason picked or typed in the combo.
    public string Reason => _reason.Text.Trim();

    /// <summary>
    /// ApprovalPin and ApproverId are empty strings when the discount stayed within the limit, and
    /// hold the manager's entries only when it went over.
    /// </summary>
    public string? ApprovalPin { get; private set; }

    public string? ApproverId { get; private set; }

    public DiscountWindow(List<CartLine> cart, Discount? current, string currentReason, int limitBps,
                          List<string> reasons, string title = "Discount")
        : base(title, 420)
    {
        Heading(title);
        var pct = Add(new RadioButton { Content = "%", IsChecked = true, GroupName = title });
        RadioButton value = Add(new RadioButton { Content = "RM (amount)", GroupName = title });
        TextBox box = Add(new TextBox { Margin = new Thickness(0, 0, 0, 8), ToolTip = "e.g. 5 (%) or 2.50 (RM)" });
        // Discount reason: an editable combo of the shop's reasons, or of common ones where it sends none.
        var offered = reasons.Count > 0 ? reasons : new List<string> { "Promotion", "Damaged item", "Goodwill", "Price match",
                                                                        "Staff", "Loyalty", "Quantity break", "Other" };
        // Starts on the sale's current reason, or on the first offered reason when there is none.
        _reason = Add(new ComboBox
        {
            IsEditable = true,
            ItemsSource = offered,
            Text = currentReason.Length > 0 ? currentReason : offered[0],
            Margin = new Thickness(0, 0, 0, 8),
            ToolTip = "Reason for this discount",
        });
        TextBlock hint = Add(new TextBlock { Foreground = System.Windows.Media.Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 6) });
        TextBlock idLabel = Add(new TextBlock { Text = "Manager's Employee ID", Margin = new Thickness(0, 4, 0, 4), Visibility = Visibility.Collapsed });
        TextBox managerId = Add(new TextBox { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 8), ToolTip = "Their employee ID — not their email or phone" });
        TextBlock pinLabel = Add(new TextBlock { Text = "Manager's approval PIN sent to the cloud", Margin = new Thickness(0, 4, 0, 4), Visibility = Visibility.Collapsed });
        PasswordBox pin = Add(new PasswordBox { Visibility = Visibility.Collapsed, ToolTip = "Their approval PIN (4 to 8 digits) — not their login PIN" });

        // Shared between Preview and the Apply handler: the last parsed discount, and whether it
        // was invalid or above the limit.
        Discount? parsed = null;
        bool invalid = false;
        bool over = false;

        // Reparses the box, prices the cart with the candidate discount, decides whether approval
        // is needed, and updates the hint and the manager fields.
        void Preview()
        {
            bool bps = pct.IsChecked == true;
            string text = box.Text.Trim();
            parsed = null;
            invalid = false;
            if (text.Length > 0)
            {
                long? v = Pos.ParseCents(text);
                // In percent mode a value above 10_000 is invalid; a zero value is neither invalid
                // nor a discount, so parsed stays null.
                if (v is null || (bps && v > 10_000)) invalid = true;
                else if (v > 0) parsed = new Discount(bps, v.Value);
            }
            var totals = Pos.PriceCart(cart, parsed);
            // Cross-multiplied to avoid division. With subtotal 20_000 and limitBps 1_000, a
            // discount of 2_500 gives 25_000_000 > 20_000_000 and needs approval, while 2_000 ties
            // and does not.
            over = !invalid && totals.Discount * 10_000 > totals.Subtotal * limitBps;
            managerId.Visibility = idLabel.Visibility = pin.Visibility = pinLabel.Visibility =
                over ? Visibility.Visible : Visibility.Collapsed;
            // limitBps / 100 is integer division, so 1_050 shows as 10%.
            hint.Text = invalid ? "Invalid discount"
                : over ? $"Above your limit ({limitBps / 100}%). A manager enters their Employee ID and approval PIN (not their login PIN)."
                : parsed is null ? $"Your limit: up to {limitBps / 100}% of the subtotal."
                : $"Discount {Pos.Money(totals.Discount)}. Your limit: up to {limitBps / 100}% of the subtotal.";
            hint.Foreground = invalid ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.SlateGray;
        }
        box.TextChanged += (_, _) => Preview();
        pct.Checked += (_, _) => Preview();
        value.Checked += (_, _) => Preview();
        // The discount already on the sale, ready to change.
        if (current is not null)
        {
            // Both assignments raise the events wired above, so the hint reflects the current
            // discount at once; a value of 1_250 is shown as "12.5".
            value.IsChecked = !current.Percent;
            box.Text = (current.Value / 100m).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        // Cancel returns false and changes nothing; Close returns true with no discount.
        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Close", false, (_, _) => { Result = null; DialogResult = true; }),
            Btn("Apply discount", true, (_, _) =>
            {
                // Rerun so the flags match the text as it is at the moment of applying.
                Preview();
                if (invalid) return;
                // The PIN must be 4 to 8 ASCII digits, and it is checked only when approval is
                // needed.
                if (over && !System.Text.RegularExpressions.Regex.IsMatch(pin.Password, "^[0-9]{4,8}$"))
                { hint.Text = "Enter the manager's PIN (4–8 digits)."; hint.Foreground = System.Windows.Media.Brushes.Firebrick; return; }
                if (over && managerId.Text.Trim().Length < 2)
                { hint.Text = "Enter the manager's Employee ID."; hint.Foreground = System.Windows.Media.Brushes.Firebrick; return; }
                Result = parsed;
                ApprovalPin = over ? pin.Password : "";
                // The ID is trimmed and upper-cased, so "ab12" is sent as "AB12".
                ApproverId = over ? managerId.Text.Trim().ToUpperInvariant() : "";
                DialogResult = true;
            }));
        Loaded += (_, _) => box.Focus();
    }
}
