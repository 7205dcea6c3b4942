namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

public interface IRevenueSplitService
{
    Task SeedDefaultRulesIfNeededAsync();
}

public class RevenueSplitService(AppDbContext db) : IRevenueSplitService
{
    /// <summary>
    /// Seeds the default rule once, while no rule exists: the platform keeps nothing, as when no
    /// commission rule applies.
    /// </summary>
    public async Task SeedDefaultRulesIfNeededAsync()
    {
        if (await db.RevenueSplitRules.AnyAsync())
        {
            return;
        }

        db.RevenueSplitRules.Add(new RevenueSplitRule { Name = "default", PlatformRate = 0m });
        await db.SaveChangesAsync();
    }
}
