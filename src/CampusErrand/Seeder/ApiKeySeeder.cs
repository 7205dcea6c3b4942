namespace CampusErrand.Seeder;

using System.Security.Cryptography;
using CampusErrand.Models;

/// <summary>
/// The API keys a new database starts with: one per client (mini-program, admin site), each a
/// fresh random key.
/// </summary>
public static class ApiKeySeeder
{
    public static ApiKey[] GetDefaultKeys() =>
    [
        new ApiKey { Name = "miniprogram", Key = NewKey() },
        new ApiKey { Name = "admin", Key = NewKey() }
    ];

    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}
