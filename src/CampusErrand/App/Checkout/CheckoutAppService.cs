namespace CampusErrand.App.Checkout;

using CampusErrand.App.CreateCheckout;
using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;

public static class CheckoutAppService
{
    /// <summary>
    /// The shop checks out its ready carts by hand: one shop order per buyer, taken in the shop (no delivery).
    /// </summary>
    public static async Task<List<OrderSummaryResponse>> ExecuteAsync(int shopId, AppDbContext db)
    {
        var shop = await db.Shops.FindAsync(shopId) ?? throw new InvalidOperationException("店铺不存在");
        var items = await CreateCheckoutAppService.ReadyItemsAsync(db, shopId, null);
        if (items.Count == 0) throw new InvalidOperationException("购物车为空");

        var orders = items
            .GroupBy(i => i.BuyerId)
            .Select(g => CreateCheckoutAppService.AddShopOrder(db, shop, g.Key, g.ToList(), null))
            .ToList();
        await db.SaveChangesAsync();
        return orders.Select(o => o.ToSummary()).ToList();
    }
}
