namespace CampusErrand.App.CartClear;

using CampusErrand.Data;
using Microsoft.EntityFrameworkCore;

public static class CartClearAppService
{
    /// <summary>
    /// Empties the buyer's ready cart; returns how many items it removed.
    /// </summary>
    public static async Task<int> ExecuteAsync(int buyerId, AppDbContext db)
    {
        var items = await db.CartItems.Where(i => i.BuyerId == buyerId && i.OrderId == null).ToListAsync();
        db.CartItems.RemoveRange(items);
        await db.SaveChangesAsync();
        return items.Count;
    }
}
