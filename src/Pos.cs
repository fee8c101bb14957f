using System.Globalization;
using System.Text.Json.Nodes;

namespace VelveNia;

/// <summary>
/// Till helpers: money formatting and parsing, cart pricing, and JSON field readers.
/// </summary>
public static class Pos
{
    public static string Money(long cents) => "RM " + (cents / 100m).ToString("#,##0.00", En);

    /// <summary>Parses a money box to integer cents; null when not a valid non-negative amount.</summary>
    public static long? ParseCents(string text)
    {
        var raw = text.Trim().Replace("RM", "").Replace(",", "").Trim();
        // Only a decimal point is allowed, so signs, exponents or inner spaces fail the parse.
        if (raw.Length == 0 || !decimal.TryParse(raw, NumberStyles.AllowDecimalPoint,
                En, out var value) || value < 0 || value > 9_999_999m) return null;
        // decimal.Round rounds half to even, so 1.005 gives 100 cents and 1.015 gives 102.
        return (long)decimal.Round(value * 100);
    }

    /// <summary>The panel totals for a list of lines with no discount/other tender, priced as cash.</summary>
    public static Totals TotalsOf(IEnumerable<CartLine> cart) => PriceCart(cart.ToList(), null, true, 0, 0L);

    /// <summary>JS Math.round: round-half-up (cents + cash rounding are non-negative).</summary>
    private static long JsRound(double x) => (long)Math.Floor(x + 0.5);

    /// <summary>
    /// Prices a cart in integer cents: <c>total = subtotal - discount + tax + service charge</c>.
    /// Each line's tax is <c>round(taxable × rate / 10000)</c>, where taxable is the line net of its
    /// promo and of its share of the discount. Cash payments round the amount due to 5 cents.
    /// </summary>
    public static Totals PriceCart(List<CartLine> cart, Discount? discount, bool cash = true,
        int serviceChargeBps = 0, long otherTendersCents = 0)
    {
        // Clamping keeps a promo from taking a line below zero or above its own gross.
        long promoCents = cart.Sum(l => Math.Clamp(l.Promo, 0L, l.Unit * l.Qty));
        // Gross lines net of knock-through promo — the discount base, taxable base, and tax pool.
        var gross = cart.Select(l => l.Unit * l.Qty - Math.Clamp(l.Promo, 0L, l.Unit * l.Qty)).ToList();
        long subtotal = gross.Sum();
        // Percent values are basis points capped at 100%: 1500 on 20000 gives 3000. Fixed amounts
        // never exceed the subtotal.
        long discountCents = discount is null ? 0
            : discount.Percent ? JsRound(subtotal * Math.Min(discount.Value, 10_000L) / 10_000.0)
            : Math.Min(discount.Value, subtotal);
        // each line's share of the discount, weighted by its GROSS (not yet discount-reduced) amount
        var shares = gross.Select(g => subtotal > 0 ? (long)Math.Floor(discountCents * (double)g / subtotal) : 0L).ToList();
        // Flooring each share drops under one cent, so the leftover is below the line count and
        // one pass hands it out. For example, 100 off three 300-cent lines gives 33 each, then the
        // first line gets 34.
        long residual = discountCents - shares.Sum(); // rounding leftovers, largest lines first
        // OrderByDescending is stable, so equal lines take leftover cents in cart order.
        foreach (int i in Enumerable.Range(0, gross.Count).OrderByDescending(i => gross[i]))
        {
            if (residual <= 0) break;
            if (shares[i] < gross[i]) { shares[i] += 1; residual--; }
        }
        long tax = 0;
        // Tax is rounded per line, so the sum can differ by a cent from taxing the whole. For
        // example, 600 bps on 1000 cents is 60.
        for (int i = 0; i < cart.Count; i++)
            tax += JsRound((gross[i] - shares[i]) * cart[i].Product.TaxRateBps / 10_000.0);
        // the service charge is on the post-discount subtotal
        long serviceChargeCents = JsRound((subtotal - discountCents) * Math.Max(0, serviceChargeBps) / 10_000.0);
        long total = subtotal - discountCents + tax + serviceChargeCents;
        // Cash due rounds to the nearest 5 cents after other tenders: 1233 owed becomes 1235 (+2)
        // and 1232 becomes 1230 (−2). Quotients step in fifths, so no half ties occur. When
        // nothing is owed there is no rounding.
        long rounding = cash && total - otherTendersCents > 0 ? JsRound((total - otherTendersCents) / 5.0) * 5 - (total - otherTendersCents) : 0;
        return new Totals(subtotal, discountCents, tax, serviceChargeCents, rounding, total,
                          total + rounding, total - otherTendersCents + rounding, promoCents);
    }

    /// <summary>A non-empty string field, or null.</summary>
    public static string? Str(this JsonNode? n, string key)
    {
        if (n?[key] is not JsonValue value || !value.TryGetValue<string>(out var text) || text.Length <= 0)
            return null;
        return text;
    }

    /// <summary>A numeric field truncated to a whole number, or 0.</summary>
    public static long Long(this JsonNode? n, string key)
    {
        if (n?[key] is not JsonValue value || !value.TryGetValue<double>(out var number))
            return 0L;
        return (long)number;
    }

    /// <summary>A boolean field, or false.</summary>
    public static bool Bool(this JsonNode? n, string key)
    {
        bool flag = default;
        // flag starts false, so a missing key or a non-boolean value yields false.
        return (n?[key] is JsonValue value && value.TryGetValue<bool>(out flag)) & flag;
    }

    /// <summary>
    /// A fixed culture keeps "." as the decimal point whatever the machine's region.
    /// </summary>
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");
}
