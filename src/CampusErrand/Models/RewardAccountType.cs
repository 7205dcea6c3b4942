namespace CampusErrand.Models;

/// <summary>
/// Whose reward account: a shop's (account id = shop id) or a runner's (account id = user id).
/// </summary>
public enum RewardAccountType
{
    Shop = 0,
    Runner = 1
}
