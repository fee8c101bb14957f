// The stand-in for the POS server and the release channel that Jalvizo talks to (shared/api.md).
// A small working replacement: it holds its data in memory, seeded from seed.json, and answers
// every call the till makes from that data. It is a licence server that never activates a device.
// Start it with: dotnet run --project stubs/PosServer -- --urls http://127.0.0.1:5080

using System.Text.Json.Nodes;
using PosServer;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var store = new Store(Path.Combine(AppContext.BaseDirectory, "seed.json"));

// Every call runs alone against the one store; a PosError becomes the till's error body.
IResult Answer(Func<object> work)
{
    try
    {
        object result;
        lock (store) result = work();
        return result is JsonObject json ? Results.Content(json.ToJsonString(), "application/json") : Results.Text((string)result);
    }
    catch (PosError e)
    {
        var body = new JsonObject { ["error"] = new JsonObject { ["code"] = e.Code, ["message"] = e.Message } };
        return Results.Content(body.ToJsonString(), "application/json", statusCode: e.Status);
    }
}
IResult Signed(HttpContext c, Func<Employee, object> work) => Answer(() => work(store.SignedIn(c.Request.Headers.Authorization)));
static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

// Session and context
app.MapPost("/api/v1/auth/login", (JsonObject b) => Answer(() => store.Login(b)));
app.MapPost("/api/v1/auth/logout", (HttpContext c) => Answer(() => store.Logout(c.Request.Headers.Authorization)));
app.MapGet("/api/v1/me", (HttpContext c) => Signed(c, store.Me));
app.MapGet("/api/v1/catalog", (HttpContext c) => Signed(c, _ => store.Catalog()));
app.MapPost("/api/device/activate", () => Answer(Store.Activate));
app.MapPost("/api/device/heartbeat", () => Answer(Store.Heartbeat));

// Shift, drawer, time clock
app.MapPost("/api/v1/shift/open", (HttpContext c, JsonObject b) => Signed(c, e => store.OpenShiftFrom(e, b)));
app.MapPost("/api/v1/shift/movement", (HttpContext c, JsonObject b) => Signed(c, e => store.CashMovement(e, b)));
app.MapPost("/api/v1/shift/close", (HttpContext c, JsonObject b) => Signed(c, e => store.CloseShift(e, b)));
app.MapPost("/api/v1/timeclock", (HttpContext c, JsonObject b) => Signed(c, e => store.TimeClock(e, b)));

// Guarded keys and returns
app.MapPost("/api/v1/pos/authorize", (HttpContext c, JsonObject b) => Signed(c, e => store.Authorize(e, b)));
app.MapPost("/api/v1/returns", (HttpContext c, JsonObject b) => Signed(c, e => store.Return(e, b)));

// Selling
app.MapPost("/api/v1/cart/price", (HttpContext c, JsonObject b) => Signed(c, _ => store.PriceCartPromos(b)));
app.MapPost("/api/v1/checkout", (HttpContext c, JsonObject b) => Signed(c, e => store.Checkout(e, b, false, BaseUrl(c))));
app.MapPost("/api/v1/checkout/online", (HttpContext c, JsonObject b) => Signed(c, e => store.Checkout(e, b, true, BaseUrl(c))));
app.MapGet("/api/v1/checkout/online/{id}", (HttpContext c, string id) => Signed(c, _ => store.OnlineStatus(id)));
app.MapPost("/api/v1/checkout/online/{id}", (HttpContext c, string id, JsonObject b) => Signed(c, _ => store.OnlineAction(id, b)));
app.MapPost("/stub/online/{id}/paid", (string id) => Answer(() => store.MarkPaid(id)));
app.MapGet("/api/v1/sales/{id}/receipt", (HttpContext c, string id) => Signed(c, _ => store.Receipt(id, BaseUrl(c))));
app.MapGet("/r/{id}", (string id) => Answer(() => store.DigitalReceipt(id)));
app.MapGet("/pay/{id}", (string id) => Answer(() => $"FPX / DuitNow payment page of bill {id}: the payment gateway is not part of this stand-in."));
app.MapGet("/api/v1/customers", (HttpContext c, string? q) => Signed(c, _ => store.Customers(q)));
app.MapPost("/api/v1/customers", (HttpContext c, JsonObject b) => Signed(c, e => store.AddCustomer(e, b)));
app.MapGet("/api/v1/price-check", (HttpContext c, string? q, string? id) => Signed(c, _ => store.PriceCheck(q, id)));

// Back office
app.MapGet("/api/v1/sales", (HttpContext c, string? date, string? q) => Signed(c, e => store.Sales(e, date, q)));
app.MapGet("/api/v1/sales/{id}", (HttpContext c, string id) => Signed(c, e => store.SaleDetail(e, id)));
app.MapPost("/api/v1/sales/{id}/void", (HttpContext c, string id, JsonObject b) => Signed(c, e => store.Void(e, id, b)));
app.MapPost("/api/v1/sales/{id}/refund", (HttpContext c, string id, JsonObject b) => Signed(c, e => store.RefundSale(e, id, b)));
app.MapGet("/api/v1/stock", (HttpContext c, int? low, string? q) => Signed(c, e => store.Stock(e, low == 1, q)));
app.MapPost("/api/v1/stock/{id}", (HttpContext c, string id, JsonObject b) => Signed(c, e => store.AdjustStock(e, id, b)));
app.MapGet("/api/v1/eod", (HttpContext c, string? date) => Signed(c, e => store.Eod(e, date)));
app.MapPost("/api/v1/eod", (HttpContext c, JsonObject b) => Signed(c, e => store.CloseDay(e, b)));

// Release channel: installers dropped into the releases folder beside the stand-in
var releases = Path.Combine(builder.Environment.ContentRootPath, "releases");
app.MapGet("/api/v1/app/latest", (HttpContext c) => Answer(() => Store.Latest(releases, BaseUrl(c))));
app.MapGet("/releases/{file}", (string file) => File.Exists(Path.Combine(releases, Path.GetFileName(file)))
    ? Results.File(Path.Combine(releases, Path.GetFileName(file)), "application/octet-stream") : Results.NotFound());

app.Run();
