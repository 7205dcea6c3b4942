namespace CampusErrand.Product.Offering;

using CampusErrand.Data;
using CampusErrand.Models;

/// <summary>
/// The products (ProductOrders) on offer in a category.
/// </summary>
public class ProductOfferingQuery
{
    public IQueryable<ProductOrder> InCategory(AppDbContext db, string? category) =>
        db.ProductOrders.Where(p => p.Category == category);
}
