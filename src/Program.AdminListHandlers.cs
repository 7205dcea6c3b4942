/*
 * Serves three admin list endpoints: the banners of one shop, the dishes of one shop, and runner
 * certifications with an optional status filter. Each handler queries AppDbContext and projects
 * entities to response DTOs inside the query, then returns 200 with a list, which may be empty.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;

public partial class Program
{
    private static async Task<IResult> GetShopBannersAsync(int shopId, AppDbContext db)
    {
        // The shop lookup only separates a missing shop (404) from a shop that has no banners (200
        // with an empty list).
        var shop = await db.Shops.FindAsync(shopId);
        if (shop == null)
        {
            return Microsoft.AspNetCore.Http.Results.NotFound(new { code = 404, message = "门店不存在" });
        }

        // Banners are sorted by SortOrder ascending, and ties have no defined order.
        var banners = await db.ShopBanners
            .Where(b => b.ShopId == shopId)
            .OrderBy(b => b.SortOrder)
            .Select(b => new ShopBannerResponse
            {
                Id = b.Id,
                ImageUrl = b.ImageUrl,
                SortOrder = b.SortOrder
            })
            .ToListAsync();

        return Microsoft.AspNetCore.Http.Results.Ok(banners);
    }

    private static async Task<IResult> GetShopDishesAsync(int shopId, AppDbContext db)
    {
        var shop = await db.Shops.FindAsync(shopId);
        if (shop == null)
        {
            return Microsoft.AspNetCore.Http.Results.NotFound(new { code = 404, message = "门店不存在" });
        }

        // There is no ordering here, so dishes come back in whatever order the database returns
        // them. Disabled dishes are included and carry IsEnabled.
        var dishes = await db.Dishes
            .Where(d => d.ShopId == shopId)
            .Select(d => new DishResponse
            {
                Id = d.Id,
                ShopId = d.ShopId,
                Name = d.Name,
                Photo = d.Photo,
                Price = d.Price,
                IsEnabled = d.IsEnabled
            })
            .ToListAsync();

        return Microsoft.AspNetCore.Http.Results.Ok(dishes);
    }

    private static async Task<IResult> GetCertificationsAsync(string? status, AppDbContext db)
    {
        var query = db.RunnerCertifications
            .Include(c => c.User)
            .AsQueryable();

        // Parsing ignores case. An empty or unparseable status adds no filter, so every
        // certification is returned instead of an error.
        if (!string.IsNullOrEmpty(status) && System.Enum.TryParse<CertificationStatus>(status, true, out var certStatus))
        {
            query = query.Where(c => c.Status == certStatus);
        }

        // Newest first by CreatedAt.
        var certifications = await query
            .OrderByDescending(c => c.CreatedAt)
            .Select(c => new AdminCertificationResponse
            {
                Id = c.Id,
                UserId = c.UserId,
                RealName = c.RealName,
                Phone = c.Phone,
                Status = c.Status.ToString(),
                CreatedAt = c.CreatedAt,
                ReviewedAt = c.ReviewedAt,
                UserNickname = c.User != null ? c.User.Nickname : null,
                UserPhone = c.User != null ? c.User.Phone : null
            })
            .ToListAsync();

        return Microsoft.AspNetCore.Http.Results.Ok(certifications);
    }
}
