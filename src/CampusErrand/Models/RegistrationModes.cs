/*
 * The string values stored as a registration mode.
 */
namespace CampusErrand.Models;

/// <summary>
/// AppRegistrationSetting.RegistrationMode values.
/// </summary>
public static class RegistrationModes
{
    public const string Open = "open";
    public const string VerifyAll = "verify_all";
}
