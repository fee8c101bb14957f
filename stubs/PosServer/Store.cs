// The stand-in for the POS server: its data, held in memory and seeded from seed.json, and the
// till's calls computed from it. Prices come from the till's own Pos.PriceCart.

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using QRCoder;
using VelveNia;

namespace PosServer;

/// <summary>An answer other than 2xx: the till turns it into ApiException(code, message, status).</summary>
public sealed class PosError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed record Employee(string Id, string Name, string Rank, string Pin, string? ApprovalPin);

public sealed class Shift
{
    public required string Number, EmployeeId, Counter, BusinessDate;
    public DateTimeOffset OpenedAt = DateTimeOffset.Now;
    public DateTimeOffset? ClosedAt;
    public long FloatCents, CashSalesCents, CashRefundCents, CashInCents, CashOutCents, DeclaredCents;
    public bool Open = true, EndOfDay;
    public string Note = "";
    public long ExpectedCents => FloatCents + CashSalesCents - CashRefundCents + CashInCents - CashOutCents;
}

public sealed class SaleItem
{
    public required string Id, ProductId, Name;
    public string? Detail;
    public int Qty, RefundedQty;
    public long UnitCents, TotalCents, PaidCents, RefundedCents;
}

public sealed class Payment
{
    public required string Method;
    public long AmountCents;
    public long? TenderedCents, ChangeCents;
    public string Status = "PAID";
}

public sealed class Refund
{
    public required string Number, Reason, Method, EmployeeId, BusinessDate;
    public string? SaleId, ShiftNumber;
    public long AmountCents;
    public DateTimeOffset At = DateTimeOffset.Now;
}

public sealed class Sale
{
    public required string Id, Number, EmployeeId, ShiftNumber, BusinessDate, Status;
    public string? CustomerId, VoidReason, IdempotencyKey;
    public DateTimeOffset CreatedAt = DateTimeOffset.Now;
    public List<SaleItem> Items = [];
    public List<Payment> Payments = [];
    public List<Refund> Refunds = [];
    public required Totals Totals;
    public long PointsEarned;
    public JsonObject Answer = [];
}

/// <summary>A drawer movement: the float at open, cash in and out, and the count at close.</summary>
public sealed record Movement(string Ref, string Type, long Cents, string Reason, DateTimeOffset At,
    string EmployeeId, string ShiftNumber, string Counter, string BusinessDate);

public sealed partial class Store
{
    readonly JsonObject _seed;
    readonly Dictionary<string, Employee> _staff;
    readonly List<JsonObject> _products;
    readonly Dictionary<string, Dictionary<string, long>> _stock = [];
    readonly List<JsonObject> _customers;
    readonly Dictionary<string, (string EmployeeId, DateTimeOffset Since)> _sessions = [];
    readonly Dictionary<string, (string State, DateTimeOffset Since)> _clock = [];
    readonly List<Shift> _shifts = [];
    readonly List<Sale> _sales = [];
    readonly List<Refund> _refunds = [];
    readonly List<Movement> _drawer = [];
    readonly List<JsonObject> _audit = [];
    readonly HashSet<string> _counterClosed = [];   // business dates on which EOD POS closed the counter
    int _next = 1;

    public Store(string seedFile)
    {
        _seed = (JsonObject)JsonNode.Parse(File.ReadAllText(seedFile))!;
        _staff = Arr(_seed, "employees").ToDictionary(e => e.Str("id")!, e => new Employee(e.Str("id")!, e.Str("name")!,
            e.Str("rank")!, e.Str("pin")!, e.Str("approvalPin")));
        _products = Arr(_seed, "products");
        foreach (var p in _products)
            _stock[p.Str("id")!] = (p["stockByOutlet"] as JsonObject ?? []).ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<long>());
        _customers = Arr(_seed, "customers");
    }

    static List<JsonObject> Arr(JsonNode? n, string key) => (n?[key] as JsonArray ?? []).OfType<JsonObject>().ToList();
    static JsonNode? Copy(JsonNode? n) => n?.DeepClone();
    string Outlet => _seed.Str("outlet")!;
    string Counter => _seed.Str("counter")!;
    JsonObject Shop => (JsonObject)_seed["shop"]!;
    JsonObject RankOf(Employee e) => (JsonObject)_seed["ranks"]![e.Rank]!;
    bool May(Employee e, string group, string key) => RankOf(e)[group].Bool(key);
    static string Today => DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    string NextNumber(string prefix) => $"{prefix}-{DateTime.Now:yyMMdd}-{_next++:0000}";
    string OutletName(string id) => Arr(_seed, "outlets").First(o => o.Str("id") == id).Str("name")!;
    Shift? OpenShift(Employee e) => _shifts.FirstOrDefault(s => s.Open && s.EmployeeId == e.Id);
    Employee? Staff(string? id) => _staff.GetValueOrDefault(id?.ToUpperInvariant() ?? "");
    static string Token(string? authorization) => authorization?.StartsWith("Bearer ") == true ? authorization[7..] : "";
    /// <summary>The promotions that name a product or its parent.</summary>
    IEnumerable<JsonObject> PromosOf(string? id, string? parentId) => Arr(_seed, "promotions").Where(p =>
        (p["products"] as JsonArray ?? []).Any(x => x?.GetValue<string>() is { } named && (named == id || named == parentId)));
    JsonObject? Customer(string? id) => _customers.FirstOrDefault(c => c.Str("id") == id);
    JsonObject Product(string? id) => _products.FirstOrDefault(p => p.Str("id") == id)
        ?? throw new PosError(404, "PRODUCT_NOT_FOUND", "That product is not in the catalogue.");
    long StockHere(JsonObject p) => _stock[p.Str("id")!].GetValueOrDefault(Outlet);
    void MoveStock(string productId, long delta)
    {
        if (Product(productId).Bool("trackStock")) _stock[productId][Outlet] = _stock[productId].GetValueOrDefault(Outlet) + delta;
    }

    // ---------- Session ------------------------------------------------------

    /// <summary>The employee of a live session, or SIGN_IN_REQUIRED.</summary>
    public Employee SignedIn(string? authorization)
    {
        return _sessions.TryGetValue(Token(authorization), out var s) ? _staff[s.EmployeeId]
            : throw new PosError(401, "SIGN_IN_REQUIRED", "Your session has ended. Sign in again.");
    }

    public JsonObject Login(JsonObject b)
    {
        var e = Staff(b.Str("employeeId"));
        if (e == null || e.Pin != b.Str("pin"))
            throw new PosError(401, "INVALID_LOGIN", "Wrong Employee ID or PIN.");
        var other = _sessions.Where(s => s.Value.EmployeeId == e.Id).ToList();
        if (other.Count > 0 && !b.Bool("force"))
            throw new PosError(409, "SESSION_ACTIVE", $"{e.Name} is signed in on another till since {other[0].Value.Since.ToLocalTime():HH:mm}.");
        foreach (var s in other) _sessions.Remove(s.Key);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _sessions[token] = (e.Id, DateTimeOffset.Now);
        return new JsonObject { ["token"] = token };
    }

    public JsonObject Logout(string? authorization)
    {
        _sessions.Remove(Token(authorization));
        return [];
    }

    // ---------- Licence: this stand-in never activates a device -----------------

    const string NotActivated = "This PC is not activated. Each POS device needs a licence from the shop's owner.";
    public static JsonObject Activate() => throw new PosError(403, "ACTIVATION_REFUSED", "This activation code was not accepted. " + NotActivated);
    public static JsonObject Heartbeat() => new() { ["status"] = "NOT_ACTIVATED", ["message"] = NotActivated };

    public JsonObject Me(Employee e)
    {
        var rank = RankOf(e);
        var shift = OpenShift(e);
        bool closed = _counterClosed.Contains(Today);
        bool needsFloat = shift == null && !closed;
        var clock = _clock.GetValueOrDefault(e.Id, ("out", DateTimeOffset.Now));
        var me = new JsonObject
        {
            ["deviceReady"] = false,
            ["device"] = new JsonObject { ["label"] = Counter, ["message"] = NotActivated },
            ["shop"] = new JsonObject { ["name"] = Shop.Str("name"), ["serviceChargeBps"] = Shop.Long("serviceChargeBps") },
            ["outlet"] = new JsonObject { ["name"] = OutletName(Outlet) },
            ["user"] = new JsonObject { ["name"] = e.Name },
            ["rank"] = e.Rank,
            ["clock"] = new JsonObject { ["state"] = clock.Item1, ["since"] = clock.Item2.ToString("o") },
            ["businessHours"] = Copy(_seed["businessHours"]),
            ["needsFloat"] = needsFloat,
            ["subscription"] = new JsonObject(),   // no warning: billing is not part of this stand-in
            ["blindClose"] = rank.Bool("blindClose"),
            ["onlineEnabled"] = Shop.Bool("onlineEnabled"),
            ["discountLimitBps"] = rank.Long("discountLimitBps"),
            ["staffDiscountBps"] = rank.Long("staffDiscountBps"),
            ["backOffice"] = Copy(rank["backOffice"]),
            ["counter"] = Copy(rank["counter"]),
            ["reasons"] = Copy(_seed["reasons"])
        };
        if (shift != null)
            me["shift"] = new JsonObject { ["number"] = shift.Number, ["expectedCashCents"] = shift.ExpectedCents, ["openingFloatCents"] = shift.FloatCents };
        if (needsFloat) me["posBlocked"] = "Count the float (Float Money) to open the counter.";
        else if (closed && shift == null) me["posBlocked"] = "Counter closed for today (EOD POS done).";
        return me;
    }

    public JsonObject Catalog() => new()
    {
        ["products"] = new JsonArray([.. _products.Select(p =>
        {
            var o = (JsonObject)p.DeepClone();
            o.Remove("stockByOutlet");
            o["stock"] = StockHere(p);
            return (JsonNode?)o;
        })]),
        ["categories"] = Copy(_seed["categories"])
    };

    // ---------- Shift, drawer, time clock ---------------------------------------

    public JsonObject OpenShiftFrom(Employee e, JsonObject b)
    {
        if (OpenShift(e) != null) throw new PosError(409, "SHIFT_OPEN", "Your shift is already open.");
        if (_counterClosed.Contains(Today)) throw new PosError(409, "COUNTER_CLOSED", "This counter is closed for today (EOD POS done).");
        long total = (b["counts"] as JsonObject ?? []).Sum(kv => long.Parse(kv.Key, CultureInfo.InvariantCulture) * (kv.Value?.GetValue<long>() ?? 0));
        var shift = new Shift { Number = NextNumber("S"), EmployeeId = e.Id, Counter = Counter, BusinessDate = Today, FloatCents = total };
        _shifts.Add(shift);
        _drawer.Add(new Movement(shift.Number, "FLOAT", total, "Opening float", shift.OpenedAt, e.Id, shift.Number, Counter, Today));
        return new JsonObject { ["number"] = shift.Number, ["openingFloatCents"] = total };
    }

    Shift NeedShift(Employee e) => OpenShift(e)
        ?? throw new PosError(409, "SHIFT_REQUIRED", "Count the float (Float Money) to open your shift first.");

    public JsonObject CashMovement(Employee e, JsonObject b)
    {
        var shift = NeedShift(e);
        if (!May(e, "counter", "cashMovement")) throw new PosError(403, "FORBIDDEN", "Your ID cannot do cash in / out.");
        var type = b.Str("type");
        long cents = b.Long("amountCents");
        if (type is not ("PAYIN" or "PAYOUT") || cents <= 0) throw new PosError(400, "INVALID", "Choose cash in or out and an amount.");
        if (type == "PAYIN") shift.CashInCents += cents; else shift.CashOutCents += cents;
        var m = new Movement(NextNumber("CM"), type, cents, b.Str("reason") ?? "", DateTimeOffset.Now, e.Id, shift.Number, Counter, Today);
        _drawer.Add(m);
        return new JsonObject
        {
            ["movement"] = new JsonObject
            {
                ["shop"] = Shop.Str("name"), ["outlet"] = OutletName(Outlet), ["title"] = type == "PAYIN" ? "CASH IN" : "CASH OUT",
                ["ref"] = m.Ref, ["shiftNumber"] = shift.Number, ["counter"] = Counter, ["businessDate"] = m.BusinessDate,
                ["createdAt"] = m.At.ToString("o"), ["staff"] = e.Name, ["type"] = type, ["amountCents"] = cents, ["reason"] = m.Reason
            }
        };
    }

    public JsonObject CloseShift(Employee e, JsonObject b)
    {
        var shift = NeedShift(e);
        bool eod = b.Bool("endOfDay");
        if (eod && !May(e, "counter", "eod")) throw new PosError(403, "FORBIDDEN", "Your ID cannot close the counter for the day.");
        long counted = b.Long("countedCents");
        shift.Open = false;
        shift.ClosedAt = DateTimeOffset.Now;
        shift.DeclaredCents = counted;
        shift.EndOfDay = eod;
        shift.Note = b.Str("note") ?? "";
        if (eod) _counterClosed.Add(shift.BusinessDate);
        _drawer.Add(new Movement(shift.Number, eod ? "EOD POS" : "EOS", counted, shift.Note, shift.ClosedAt.Value, e.Id, shift.Number, Counter, shift.BusinessDate));
        long variance = counted - shift.ExpectedCents;
        string title = (eod ? "EOD POS" : "EOS") + " SHIFT REPORT";
        var text = new StringBuilder()
            .AppendLine(Shop.Str("name")).AppendLine(title).AppendLine(new string('-', 32))
            .AppendLine(Col("Shift", shift.Number)).AppendLine(Col("Counter", Counter)).AppendLine(Col("Staff", e.Name))
            .AppendLine(Col("Business date", shift.BusinessDate))
            .AppendLine(Col("Opened", shift.OpenedAt.ToLocalTime().ToString("dd/MM HH:mm"))).AppendLine(Col("Closed", shift.ClosedAt.Value.ToLocalTime().ToString("dd/MM HH:mm")))
            .AppendLine(new string('-', 32))
            .AppendLine(Col("Float", Rm(shift.FloatCents))).AppendLine(Col("Cash sales", Rm(shift.CashSalesCents)))
            .AppendLine(Col("Cash refunds", "-" + Rm(shift.CashRefundCents))).AppendLine(Col("Cash in", Rm(shift.CashInCents)))
            .AppendLine(Col("Cash out", "-" + Rm(shift.CashOutCents))).AppendLine(Col("Expected", Rm(shift.ExpectedCents)))
            .AppendLine(Col("Counted", Rm(counted))).AppendLine(Col("Variance", Rm(variance)));
        return new JsonObject
        {
            ["number"] = shift.Number, ["varianceCents"] = variance, ["floatCents"] = shift.FloatCents,
            ["salesCashCents"] = counted - shift.FloatCents,
            ["slip"] = new JsonObject { ["title"] = title, ["text"] = text.ToString() }
        };
    }

    static string Rm(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
    static string Col(string left, string right) => left.PadRight(32 - right.Length) + right;

    public JsonObject TimeClock(Employee e, JsonObject b)
    {
        var state = _clock.GetValueOrDefault(e.Id, ("out", DateTimeOffset.Now)).Item1;
        var (next, message) = (b.Str("action"), state) switch
        {
            ("in", "out") => ("in", "Clocked in. Have a good shift."),
            ("break", "in") => ("break", "Break started."),
            ("resume", "break") => ("in", "Welcome back. Break ended."),
            ("out", "in" or "break") => ("out", "Clocked out. See you next time."),
            _ => throw new PosError(409, "CLOCK_STATE", $"You cannot {b.Str("action")} while clocked {state}.")
        };
        _clock[e.Id] = (next, DateTimeOffset.Now);
        return new JsonObject
        {
            ["status"] = new JsonObject { ["state"] = next, ["since"] = _clock[e.Id].Since.ToString("o") },
            ["message"] = message
        };
    }

    // ---------- Guarded keys and returns ----------------------------------------

    /// <summary>Passes when the employee's rank may, or when the approver's ID and approval PIN
    /// belong to a rank that may; otherwise 403.</summary>
    Employee Approve(Employee e, JsonObject b, Func<Employee, bool> may, string message)
    {
        if (may(e)) return e;
        var approver = Staff(b.Str("approverId"));
        if (approver?.ApprovalPin != null && approver.ApprovalPin == b.Str("approvalPin") && may(approver)) return approver;
        throw new PosError(403, "APPROVAL_REQUIRED", message);
    }

    public JsonObject Authorize(Employee e, JsonObject b)
    {
        var permission = b.Str("action") switch
        {
            "void_item" => "voidItem", "cancel_sale" => "cancelSale", "price_override" => "priceOverride", "no_sale" => "noSale",
            _ => throw new PosError(400, "INVALID", "Unknown action.")
        };
        var by = Approve(e, b, x => May(x, "counter", permission), "A supervisor's Employee ID and approval PIN are needed.");
        var entry = (JsonObject)b.DeepClone();
        entry.Remove("approvalPin");
        entry["employeeId"] = e.Id;
        entry["approvedBy"] = by.Id;
        entry["at"] = DateTimeOffset.Now.ToString("o");
        _audit.Add(entry);
        return new JsonObject { ["ok"] = true };
    }

    public JsonObject Return(Employee e, JsonObject b)
    {
        var shift = NeedShift(e);
        Approve(e, b, x => May(x, "counter", "returnNoReceipt"), "A supervisor's Employee ID and approval PIN are needed for a return.");
        var lines = Lines(b["lines"] as JsonArray);
        long cents = Pos.PriceCart(lines, null, true, 0, 0).Total;
        if (b.Bool("restock")) foreach (var l in lines) MoveStock(l.Product.Id, l.Qty);
        var refund = new Refund
        {
            Number = NextNumber("RN"), Reason = b.Str("reason") ?? "", Method = "CASH", EmployeeId = e.Id,
            BusinessDate = Today, ShiftNumber = shift.Number, AmountCents = cents
        };
        _refunds.Add(refund);
        shift.CashRefundCents += cents;
        return new JsonObject { ["number"] = refund.Number, ["amountCents"] = cents };
    }

    // ---------- Selling ----------------------------------------------------------

    /// <summary>The till's cart lines from the posted ones: today's list price unless overridden.</summary>
    List<CartLine> Lines(JsonArray? lines)
    {
        var cart = (lines ?? []).Select(l =>
        {
            var p = Product(l.Str("productId"));
            if (p.Bool("hasVariants")) throw new PosError(400, "PICK_VARIANT", $"Choose a size or kind of {p.Str("name")}.");
            long qty = l.Long("qty");
            if (qty <= 0) throw new PosError(400, "INVALID", "Each line needs a quantity.");
            return new CartLine(VelveNia.Product.From(p), (int)qty, l?["priceCents"] is JsonValue ? l.Long("priceCents") : null);
        }).ToList();
        return cart.Count > 0 ? cart : throw new PosError(400, "EMPTY_CART", "The cart is empty.");
    }

    /// <summary>Sets each line's promotions, held to the line's own amount; a member-only one needs a customer.</summary>
    void Promote(List<CartLine> cart, JsonObject? customer)
    {
        foreach (var line in cart)
        {
            var promos = PromosOf(line.Product.Id, line.Product.ParentId).Where(p => customer != null || !p.Bool("memberOnly")).ToList();
            line.Promo = Math.Min(line.Unit * line.Qty,
                promos.Sum(p => (long)Math.Round(line.Unit * line.Qty * p.Long("percentBps") / 10_000.0, MidpointRounding.AwayFromZero)));
            line.PromoNames = string.Join(" + ", promos.Select(p => p.Str("name")));
        }
    }

    public JsonObject PriceCartPromos(JsonObject b)
    {
        var cart = Lines(b["lines"] as JsonArray);
        Promote(cart, Customer(b.Str("customerId")));
        return new JsonObject
        {
            ["lines"] = new JsonArray([.. cart.Select(l => (JsonNode?)new JsonObject
            {
                ["productId"] = l.Product.Id, ["promoCents"] = l.Promo, ["promoNames"] = l.PromoNames
            })])
        };
    }

    static readonly string[] Methods = ["CASH", "CARD", "DUITNOW_QR", "EWALLET", "FPX"];

    public JsonObject Checkout(Employee e, JsonObject b, bool online, string baseUrl)
    {
        if (b.Str("idempotencyKey") is { } key && _sales.FirstOrDefault(s => s.IdempotencyKey == key) is { } again)
            return again.Answer;
        var shift = NeedShift(e);
        var method = b.Str("method") ?? "";
        if (!Methods.Contains(method) || online != (method == "FPX")) throw new PosError(400, "INVALID_METHOD", "Choose a payment method.");
        if (online && !Shop.Bool("onlineEnabled")) throw new PosError(403, "ONLINE_OFF", "Online payment is not enabled for this shop.");
        var cart = Lines(b["lines"] as JsonArray);
        var customer = b.Str("customerId") is { } cid
            ? Customer(cid) ?? throw new PosError(404, "CUSTOMER_NOT_FOUND", "That customer was not found.") : null;
        Promote(cart, customer);
        if (cart.Any(l => l.Product.MinAge > 0) && !b.Bool("ageChecked"))
            throw new PosError(422, "AGE_CHECK_REQUIRED", "Check the customer's IC for the age-restricted items.");

        Discount? discount = null;
        if (b["staffPurchase"] is JsonObject staff)
        {
            if (!May(e, "counter", "staffPurchase")) throw new PosError(403, "FORBIDDEN", "Your ID cannot ring a staff purchase.");
            var buyer = Staff(staff.Str("employeeId"));
            if (buyer == null || buyer.Pin != staff.Str("pin"))
                throw new PosError(403, "STAFF_PIN", "The buying employee's ID or PIN is wrong.");
            if (buyer.Id == e.Id) throw new PosError(403, "OWN_STAFF_PURCHASE", "You cannot ring your own staff purchase.");
            discount = new Discount(true, RankOf(e).Long("staffDiscountBps"));
        }
        else if (b["discount"] is JsonObject d)
        {
            discount = d.Str("kind") == "PERCENT" ? new Discount(true, d.Long("bps")) : new Discount(false, d.Long("cents"));
            var asked = Pos.PriceCart(cart, discount, true, 0, 0);
            bool Covers(Employee x) => asked.Discount * 10_000 <= asked.Subtotal * RankOf(x).Long("discountLimitBps");
            Approve(e, b, Covers, "This discount is above your limit. A manager's Employee ID and approval PIN are needed.");
        }

        var splits = (b["splits"] as JsonArray ?? []).Select(s => new Split(s.Str("method") ?? "", "", s.Long("amountCents"))).ToList();
        if (splits.Any(s => s.AmountCents <= 0 || s.Method is not ("CARD" or "DUITNOW_QR" or "EWALLET" or "POINTS")))
            throw new PosError(400, "INVALID_SPLIT", "A split needs a method and an amount.");
        long points = splits.Where(s => s.Method == "POINTS").Sum(s => s.AmountCents);
        if (online && splits.Count > 0) throw new PosError(400, "INVALID_SPLIT", "An online bill is paid whole.");
        if (points > 0 && (customer == null || customer.Long("loyaltyPoints") < points))
            throw new PosError(422, "POINTS", "The customer does not have that many points.");

        int serviceBps = b.Bool("serviceCharge") ? (int)Shop.Long("serviceChargeBps") : 0;
        var t = Pos.PriceCart(cart, discount, method == "CASH", serviceBps, splits.Sum(s => s.AmountCents));
        if (t.Due <= 0) throw new PosError(422, "SPLIT_TOO_LARGE", "Split payments cover the whole bill. Remove one.");
        long? tendered = method == "CASH" ? b["tenderedCents"] is JsonValue ? b.Long("tenderedCents") : t.Due : null;
        if (tendered < t.Due) throw new PosError(422, "TENDER_SHORT", $"Cash received is short of {Pos.Money(t.Due)}.");

        var sale = new Sale
        {
            Id = Guid.NewGuid().ToString("N")[..12], Number = NextNumber(online ? "OL" : "INV"), EmployeeId = e.Id,
            ShiftNumber = shift.Number, BusinessDate = Today, Status = online ? "PENDING" : "COMPLETED",
            CustomerId = customer?.Str("id"), IdempotencyKey = b.Str("idempotencyKey"), Totals = t
        };
        foreach (var l in cart)
        {
            sale.Items.Add(new SaleItem
            {
                Id = sale.Id + "-" + (sale.Items.Count + 1), ProductId = l.Product.Id, Name = l.Product.Name, Qty = l.Qty, UnitCents = l.Unit,
                TotalCents = l.Unit * l.Qty - l.Promo,
                Detail = l.Promo > 0 ? $"{l.PromoNames} -{Rm(l.Promo)}" : l.PriceCents != null ? $"Price override, was {Rm(l.Product.PriceCents)}" : null
            });
            MoveStock(l.Product.Id, -l.Qty);
        }
        // What each line paid of the total, for refunds: shared by the line's amount with its own SST
        // and the service charge, the rest on the largest.
        var weights = cart.Select(l => (l.Unit * l.Qty - l.Promo) * (10_000L + l.Product.TaxRateBps + serviceBps)).ToList();
        long whole = weights.Sum();
        for (int n = 0; n < cart.Count; n++) sale.Items[n].PaidCents = whole > 0 ? t.Total * weights[n] / whole : 0;
        if (sale.Items.Count > 0) sale.Items.MaxBy(i => i.TotalCents)!.PaidCents += t.Total - sale.Items.Sum(i => i.PaidCents);

        sale.Payments.AddRange(splits.Select(s => new Payment { Method = s.Method, AmountCents = s.AmountCents }));
        sale.Payments.Add(new Payment { Method = method, AmountCents = t.Due, TenderedCents = tendered, ChangeCents = tendered - t.Due });
        if (customer != null)
        {
            sale.PointsEarned = (t.Total - points) / 100;   // one point for every ringgit not paid in points
            AddPoints(customer, (online ? 0 : sale.PointsEarned) - points);
        }
        if (method == "CASH") shift.CashSalesCents += t.Due;
        _sales.Add(sale);

        sale.Answer = new JsonObject { ["saleId"] = sale.Id, ["number"] = sale.Number, ["totalCents"] = t.Total };
        if (tendered != null) { sale.Answer["tenderedCents"] = tendered; sale.Answer["changeCents"] = tendered - t.Due; }
        if (online) sale.Answer["qr"] = "data:image/png;base64," + Convert.ToBase64String(Qr($"{baseUrl}/pay/{sale.Id}"));
        return sale.Answer;
    }

    static byte[] Qr(string link)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(8);
    }

    Sale FindSale(string id) => _sales.FirstOrDefault(s => s.Id == id)
        ?? throw new PosError(404, "SALE_NOT_FOUND", "That sale was not found.");

    public JsonObject OnlineStatus(string id) => new() { ["status"] = FindSale(id).Status };

    /// <summary>cancel voids a pending bill and returns its stock; refresh only reads it.</summary>
    public JsonObject OnlineAction(string id, JsonObject b)
    {
        var sale = FindSale(id);
        if (b.Str("action") == "cancel")
        {
            if (sale.Status != "PENDING") return new JsonObject { ["status"] = sale.Status, ["error"] = "This bill is no longer waiting for payment." };
            sale.Status = "VOIDED";
            sale.VoidReason = "Online payment cancelled";
            foreach (var i in sale.Items) MoveStock(i.ProductId, i.Qty);
        }
        return new JsonObject { ["status"] = sale.Status };
    }

    /// <summary>Stand-in only: the payment gateway's word that a bill was paid, for a test's own call.</summary>
    public JsonObject MarkPaid(string id)
    {
        var sale = FindSale(id);
        if (sale.Status != "PENDING") throw new PosError(409, "NOT_PENDING", "This bill is not waiting for payment.");
        sale.Status = "COMPLETED";
        if (Customer(sale.CustomerId) is { } c) AddPoints(c, sale.PointsEarned);
        return new JsonObject { ["status"] = sale.Status };
    }

    public JsonObject Receipt(string id, string baseUrl)
    {
        var sale = FindSale(id);
        var t = sale.Totals;
        return new JsonObject
        {
            ["shop"] = new JsonObject
            {
                ["name"] = Shop.Str("name"), ["address"] = Shop.Str("address"), ["phone"] = Shop.Str("phone"),
                ["sstNo"] = Shop.Str("sstNo"), ["receiptHeader"] = Shop.Str("receiptHeader"), ["receiptFooter"] = Shop.Str("receiptFooter")
            },
            ["receipt"] = new JsonObject
            {
                ["number"] = sale.Number, ["date"] = sale.CreatedAt.ToString("o"), ["outlet"] = OutletName(Outlet),
                ["cashier"] = _staff[sale.EmployeeId].Name,
                ["items"] = new JsonArray([.. sale.Items.Select(i => (JsonNode?)new JsonObject
                {
                    ["name"] = i.Name, ["detail"] = i.Detail, ["quantity"] = i.Qty, ["unitPriceCents"] = i.UnitCents, ["totalCents"] = i.TotalCents
                })]),
                ["subtotalCents"] = t.Subtotal, ["discountCents"] = t.Discount, ["serviceChargeCents"] = t.Service,
                ["taxCents"] = t.Tax, ["roundingCents"] = t.Rounding, ["totalCents"] = t.Total,
                ["payments"] = new JsonArray([.. sale.Payments.Select(PaymentJson)]),
                ["status"] = sale.Status,
                ["receiptUrl"] = $"{baseUrl}/r/{sale.Id}"
            }
        };
    }

    static JsonNode? PaymentJson(Payment p)
    {
        var o = new JsonObject { ["method"] = p.Method, ["amountCents"] = p.AmountCents, ["status"] = p.Status };
        if (p.TenderedCents != null) { o["tenderedCents"] = p.TenderedCents; o["changeCents"] = p.ChangeCents; }
        return o;
    }

    /// <summary>The customer's digital receipt behind receiptUrl, as plain text.</summary>
    public string DigitalReceipt(string id)
    {
        var sale = FindSale(id);
        var t = sale.Totals;
        var b = new StringBuilder().AppendLine(Shop.Str("name")).AppendLine(Col("Receipt", sale.Number));
        foreach (var i in sale.Items) b.AppendLine(Col($"{i.Qty} x {i.Name}", Rm(i.TotalCents)));
        foreach (var (label, cents) in new[] { ("Discount", -t.Discount), ("Service charge", t.Service), ("SST", t.Tax), ("Rounding", t.Rounding) })
            if (cents != 0) b.AppendLine(Col(label, Rm(cents)));
        b.AppendLine(Col("TOTAL (RM)", Rm(t.Total)));
        foreach (var p in sale.Payments) b.AppendLine(Col(p.Method, Rm(p.AmountCents)));
        return b.AppendLine(sale.Status).ToString();
    }

    public JsonObject Customers(string? q)
    {
        q = (q ?? "").Trim();
        string digits = new(q.Where(char.IsAsciiDigit).ToArray());
        var found = _customers.Where(c => q.Length >= 2 && ((c.Str("name") ?? "").Contains(q, StringComparison.OrdinalIgnoreCase)
            || digits.Length >= 3 && new string((c.Str("phone") ?? "").Where(char.IsAsciiDigit).ToArray()).Contains(digits)));
        return new JsonObject { ["customers"] = new JsonArray([.. found.Select(CustomerJson)]) };
    }

    // Kept as a JSON number the till's Pos.Long reads back.
    static void AddPoints(JsonObject c, long delta) => c["loyaltyPoints"] = (double)(c.Long("loyaltyPoints") + delta);

    static JsonNode? CustomerJson(JsonObject c) => new JsonObject
    {
        ["id"] = c.Str("id"), ["name"] = c.Str("name"), ["phone"] = c.Str("phone"), ["email"] = c.Str("email"), ["loyaltyPoints"] = c.Long("loyaltyPoints")
    };

    public JsonObject AddCustomer(Employee e, JsonObject b)
    {
        if (!May(e, "backOffice", "customersEdit")) throw new PosError(403, "FORBIDDEN", "Your ID cannot add customers.");
        if ((b.Str("name") ?? "").Trim().Length < 2) throw new PosError(400, "INVALID", "Enter the customer's name.");
        var c = new JsonObject
        {
            ["id"] = "C" + (_customers.Count + 1), ["name"] = b.Str("name")!.Trim(), ["phone"] = b.Str("phone"),
            ["email"] = b.Str("email"), ["loyaltyPoints"] = 0.0
        };
        _customers.Add(c);
        return new JsonObject { ["customer"] = CustomerJson(c) };
    }

    public JsonObject PriceCheck(string? q, string? id)
    {
        q = (q ?? "").Trim();
        var match = id != null ? _products.Where(p => p.Str("id") == id).ToList()
            : _products.Where(p => p.Str("barcode") == q || string.Equals(p.Str("sku"), q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (match.Count == 0 && q.Length > 0)
            match = _products.Where(p => p.Str("parentId") == null && p.Str("name")!.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        if (match.Count == 0) throw new PosError(404, "NOT_FOUND", $"No product matches \"{q}\".");
        if (match.Count > 1)
            return new JsonObject
            {
                ["matches"] = new JsonArray([.. match.Select(p => (JsonNode?)new JsonObject
                {
                    ["id"] = p.Str("id"), ["name"] = p.Str("name"), ["sku"] = p.Str("sku"), ["priceCents"] = p.Long("priceCents")
                })])
            };
        var product = match[0];
        var variants = _products.Where(v => v.Str("parentId") == product.Str("id")).OrderBy(v => v.Long("order")).ToList();
        var family = variants.Count > 0 ? variants : [product];
        JsonObject Priced(JsonObject p) => new()
        {
            ["id"] = p.Str("id"), ["name"] = p.Str("name"), ["sku"] = p.Str("sku"), ["barcode"] = p.Str("barcode"),
            ["priceCents"] = p.Long("priceCents"),
            ["priceWithTaxCents"] = p.Long("priceCents") + (long)Math.Round(p.Long("priceCents") * p.Long("taxRateBps") / 10_000.0, MidpointRounding.AwayFromZero),
            ["trackStock"] = p.Bool("trackStock"), ["stockHere"] = StockHere(p)
        };
        var answer = Priced(product);
        answer["category"] = product.Str("category");
        answer["description"] = product.Str("description");
        answer["taxRateBps"] = product.Long("taxRateBps");
        answer["minAge"] = product.Long("minAge");
        answer["stockHere"] = family.Sum(StockHere);
        answer["variants"] = new JsonArray([.. variants.Select(v => (JsonNode?)Priced(v))]);
        answer["offers"] = new JsonArray([.. PromosOf(product.Str("id"), product.Str("parentId")).Select(p => (JsonNode?)new JsonObject { ["name"] = p.Str("name"), ["summary"] = p.Str("summary"), ["memberOnly"] = p.Bool("memberOnly"), ["endsAt"] = p.Str("endsAt") })]);
        answer["stockOther"] = new JsonArray([.. Arr(_seed, "outlets").Where(o => o.Str("id") != Outlet)
            .Select(o => (JsonNode?)new JsonObject { ["outlet"] = o.Str("name"), ["quantity"] = family.Sum(p => _stock[p.Str("id")!].GetValueOrDefault(o.Str("id")!)) })]);
        return new JsonObject { ["product"] = answer };
    }
}
