// The stand-in for the POS server: the back office (sales, void and refund, stock, end of day),
// computed from the sales, refunds, shifts and drawer movements the store holds.

using System.Text.Json.Nodes;
using VelveNia;

namespace PosServer;

public sealed partial class Store
{
    readonly Dictionary<string, string> _eodClosed = [];   // business date -> statement number

    void Allow(Employee e, string page)
    {
        if (!May(e, "backOffice", page)) throw new PosError(403, "FORBIDDEN", "Your ID cannot open this back office page.");
    }

    static long Refunded(Sale s) => s.Refunds.Sum(r => r.AmountCents);

    public JsonObject Sales(Employee e, string? date, string? q)
    {
        Allow(e, "sales");
        var found = _sales.Where(s => s.BusinessDate == (date ?? Today) && s.Number.Contains((q ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        return new JsonObject
        {
            ["sales"] = new JsonArray([.. found.OrderByDescending(s => s.CreatedAt).Select(s => (JsonNode?)new JsonObject
            {
                ["id"] = s.Id, ["number"] = s.Number, ["status"] = s.Status, ["totalCents"] = s.Totals.Total,
                ["refundedCents"] = Refunded(s), ["methods"] = new JsonArray([.. s.Payments.Select(p => (JsonNode?)p.Method).Distinct()]),
                ["createdAt"] = s.CreatedAt.ToString("o"), ["cashier"] = _staff[s.EmployeeId].Name
            })])
        };
    }

    public JsonObject SaleDetail(Employee e, string id)
    {
        Allow(e, "sales");
        var s = FindSale(id);
        var t = s.Totals;
        bool completed = s.Status == "COMPLETED";
        return new JsonObject
        {
            ["sale"] = new JsonObject
            {
                ["id"] = s.Id, ["number"] = s.Number, ["createdAt"] = s.CreatedAt.ToString("o"), ["cashier"] = _staff[s.EmployeeId].Name,
                ["customer"] = Customer(s.CustomerId)?.Str("name"), ["status"] = s.Status, ["voidReason"] = s.VoidReason,
                ["items"] = new JsonArray([.. s.Items.Select(i => (JsonNode?)new JsonObject
                {
                    ["id"] = i.Id, ["name"] = i.Name, ["quantity"] = i.Qty, ["unitPriceCents"] = i.UnitCents,
                    ["refundedQty"] = i.RefundedQty, ["refundableQty"] = completed ? i.Qty - i.RefundedQty : 0
                })]),
                ["subtotalCents"] = t.Subtotal, ["discountCents"] = t.Discount, ["serviceChargeCents"] = t.Service,
                ["taxCents"] = t.Tax, ["roundingCents"] = t.Rounding, ["totalCents"] = t.Total,
                ["payments"] = new JsonArray([.. s.Payments.Select(PaymentJson)]),
                ["refunds"] = new JsonArray([.. s.Refunds.Select(r => (JsonNode?)new JsonObject
                {
                    ["number"] = r.Number, ["reason"] = r.Reason, ["amountCents"] = r.AmountCents
                })]),
                ["canRefund"] = completed && s.Items.Any(i => i.RefundedQty < i.Qty),
                ["canVoid"] = completed && s.Refunds.Count == 0,
                ["voidNeedsApproval"] = !RankOf(e).Bool("voidSale"),
                ["refundNeedsApproval"] = !RankOf(e).Bool("refundSale")
            }
        };
    }

    /// <summary>Voids a completed sale: stock back, payments refunded, points undone.</summary>
    public JsonObject Void(Employee e, string id, JsonObject b)
    {
        Allow(e, "sales");
        var s = FindSale(id);
        if (s.Status != "COMPLETED" || s.Refunds.Count > 0)
            throw new PosError(409, "CANNOT_VOID", "Only a completed sale with no refunds can be voided.");
        Approve(e, b, x => RankOf(x).Bool("voidSale"), "A manager's Employee ID and approval PIN are needed to void a sale.");
        s.Status = "VOIDED";
        s.VoidReason = b.Str("reason") ?? "";
        foreach (var i in s.Items) MoveStock(i.ProductId, i.Qty);
        foreach (var p in s.Payments) p.Status = "REFUNDED";
        if (Customer(s.CustomerId) is { } c)
            AddPoints(c, s.Payments.Where(p => p.Method == "POINTS").Sum(p => p.AmountCents) - s.PointsEarned);
        if (OpenShift(e) is { } shift) shift.CashRefundCents += s.Payments.Where(p => p.Method == "CASH").Sum(p => p.AmountCents);
        return new JsonObject { ["status"] = s.Status };
    }

    /// <summary>Refunds sale lines up to what is left of each; a line's share of what was paid comes back.</summary>
    public JsonObject RefundSale(Employee e, string id, JsonObject b)
    {
        Allow(e, "sales");
        var s = FindSale(id);
        if (s.Status != "COMPLETED") throw new PosError(409, "CANNOT_REFUND", "Only a completed sale can be refunded.");
        Approve(e, b, x => RankOf(x).Bool("refundSale"), "A manager's Employee ID and approval PIN are needed for a refund.");
        var asked = Arr(b, "lines").Select(l => (Item: s.Items.FirstOrDefault(i => i.Id == l.Str("saleItemId"))
            ?? throw new PosError(404, "ITEM_NOT_FOUND", "That line is not on this sale."), Qty: (int)l.Long("qty"))).ToList();
        if (asked.Count == 0 || asked.Any(a => a.Qty <= 0)) throw new PosError(400, "INVALID", "Choose at least one item.");
        if (asked.Any(a => a.Item.RefundedQty + asked.Where(x => x.Item == a.Item).Sum(x => x.Qty) > a.Item.Qty))
            throw new PosError(422, "REFUND_TOO_MANY", "A quantity is more than can be refunded.");
        var shift = OpenShift(e);
        var refund = new Refund
        {
            Number = NextNumber("RF"), Reason = b.Str("reason") ?? "", Method = b.Str("method") ?? "CASH", EmployeeId = e.Id,
            BusinessDate = Today, ShiftNumber = shift?.Number, SaleId = s.Id
        };
        foreach (var (item, qty) in asked)
        {
            long cents = item.RefundedQty + qty == item.Qty ? item.PaidCents - item.RefundedCents : item.PaidCents * qty / item.Qty;
            item.RefundedQty += qty;
            item.RefundedCents += cents;
            refund.AmountCents += cents;
            if (b.Bool("restock")) MoveStock(item.ProductId, qty);
        }
        s.Refunds.Add(refund);
        _refunds.Add(refund);
        if (refund.Method == "CASH" && shift != null) shift.CashRefundCents += refund.AmountCents;
        return new JsonObject { ["refund"] = new JsonObject { ["number"] = refund.Number, ["amountCents"] = refund.AmountCents } };
    }

    public JsonObject Stock(Employee e, bool low, string? q)
    {
        Allow(e, "stock");
        q = (q ?? "").Trim();
        var rows = _products.Where(p => p.Bool("trackStock") && !p.Bool("hasVariants")
                && (q.Length == 0 || p.Str("name")!.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Str("sku"), q, StringComparison.OrdinalIgnoreCase) || p.Str("barcode") == q))
            .Where(p => !low || StockHere(p) <= p.Long("reorderLevel"));
        return new JsonObject
        {
            ["canAdjust"] = RankOf(e).Bool("stockAdjust"),
            ["products"] = new JsonArray([.. rows.Select(p => (JsonNode?)new JsonObject
            {
                ["id"] = p.Str("id"), ["name"] = p.Str("name"), ["sku"] = p.Str("sku"), ["quantity"] = StockHere(p), ["reorderLevel"] = p.Long("reorderLevel")
            })])
        };
    }

    /// <summary>receive adds to the balance, count sets it.</summary>
    public JsonObject AdjustStock(Employee e, string id, JsonObject b)
    {
        if (!RankOf(e).Bool("stockAdjust")) throw new PosError(403, "FORBIDDEN", "Your ID cannot adjust stock.");
        var p = Product(id);
        long qty = b.Long("quantity");
        if (!p.Bool("trackStock") || p.Bool("hasVariants")) throw new PosError(400, "NOT_TRACKED", "This product's stock is not tracked.");
        if (b.Str("mode") == "receive" && qty > 0) MoveStock(id, qty);
        else if (b.Str("mode") == "count" && qty >= 0) _stock[id][Outlet] = qty;
        else throw new PosError(400, "INVALID", "Receive a quantity above zero, or count one of zero or more.");
        return new JsonObject { ["id"] = id, ["quantity"] = StockHere(p) };
    }

    // ---------- End of day ----------------------------------------------------

    static readonly Dictionary<string, string> TenderLabels = new()
    {
        ["CASH"] = "Cash", ["CARD"] = "Card", ["DUITNOW_QR"] = "DuitNow QR", ["EWALLET"] = "E-wallet", ["FPX"] = "FPX", ["POINTS"] = "Member points"
    };

    public JsonObject Eod(Employee e, string? date)
    {
        Allow(e, "eod");
        date ??= Today;
        var sales = _sales.Where(s => s.BusinessDate == date && s.Status == "COMPLETED").ToList();
        var refunds = _refunds.Where(r => r.BusinessDate == date).ToList();
        var shifts = _shifts.Where(s => s.BusinessDate == date).ToList();
        long Variance(Shift s) => s.Open ? 0 : s.DeclaredCents - s.ExpectedCents;
        long ShiftNet(Shift s) => sales.Where(x => x.ShiftNumber == s.Number).Sum(x => x.Totals.Total)
            - refunds.Where(r => r.ShiftNumber == s.Number).Sum(r => r.AmountCents);
        var payments = sales.SelectMany(s => s.Payments).ToList();
        long refundCents = refunds.Sum(r => r.AmountCents);
        var answer = new JsonObject
        {
            ["date"] = date,
            ["summary"] = new JsonObject
            {
                ["grossSalesCents"] = sales.Sum(s => s.Totals.Subtotal), ["discountCents"] = sales.Sum(s => s.Totals.Discount),
                ["roundingCents"] = sales.Sum(s => s.Totals.Rounding),
                ["memberPointsCents"] = payments.Where(p => p.Method == "POINTS").Sum(p => p.AmountCents),
                ["refundCents"] = refundCents, ["netSalesCents"] = sales.Sum(s => s.Totals.Total) - refundCents,
                ["taxCents"] = sales.Sum(s => s.Totals.Tax), ["expectedCashCents"] = shifts.Sum(s => s.ExpectedCents),
                ["declarationCents"] = shifts.Where(s => !s.Open).Sum(s => s.DeclaredCents),
                ["shortCents"] = -shifts.Select(Variance).Where(v => v < 0).Sum(), ["excessCents"] = shifts.Select(Variance).Where(v => v > 0).Sum(),
                ["transactions"] = sales.Count, ["itemsSold"] = sales.Sum(s => s.Items.Sum(i => i.Qty)), ["shifts"] = shifts.Count
            },
            ["tender"] = new JsonArray([.. payments.GroupBy(p => p.Method).Select(g => (JsonNode?)new JsonObject
            {
                ["label"] = TenderLabels.GetValueOrDefault(g.Key, g.Key), ["count"] = g.Count(), ["cents"] = g.Sum(p => p.AmountCents)
            })]),
            ["shifts"] = new JsonArray([.. shifts.Select(s => (JsonNode?)new JsonObject
            {
                ["counter"] = s.Counter, ["number"] = s.Number, ["status"] = s.Open ? "OPEN" : "CLOSED", ["endOfDay"] = s.EndOfDay,
                ["staff"] = _staff[s.EmployeeId].Name, ["transactions"] = sales.Count(x => x.ShiftNumber == s.Number),
                ["netSalesCents"] = ShiftNet(s), ["systemCents"] = s.ExpectedCents, ["declaredCents"] = s.DeclaredCents, ["varianceCents"] = Variance(s)
            })]),
            ["dayTotal"] = new JsonObject { ["transactions"] = sales.Count, ["netSalesCents"] = shifts.Sum(ShiftNet) },
            ["drawer"] = new JsonArray([.. _drawer.Where(m => m.BusinessDate == date).Select(m => (JsonNode?)new JsonObject
            {
                ["type"] = m.Type switch { "PAYIN" => "Cash in", "PAYOUT" => "Cash out", "FLOAT" => "Float", _ => m.Type },
                ["counter"] = m.Counter, ["at"] = m.At.ToString("o"), ["staff"] = _staff[m.EmployeeId].Name, ["shift"] = m.ShiftNumber, ["cents"] = m.Cents
            })]),
            ["pending"] = new JsonArray([.. _shifts.GroupBy(s => s.BusinessDate).Where(g => !_eodClosed.ContainsKey(g.Key)).OrderBy(g => g.Key)
                .Select(g => (JsonNode?)new JsonObject
                {
                    ["date"] = g.Key, ["shifts"] = g.Count(), ["eodPos"] = g.Count(s => s.EndOfDay),
                    ["counters"] = g.Select(s => s.Counter).Distinct().Count(), ["open"] = g.Count(s => s.Open)
                })])
        };
        if (_eodClosed.TryGetValue(date, out var number)) answer["closed"] = new JsonObject { ["number"] = number };
        return answer;
    }

    public JsonObject CloseDay(Employee e, JsonObject b)
    {
        Allow(e, "eod");
        var date = b.Str("date") ?? Today;
        if (_eodClosed.ContainsKey(date)) throw new PosError(409, "DAY_CLOSED", "This day is already closed.");
        if (_shifts.Any(s => s.BusinessDate == date && s.Open))
            throw new PosError(409, "SHIFTS_OPEN", "Run EOD POS on every counter first: a shift of this day is still open.");
        _eodClosed[date] = "EOD-" + date.Replace("-", "");
        return new JsonObject { ["number"] = _eodClosed[date] };
    }

    // ---------- Release channel ---------------------------------------------------

    /// <summary>The newest installer in the releases folder, with its size and SHA-256; {} when there is none.</summary>
    public static JsonObject Latest(string releases, string baseUrl)
    {
        var newest = (Directory.Exists(releases) ? Directory.GetFiles(releases, "*.exe") : [])
            .Select(f => (File: f, Version: System.Text.RegularExpressions.Regex.Match(Path.GetFileName(f), @"\d+(\.\d+)+").Value))
            .Where(f => f.Version.Length > 0)
            .OrderByDescending(f => Version.Parse(f.Version)).FirstOrDefault();
        if (newest.File == null) return [];
        using var stream = File.OpenRead(newest.File);
        return new JsonObject
        {
            ["version"] = newest.Version, ["url"] = $"{baseUrl}/releases/{Uri.EscapeDataString(Path.GetFileName(newest.File))}",
            ["size"] = stream.Length, ["sha256"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream)).ToLowerInvariant()
        };
    }
}
