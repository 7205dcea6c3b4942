namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;

public static class App
{
    /// <summary>
    /// Seeds the home page's service entries, one per order type, while none exists; nothing else
    /// creates them (the admin only edits their icon, order and switch).
    /// </summary>
    public static void SeedBaseModules(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        if (db.ServiceEntries.Any())
        {
            return;
        }

        var modules = new (OrderType Type, string Name)[]
        {
            (OrderType.Errand, "代送"),
            (OrderType.Pickup, "代取"),
            (OrderType.Help, "帮忙"),
            (OrderType.Purchase, "代购"),
            (OrderType.Food, "外卖")
        };
        for (var i = 0; i < modules.Length; i++)
        {
            db.ServiceEntries.Add(new ServiceEntry
            {
                Name = modules[i].Name,
                PagePath = $"/pages/order/create?type={modules[i].Type}",
                SortOrder = i + 1,
                IsEnabled = true
            });
        }

        db.SaveChanges();
    }
}
