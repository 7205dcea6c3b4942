/*
 * Keeps a queue of recent request times per remote address; stale times are dropped before each
 * check, and a request passes, and is recorded, only while fewer than the limit remain.
 */
namespace CampusErrand.Middleware;

using System.Collections.Concurrent;

/// <summary>
/// Lets each client (by remote address) make at most 50 requests in any one-second sliding
/// window; the rest are refused with 429.
/// </summary>
public class ApiRateLimitMiddleware
{
    private const int Limit = 50;
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(1);

    private readonly RequestDelegate _next;
    private readonly ConcurrentDictionary<string, Queue<DateTime>> _recent = new();

    public ApiRateLimitMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var client = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        var recent = _recent.GetOrAdd(client, _ => new Queue<DateTime>());
        var now = DateTime.UtcNow;
        bool allowed;
        // Queue is not thread-safe, so concurrent requests from one address serialize on this
        // lock.
        lock (recent)
        {
            // Drops times one full second old or more: with times at 0.2 s and 0.9 s, a request at
            // 1.2 s drops the first, keeps the second, and is counted against a queue of 1.
            while (recent.Count > 0 && now - recent.Peek() >= Window)
            {
                recent.Dequeue();
            }

            allowed = recent.Count < Limit;
            if (allowed)
            {
                recent.Enqueue(now);
            }
        }

        if (!allowed)
        {
            context.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            await context.Response.WriteAsJsonAsync(new { code = 429, message = "请求过于频繁，请稍后再试" });
            return;
        }

        await _next(context);
    }
}
