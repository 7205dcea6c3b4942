namespace CampusErrand.Filters;

using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Options;

/// <summary>
/// Gives a controller's error answer the API's { code, message } form: an error object without a
/// code gets its HTTP status as code. Successful answers keep their own shapes.
/// </summary>
public class ApiResponseFilter : IResultFilter
{
    public void OnResultExecuting(ResultExecutingContext context)
    {
        if (context.Result is not ObjectResult { StatusCode: >= 400, Value: not null and not ProblemDetails } result)
        {
            return;
        }

        var options = context.HttpContext.RequestServices.GetRequiredService<IOptions<JsonOptions>>().Value;
        if (JsonSerializer.SerializeToNode(result.Value, result.Value.GetType(), options.JsonSerializerOptions) is not JsonObject body
            || body.ContainsKey("code"))
        {
            return;
        }

        var shaped = new JsonObject { ["code"] = result.StatusCode };
        foreach (var (key, value) in body)
        {
            shaped[key] = value?.DeepClone();
        }

        result.Value = shaped;
        result.DeclaredType = typeof(JsonObject);
    }

    public void OnResultExecuted(ResultExecutedContext context)
    {
    }
}
