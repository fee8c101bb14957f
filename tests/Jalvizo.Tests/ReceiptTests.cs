/*
 * Checks the plain-text layouts from Receipts for a 32-column printer: the sale receipt built from
 * shop and sale JSON, the two-copy cash movement slip, and the simple label-and-value slip.
 * Headers are centred, labels sit on the left with amounts right-aligned to column 32, and
 * over-long text is cut. Cents print as ringgit with two decimals, and dates print day first.
 */
using System.Text.Json.Nodes;
using VelveNia;

namespace Jalvizo.Tests;

public class ReceiptTests
{
    /// <summary>
    /// Drops a trailing \r after splitting, so the checks hold whether Receipts ends its lines with
    /// \n or \r\n.
    /// </summary>
    static string[] Lines(string text) => text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

    /// <summary>
    /// The address contains a newline, and the expected header gives each part its own centred
    /// line.
    /// </summary>
    static readonly JsonNode Shop = JsonNode.Parse("""
        {"name":"Kedai Jalvizo","address":"12 Jalan Telawi\nBangsar","phone":"03-2283 1234","sstNo":"W10-1808","receiptFooter":"Terima kasih"}
        """)!;

    /// <summary>
    /// The double-dollar raw string keeps single braces as JSON, so {{status}} is the only
    /// interpolation. The figures agree with each other: 560 + 2890 = 3450, 3450 + 173 + 34 - 2 =
    /// 3655, and the payments split this as 1000 + 2655.
    /// </summary>
    static JsonNode Receipt(string status) => JsonNode.Parse($$"""
        {"number":"INV-0001","date":"2026-12-10T06:30:00Z","outlet":"Bangsar","cashier":"Aisyah",
         "items":[{"name":"Kopi O","detail":"Kopi Pagi -1.40","quantity":2,"unitPriceCents":350,"totalCents":560},
                  {"name":"Beras Wangi Super Premium Grade A 5kg","quantity":1,"unitPriceCents":2890,"totalCents":2890}],
         "subtotalCents":3450,"discountCents":0,"serviceChargeCents":173,"taxCents":34,"roundingCents":-2,"totalCents":3655,
         "payments":[{"method":"DUITNOW_QR","amountCents":1000},{"method":"CASH","amountCents":2655,"tenderedCents":3000,"changeCents":345}],
         "status":"{{status}}","receiptUrl":"http://127.0.0.1/r/1"}
        """)!;

    [Fact]
    public void Sale_receipt_lays_out_header_lines_totals_and_payments_on_32_columns()
    {
        var lines = Lines(Receipts.Text(Shop, Receipt("COMPLETED")));

        Assert.All(lines, l => Assert.True(l.Length <= 32, l));
        // Centring pads on the left only. The 13-character shop name leaves 19 spare columns, and
        // half of that rounded down gives 9 leading spaces.
        Assert.Equal(["         Kedai Jalvizo", "        12 Jalan Telawi", "            Bangsar", "        Tel 03-2283 1234", "          SST W10-1808"], lines[..5]);
        Assert.Contains("Receipt                 INV-0001", lines);
        Assert.Contains("Beras Wangi Super Premium Grade ", lines);    // a long name is cut at 32
        Assert.Contains("  Kopi Pagi -1.40", lines);
        // Quantity and unit price get their own indented line, with the line total of 5.60 (after
        // the 1.40 off) at the right edge.
        Assert.Contains("  2 x 3.50                  5.60", lines);
        Assert.Contains("Service charge              1.73", lines);
        Assert.Contains("Rounding                   -0.02", lines);
        Assert.DoesNotContain(lines, l => l.StartsWith("Discount"));  // no discount line at zero
        Assert.Contains("TOTAL (RM)                 36.55", lines);
        // The underscore in the payment method prints as a space.
        Assert.Contains("DUITNOW QR                 10.00", lines);
        // The cash payment is followed by indented Received and Change lines, taken from
        // tenderedCents and changeCents.
        Assert.Equal(["CASH                       26.55", "  Received                 30.00", "  Change                    3.45"],
            lines.SkipWhile(l => !l.StartsWith("CASH")).Take(3));
        Assert.DoesNotContain("*** VOIDED ***", string.Join("\n", lines));
        Assert.Equal("http://127.0.0.1/r/1", lines[^1]);
    }

    [Fact]
    public void Voided_sale_receipt_carries_the_mark()
    {
        Assert.Contains("         *** VOIDED ***", Lines(Receipts.Text(Shop, Receipt("VOIDED"))));
    }

    [Fact]
    public void Cash_slip_prints_a_drawer_copy_and_a_copy_that_goes_with_the_cash()
    {
        // Only type varies between the two movements; title is CASH OUT in both, yet the amount
        // label and the second copy's heading follow type.
        JsonNode Movement(string type) => JsonNode.Parse($$"""
            {"shop":"Kedai Jalvizo","outlet":"Bangsar","title":"CASH OUT","ref":"CM-7","shiftNumber":"S-1","businessDate":"2026-12-10",
             "createdAt":"2026-12-10T06:30:00Z","staff":"Aisyah","type":"{{type}}","amountCents":2000,"reason":"Petty cash"}
            """)!;

        var payout = Receipts.CashSlip(Movement("PAYOUT"));
        var payin = Lines(Receipts.CashSlip(Movement("PAYIN")));

        // A row of 32 equals signs separates the copies, so splitting on it must give exactly two
        // parts.
        var copies = payout.Split(new string('=', 32));
        Assert.Equal(2, copies.Length);
        Assert.Contains("DRAWER COPY", copies[0]);
        Assert.Contains("COPY WITH REMOVAL", copies[1]);
        Assert.All(copies, c => Assert.Contains("Cash out                   20.00", c));
        // The ISO business date prints day/month/year, and the counter, which is absent from the
        // JSON, prints as a dash.
        Assert.Contains("Business date         10/12/2026", Lines(payout));
        Assert.Contains("Counter                        -", Lines(payout));
        Assert.Contains("Reason: Petty cash", Lines(payout));
        Assert.Contains("Cash in                    20.00", payin);
        Assert.Contains("       COPY WITH CASH IN", payin);
    }

    [Fact]
    public void Plain_slip_takes_its_lines_one_by_one_or_as_a_sequence()
    {
        // Simple accepts the pairs either as params or as a list. Each pair puts the label on the
        // left and the value on the right, and the text ends with two line breaks.
        var oneByOne = Receipts.Simple("Kedai Jalvizo", "NO SALE", ("Date", "10/12/2026 14:30"), ("Reason", "Give change"));
        var sequence = Receipts.Simple("Kedai Jalvizo", "NO SALE", new List<(string, string)> { ("Date", "10/12/2026 14:30"), ("Reason", "Give change") });

        Assert.Equal(["         Kedai Jalvizo", new string('-', 32), "            NO SALE", new string('-', 32),
            "Date            10/12/2026 14:30", "Reason               Give change", "", ""], Lines(oneByOne));
        Assert.Equal(oneByOne, sequence);
    }
}
