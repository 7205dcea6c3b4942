namespace CampusErrand.App.RestockComparison;

using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;

public static class RestockComparisonAppService
{
    /// <summary>
    /// Compares the stock of the shop's product (found by its Kwai product id) with the quantity in ready carts.
    /// </summary>
    public static async Task<RestockComparisonResponse> ExecuteAsync(int shopId, long kwaiProductId, AppDbContext db)
    {
        var product = await db.ProductOrders.FirstOrDefaultAsync(p => p.ShopId == shopId && p.KwaiProductId == kwaiProductId)
            ?? throw new InvalidOperationException("商品不存在");
        var cartQuantity = await db.CartItems
            .Where(i => i.ProductId == product.Id && i.OrderId == null)
            .SumAsync(i => i.Quantity);

        return new RestockComparisonResponse
        {
            ProductId = product.Id,
            KwaiProductId = kwaiProductId,
            Name = product.Name,
            Stock = product.Stock,
            CartQuantity = cartQuantity,
            Shortfall = Math.Max(0, cartQuantity - product.Stock)
        };
    }
}
