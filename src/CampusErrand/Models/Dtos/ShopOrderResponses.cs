namespace CampusErrand.Models.Dtos;

using CampusErrand.Models;

/// <summary>
/// An app service's answer: Data on success, otherwise Code (an HTTP status) and Message.
/// </summary>
public class AppResult<T>
{
    public bool Succeeded { get; set; }
    public int Code { get; set; } = 200;
    public string? Message { get; set; }
    public T? Data { get; set; }

    public static AppResult<T> Ok(T data) => new() { Succeeded = true, Data = data };
    public static AppResult<T> Fail(int code, string message) => new() { Code = code, Message = message };
}

public class OrderSummaryResponse : OrderListItemResponse
{
    public int? ShopId { get; set; }
    public int? DeliveryOrderId { get; set; }

    /// <summary>
    /// Link to the order's details; set by the lists that are given a base URL.
    /// </summary>
    public string? Url { get; set; }
}

public class OrdersSummaryResponse
{
    public int Total { get; set; }
    public decimal TotalAmount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<OrderSummaryResponse> Orders { get; set; } = [];
}

public class ProductSummaryResponse
{
    public int Id { get; set; }
    public int ShopId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Category { get; set; }
    public decimal Sale { get; set; }
    public string? ListFormat { get; set; }
    public string? Tags { get; set; }
    public bool IsMarket { get; set; }
}

public class RestockComparisonResponse
{
    public int ProductId { get; set; }
    public long KwaiProductId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Stock { get; set; }

    /// <summary>
    /// Quantity of the product in ready carts.
    /// </summary>
    public int CartQuantity { get; set; }

    /// <summary>
    /// How many the stock lacks for the ready carts (0 when it covers them).
    /// </summary>
    public int Shortfall { get; set; }
}

public class RewardBalanceResponse
{
    public RewardAccountType AccountType { get; set; }
    public int AccountId { get; set; }
    public decimal TotalCredited { get; set; }
    public decimal TotalWithdrawn { get; set; }
    public decimal WithdrawableBalance { get; set; }
}

public class ShopOrderSettlementResponse
{
    public int OrderId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public int? ShopId { get; set; }
    public string Status { get; set; } = string.Empty;
    public decimal GoodsAmount { get; set; }
    public int? DeliveryOrderId { get; set; }
    public int? RunnerId { get; set; }

    /// <summary>
    /// Rewards credited for the order so far.
    /// </summary>
    public decimal ShopReward { get; set; }
    public decimal RunnerReward { get; set; }
    public bool Settled { get; set; }
}

public class ShopSettlementSummaryResponse
{
    public int ShopId { get; set; }
    public int SettlementCount { get; set; }
    public decimal TotalWithdrawn { get; set; }
    public List<RewardSettlement> Settlements { get; set; } = [];
}

public class ShopCompletedOrderSummaryResponse
{
    public int ShopId { get; set; }
    public int CompletedCount { get; set; }
    public decimal GoodsAmount { get; set; }
    public decimal ShopReward { get; set; }
    public List<ShopOrderSettlementResponse> Orders { get; set; } = [];
}

public class ShopSummaryResponse
{
    public int ShopId { get; set; }
    public string? ShopName { get; set; }
    public int ProductCount { get; set; }
    public int OrderCount { get; set; }

    /// <summary>
    /// Number of the shop's orders per status name.
    /// </summary>
    public Dictionary<string, int> StatusCounts { get; set; } = [];

    /// <summary>
    /// Goods amount of the completed orders.
    /// </summary>
    public decimal CompletedGoodsAmount { get; set; }
}

public class SwitchRoleResponse
{
    public int UserId { get; set; }
    public string Role { get; set; } = string.Empty;
}
