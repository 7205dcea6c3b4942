namespace CampusErrand.App.Offering;

using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using CampusErrand.Product.Offering;
using Microsoft.EntityFrameworkCore;

public static class ProductSummariesAppService
{
    /// <summary>
    /// Summaries of the products on offer in the category, through the request's ProductOfferingQuery.
    /// </summary>
    public static async Task<List<ProductSummaryResponse>> ExecuteAsync(string? category, HttpContext httpContext, AppDbContext db)
    {
        var offering = httpContext.RequestServices.GetRequiredService<ProductOfferingQuery>();
        var products = await offering.InCategory(db, category).OrderBy(p => p.Id).ToListAsync();
        return products.Select(p => p.ToSummary()).ToList();
    }
}
