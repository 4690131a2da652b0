using System.Net.Http.Json;

namespace Evvano.Pos.Api;

/// <summary>
/// Request body for the quote POST; the server works out the reward from the phone and these cart
/// lines.
/// </summary>
public record LoyaltyQuoteIn(string Phone, List<SyncLine> Lines, int? RewardId, bool Redeem);
/// <summary>
/// Quote returned by the server; RewardId may be null.
/// </summary>
public record LoyaltyQuote(decimal Discount, string Note, int Points, int Stamps, int? RewardId);

public partial class PosApi
{
    /// <summary>Look up a member by phone — badge + earn/redeem rates.</summary>
    public Task<LoyaltyCustomer?> LoyaltyCustomer(string phone) =>
        Send<LoyaltyCustomer>(HttpMethod.Get, $"api/pos/loyalty/customer?phone={Uri.EscapeDataString(phone)}");

    /// <summary>Server-computed reward (points on the cart, or a stamp reward) for the drawer.</summary>
    public Task<LoyaltyQuote?> LoyaltyQuote(LoyaltyQuoteIn q) =>
        Send<LoyaltyQuote>(HttpMethod.Post, "api/pos/loyalty/quote", q);
}
