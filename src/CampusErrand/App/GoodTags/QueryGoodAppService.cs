/*
 * Finds products by tag. The requested values are split on commas, trimmed and put into a set.
 * Each product's own Tags string is split the same way and matched against that set.
 */
namespace CampusErrand.App.GoodTags;

using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using CampusErrand.Models.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;

public static class QueryGoodAppService
{
    /// <summary>
    /// The goods (products) carrying any of the tags; tags may repeat or be comma-separated.
    /// </summary>
    public static async Task<List<ProductSummaryResponse>> QueryByTagsAsync(AppDbContext db, StringValues tags)
    {
        // For example, tags=a,b&tags= b yields {a, b}. A null entry counts as empty.
        var wanted = tags.SelectMany(t => SplitTags(t ?? string.Empty)).ToHashSet();
        if (wanted.Count == 0) return [];

        // Matching runs in memory after loading every product whose Tags is not null.
        var products = await db.ProductOrders.Where(p => p.Tags != null).ToListAsync();
        return products
            .Where(p => SplitTags(p.Tags!).Any(wanted.Contains))
            .Select(p => p.ToSummary())
            .ToList();
    }

    /// <summary>
    /// Empty pieces are dropped, so ",," gives nothing and such a request returns early.
    /// </summary>
    internal static IEnumerable<string> SplitTags(string tags) =>
        tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
