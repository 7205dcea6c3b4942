/*
 * Maps entities to their response records and turns an AppResult into an HTTP result.
 */
namespace CampusErrand.Models.Extensions;

using CampusErrand.App.RefundEvents;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;

public static class ModelExtensions
{
    /// <summary>
    /// Copies the order's fields one by one and turns the OrderType and Status enums into their
    /// member names, so Status 1 becomes "Accepted". A value with no named member would come out as
    /// its number. Url stays null.
    /// </summary>
    public static OrderSummaryResponse ToSummary(this Order o) => new()
    {
        Id = o.Id,
        OrderNo = o.OrderNo,
        OrderType = o.OrderType.ToString(),
        Status = o.Status.ToString(),
        ItemName = o.ItemName,
        PickupLocation = o.PickupLocation,
        DeliveryLocation = o.DeliveryLocation,
        OwnerId = o.OwnerId,
        RunnerId = o.RunnerId,
        Remark = o.Remark,
        Commission = o.Commission,
        GoodsAmount = o.GoodsAmount,
        TotalAmount = o.TotalAmount,
        IsReviewed = o.IsReviewed,
        CreatedAt = o.CreatedAt,
        AcceptedAt = o.AcceptedAt,
        CompletedAt = o.CompletedAt,
        ShopId = o.ShopId,
        DeliveryOrderId = o.DeliveryOrderId
    };

    /// <summary>
    /// The summary with a link to the order's details under the base URL.
    /// </summary>
    public static OrderSummaryResponse ToSummary(this Order o, string baseUrl)
    {
        var summary = o.ToSummary();
        // Appends the path to baseUrl as given, so baseUrl should have no trailing slash. Order 42
        // gets "/api/orders/42" after the base.
        summary.Url = $"{baseUrl}/api/orders/{o.Id}";
        return summary;
    }

    /// <summary>
    /// Leaves out the product's Note, Stock and KwaiProductId.
    /// </summary>
    public static ProductSummaryResponse ToSummary(this ProductOrder p) => new()
    {
        Id = p.Id,
        ShopId = p.ShopId,
        Name = p.Name,
        Category = p.Category,
        Sale = p.Sale,
        ListFormat = p.ListFormat,
        Tags = p.Tags,
        IsMarket = p.IsMarket
    };

    /// <summary>
    /// Copies every field of the refund event except none beyond these six.
    /// </summary>
    public static RefundEventSummary ToSummary(this RefundEvent e) => new()
    {
        Id = e.Id,
        OrderId = e.OrderId,
        Amount = e.Amount,
        Reason = e.Reason,
        Sender = e.Sender,
        CreatedAt = e.CreatedAt
    };

    /// <summary>
    /// 200 with the data, or the result's code with { code, message }.
    /// </summary>
    public static IResult ToApiResult<T>(this AppResult<T> result) =>
        result.Succeeded
            ? Results.Ok(result.Data)
            : Results.Json(new { code = result.Code, message = result.Message }, statusCode: result.Code);
}
