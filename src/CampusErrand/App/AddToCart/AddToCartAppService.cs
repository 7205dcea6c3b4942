/*
 * Adds one unit of a product to the buyer's ready cart, meaning items with no OrderId.
 */
namespace CampusErrand.App.AddToCart;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

public static class AddToCartAppService
{
    /// <summary>
    /// Puts one more of the product into the buyer's ready cart.
    /// </summary>
    public static async Task<CartItem> ExecuteAsync(int productId, int buyerId, AppDbContext db)
    {
        // A missing product throws before any cart row is touched.
        var product = await db.ProductOrders.FindAsync(productId)
            ?? throw new InvalidOperationException("商品不存在");

        // Only an item not yet tied to an order is reused, so checked-out items are never
        // incremented. A new item and a found one pass through the same increment.
        var item = await db.CartItems.FirstOrDefaultAsync(i => i.BuyerId == buyerId && i.ProductId == productId && i.OrderId == null);
        if (item == null)
        {
            item = new CartItem { BuyerId = buyerId, ProductId = product.Id };
            db.CartItems.Add(item);
        }
        item.Quantity++;

        await db.SaveChangesAsync();
        return item;
    }
}
