namespace CampusErrand.App.GoodTags;

using CampusErrand.Data;
using Microsoft.EntityFrameworkCore;

public static class GoodTagsAppService
{
    /// <summary>
    /// The distinct tags of the shop's products (each product holds its tags comma-separated).
    /// </summary>
    public static async Task<List<string>> ExecuteAsync(int shopId, AppDbContext db)
    {
        var tags = await db.ProductOrders
            .Where(p => p.ShopId == shopId && p.Tags != null)
            .Select(p => p.Tags!)
            .ToListAsync();
        return tags.SelectMany(QueryGoodAppService.SplitTags).Distinct().ToList();
    }
}
