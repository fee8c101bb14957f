/*
 * Checks Pos.PriceCart, which turns cart lines, an optional percent or amount discount, a service
 * charge in basis points and other tenders into a totals record. The traced order is: subtotal
 * after promos, then the discount, then tax per line on the discounted amount, then service on the
 * discounted subtotal. Cash rounding comes last and applies only to the part left for cash.
 */
using VelveNia;

namespace Jalvizo.Tests;

public class PricingTests
{
    /// <summary>
    /// Builds a Product from only an id, a price and a tax rate in basis points; the other
    /// positional fields are the same filler in every test.
    /// </summary>
    static Product Item(string id, long priceCents, int taxRateBps) =>
        new(id, "SKU-" + id, "", id, "Food", priceCents, taxRateBps, true, 10, "", "", "", 0, false);

    [Fact]
    public void Sale_shares_a_percent_discount_taxes_each_line_adds_service_and_rounds_the_cash_left_after_a_split()
    {
        // A is 10.50 x 2 = 2100 and B is 333, so the subtotal is 2433. Discount(true, 1000) is a
        // percent discount of 1000 basis points, i.e. 10%.
        var cart = new List<CartLine> { new(Item("A", 1050, 600), 2), new(Item("B", 333, 0)) };

        var t = Pos.PriceCart(cart, new Discount(true, 1000), cash: true, serviceChargeBps: 1000, otherTendersCents: 1000);

        Assert.Equal(2433, t.Subtotal);
        Assert.Equal(243, t.Discount);          // 10% of 2433, rounded
        Assert.Equal(113, t.Tax);               // 6% of A's 2100 less its 210 share; B is zero-rated
        Assert.Equal(219, t.Service);           // 10% of 2190
        // 2433 - 243 + 113 + 219 = 2522. With 1000 paid by other tenders, cash covers 1522, which
        // rounds to 1520, giving a Total of 2520 and 1520 Due.
        Assert.Equal(2522, t.BeforeRounding);
        Assert.Equal(-2, t.Rounding);           // cash part 15.22 rounds to 15.20
        Assert.Equal(2520, t.Total);
        Assert.Equal(1520, t.Due);
    }

    [Fact]
    public void Promotions_and_an_amount_discount_never_take_a_line_or_the_sale_below_zero_and_only_cash_is_rounded()
    {
        // A's promo of 900 exceeds its 500 line, so only 500 comes off and the subtotal is 1003
        // from B alone. The 5000 amount discount is then capped at 1003.
        var cart = new List<CartLine> { new(Item("A", 500, 1000)) { Promo = 900 }, new(Item("B", 1003, 0)) };

        var card = Pos.PriceCart(cart, new Discount(false, 5000), cash: false, serviceChargeBps: 0, otherTendersCents: 0);

        Assert.Equal(500, card.Promo);           // the promo is held to the line's own amount
        Assert.Equal(1003, card.Subtotal);
        Assert.Equal(1003, card.Discount);       // an amount above the subtotal takes the subtotal
        // A card payment gets no rounding, and with the whole sale discounted away, tax and total
        // stay at 0 rather than going negative.
        Assert.Equal((0L, 0L, 0L), (card.Tax, card.Total, card.Rounding));
    }

    [Fact]
    public void Split_that_covers_the_bill_leaves_nothing_due_and_nothing_to_round()
    {
        var cart = new List<CartLine> { new(Item("A", 1002, 0)) };

        // Null means no discount. Other tenders equal to the 1002 total leave no cash due, so the
        // 2 cents that would round it never appear.
        var t = Pos.PriceCart(cart, null, cash: true, serviceChargeBps: 0, otherTendersCents: 1002);

        Assert.Equal((0L, 0L, 1002L), (t.Rounding, t.Due, t.Total));
    }
}
