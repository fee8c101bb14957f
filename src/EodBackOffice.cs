/*
 * Shows one business date's end-of-day figures from the server and lets the user close that date.
 * Load is the single refresh path: the date buttons, the Loaded event, the pending-date rows and
 * the close action all set _date and then call Load. Load clears List and rebuilds every section
 * from one GET response. The close button appears only for an unclosed date that has shifts, and
 * it stays disabled while any shift is still OPEN. After a successful POST the view reloads, so
 * the closed state shown comes from the server.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelveNia;

/// <summary>
/// End of day (EOD). The day's totals are gathered from every shift of every
/// counter, together with the cash declaration per shift. Closing the day
/// totals everything into the Store Sales Report and locks the day.
/// </summary>
public sealed class EodBackOffice : BackOfficeBase
{
    /// <summary>
    /// The business date on screen; both the GET query and the close request are built from it, so
    /// it must be set before Load runs.
    /// </summary>
    DateTime _date;
    readonly TextBlock _dateText;

    public EodBackOffice(Api api) : base(api, "End of day (EOD)")
    {
        _date = DateTime.Today;
        _dateText = new TextBlock { FontSize = 16, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0), MinWidth = 110 };
        // Next only advances while _date is before today, so navigation never goes past
        // DateTime.Today; Prev has no lower bound.
        Toolbar.Children.Add(Row(
            Quiet("‹ Prev", async (_, _) => { _date = _date.AddDays(-1); await Load(); }),
            _dateText,
            Quiet("Today", async (_, _) => { _date = DateTime.Today; await Load(); }),
            Quiet("Next ›", async (_, _) => { if (_date < DateTime.Today) { _date = _date.AddDays(1); await Load(); } })));
        // The first fetch waits for Loaded instead of running in the constructor.
        Loaded += async (_, _) => await Load();
    }

    void Section(string title)
    {
        List.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, FontSize = 15, Margin = new Thickness(0, 14, 0, 4) });
    }

    async Task Load()
    {
        // The header is updated and List emptied before the request, so a failed fetch shows the
        // new date with an empty list and the error.
        _dateText.Text = _date.ToString("dd/MM/yyyy");
        List.Children.Clear();

        JsonObject data;
        try { data = await Api.Get($"/api/v1/eod?date={_date:yyyy-MM-dd}"); }
        catch (Exception ex) { Info(ex.Message, true); return; }

        // A "closed" object marks the date as locked and carries the statement number; without it
        // the date is treated as still open.
        var closed = data["closed"] as JsonObject;
        Info(closed is not null ? $"Day closed · statement {Pos.Str(closed, "number")}" : $"Business date {DateLabel(Pos.Str(data, "date") ?? "")} · not closed",
            closed is null);
        // Set after Info so the orange tint is the last colour applied to Status for an open day.
        if (closed is null) Status.Foreground = Brushes.DarkOrange;

        // A missing summary or array falls back to an empty JSON node, so the loops and lookups
        // below still run on a sparse response.
        var summary = data["summary"] as JsonObject ?? new JsonObject();
        foreach (var (label, field) in new (string Label, string Key)[]
        {
            ("Gross sales", "grossSalesCents"), ("Discount", "discountCents"), ("Rounding", "roundingCents"),
            ("Member points", "memberPointsCents"), ("Refunds", "refundCents"), ("Net sales", "netSalesCents"),
            ("SST", "taxCents"), ("Expected cash", "expectedCashCents"), ("Total declaration", "declarationCents"),
            ("Short", "shortCents"), ("Excess", "excessCents"),
        })
        {
            // Net sales is the only summary row drawn in black; every other row is dim gray.
            List.Children.Add(Item(label, "", Pos.Money(Pos.Long(summary, field)),
                field == "netSalesCents" ? Brushes.Black : Brushes.DimGray));
        }
        List.Children.Add(new TextBlock { Text = $"{Pos.Long(summary, "transactions")} transactions · {Pos.Long(summary, "itemsSold")} items · {Pos.Long(summary, "shifts")} shifts", Foreground = Brushes.SlateGray, Margin = new Thickness(0, 4, 0, 0) });

        Section("Tender");
        foreach (var t in (data["tender"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            List.Children.Add(Item($"{Pos.Str(t, "label")} ({Pos.Long(t, "count")})", "", Pos.Money(Pos.Long(t, "cents"))));

        // Materialised once because it is iterated twice and also counted for the day total and
        // the close button.
        var shifts = (data["shifts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        Section("Sales per shift (EOS / EOD POS)");
        foreach (var s in shifts)
        {
            // OPEN status is checked before endOfDay, so an OPEN shift reads "open" even if its
            // endOfDay flag is true.
            var end = Pos.Str(s, "status") == "OPEN" ? "open" : Pos.Bool(s, "endOfDay") ? "EOD POS" : "EOS";
            List.Children.Add(Item($"{Pos.Str(s, "counter")} · {Pos.Str(s, "number")} · {end}",
                $"{Pos.Str(s, "staff")} · {Pos.Long(s, "transactions")} transactions",
                Pos.Money(Pos.Long(s, "netSalesCents"))));
        }
        var dayTotal = data["dayTotal"] as JsonObject ?? new JsonObject();
        List.Children.Add(Item("Day total", $"{shifts.Count} shifts · {Pos.Long(dayTotal, "transactions")} transactions", Pos.Money(Pos.Long(dayTotal, "netSalesCents")), Brushes.Black));

        Section("Cash declaration per shift");
        foreach (var s in shifts)
        {
            // An open shift has no declaration, so "open" replaces its variance in orange; for a
            // closed shift, -500 cents shows red, and 0 or above shows green.
            var open = Pos.Str(s, "status") == "OPEN";
            List.Children.Add(Item($"{Pos.Str(s, "counter")} · {Pos.Str(s, "number")}",
                $"{Pos.Str(s, "staff")} · system {Pos.Money(Pos.Long(s, "systemCents"))}" + (open ? " · OPEN" : $" · declared {Pos.Money(Pos.Long(s, "declaredCents"))}"),
                open ? "open" : Pos.Money(Pos.Long(s, "varianceCents")),
                open ? Brushes.DarkOrange : Pos.Long(s, "varianceCents") < 0 ? Brushes.Firebrick : Brushes.SeaGreen));
        }

        Section("Float, pickup and EOS");
        foreach (var d in (data["drawer"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            List.Children.Add(Item($"{Pos.Str(d, "type")} · {Pos.Str(d, "counter")}", $"{When(Pos.Str(d, "at"))} · {Pos.Str(d, "staff")} · {Pos.Str(d, "shift")}", Pos.Money(Pos.Long(d, "cents"))));

        var pending = (data["pending"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
        if (pending.Count > 0)
        {
            Section("Waiting for EOD");
            foreach (var p in pending)
            {
                var date = Pos.Str(p, "date") ?? "";
                // Clicking a pending row parses its date string and reloads the screen for that
                // date.
                List.Children.Add(Item(DateLabel(date), $"{Pos.Long(p, "shifts")} shifts · EOD POS {Pos.Long(p, "eodPos")}/{Pos.Long(p, "counters")} counters",
                    Pos.Long(p, "open") > 0 ? $"{Pos.Long(p, "open")} still open" : "ready", Pos.Long(p, "open") > 0 ? Brushes.DarkOrange : Brushes.SeaGreen,
                    async () => { _date = DateTime.Parse(date); await Load(); }));
            }
        }

        if (closed is null && shifts.Count > 0)
        {
            var unfinished = shifts.Count(s => Pos.Str(s, "status") == "OPEN");
            var endDay = Primary(unfinished > 0
                                 ? "Run EOD POS on every counter first"
                                 : "Close day (EOD)",
                async (_, _) =>
                {
                    // No is the default button, and any answer other than Yes returns before the
                    // POST is sent.
                    if (MessageBox.Show(this, Loc.Tx($"Close {_date:dd/MM/yyyy}? This totals every shift of every counter into the Store Sales Report and locks the day."),
                        Loc.Tx("Close day"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
                    try
                    {
                        var done = await Api.Post("/api/v1/eod", new JsonObject { ["date"] = _date.ToString("yyyy-MM-dd") });
                        // Reload first, then Info, so the message from the POST response is the
                        // one left showing over whatever Load set.
                        await Load();
                        Info($"Day closed · statement {Pos.Str(done, "number")}", false);
                    }
                    catch (Exception ex) { Info(ex.Message, true); }
                }, "Ink");
            // The button is still added while shifts are open, but disabled, and its label says
            // what must happen first.
            endDay.IsEnabled = unfinished == 0;
            endDay.Margin = new Thickness(0, 16, 0, 0);
            List.Children.Add(endDay);
        }
    }
}
