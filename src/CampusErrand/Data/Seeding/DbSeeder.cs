namespace CampusErrand.Data.Seeding;

using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Seeds the base rows a new database needs: the system settings the admin edits, each once.
/// </summary>
public static class DbSeeder
{
    public static async Task SeedAsync(AppDbContext db)
    {
        var defaults = new Dictionary<string, string>
        {
            ["qrcode"] = "",
            ["agreement"] = "",
            ["privacy"] = "",
            ["withdrawal_guide"] = "",
            ["freeze_days"] = "1" // the confirm handler's default
        };

        var existing = await db.SystemConfigs.Select(c => c.Key).ToListAsync();
        foreach (var (key, value) in defaults.Where(d => !existing.Contains(d.Key)))
        {
            db.SystemConfigs.Add(new SystemConfig { Key = key, Value = value, UpdatedAt = DateTime.UtcNow });
        }

        await db.SaveChangesAsync();
    }
}
