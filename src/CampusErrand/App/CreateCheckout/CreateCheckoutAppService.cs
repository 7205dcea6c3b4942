namespace CampusErrand.App.CreateCheckout;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using CampusErrand.Services;
using Microsoft.EntityFrameworkCore;

public static class CreateCheckoutAppService
{
    /// <summary>
    /// Checks out the buyer's ready cart at the shop into a shop order. The posted order is its delivery: an
    /// errand order from the shop to the posted delivery location, paying the shop's delivery fee.
    /// </summary>
    public static async Task<OrderSummaryResponse> ExecuteAsync(int buyerId, int shopId, Order delivery, AppDbContext db)
    {
        var shop = await db.Shops.FindAsync(shopId) ?? throw new InvalidOperationException("店铺不存在");
        var items = await ReadyItemsAsync(db, shopId, buyerId);
        if (items.Count == 0) throw new InvalidOperationException("购物车为空");

        var order = AddShopOrder(db, shop, buyerId, items, delivery);
        await db.SaveChangesAsync();
        return order.ToSummary();
    }

    /// <summary>
    /// The ready cart items (with their products) of the shop's products, of one buyer or of all buyers.
    /// </summary>
    internal static Task<List<CartItem>> ReadyItemsAsync(AppDbContext db, int shopId, int? buyerId) =>
        db.CartItems
            .Include(i => i.Product)
            .Where(i => i.OrderId == null && i.Product!.ShopId == shopId && (buyerId == null || i.BuyerId == buyerId))
            .ToListAsync();

    /// <summary>
    /// Adds a Pending shop order for the buyer's items (which then belong to it) and, when a delivery is given,
    /// its delivery order. The caller saves.
    /// </summary>
    internal static Order AddShopOrder(AppDbContext db, Shop shop, int buyerId, List<CartItem> items, Order? delivery)
    {
        var itemName = string.Join("、", items.Select(i => $"{i.Product!.Name}x{i.Quantity}"));
        if (itemName.Length > 256) itemName = itemName[..256];
        var goodsAmount = items.Sum(i => i.Product!.Sale * i.Quantity);

        var order = new Order
        {
            OrderNo = OrderService.GenerateOrderNo(),
            OwnerId = buyerId,
            ShopId = shop.Id,
            OrderType = OrderType.Purchase,
            Status = OrderStatus.Pending,
            ItemName = itemName,
            PickupLocation = shop.Location,
            DeliveryLocation = delivery?.DeliveryLocation ?? shop.Location,
            Phone = delivery?.Phone ?? string.Empty,
            Remark = delivery?.Remark,
            GoodsAmount = goodsAmount,
            TotalAmount = goodsAmount,
            DeadlineAt = delivery?.DeadlineAt,
            CreatedAt = DateTime.UtcNow
        };

        if (delivery != null)
        {
            order.DeliveryOrder = new Order
            {
                OrderNo = OrderService.GenerateOrderNo(),
                OwnerId = buyerId,
                OrderType = OrderType.Errand,
                Status = OrderStatus.Pending,
                ItemName = itemName,
                PickupLocation = shop.Location,
                DeliveryLocation = order.DeliveryLocation,
                Phone = order.Phone,
                Remark = order.Remark,
                Commission = shop.DeliveryFee,
                TotalAmount = shop.DeliveryFee,
                DeadlineAt = order.DeadlineAt,
                CreatedAt = order.CreatedAt
            };
        }

        db.Orders.Add(order);
        foreach (var item in items)
        {
            item.Order = order;
        }
        return order;
    }
}
