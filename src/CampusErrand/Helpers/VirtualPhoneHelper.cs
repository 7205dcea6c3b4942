namespace CampusErrand.Helpers;

using CampusErrand.Models;

/// <summary>
/// Phone checks of the order steps; the test phone skips identity verification and runner certification.
/// </summary>
public static class VirtualPhoneHelper
{
    public const string TestPhone = "13800000000";

    public const string VerifiedUserRequiredMessage = "请先完成实名认证";

    /// <summary>
    /// The phone without spaces, dashes and a +86 prefix; null stays null.
    /// </summary>
    public static string? Normalize(string? phone)
    {
        var digits = phone?.Replace(" ", "").Replace("-", "");
        return digits != null && digits.StartsWith("+86") ? digits[3..] : digits;
    }

    public static bool IsTest(string? phone) => Normalize(phone) == TestPhone;

    public static bool IsVerified(AppUserIdentity? identity) => identity?.IsVerified == true;
}
