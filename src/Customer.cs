using System.Text.Json.Nodes;

namespace VelveNia;

/// <summary>A member or walk-in customer — the sale header's customer link and loyalty target.</summary>
/// <param name="Id">Opaque id.</param>
/// <param name="Name">Display name.</param>
/// <param name="Phone">Phone, if known.</param>
/// <param name="LoyaltyPoints">Current balance, integer points.</param>
public sealed record Customer(string Id, string Name, string? Phone, long LoyaltyPoints)
{
    /// <summary>Parses one customer record from JSON.</summary>
    public static Customer From(JsonNode o) => new(
        Id: o.Str("id")!,
        Name: o.Str("name") ?? "",
        Phone: o.Str("phone"),
        LoyaltyPoints: o.Long("loyaltyPoints"));
}
