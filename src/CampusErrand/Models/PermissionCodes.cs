namespace CampusErrand.Models;

/// <summary>
/// Authorization policy names.
/// </summary>
public static class PermissionCodes
{
    /// <summary>
    /// Any admin: the policy requires the Admin role.
    /// </summary>
    public const string AdminAny = "AdminAny";
}
