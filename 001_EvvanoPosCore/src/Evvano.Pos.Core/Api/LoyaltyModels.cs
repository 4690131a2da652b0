/*
 * Loyalty records for a customer lookup, holding their balances and redeemable rewards, plus
 * computed properties that pick which balance counts.
 */
using System.Text.Json.Serialization;
namespace Evvano.Pos.Api;

public record OkResult(bool Ok);

public record LoyaltyRewardInfo(int Id, string Name, string? Desc, int Cost, bool Can);

public record LoyaltyCustomer(
    bool Enabled,
    bool Found = false, string? Name = null, string? Phone = null,
    string? Mode = null, string? Unit = null, string? Tier = null, string? TierText = null,
    int Points = 0, int Stamps = 0, int StampsForReward = 0, string? DefaultReward = null,
    List<LoyaltyRewardInfo>? Rewards = null)
{
    [JsonIgnore] public bool Stamped => Mode == "Stamps";
    /// <summary>
    /// Uses Stamps only when Mode is exactly "Stamps", otherwise Points, so a null Mode gives
    /// Points; both computed properties stay out of the JSON.
    /// </summary>
    [JsonIgnore] public int  Balance => Stamped ? Stamps : Points;
}
