using System.Windows;
using System.Windows.Controls;

namespace VelveNia;

/// <summary>Money fields accept "230" or "2.30" — on blur "2.3" tidies to "2.30".
/// Invalid text stays as typed.</summary>
public static class MoneyBox
{
    public static TextBox MoneyOnBlur(this TextBox box)
    {
        box.LostFocus += (_, _) =>
        {
            // Blank text and text ParseCents rejects are left untouched. Invariant culture always
            // writes a dot, e.g. 1205 cents becomes "12.05".
            if (box.Text.Trim().Length > 0 && Pos.ParseCents(box.Text) is { } cents)
                box.Text = (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        };
        return box;
    }
}
