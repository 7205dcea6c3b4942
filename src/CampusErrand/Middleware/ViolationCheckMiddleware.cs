/*
 * Reads the signed-in user's id from the NameIdentifier claim and stops the request with 403 when
 * that user's row is banned; anonymous requests and non-numeric ids pass on.
 */
namespace CampusErrand.Middleware;

using System.Security.Claims;
using CampusErrand.Data;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Refuses with 403 an authenticated user whose account is banned.
/// </summary>
public class ViolationCheckMiddleware
{
    private readonly RequestDelegate _next;

    public ViolationCheckMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// AppDbContext arrives per request here, because the middleware instance outlives any single
    /// request's scope.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, AppDbContext db)
    {
        if (context.User.Identity?.IsAuthenticated == true
            && int.TryParse(context.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId)
            && await db.Users.AnyAsync(u => u.Id == userId && u.IsBanned))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new { code = 403, message = "账号已被封禁" });
            return;
        }

        await _next(context);
    }
}
