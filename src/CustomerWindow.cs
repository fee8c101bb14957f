// Pick a loyalty customer for this sale. Looks up by phone or name.

using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace VelveNia;

public sealed class CustomerWindow : DialogBase
{
    /// <summary>
    /// Set only when a result row is clicked, together with DialogResult true; it stays null when
    /// the dialog is closed.
    /// </summary>
    public Customer? Picked { get; private set; }

    public CustomerWindow(Api api) : base("Customer", 460)
    {
        Heading("Customer");
        TextBox box = Add(new TextBox { Margin = new Thickness(0, 0, 0, 8), ToolTip = "Phone or name, then Enter" });
        TextBlock status = Add(new TextBlock { Foreground = System.Windows.Media.Brushes.SlateGray, Margin = new Thickness(0, 0, 0, 6), Text = "Type a phone number or name and press Enter." });
        StackPanel list = Add(new StackPanel());

        // Old results are cleared before anything else, so a short query or a failed lookup leaves
        // the list empty. A response without a "customers" array counts as no matches, and any
        // exception from the call or from Customer.From is shown in the status line.
        async Task Search()
        {
            string q = box.Text.Trim();
            list.Children.Clear();
            if (q.Length < 2) { status.Text = "Type at least 2 characters."; return; }
            status.Text = "Searching…";
            try
            {
                // Escaping keeps spaces, '&' or '+' in a name inside the q parameter instead of
                // splitting or altering the query.
                JsonObject r = await api.Get("/api/v1/customers?q=" + Uri.EscapeDataString(q));
                var found = (r["customers"] as JsonArray ?? []).Select(x => Customer.From(x!)).ToList();
                status.Text = found.Count == 0 ? "No customer found." : "";
                foreach (Customer c in found)
                {
                    var row = new DockPanel();
                    var points = new TextBlock { Text = $"{c.LoyaltyPoints} pts", Foreground = System.Windows.Media.Brushes.SeaGreen, VerticalAlignment = VerticalAlignment.Center };
                    // The points are added first and docked right, so the name and phone panel,
                    // added last, fills the remaining width.
                    DockPanel.SetDock(points, Dock.Right);
                    row.Children.Add(points);
                    var info = new StackPanel();
                    info.Children.Add(new TextBlock { Text = c.Name, FontWeight = System.Windows.FontWeights.SemiBold });
                    // The phone line appears only when the customer has one.
                    if (c.Phone is not null) info.Children.Add(new TextBlock { Text = c.Phone, FontSize = 12, Foreground = System.Windows.Media.Brushes.SlateGray });
                    row.Children.Add(info);
                    var b = new Button { Content = row, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                                         Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 0, 6),
                                         Background = System.Windows.Media.Brushes.White, Cursor = System.Windows.Input.Cursors.Hand };
                    // The foreach variable is fresh on each pass, so each button picks its own
                    // customer.
                    b.Click += (_, _) => { Picked = c; DialogResult = true; };
                    list.Children.Add(b);
                }
            }
            catch (Exception ex) { status.Text = ex.Message; }
        }

        // Only Enter starts a search, and it is marked handled so the key goes no further.
        box.KeyDown += async (_, e) => { if (e.Key != Key.Enter) return; e.Handled = true; await Search(); };
        Row(Btn("Close", false, (_, _) => DialogResult = false),
            Btn("Search", true, async (_, _) => await Search()));
        Loaded += (_, _) => box.Focus();
    }
}
