using VelveNia;

namespace Jalvizo.Tests;

public class PricingTests
{
    static Product Item(string id, long priceCents, int taxRateBps) =>
        new(id, "SKU-" + id, "", id, "Food", priceCents, taxRateBps, true, 10, "", "", "", 0, false);

    [Fact]
    public void Sale_shares_a_percent_discount_taxes_each_line_adds_service_and_rounds_the_cash_left_after_a_split()
    {
        var cart = new List<CartLine> { new(Item("A", 1050, 600), 2), new(Item("B", 333, 0)) };

        var t = Pos.PriceCart(cart, new Discount(true, 1000), cash: true, serviceChargeBps: 1000, otherTendersCents: 1000);

        Assert.Equal(2433, t.Subtotal);
        Assert.Equal(243, t.Discount);          // 10% of 2433, rounded
        Assert.Equal(113, t.Tax);               // 6% of A's 2100 less its 210 share; B is zero-rated
        Assert.Equal(219, t.Service);           // 10% of 2190
        Assert.Equal(2522, t.BeforeRounding);
        Assert.Equal(-2, t.Rounding);           // cash part 15.22 rounds to 15.20
        Assert.Equal(2520, t.Total);
        Assert.Equal(1520, t.Due);
    }
}
