/*
 * Lists a day's sales in the back office and opens one sale's detail window, from which a manager
 * can reprint, void or refund it. SalesBackOffice reloads the list after each date or search
 * change and again after the detail window closes. SaleDetailWindow fetches the sale again on each
 * Load and rebuilds its whole body from that reply. VoidWindow and RefundWindow post the action
 * and set DialogResult to true only when the call succeeds; the detail window then reloads.
 * ApproverBoxes supplies the shared manager ID and PIN fields to both confirmation dialogs.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brushes = System.Windows.Media.Brushes;

namespace VelveNia;

/// <summary>
/// Sales list with void/refund. The till does these on the sale screen;
/// the office does them after hours.
/// </summary>
public sealed class SalesBackOffice : BackOfficeBase
{
    /// <summary>
    /// Day being shown, starting today; the Next button refuses to move it past today, so future
    /// dates are never requested.
    /// </summary>
    private DateTime _date = DateTime.Today;
    private readonly TextBox _q;
    private readonly TextBlock _dateText;

    public SalesBackOffice(Api api) : base(api, "Sales · void · refund")
    {
        _dateText = new TextBlock
        {
            FontSize = 16, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0), MinWidth = 110,
        };
        _q = new TextBox { Width = 220, ToolTip = "Receipt no." };
        // Pressing Enter in the receipt box runs the same search as the Search button.
        _q.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Load(); };

        Toolbar.Children.Add(Row(
            Quiet("‹ Prev", async (_, _) => { _date = _date.AddDays(-1); await Load(); }),
            _dateText,
            Quiet("Today", async (_, _) => { _date = DateTime.Today; await Load(); }),
            Quiet("Next ›", async (_, _) => { if (_date < DateTime.Today) { _date = _date.AddDays(1); await Load(); } }),
            new TextBlock { Text = "Receipt no.", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 6, 0) },
            _q,
            Quiet("Search", async (_, _) => await Load())));

        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // The label shows dd/MM/yyyy, while the query below sends yyyy-MM-dd.
        _dateText.Text = _date.ToString("dd/MM/yyyy");
        List.Children.Clear();
        try
        {
            // The receipt text is trimmed and URL-escaped, so an empty box sends an empty q. A
            // reply without a "sales" array gives an empty list rather than an error.
            var sales = (await Api.Get($"/api/v1/sales?date={_date:yyyy-MM-dd}&q={Uri.EscapeDataString(_q.Text.Trim())}"))
                ["sales"] as JsonArray ?? [];
            var list = sales.OfType<JsonObject>().ToList();
            // Net counts only COMPLETED sales, each as total minus refunded; a 50.00 sale with
            // 12.00 refunded adds 38.00, and a voided sale adds nothing.
            long net = list.Where(s => Pos.Str(s, "status") == "COMPLETED")
                .Sum(s => Pos.Long(s, "totalCents") - Pos.Long(s, "refundedCents"));
            Info($"{list.Count} sales · {Pos.Money(net)} net");
            Status.Foreground = Brushes.SlateGray;

            foreach (var s in list)
            {
                bool voided = Pos.Str(s, "status") == "VOIDED";
                var methods = (s["methods"] as JsonArray ?? [])
                    .Select(m => MethodLabel.GetValueOrDefault(m!.GetValue<string>(), m.GetValue<string>()));
                // VOID takes precedence over the refunded note, so a voided sale never shows a
                // refund amount in the list.
                string extra = voided ? "  VOID"
                              : Pos.Long(s, "refundedCents") > 0 ? $"  (refunded {Pos.Money(Pos.Long(s, "refundedCents"))})" : "";
                string id = Pos.Str(s, "id")!;

                List.Children.Add(Item(
                    Pos.Str(s, "number") ?? "",
                    $"{When(Pos.Str(s, "createdAt"))} · {Pos.Str(s, "cashier")} · {string.Join(" + ", methods)}",
                    Pos.Money(Pos.Long(s, "totalCents")) + extra,
                    voided ? Brushes.Firebrick : null,
                    async () =>
                    {
                        // The detail dialog is modal; the list reloads after it closes so any void
                        // or refund made there shows up.
                        new SaleDetailWindow(Api, id) { Owner = this }.ShowDialog();
                        await Load();
                    }));
            }
        }
        catch (Exception e) { Info(e.Message, true); }
    }
}

/// <summary>One sale: lines, payments, refunds, and the void / refund controls.</summary>
public sealed class SaleDetailWindow : DialogBase
{
    private readonly Api _api;
    private readonly string _id;

    /// <summary>
    /// The sale id is kept so each Load can fetch the sale again after a void or refund.
    /// </summary>
    public SaleDetailWindow(Api api, string id) : base("Sale", width: 560)
    {
        _api = api;
        _id = id;
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        // The body is cleared first because Load runs again after each successful refund or void
        // and rebuilds everything.
        Body.Children.Clear();
        JsonObject sale;
        try
        {
            var res = await _api.Get($"/api/v1/sales/{_id}");
            sale = (JsonObject)res["sale"]!;
        }
        catch (Exception e)
        {
            // On a failed fetch only the error and a Close button are shown, and the method
            // returns before any sale field is read.
            Add(new TextBlock { Text = e.Message, Foreground = Brushes.Firebrick });
            Row(Btn("Close", false, (_, _) => Close()));
            return;
        }

        Heading(Pos.Str(sale, "number") ?? "Sale");
        Add(new TextBlock
        {
            Text = $"{DateTime.Parse(Pos.Str(sale, "createdAt") ?? DateTime.Now.ToString("o")).ToLocalTime():dd/MM/yyyy HH:mm}" +
                   $" · {Pos.Str(sale, "cashier")}" + (Pos.Str(sale, "customer") is { } c ? $" · {c}" : ""),
            Foreground = Brushes.SlateGray,
        });
        if (Pos.Str(sale, "status") == "VOIDED")
            Add(new TextBlock { Text = $"VOIDED · {Pos.Str(sale, "voidReason")}",
                Foreground = Brushes.Firebrick, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 0) });

        // The server sends money as integer cents everywhere,
        // so format only here, at the last moment.
        foreach (var it in (sale["items"] as JsonArray ?? []).OfType<JsonObject>())
            Line($"{Pos.Long(it, "quantity")} × {Pos.Str(it, "name")}" +
                 (Pos.Long(it, "refundedQty") > 0 ? $"  ({Pos.Long(it, "refundedQty")} refunded)" : ""),
                Pos.Money(Pos.Long(it, "unitPriceCents") * Pos.Long(it, "quantity")));

        // Each row is drawn only when its amount is non-zero, except Subtotal, which always
        // appears; Discount gets a leading minus sign.
        foreach (var (label, key) in new[]
        {
            ("Subtotal", "subtotalCents"), ("Discount", "discountCents"), ("Service charge", "serviceChargeCents"),
            ("SST", "taxCents"), ("Rounding", "roundingCents"),
        })
        {
            if (Pos.Long(sale, key) != 0 || key == "subtotalCents")
                Line(label, (key == "discountCents" ? "−" : "") + Pos.Money(Pos.Long(sale, key)));
        }
        Line("Total", Pos.Money(Pos.Long(sale, "totalCents")), bold: true);

        // How it was paid, and each refund
        foreach (var p in (sale["payments"] as JsonArray ?? []).OfType<JsonObject>())
            Line($"Paid · {MethodLabelOf(Pos.Str(p, "method"))}" + (Pos.Str(p, "status") == "REFUNDED" ? " (refunded)" : ""),
                Pos.Money(Pos.Long(p, "amountCents")));
        // Refunds are shown as negative amounts in orange, below the payments they came from.
        foreach (var r in (sale["refunds"] as JsonArray ?? []).OfType<JsonObject>())
            Line($"Refund {Pos.Str(r, "number")} · {Pos.Str(r, "reason")}",
                "−" + Pos.Money(Pos.Long(r, "amountCents")), brush: Brushes.DarkOrange);

        // Shared message line for the receipt button below.
        var status = Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });

        var buttons = new List<Button>
        {
            Btn("Reprint receipt", false, async (_, _) =>
            {
                try
                {
                    var res = await _api.Get($"/api/v1/sales/{_id}/receipt");
                    // The receipt is fetched separately from the sale; Print's true or false
                    // result decides which message is shown.
                    status.Text = Receipts.Print(Receipts.Text(res["shop"], res["receipt"]), $"Receipt {Pos.Str(sale, "number")}")
                        ? "Sent to the printer." : "Printing cancelled.";
                }
                catch (Exception e) { status.Text = e.Message; }
            }),
        };

        // The server's canRefund and canVoid flags decide which action buttons appear.
        if (Pos.Bool(sale, "canRefund"))
            buttons.Add(Btn("Refund", false, async (_, _) =>
            {
                // Reloads only when the refund dialog reports success; cancelling leaves the
                // window as it is.
                if (new RefundWindow(_api, sale) { Owner = this }.ShowDialog() == true) await Load();
            }));

        if (Pos.Bool(sale, "canVoid"))
            buttons.Add(Btn("Void", false, async (_, _) =>
            {
                // voidNeedsApproval from the sale decides whether the void dialog shows the
                // manager fields.
                if (new VoidWindow(_api, _id, needsApproval: Pos.Bool(sale, "voidNeedsApproval")) { Owner = this }.ShowDialog() == true)
                    await Load();
            }));

        buttons.Add(Btn("Close", true, (_, _) => Close()));
        Row(buttons.ToArray());
    }

    /// <summary>
    /// Maps payment method codes to display names; an unknown code is shown as is, and null as an
    /// empty string.
    /// </summary>
    private static string MethodLabelOf(string? m) => m switch
    {
        "CASH" => "Cash",
        "CARD" => "Card",
        "DUITNOW_QR" => "DuitNow QR",
        "EWALLET" => "E-wallet",
        "FPX" => "FPX",
        "POINTS" => "Points",
        _ => m ?? "",
    };
}

// ─── confirmations ───────────────────────────────────────────────────

/// <summary>Manager Employee ID + PIN boxes for gated voids and refunds.</summary>
sealed class ApproverBoxes
{
    /// <summary>
    /// Employee ID box; text is forced to upper case.
    /// </summary>
    public readonly TextBox Id;
    public readonly PasswordBox Pin;

    public ApproverBoxes()
    {
        Id = new TextBox { CharacterCasing = CharacterCasing.Upper, MaxLength = 20, Margin = new Thickness(0, 4, 0, 6) };
        Pin = new PasswordBox { MaxLength = 8, Margin = new Thickness(0, 4, 0, 6) };
    }

    public void AddTo(StackPanel body)
    {
        body.Children.Add(new TextBlock { Text = "Manager approval", FontWeight = FontWeights.SemiBold, Foreground = Brushes.DarkOrange, Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(new TextBlock { Text = "Manager Employee ID" });
        body.Children.Add(Id);
        body.Children.Add(new TextBlock { Text = "Manager approval PIN" });
        body.Children.Add(Pin);
    }

    /// <summary>
    /// Passes when the trimmed ID has at least two characters and the PIN is 4 to 8 ASCII digits;
    /// "1234" passes, "123" and "12a4" fail.
    /// </summary>
    public bool Valid => Id.Text.Trim().Length >= 2 && System.Text.RegularExpressions.Regex.IsMatch(Pin.Password, @"^[0-9]{4,8}$");
}

/// <summary>
/// Confirms a void with a reason of at least three characters, plus manager approval when the
/// caller asks for it.
/// </summary>
public sealed class VoidWindow : DialogBase
{
    public VoidWindow(Api api, string saleId, bool needsApproval) : base("Void sale", width: 440)
    {
        Heading("Void this sale");
        Add(new TextBlock { Text = "Stock is returned and payments are marked refunded.", Foreground = Brushes.SlateGray, TextWrapping = TextWrapping.Wrap });
        Add(new TextBlock { Text = "Reason", Margin = new Thickness(0, 8, 0, 0) });
        var reason = Add(new TextBox { MaxLength = 200, Margin = new Thickness(0, 4, 0, 6) });

        var approver = new ApproverBoxes();
        // The manager fields are added only when approval is needed, but they still exist and
        // their values are read when posting.
        if (needsApproval) approver.AddTo(Body);

        var error = Add(new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Void sale", true, async (_, _) =>
            {
                // Checks run before any request; the first failure is written to the error line
                // and the dialog stays open.
                if (reason.Text.Trim().Length < 3) { error.Text = "State the reason for voiding."; return; }
                if (needsApproval && !approver.Valid) { error.Text = "Enter the manager's Employee ID and approval PIN."; return; }
                try
                {
                    await api.Post($"/api/v1/sales/{saleId}/void", new JsonObject
                    {
                        ["reason"] = reason.Text.Trim(),
                        ["approverId"] = approver.Id.Text.Trim(), ["approvalPin"] = approver.Pin.Password,
                    });
                    // DialogResult true closes the dialog and tells the detail window to reload; a
                    // failed post keeps it open with the message.
                    DialogResult = true;
                }
                catch (Exception e) { error.Text = e.Message; }
            }));
    }
}

/// <summary>
/// Builds a partial refund of chosen item quantities, with a refund method, restock choice, reason
/// and optional manager approval.
/// </summary>
public sealed class RefundWindow : DialogBase
{
    public RefundWindow(Api api, JsonObject sale) : base("Refund", width: 520)
    {
        Heading("Refund items");
        // One quantity box per item still refundable
        var qty = new Dictionary<string, TextBox>();
        // Only items with refundableQty above zero get a row, so fully refunded lines cannot be
        // chosen.
        foreach (var it in (sale["items"] as JsonArray ?? []).OfType<JsonObject>().Where(i => Pos.Long(i, "refundableQty") > 0))
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var box = new TextBox { Width = 60, Text = "0", MaxLength = 4 };
            // Typed characters that are not ASCII digits are rejected.
            box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
            DockPanel.SetDock(box, Dock.Right);
            row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = $"{Pos.Str(it, "name")} (max {Pos.Long(it, "refundableQty")})", VerticalAlignment = VerticalAlignment.Center });
            Add(row);
            // Boxes are keyed by sale item id, which becomes saleItemId in the posted lines.
            qty[Pos.Str(it, "id")!] = box;
            // Tag keeps the limit as a boxed long; the check on confirm unboxes it with a long
            // cast, so it must stay a long.
            box.Tag = Pos.Long(it, "refundableQty");
        }

        // Display order here must match methodCodes on confirm, since the selected index picks the
        // code.
        var methods = Add(new ComboBox
        {
            ItemsSource = new[] { "Cash", "Card", "DuitNow QR", "E-wallet" },
            SelectedIndex = 0, Margin = new Thickness(0, 8, 0, 4),
        });
        var restock = Add(new CheckBox { Content = "Return items to stock", IsChecked = true, Margin = new Thickness(0, 4, 0, 4) });

        Add(new TextBlock { Text = "Reason" });
        var reason = Add(new TextBox { MaxLength = 200, Margin = new Thickness(0, 4, 0, 6) });

        bool needsApproval = Pos.Bool(sale, "refundNeedsApproval");
        var approver = new ApproverBoxes();
        if (needsApproval) approver.AddTo(Body);

        var error = Add(new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Confirm refund", true, async (_, _) =>
            {
                var lines = new JsonArray();
                foreach (var (id, box) in qty)
                {
                    // Empty, zero or unparsable boxes are skipped, so only items with a positive
                    // quantity are sent.
                    if (!int.TryParse(box.Text, out int n) || n <= 0) continue;
                    // Any quantity over its item's limit stops the whole refund; with a limit of
                    // 3, entering 4 shows the error and posts nothing.
                    if (n > (long)box.Tag!) { error.Text = "A quantity is more than can be refunded."; return; }
                    lines.Add(new JsonObject { ["saleItemId"] = id, ["qty"] = n });
                }
                if (lines.Count == 0) { error.Text = "Choose at least one item."; return; }
                if (reason.Text.Trim().Length < 3) { error.Text = "State the reason for the refund."; return; }
                if (needsApproval && !approver.Valid) { error.Text = "Enter the manager's Employee ID and approval PIN."; return; }

                string[] methodCodes = { "CASH", "CARD", "DUITNOW_QR", "EWALLET" };
                // Math.Max turns a SelectedIndex of -1 into 0, so no selection means CASH; index 2
                // gives DUITNOW_QR.
                string method = methodCodes[Math.Max(0, methods.SelectedIndex)];
                try
                {
                    await api.Post($"/api/v1/sales/{Pos.Str(sale, "id")}/refund", new JsonObject
                    {
                        ["lines"] = lines,
                        ["method"] = method,
                        ["restock"] = restock.IsChecked == true,
                        ["reason"] = reason.Text.Trim(),
                        ["approverId"] = needsApproval ? approver.Id.Text.Trim() : null,
                        ["approvalPin"] = needsApproval ? approver.Pin.Password : null,
                    });
                    DialogResult = true;
                }
                catch (Exception e) { error.Text = e.Message; }
            }));
    }
}
