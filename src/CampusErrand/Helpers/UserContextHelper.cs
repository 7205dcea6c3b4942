/*
 * Reads the caller's integer id from the NameIdentifier claim and returns it only if a matching
 * user row exists. A missing or non-numeric claim, or a deleted user, gives null.
 */
using System.Security.Claims;
using CampusErrand.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Helpers;

public static class UserContextHelper
{
    public static async Task<int?> GetUserIdAsync(HttpContext httpContext, AppDbContext db)
    {
        var userIdClaim = httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
        if (!int.TryParse(userIdClaim, out var userId))
        {
            return null;
        }

        return await db.Users.AnyAsync(x => x.Id == userId) ? userId : null;
    }
}
