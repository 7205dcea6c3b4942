namespace CampusErrand.App.RemoveFromCart;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

public static class RemoveFromCartAppService
{
    /// <summary>
    /// Takes the product out of the buyer's ready cart and returns the removed item.
    /// </summary>
    public static async Task<CartItem> ExecuteAsync(int productId, int buyerId, AppDbContext db)
    {
        var item = await db.CartItems.FirstOrDefaultAsync(i => i.BuyerId == buyerId && i.ProductId == productId && i.OrderId == null)
            ?? throw new InvalidOperationException("购物车中没有该商品");

        db.CartItems.Remove(item);
        await db.SaveChangesAsync();
        return item;
    }
}
