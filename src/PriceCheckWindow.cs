/*
 * Looks up one product by the typed or scanned text and shows what the server returns, without
 * changing the current sale. Lookup clears the previous result and calls Api.Get. A returned
 * "product" object goes to Show; otherwise the "matches" array goes to ShowMatches, whose buttons
 * run Lookup again by id. Lookup and Reset share a counter, and any answer that arrives after a
 * newer lookup or a reset is dropped. "Add to sale" closes the dialog with a true result and
 * leaves the chosen id in AddProductId for the caller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.Json.Nodes;

namespace VelveNia;

/// <summary>
/// A price lookup that doesn't disturb the sale: scan or type a SKU/barcode/name
/// and see the price, tax, options, where it's in stock, and the offers running on
/// it. Read-only — nothing added to the bill unless the cashier chooses to add the
/// product.
/// </summary>
public sealed class PriceCheckWindow : DialogBase
{
	/// <summary>
	/// Set only by the "Add to sale" button: the picked variant's id, or the product's id when it
	/// has no variants. It stays null if the dialog is closed any other way.
	/// </summary>
	public string? AddProductId { get; private set; }

	private readonly Api _api;
	private readonly TextBox _q;
	private readonly TextBlock _status;
	private readonly StackPanel _result;
	private readonly Button _add;
	/// <summary>
	/// The product now on screen, with the variant picked from it. Lookup and Reset clear both and
	/// disable Add, so Add never sends an id from an earlier result.
	/// </summary>
	private JsonObject? _product;
	private string? _pickedVariantId;
	private int _lookups; // counts lookups, so only the newest one's answer is shown

	public PriceCheckWindow(Api api, string? initial = null) : base("Price check", 640)
	{
		_api = api;
		Heading("Price check");
		Subtitle("Scan a barcode or type a SKU or product name, then press Enter. The current sale is not changed.");

		var qrow = new DockPanel();
		// The handler reads _q only when clicked, so it can refer to the field before the
		// assignment a few lines down.
		var check = Btn("Check", true, async (s, e) => await Lookup(_q.Text));
		check.Margin = new Thickness(8, 0, 0, 0);
		// The button is docked right and added before the text box, so the box, as the last child,
		// fills the rest of the row.
		DockPanel.SetDock(check, Dock.Right);
		qrow.Children.Add(check);
		qrow.Children.Add(_q = new TextBox { FontSize = 18, Padding = new Thickness(12, 9, 12, 9) });
		Label("Barcode, SKU or name");
		Add(qrow);

		// Stays collapsed until a request fails; it holds only error messages.
		Add(_status = new TextBlock { Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed });
		Add(_result = new StackPanel { Margin = new Thickness(0, 14, 0, 0) });

		_q.KeyDown += async (s, e) =>
		{
			if (e.Key != Key.Enter) return;
			// Marking Enter handled keeps the key from reaching any other handler once it has
			// started a lookup.
			e.Handled = true;
			await Lookup(_q.Text);
		};

		_add = Btn("Add to sale", true, (s, e) =>
		{
			// The Add button is enabled only after Show has set _product, so the null-forgiving
			// read cannot meet a null product.
			AddProductId = _pickedVariantId ?? Pos.Str(_product!, "id");
			DialogResult = true;
		});
		// Disabled until Show finds a product with no variants, or a variant radio is checked.
		_add.IsEnabled = false;

		FooterStart(Btn("Check another", false, (s, e) => Reset()));
		Row(Btn("Close", false, (s, e) => Close()), _add);

		Loaded += async (s, e) =>
		{
			_q.Focus();
			// Text passed in by the caller is looked up as soon as the window has loaded, just as
			// if it had been typed and Enter pressed.
			if (!string.IsNullOrWhiteSpace(initial)) { _q.Text = initial; await Lookup(initial); }
		};
	}

	private void Reset()
	{
		_product = null;
		_pickedVariantId = null;
		// Bumping the counter makes any lookup still waiting on the server discard its answer
		// instead of drawing over the cleared dialog.
		_lookups++;
		_add.IsEnabled = false;
		_result.Children.Clear();
		_status.Visibility = Visibility.Collapsed;
		_q.Clear();
		_q.Focus();
	}

	private async Task Lookup(string text, string? id = null)
	{
		var q = text.Trim();
		// Blank or whitespace-only text does nothing and keeps the last result on screen. A by-id
		// call passes empty text and still goes ahead.
		if (q.Length == 0 && id == null) return;
		// For example, lookup A takes 1 and lookup B takes 2. When A's answer arrives, the counter
		// reads 2, so A returns without drawing.
		var lookup = ++_lookups;
		_status.Visibility = Visibility.Collapsed;
		_result.Children.Clear();
		_add.IsEnabled = false;
		_product = null;
		_pickedVariantId = null;
		try
		{
			// Match buttons use the id form; typed text is escaped, so "cola 1.5L" is sent as
			// "cola%201.5L".
			var path = id == null
				? "/api/v1/price-check?q=" + Uri.EscapeDataString(q)
				: "/api/v1/price-check?id=" + Uri.EscapeDataString(id);
			var res = await _api.Get(path);
			if (lookup != _lookups) return;
			// A product wins over matches. If neither is present, an empty list is shown as "0
			// products match".
			if (res["product"] is JsonObject p) Show(p);
			else ShowMatches(res["matches"] as JsonArray ?? new JsonArray());
		}
		catch (ApiException e) { if (lookup != _lookups) return; _status.Text = e.Message; _status.Visibility = Visibility.Visible; }
		// Selecting the query means the next scan or keystroke replaces it rather than appending.
		_q.SelectAll();
	}

	/// <summary>
	/// The lookup named more than one product (a name search). Show them as a
	/// pickable list; choosing one runs the by-id lookup.
	/// </summary>
	private void ShowMatches(JsonArray matches)
	{
		_result.Children.Add(new TextBlock { Text = $"{matches.Count} products match. Choose one:", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = MutedBrush, Margin = new Thickness(0, 0, 0, 6) });
		foreach (var m in matches.OfType<JsonObject>())
		{
			var row = new DockPanel();
			var price = new TextBlock { Text = Pos.Money(Pos.Long(m, "priceCents")), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
			DockPanel.SetDock(price, Dock.Right); row.Children.Add(price);
			var stack = new StackPanel();
			stack.Children.Add(new TextBlock { Text = Pos.Str(m, "name"), FontWeight = FontWeights.SemiBold });
			stack.Children.Add(new TextBlock { Text = Pos.Str(m, "sku"), FontSize = 12, Foreground = MutedBrush });
			row.Children.Add(stack);
			var b = new Button { Content = row, Style = (Style)Application.Current.FindResource("Quiet"), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 0, 6) };
			var pid = Pos.Str(m, "id");
			// Each button captures its own id. Lookup clears the list, so picking a match replaces
			// the list with that product's card.
			b.Click += async (s, e) => await Lookup("", pid);
			_result.Children.Add(b);
		}
	}

	private void Show(JsonObject p)
	{
		_product = p;
		var variants = p["variants"] as JsonArray ?? new JsonArray();
		var vs = variants.OfType<JsonObject>().ToList();
		// A product with variants can be added only after a variant is picked, in the radio
		// handler below.
		_add.IsEnabled = vs.Count == 0; // a variable parent adds via a chosen variant

		var rows = new DockPanel();
		var priceBox = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(16, 0, 0, 0) };
		// With variants at 1000 and 1200 cents, the prices differ, so the caption is "FROM" over
		// the 1000-cent minimum. If all variants match, it reads "PRICE".
		var pricesDiffer = vs.Count > 0 && vs.Select(v => Pos.Long(v, "priceCents")).Distinct().Count() > 1;
		var caption = pricesDiffer ? "FROM" : "PRICE";
		var minPrice = vs.Count > 0 ? vs.Min(v => Pos.Long(v, "priceCents")) : Pos.Long(p, "priceCents");
		priceBox.Children.Add(new TextBlock { Text = caption, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("Brand"), HorizontalAlignment = HorizontalAlignment.Right });
		priceBox.Children.Add(new TextBlock { Text = Pos.Money(minPrice), FontSize = 32, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right });
		var rate = Pos.Long(p, "taxRateBps");
		// The rate is in basis points, so 600 shows as "6%" and 650 as "6.5%". The with-tax figure
		// takes its own minimum across variants, separately from the pre-tax minimum.
		priceBox.Children.Add(new TextBlock { Text = rate <= 0 ? "No SST" : $"{Pos.Money(vs.Count > 0 ? vs.Min(v => Pos.Long(v, "priceWithTaxCents")) : Pos.Long(p, "priceWithTaxCents"))} with SST {(decimal)rate / 100:0.##}%", FontSize = 12, Foreground = MutedBrush, HorizontalAlignment = HorizontalAlignment.Right });
		DockPanel.SetDock(priceBox, Dock.Right); rows.Children.Add(priceBox);

		var info = new StackPanel();
		info.Children.Add(new TextBlock { Text = Pos.Str(p, "name"), FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
		// Empty or missing parts are dropped, so a product with no barcode shows no doubled
		// separator.
		info.Children.Add(new TextBlock { Text = string.Join("  ·  ", new[] { Pos.Str(p, "sku"), Pos.Str(p, "barcode"), Pos.Str(p, "category") }.Where(x => !string.IsNullOrEmpty(x))), FontSize = 12.5, Foreground = MutedBrush, Margin = new Thickness(0, 2, 0, 0) });
		var desc = Pos.Str(p, "description");
		if (desc != null) info.Children.Add(new TextBlock { Text = desc, FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

		var tags = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
		if (Pos.Long(p, "minAge") > 0)
			tags.Children.Add(Pill($"{Pos.Long(p, "minAge")}+ · check IC", Color.FromRgb(254, 226, 226), Color.FromRgb(185, 28, 28)));
		// The here-stock tag uses the parent's stockHere. It appears for any product with
		// variants, even one whose trackStock flag is off.
		if (Pos.Bool(p, "trackStock") || vs.Count > 0)
		{
			var here = Pos.Long(p, "stockHere");
			tags.Children.Add(here > 0
				? Pill($"{here} in stock here", Color.FromRgb(220, 252, 231), Color.FromRgb(21, 128, 61))
				: Pill("Out of stock here", Color.FromRgb(254, 243, 199), Color.FromRgb(146, 64, 14)));
		}
		if (tags.Children.Count > 0) info.Children.Add(tags);
		rows.Children.Add(info);
		_result.Children.Add(Card(rows));

		if (vs.Count > 0)
		{
			// Section appends straight to _result, so it must run before the card it heads is
			// added.
			Section("Variants (choose one to add)");
			var vstack = new StackPanel();
			foreach (var v in vs)
			{
				// A 3-column grid (name+sku · stock · price) so the columns line up
				// down the list rather than floating at each row's own width.
				var g = new Grid();
				// The first column takes the remaining width; stock and price get fixed 110-unit
				// columns, so they align from row to row.
				g.ColumnDefinitions.Add(new ColumnDefinition());
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
				g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
				var pc = new StackPanel();
				pc.Children.Add(new TextBlock { Text = Pos.Str(v, "name"), FontWeight = FontWeights.SemiBold });
				pc.Children.Add(new TextBlock { Text = string.Join("  ·  ", new[] { Pos.Str(v, "sku"), Pos.Str(v, "barcode") }.Where(x => !string.IsNullOrEmpty(x))), FontSize = 11.5, Foreground = MutedBrush });
				g.Children.Add(pc);
				// Untracked variants show no stock text. The colour still goes orange at zero, but
				// with empty text nothing is seen.
				var stockTxt = Pos.Bool(v, "trackStock") ? $"{Pos.Long(v, "stockHere")} in stock" : "";
				var stock = new TextBlock { Text = stockTxt, FontSize = 12.5, Foreground = Pos.Long(v, "stockHere") > 0 ? MutedBrush : Brushes.DarkOrange, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
				Grid.SetColumn(stock, 1);
				g.Children.Add(stock);
				var vp = new TextBlock { Text = Pos.Money(Pos.Long(v, "priceCents")), FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
				Grid.SetColumn(vp, 2);
				g.Children.Add(vp);
				var rb = new RadioButton { Content = g, GroupName = "variant", Margin = new Thickness(0, 3, 0, 3), HorizontalContentAlignment = HorizontalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center };
				var vid = Pos.Str(v, "id");
				// Checking a radio records its variant and enables Add. The shared group name
				// allows only one to be checked at a time.
				rb.Checked += (s, e) => { _pickedVariantId = vid; _add.IsEnabled = true; };
				vstack.Children.Add(rb);
			}
			_result.Children.Add(Card(vstack));
		}

		var offers = p["offers"] as JsonArray ?? new JsonArray();
		// The offers card is always shown and falls back to a placeholder line when the list is
		// empty.
		Section("Offers running now");
		var orow = new StackPanel();
		var olist = offers.OfType<JsonObject>().ToList();
		if (olist.Count == 0) orow.Children.Add(new TextBlock { Text = "No promotion on this product.", Foreground = MutedBrush });
		foreach (var f in olist)
		{
			var fr = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
			// A missing or unparsable end date just omits the "until" part; a parsed one is shown
			// in local time as day and short month.
			var until = DateTime.TryParse(Pos.Str(f, "endsAt"), out var dt) ? $"until {dt.ToLocalTime():d MMM}" : "";
			var sub = new TextBlock { Text = string.Join("  ·  ", new[] { Pos.Bool(f, "memberOnly") ? "Members only" : null, until }.Where(x => !string.IsNullOrEmpty(x))), FontSize = 12, Foreground = MutedBrush, VerticalAlignment = VerticalAlignment.Center };
			DockPanel.SetDock(sub, Dock.Right); fr.Children.Add(sub);
			fr.Children.Add(new TextBlock { Text = Pos.Str(f, "summary") + "   " + Pos.Str(f, "name"), Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61)), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
			orow.Children.Add(fr);
		}
		_result.Children.Add(Card(orow));

		var stockOther = p["stockOther"] as JsonArray ?? new JsonArray();
		var others = stockOther.OfType<JsonObject>().ToList();
		// Uses the same stock condition as the here tag above, so other outlets are listed only
		// when stock matters for this product.
		if (others.Count > 0 && (Pos.Bool(p, "trackStock") || vs.Count > 0))
		{
			Section("Stock at other outlets");
			// Outlets fill two columns, left to right and then down.
			var grid = new UniformGrid { Columns = 2 };
			foreach (var o in others)
			{
				var orl = new DockPanel { Margin = new Thickness(0, 2, 16, 2) };
				var qty = new TextBlock { Text = Pos.Long(o, "quantity").ToString(), FontWeight = FontWeights.SemiBold };
				DockPanel.SetDock(qty, Dock.Right); orl.Children.Add(qty);
				orl.Children.Add(new TextBlock { Text = Pos.Str(o, "outlet"), Foreground = MutedBrush, TextTrimming = TextTrimming.CharacterEllipsis });
				grid.Children.Add(orl);
			}
			_result.Children.Add(Card(grid));
		}
	}

	private void Section(string text)
	{
		_result.Children.Add(new TextBlock { Text = text.ToUpperInvariant(), FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("Brand"), Margin = new Thickness(0, 12, 0, 6) });
	}

	/// <summary>
	/// Wraps one section's content in the shared rounded, bordered panel drawn from the
	/// application's resources.
	/// </summary>
	private static Border Card(UIElement child) => new()
	{
		Background = (Brush)Application.Current.FindResource("Canvas"),
		BorderBrush = (Brush)Application.Current.FindResource("Line"),
		BorderThickness = new Thickness(1),
		CornerRadius = new CornerRadius(12),
		Padding = new Thickness(16, 12, 16, 12),
		Child = child
	};

	/// <summary>
	/// A small coloured tag with the background and text colour passed in; used for the age and
	/// stock notes.
	/// </summary>
	private static Border Pill(string text, Color bg, Color fg) => new()
	{
		Background = new SolidColorBrush(bg),
		CornerRadius = new CornerRadius(6),
		Padding = new Thickness(8, 2, 8, 3),
		Margin = new Thickness(0, 0, 6, 0),
		Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(fg) }
	};
}
