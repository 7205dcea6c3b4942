namespace CampusErrand.Filters;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

/// <summary>
/// Turns an exception that escapes a controller action into the JSON 500 answer
/// { code = 500, message, traceId }.
/// </summary>
public class GlobalExceptionFilter(ILogger<GlobalExceptionFilter> logger) : IExceptionFilter
{
    public void OnException(ExceptionContext context)
    {
        var traceId = context.HttpContext.TraceIdentifier;
        logger.LogError(context.Exception, "Unhandled controller exception. TraceId={TraceId}, Path={Path}",
            traceId, context.HttpContext.Request.Path);

        context.Result = new ObjectResult(new { code = 500, message = "服务器内部错误，请稍后重试", traceId })
        {
            StatusCode = StatusCodes.Status500InternalServerError
        };
        context.ExceptionHandled = true;
    }
}
