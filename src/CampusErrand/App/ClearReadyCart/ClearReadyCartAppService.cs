namespace CampusErrand.App.ClearReadyCart;

using CampusErrand.Data;
using Microsoft.EntityFrameworkCore;

public static class ClearReadyCartAppService
{
    /// <summary>
    /// Removes the shop's products from every ready cart; returns how many items it removed.
    /// </summary>
    public static async Task<int> ExecuteAsync(int shopId, AppDbContext db)
    {
        var items = await db.CartItems.Where(i => i.OrderId == null && i.Product!.ShopId == shopId).ToListAsync();
        db.CartItems.RemoveRange(items);
        await db.SaveChangesAsync();
        return items.Count;
    }
}
