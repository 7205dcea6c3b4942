/*
 * Checks a request's bearer token against the distributed cache before the rest of the pipeline
 * runs; a request without a "Bearer " header passes straight on.
 */
namespace CampusErrand.Middleware;

using Microsoft.Extensions.Caching.Distributed;

/// <summary>
/// Refuses with 401 a bearer token that is on the blacklist: the Redis key "blacklist:{token}".
/// </summary>
public class TokenBlacklistMiddleware
{
    private readonly RequestDelegate _next;

    public TokenBlacklistMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    /// <summary>
    /// The cache is injected per call rather than in the constructor, so it is resolved from the
    /// request's services.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, IDistributedCache cache)
    {
        var authorization = context.Request.Headers.Authorization.ToString();
        if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the text after the scheme and trims it, e.g. "Bearer abc " gives "abc", the
            // part the cache key is built from.
            var token = authorization["Bearer ".Length..].Trim();
            if (await cache.GetStringAsync($"blacklist:{token}") != null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { code = 401, message = "登录已失效，请重新登录" });
                return;
            }
        }

        await _next(context);
    }
}
