/*
 * Customer lookup screen that can also add customers. Search needs at least two trimmed
 * characters, queries the customers endpoint, and lists each match with phone and loyalty points.
 * When editing is allowed, the add button opens CustomerAddWindow. That dialog posts the new
 * customer and exposes the server's reply through Saved, which the screen puts at the top of the
 * list without searching again.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VelveNia;

/// <summary>Back office, Customers: search and add. Adding is offered only when editing is allowed.</summary>
public sealed class CustomersBackOffice : BackOfficeBase
{
    private readonly TextBox _q = new() { Width = 260 };

    public CustomersBackOffice(Api api, bool canEdit) : base(api, "Customers")
    {
        // Pressing Enter in the box runs the same search as the button.
        _q.KeyDown += async (_, e) => { if (e.Key == Key.Return) await Search(); };
        var toolbar = Row(new TextBlock { Text = "Phone or name", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
                          _q, Quiet("Search", async (_, _) => await Search()));
        if (canEdit) toolbar.Children.Add(Primary("+ Add customer", (_, _) => AddCustomer(), "Indigo"));
        Toolbar.Children.Add(toolbar);
        Loaded += (_, _) => _q.Focus();
    }

    private async Task Search()
    {
        // Clearing comes before validation, so a query that is too short also empties the old
        // results.
        List.Children.Clear();
        // For example, " a " trims to "a", which has length 1, so it is rejected before any
        // request is made.
        if (_q.Text.Trim().Length < 2) { Info("Type at least 2 characters.", true); return; }
        try
        {
            // Escaping keeps spaces and symbols in names or phone numbers intact in the query
            // string.
            var res = await Api.Get("/api/v1/customers?q=" + Uri.EscapeDataString(_q.Text.Trim()));
            // A missing or non-array "customers" value becomes an empty list, and entries that are
            // not objects are dropped.
            var customers = (res["customers"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            Info(customers.Count == 0 ? "No customer found." : $"{customers.Count} found", customers.Count == 0);
            foreach (var c in customers)
                List.Children.Add(Item(Pos.Str(c, "name") ?? "", Pos.Str(c, "phone") ?? "No phone", $"{Pos.Long(c, "loyaltyPoints")} pts", Brushes.SeaGreen, null));
        }
        catch (Exception e) { Info(e.Message, true); }
    }

    private void AddCustomer()
    {
        var add = new CustomerAddWindow(Api) { Owner = this };
        if (add.ShowDialog() != true) return;
        // Saved stays null when the reply has no "customer" object, so nothing is listed even
        // though the dialog reported success.
        if (add.Saved is { } c)
        {
            Info("Added " + Pos.Str(c, "name"), false);
            // The new row is inserted at index 0, above any results already shown.
            List.Children.Insert(0, Item(Pos.Str(c, "name") ?? "", Pos.Str(c, "phone") ?? "No phone", $"{Pos.Long(c, "loyaltyPoints")} pts", Brushes.SeaGreen, null));
        }
    }
}

public sealed class CustomerAddWindow : DialogBase
{
    /// <summary>
    /// Set only after a successful post, just before the dialog closes with true.
    /// </summary>
    public JsonObject? Saved { get; private set; }

    public CustomerAddWindow(Api api) : base("Add customer", 420)
    {
        Heading("Add customer");
        Add(new TextBlock { Text = "Name" });
        var name = Add(new TextBox { MaxLength = 100, Margin = new Thickness(0, 4, 0, 6) });
        Add(new TextBlock { Text = "Phone (e.g. 012-345 6789)" });
        var phone = Add(new TextBox { MaxLength = 16, Margin = new Thickness(0, 4, 0, 6) });
        Add(new TextBlock { Text = "Email (optional)" });
        var email = Add(new TextBox { MaxLength = 120, Margin = new Thickness(0, 4, 0, 6) });
        var error = Add(new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap });

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Save", true, async (_, _) =>
            {
                // Only the name is checked; phone and email are sent trimmed even when empty.
                if (name.Text.Trim().Length < 2) { error.Text = "Enter the customer's name."; return; }
                // On failure the message is shown in the dialog and it stays open, so the user can
                // retry.
                try
                {
                    var res = await api.Post("/api/v1/customers", new JsonObject
                    {
                        ["name"] = name.Text.Trim(),
                        ["phone"] = phone.Text.Trim(),
                        ["email"] = email.Text.Trim()
                    });
                    Saved = res["customer"] as JsonObject;
                    DialogResult = true;
                }
                catch (Exception e) { error.Text = e.Message; }
            }));
        Loaded += (_, _) => name.Focus();
    }
}
