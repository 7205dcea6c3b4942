/*
 * Wraps the rest of the pipeline so an exception thrown below it is logged and answered as a JSON
 * 500, as long as nothing has been sent to the client yet.
 */
namespace CampusErrand.Middleware;

/// <summary>
/// Answers an unhandled exception with a JSON 500 { code, message }.
/// </summary>
public class GlobalExceptionMiddleware
{
    private readonly RequestDelegate _next;
    private readonly ILogger<GlobalExceptionMiddleware> _logger;

    public GlobalExceptionMiddleware(RequestDelegate next, ILogger<GlobalExceptionMiddleware> logger)
    {
        _next = next;
        _logger = logger;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        // Once the response has started the when-filter skips this catch, since headers can no
        // longer change, and the exception keeps propagating.
        try
        {
            await _next(context);
        }
        catch (Exception ex) when (!context.Response.HasStarted)
        {
            _logger.LogError(ex, "Unhandled exception on {Method} {Path}", context.Request.Method, context.Request.Path);
            // Clears the headers, status and buffered body the failed handler left, so the 500
            // answer starts clean.
            context.Response.Clear();
            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            await context.Response.WriteAsJsonAsync(new { code = 500, message = "服务器内部错误，请稍后重试" });
        }
    }
}
