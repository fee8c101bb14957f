/*
 * Stock list filtered by a search text and a low-stock checkbox. It reloads on Enter, on the
 * Search button, on toggling the checkbox, and when the view loads. Whether rows can be adjusted
 * comes from the server's canAdjust flag. When that flag is set, clicking a row opens
 * StockAdjustWindow, and a successful save reloads the list. The dialog posts either a receive
 * (add) or a count (set balance), with a quantity and an optional note.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelveNia;

/// <summary>Stock: what is on the shelf, low-stock flagging, and adjusting it (receiving / counting).</summary>
public sealed class StockBackOffice : BackOfficeBase
{
    private readonly TextBox _q = new() { Width = 260 };
    private readonly CheckBox _low = new() { Content = "Low stock only", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };

    public StockBackOffice(Api api) : base(api, "Stock")
    {
        _q.KeyDown += async (_, e) => { if (e.Key == Key.Return) await Load(); };
        _low.Click += async (_, _) => await Load();
        Toolbar.Children.Add(Row(new TextBlock { Text = "Search or scan", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                                 _q, Quiet("Search", async (_, _) => await Load()), _low));
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        List.Children.Clear();
        try
        {
            // The checkbox is sent as low=1 or low=0; an empty search still sends an empty q.
            var res = await Api.Get($"/api/v1/stock?low={(_low.IsChecked == true ? 1 : 0)}&q={Uri.EscapeDataString(_q.Text.Trim())}");
            // Permission to adjust is read from each response, not passed in by the constructor.
            var canAdjust = Pos.Bool(res, "canAdjust");
            var products = (res["products"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            Info($"{products.Count} products{(canAdjust ? " · click a product to receive or count stock" : "")}");
            // Set after Info, so this colour replaces whatever Info applied.
            Status.Foreground = Brushes.SlateGray;
            foreach (var p in products)
            {
                var qty = Pos.Long(p, "quantity");
                // At or below the reorder level counts as low: quantity 5 with reorder level 5 is
                // flagged orange.
                var low = qty <= Pos.Long(p, "reorderLevel");
                // Each row's handler captures its own product; the list reloads only if the dialog
                // returns true.
                List.Children.Add(Item(Pos.Str(p, "name") ?? "", $"{Pos.Str(p, "sku")} · reorder at {Pos.Long(p, "reorderLevel")}",
                    qty.ToString(), low ? Brushes.DarkOrange : null,
                    canAdjust ? (async () => { if (new StockAdjustWindow(Api, p) { Owner = this }.ShowDialog() == true) await Load(); }) : null));
            }
        }
        catch (Exception ex) { Info(ex.Message, true); }
    }
}

public sealed class StockAdjustWindow : DialogBase
{
    public StockAdjustWindow(Api api, JsonObject p) : base("Adjust stock", 420)
    {
        Heading(Pos.Str(p, "name") ?? "Product");
        // The quantity shown comes from the list data loaded when the row was built.
        Add(new TextBlock { Text = $"In stock now: {Pos.Long(p, "quantity")}", Foreground = Brushes.SlateGray });

        // Only this button's state is read; when it is unchecked, the mode is count.
        var receive = Add(new RadioButton { Content = "Receive stock (+)", IsChecked = true, Margin = new Thickness(0, 8, 0, 2) });
        Add(new RadioButton { Content = "Count (set the balance to)", Margin = new Thickness(0, 2, 0, 8) });
        Add(new TextBlock { Text = "Quantity" });
        var qty = Add(new TextBox { MaxLength = 6, Margin = new Thickness(0, 4, 0, 6) });
        // Typed input that is not an ASCII digit is rejected; MaxLength 6 keeps values at or below
        // 999999, well inside int.
        qty.PreviewTextInput += (_, e) => { e.Handled = !e.Text.All(char.IsAsciiDigit); };
        Add(new TextBlock { Text = "Note (optional)" });
        var note = Add(new TextBox { MaxLength = 200, Margin = new Thickness(0, 4, 0, 6) });
        var error = Add(new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Save", true, async (_, _) =>
            {
                // Empty text fails to parse. Receive needs n > 0, while count accepts 0, for
                // example to set the balance to zero.
                if (!int.TryParse(qty.Text, out var n) || receive.IsChecked == true && n <= 0) { error.Text = "Enter a quantity."; return; }
                try
                {
                    await api.Post($"/api/v1/stock/{Pos.Str(p, "id")}", new JsonObject
                    {
                        ["mode"] = receive.IsChecked == true ? "receive" : "count",
                        ["quantity"] = n,
                        ["note"] = note.Text.Trim()
                    });
                    // Closing with true makes the caller reload the list.
                    DialogResult = true;
                }
                catch (Exception e) { error.Text = e.Message; }
            }));
        Loaded += (_, _) => qty.Focus();
    }
}
