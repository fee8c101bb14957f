/*
 * Checks the JSON factories for Product and Customer and the ringgit helpers on Pos. Missing
 * fields get defaults, Money formats cents with thousands separators, and ParseCents accepts only
 * well-formed non-negative amounts below a limit.
 */
using System.Text.Json.Nodes;
using VelveNia;

namespace Jalvizo.Tests;

public class CatalogTests
{
    [Fact]
    public void Product_from_json_fills_what_the_server_left_out()
    {
        // Only id, name and priceCents are given, so every value asserted below comes from From's
        // defaults.
        var p = Product.From(JsonNode.Parse("""{"id":"P1","name":"Kopi O","priceCents":350}""")!);

        Assert.Equal(("P1", "Kopi O", 350L), (p.Id, p.Name, p.PriceCents));
        Assert.Equal("Other", p.Category);
        Assert.True(p.TrackStock);
        Assert.False(p.HasVariants);
        Assert.Equal((0, 0, 0, 0L), (p.TaxRateBps, p.Stock, p.MinAge, p.Order));
        Assert.Null(p.ParentId);
    }

    [Fact]
    public void Customer_from_json_keeps_a_missing_name_empty_and_points_at_zero()
    {
        var c = Customer.From(JsonNode.Parse("""{"id":"C9","phone":""}""")!);

        // Record equality compares every field, so the expected value pins the missing name as
        // empty text and the points at 0.
        Assert.Equal(new Customer("C9", "", null, 0), c);
    }

    [Fact]
    public void Money_is_shown_in_ringgit_with_thousands()
    {
        Assert.Equal("RM 1,234.50", Pos.Money(123450));
    }

    [Fact]
    public void ParseCents_reads_ringgit_text_and_refuses_what_is_not_an_amount()
    {
        // A value without a decimal point is whole ringgit, so 230 becomes 23000 cents.
        // Surrounding spaces, an RM prefix and thousands commas are all accepted.
        Assert.Equal(23000, Pos.ParseCents("230"));
        Assert.Equal(230, Pos.ParseCents(" 2.30 "));
        Assert.Equal(123450, Pos.ParseCents("RM 1,234.50"));
        Assert.Null(Pos.ParseCents(""));
        Assert.Null(Pos.ParseCents("-5"));
        Assert.Null(Pos.ParseCents("2,30a"));
        // This amount is well formed but still refused, so ParseCents has an upper bound at or
        // below 10000000 ringgit.
        Assert.Null(Pos.ParseCents("10000000"));
    }
}
