/*
 * Defines point-of-sale data shapes: a Product built from a JSON node with fallback defaults, a
 * mutable CartLine whose unit price can override the product's, and records for totals, discounts
 * and payment splits.
 */
using System.Text.Json.Nodes;

namespace VelveNia
{
	// A catalog product as read from the backend JSON (camelCase keys).
	public sealed record Product(
		string Id, string Sku, string Barcode, string Name,
		string Category, long PriceCents, int TaxRateBps,
		bool TrackStock, int Stock, string Icon, string ParentId,
		string VariantName, long Order, bool HasVariants,
		int MinAge = 0, string ImageUrl = null)
	{
		/// <summary>
		/// When the key is absent, trackStock defaults to true and hasVariants to false; category
		/// becomes "Other" when its lookup yields null. Stock, tax rate and minAge are read as long
		/// and cast to int.
		/// </summary>
		public static Product From(JsonNode o) => new Product(
			Pos.Str(o, "id"), Pos.Str(o, "sku"), Pos.Str(o, "barcode"),
			Pos.Str(o, "name"), Pos.Str(o, "category") ?? "Other",
			Pos.Long(o, "priceCents"),
			(int)Pos.Long(o, "taxRateBps"),
			o["trackStock"]?.GetValue<bool>() ?? true,
			(int)Pos.Long(o, "stock"), Pos.Str(o, "icon"),
			Pos.Str(o, "parentId"), Pos.Str(o, "variantName"),
			Pos.Long(o, "order"),
			o["hasVariants"]?.GetValue<bool>() ?? false,
			(int)Pos.Long(o, "minAge"), Pos.Str(o, "imageUrl"));
	}

	// One receipt line (product + qty + optional price override + the
	// promo accumulator and the names of the applied promos).
	public sealed class CartLine
	{
		public CartLine(Product product, int qty = 1, long? priceCents = null)
			=> (Product, Qty, PriceCents, PromoNames) = (product, qty, priceCents, "");
		public Product Product { get; }
		public int Qty { get; set; }
		public long? PriceCents { get; set; }
		/// <summary>
		/// An override wins even when it is zero: with product price 250 and PriceCents 0, Unit is
		/// 0; only a null override falls back to 250.
		/// </summary>
		public long Unit => PriceCents ?? Product.PriceCents;
		public long Promo { get; set; }
		public string PromoNames { get; set; }
	}

	// Totals shape (all cents).
	public sealed record Totals(long Subtotal, long Discount, long Tax,
		long Service, long Rounding, long BeforeRounding, long Total,
		long Due, long Promo = 0);

	public sealed record Discount(bool Percent, long Value)
	{
		/// <summary>
		/// The same Value goes under "bps" when Percent is true (1000 means 10%) and under "cents"
		/// otherwise.
		/// </summary>
		public JsonObject Json() => Percent
			? new JsonObject { ["kind"] = "PERCENT", ["bps"] = Value }
			: new JsonObject { ["kind"] = "AMOUNT", ["cents"] = Value };
	}

	public sealed record Split(string Method, string Label,
		long AmountCents);
}
