// Slip and receipt text on 32-column paper, and printing it.

using System.Linq;
using System.Printing;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VelveNia;

public static class Receipts
{
    /// <summary>
    /// Paper width in characters; Pair and Centre truncate or pad to it.
    /// </summary>
    private const int Columns = 32;

    /// <summary>
    /// Right-aligns the value and keeps at least one space before it. With right "12.50", the left
    /// part gets 27 columns and is cut to 26 characters if longer.
    /// </summary>
    private static string Pair(string left, string right)
    {
        int space = Columns - right.Length;
        return (left.Length > space - 1 ? left[..Math.Max(0, space - 1)] : left).PadRight(space) + right;
    }

    /// <summary>
    /// Pads on the left only and cuts text past 32 columns; "Signature" (9 characters) gets 11
    /// leading spaces and no trailing ones.
    /// </summary>
    private static string Centre(string s)
    {
        string t = s.Length > Columns ? s[..Columns] : s;
        return new string(' ', (Columns - t.Length) / 2) + t;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark whatever the machine's locale, so 1_250
    /// gives "12.50".
    /// </summary>
    private static string Rm(long cents) => (cents / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the same cash slip twice, a drawer copy and a second copy labelled by direction,
    /// separated by a rule of '=' and a blank line.
    /// </summary>
    public static string CashSlip(System.Text.Json.Nodes.JsonNode m)
    {
        string Copy(string label)
        {
            var b = new System.Text.StringBuilder();
            b.AppendLine(Centre(Pos.Str(m, "shop") ?? ""));
            b.AppendLine(Centre(Pos.Str(m, "outlet") ?? ""));
            b.AppendLine(new string('-', Columns));
            b.AppendLine(Centre(Pos.Str(m, "title") ?? ""));
            b.AppendLine(new string('-', Columns));
            b.AppendLine(Pair("Ref.", Pos.Str(m, "ref") ?? ""));
            b.AppendLine(Pair("Shift no.", Pos.Str(m, "shiftNumber") ?? ""));
            b.AppendLine(Pair("Counter", Pos.Str(m, "counter") ?? "-"));
            // Reverses the dash-separated parts, so a YYYY-MM-DD value prints as DD/MM/YYYY; a
            // missing date prints empty.
            b.AppendLine(Pair("Business date", string.Join("/", Enumerable.Reverse((Pos.Str(m, "businessDate") ?? "").Split('-')))));
            string created = Pos.Str(m, "createdAt") ?? "";
            // A timestamp that does not parse is printed as received.
            b.AppendLine(Pair("Date", DateTime.TryParse(created, out var d) ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : created));
            b.AppendLine(Pair("Staff", Pos.Str(m, "staff") ?? ""));
            b.AppendLine(new string('-', Columns));
            // Any type other than "PAYIN", including a missing one, prints as cash out.
            b.AppendLine(Pair(Pos.Str(m, "type") == "PAYIN" ? "Cash in" : "Cash out", Rm(Pos.Long(m, "amountCents"))));
            string? reason = Pos.Str(m, "reason");
            if (reason is not null) b.AppendLine($"Reason: {reason}");
            b.AppendLine();
            b.AppendLine();
            b.AppendLine(Centre("_______________"));
            b.AppendLine(Centre("Signature"));
            b.AppendLine(Centre(label));
            return b.ToString();
        }
        string verb = Pos.Str(m, "type") == "PAYIN" ? "COPY WITH CASH IN" : "COPY WITH REMOVAL";
        return Copy("DRAWER COPY") + "\n" + new string('=', Columns) + "\n\n"
            + Copy(verb);
    }

    /// A plain labelled slip on the same 32-column paper as the receipt.
    public static string Simple(string shop, string title, params IEnumerable<(string Label, string Value)> lines)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine(Centre(shop));
        b.AppendLine(new string('-', Columns));
        b.AppendLine(Centre(title));
        b.AppendLine(new string('-', Columns));
        // Each pair becomes one Pair line, with the label on the left and the value on the right.
        foreach (var (label, value) in lines) b.AppendLine(Pair(label, value));
        b.AppendLine();
        return b.ToString();
    }

    /// The receipt of a sale: shop header, lines, totals, payments and the digital receipt link.
    public static string Text(System.Text.Json.Nodes.JsonNode shop, System.Text.Json.Nodes.JsonNode r)
    {
        var b = new System.Text.StringBuilder();
        b.AppendLine(Centre(Pos.Str(shop, "name") ?? ""));
        // The address is split on newlines, blank lines are dropped, and each line is centred.
        foreach (var line in (Pos.Str(shop, "address") ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
            b.AppendLine(Centre(line.Trim()));
        // Optional shop fields print only when Pos.Str returns a value.
        if (Pos.Str(shop, "phone") is { } phone) b.AppendLine(Centre("Tel " + phone));
        if (Pos.Str(shop, "sstNo") is { } sst) b.AppendLine(Centre("SST " + sst));
        if (Pos.Str(shop, "receiptHeader") is { } head) b.AppendLine(Centre(head));
        b.AppendLine(new string('-', Columns));
        b.AppendLine(Pair("Receipt", Pos.Str(r, "number") ?? ""));
        string when = Pos.Str(r, "date") ?? "";
        b.AppendLine(Pair("Date", DateTime.TryParse(when, out var d) ? d.ToLocalTime().ToString("dd/MM/yyyy HH:mm") : when));
        b.AppendLine(Pair("Outlet", Pos.Str(r, "outlet") ?? ""));
        b.AppendLine(Pair("Cashier", Pos.Str(r, "cashier") ?? ""));
        b.AppendLine(new string('-', Columns));
        foreach (JsonNode? raw in (r["items"] as JsonArray) ?? [])
        {
            JsonNode item = raw!;
            string name = Pos.Str(item, "name") ?? "";
            // Names are cut to the full width and details to 30, so with the two-space indent the
            // details also fit in 32 columns.
            b.AppendLine(name.Length > Columns ? name[..Columns] : name);
            if (Pos.Str(item, "detail") is { } detail)
                b.AppendLine("  " + (detail.Length > 30 ? detail[..30] : detail));
            // Quantity times unit price goes on the left, with the line total right-aligned.
            b.AppendLine(Pair($"  {Pos.Long(item, "quantity")} x {Rm(Pos.Long(item, "unitPriceCents"))}",
                Rm(Pos.Long(item, "totalCents"))));
        }
        b.AppendLine(new string('-', Columns));
        b.AppendLine(Pair("Subtotal", Rm(Pos.Long(r, "subtotalCents"))));
        // Discount, service charge and tax lines appear only when positive; rounding appears
        // whenever it is non-zero, with its own sign.
        if (Pos.Long(r, "discountCents") > 0) b.AppendLine(Pair("Discount", "-" + Rm(Pos.Long(r, "discountCents"))));
        if (Pos.Long(r, "serviceChargeCents") > 0) b.AppendLine(Pair("Service charge", Rm(Pos.Long(r, "serviceChargeCents"))));
        if (Pos.Long(r, "taxCents") > 0) b.AppendLine(Pair("SST", Rm(Pos.Long(r, "taxCents"))));
        if (Pos.Long(r, "roundingCents") != 0) b.AppendLine(Pair("Rounding", Rm(Pos.Long(r, "roundingCents"))));
        b.AppendLine(Pair("TOTAL (RM)", Rm(Pos.Long(r, "totalCents"))));
        foreach (JsonNode? p in (r["payments"] as JsonArray) ?? [])
        {
            // Underscores in the method name become spaces.
            b.AppendLine(Pair((Pos.Str(p!, "method") ?? "").Replace('_', ' '), Rm(Pos.Long(p!, "amountCents"))));
            // Received and change lines appear only when the payment carries those fields as
            // values.
            if (p?["tenderedCents"] is JsonValue) b.AppendLine(Pair("  Received", Rm(Pos.Long(p!, "tenderedCents"))));
            if (p?["changeCents"] is JsonValue) b.AppendLine(Pair("  Change", Rm(Pos.Long(p!, "changeCents"))));
        }
        if (Pos.Str(r, "status") == "VOIDED") b.AppendLine(Centre("*** VOIDED ***"));
        b.AppendLine(new string('-', Columns));
        if (Pos.Str(shop, "receiptFooter") is { } foot) b.AppendLine(Centre(foot));
        b.AppendLine(Centre("Digital receipt:"));
        // The link is appended last, uncentred and without a trailing newline, and may run past 32
        // columns.
        b.Append(Pos.Str(r, "receiptUrl"));
        return b.ToString();
    }

    /// <summary>
    /// Shows a PrintWindow modally and returns its Printed flag once it closes.
    /// </summary>
    public static bool Print(string text, string title)
    {
        // Prefers the active window as owner and falls back to the main window; if neither exists
        // or it is hidden, the dialog is centred on screen instead.
        var active = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                     ?? System.Windows.Application.Current?.MainWindow;
        var win = new PrintWindow(text, title);
        if (active is not null && active.IsVisible) win.Owner = active;
        else win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        win.ShowDialog();
        return win.Printed;
    }

    /// <summary>
    /// Prints the text through an already set-up PrintDialog as a single-paragraph flow document in
    /// 11-point Consolas.
    /// </summary>
    public static void PrintWith(System.Windows.Controls.PrintDialog dlg, string text, string title)
    {
        var doc = new FlowDocument(new Paragraph(new Run(text)))
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 11,
            PagePadding = new System.Windows.Thickness(8),
            // The slip is monospaced 32-column text: pin the page to the printer's
            // printable width.
            ColumnWidth = dlg.PrintableAreaWidth,
            PageWidth = dlg.PrintableAreaWidth,
        };
        // FlowDocument exposes its paginator only through the IDocumentPaginatorSource interface,
        // hence the cast.
        dlg.PrintDocument(((System.Windows.Documents.IDocumentPaginatorSource)doc).DocumentPaginator, title);
    }
}
