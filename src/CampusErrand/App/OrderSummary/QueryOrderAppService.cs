namespace CampusErrand.App.OrderSummary;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

public static class QueryOrderAppService
{
    /// <summary>
    /// The order with its delivery order (the errand order that carries a shop order's goods), or null.
    /// </summary>
    public static Task<Order?> ExecuteAsync(int id, AppDbContext db) =>
        db.Orders.Include(o => o.DeliveryOrder).FirstOrDefaultAsync(o => o.Id == id);
}
