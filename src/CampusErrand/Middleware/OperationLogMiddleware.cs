namespace CampusErrand.Middleware;

using System.Diagnostics;
using System.Security.Claims;
using System.Threading.Channels;

/// <summary>
/// Logs every request. The request only queues its line; a background loop drains the queue in
/// batches and writes them to the log, so the request never waits for the write.
/// </summary>
public class OperationLogMiddleware
{
    private readonly RequestDelegate _next;
    private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();

    public OperationLogMiddleware(RequestDelegate next, ILogger<OperationLogMiddleware> logger)
    {
        _next = next;
        _ = Task.Run(() => WriteBatchesAsync(logger));
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var stopwatch = Stopwatch.StartNew();
        var failed = true;
        try
        {
            await _next(context);
            failed = false;
        }
        finally
        {
            var userId = context.User.FindFirstValue(ClaimTypes.NameIdentifier) ?? "-";
            var status = failed ? StatusCodes.Status500InternalServerError : context.Response.StatusCode;
            _lines.Writer.TryWrite(
                $"{context.Request.Method} {context.Request.Path} -> {status} user={userId} ({stopwatch.ElapsedMilliseconds}ms)");
        }
    }

    private async Task WriteBatchesAsync(ILogger logger)
    {
        var batch = new List<string>();
        while (await _lines.Reader.WaitToReadAsync())
        {
            while (batch.Count < 100 && _lines.Reader.TryRead(out var line))
            {
                batch.Add(line);
            }

            foreach (var line in batch)
            {
                logger.LogInformation("[OperationLog] {Line}", line);
            }
            batch.Clear();
        }
    }
}
