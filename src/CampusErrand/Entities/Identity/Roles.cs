namespace CampusErrand.Entities.Identity;

/// <summary>
/// Role names (the UserRole names that role claims carry) and the policy names built on them.
/// </summary>
public static class Roles
{
    public const string Admin = "Admin";
    public const string Student = "Student";
    public const string Runner = "Runner";
    public const string Shop = "Shop";

    public const string RunnerOrAdmin = "RunnerOrAdmin";
    public const string ShopOrAdmin = "ShopOrAdmin";
}
