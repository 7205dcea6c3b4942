/*
 * Request and response shapes for the mini-program and admin API, checked through DataAnnotations
 * and otherwise plain property bags. Request types carry [Required] and [MaxLength] checks applied
 * during model validation; a [Required] string fails on null, empty or whitespace-only input and
 * reports the given message. Response types hold no attributes or logic, so every value in them,
 * totals and counts included, is whatever the filling code assigns. Several requests carry choices
 * such as statuses, actions and types as free strings, leaving the allowed values to the code that
 * reads them.
 */
namespace CampusErrand.Models.Dtos;

using System.ComponentModel.DataAnnotations;



/// <summary>
/// All three values must be non-empty to pass validation; nothing here checks their format or how
/// they relate to each other.
/// </summary>
public class WeChatLoginRequest
{

    [Required(ErrorMessage = "code 不能为空")]
    public string Code { get; set; } = string.Empty;

    [Required(ErrorMessage = "encryptedData 不能为空")]
    public string EncryptedData { get; set; } = string.Empty;

    [Required(ErrorMessage = "iv 不能为空")]
    public string Iv { get; set; } = string.Empty;
}

public class AdminLoginRequest
{
    [Required(ErrorMessage = "账号不能为空")]
    public string Username { get; set; } = string.Empty;

    [Required(ErrorMessage = "密码不能为空")]
    public string Password { get; set; } = string.Empty;
}



/// <summary>
/// Properties omitted from the body keep their initializers, so a banner posted without IsEnabled
/// is enabled and one without SortOrder sorts at 0.
/// </summary>
public class BannerRequest
{
    [Required(ErrorMessage = "图片地址不能为空")]
    [MaxLength(512)]
    public string ImageUrl { get; set; } = string.Empty;

    [Required(ErrorMessage = "链接类型不能为空")]
    public string LinkType { get; set; } = string.Empty;

    [Required(ErrorMessage = "链接地址不能为空")]
    [MaxLength(512)]
    public string LinkUrl { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsEnabled { get; set; } = true;
}

public class CertificationRequest
{
    [Required(ErrorMessage = "姓名不能为空")]
    [MaxLength(32)]
    public string RealName { get; set; } = string.Empty;

    [Required(ErrorMessage = "手机号不能为空")]
    [MaxLength(20)]
    public string Phone { get; set; } = string.Empty;
}

/// <summary>
/// Status is only checked for being non-empty; which values count as an approval or a rejection is
/// decided by the code that reads it.
/// </summary>
public class ReviewCertificationRequest
{
    [Required(ErrorMessage = "审核结果不能为空")]

    public string Status { get; set; } = string.Empty;
}

public class UpdateConfigRequest
{
    public string Value { get; set; } = string.Empty;
}

public class UploadImageResponse
{
    public string Url { get; set; } = string.Empty;
}



/// <summary>
/// Four separate decimals with no relation enforced between them; the code that builds this
/// response decides how an amount is split among them.
/// </summary>
public class EarningsOverviewResponse
{

    public decimal FrozenAmount { get; set; }

    public decimal AvailableAmount { get; set; }

    public decimal WithdrawingAmount { get; set; }

    public decimal WithdrawnAmount { get; set; }
}

/// <summary>
/// Amount has no range attribute, so zero or a negative value passes model validation and only the
/// handler can reject it.
/// </summary>
public class WithdrawRequest
{
    public decimal Amount { get; set; }

    [Required(ErrorMessage = "收款方式不能为空")]

    public string PaymentMethod { get; set; } = string.Empty;

    [Required(ErrorMessage = "收款二维码不能为空")]
    public string QrCodeImage { get; set; } = string.Empty;
}

/// <summary>
/// TotalUnread is its own settable field rather than a sum, so it equals SystemUnread plus
/// OrderNotificationUnread only if the filling code sets it that way.
/// </summary>
public class UnreadCountResponse
{
    public int SystemUnread { get; set; }

    public int OrderNotificationUnread { get; set; }

    public int TotalUnread { get; set; }
}



/// <summary>
/// ItemName, PickupLocation and Remark are length-limited but optional; only the order type,
/// delivery location and phone are required.
/// </summary>
public class CreateOrderRequest
{
    [Required(ErrorMessage = "订单类型不能为空")]
    public string OrderType { get; set; } = string.Empty;

    [MaxLength(256)]
    public string ItemName { get; set; } = string.Empty;

    [MaxLength(256)]
    public string? PickupLocation { get; set; }

    [Required(ErrorMessage = "送达地点不能为空")]
    [MaxLength(256)]
    public string DeliveryLocation { get; set; } = string.Empty;

    [Required(ErrorMessage = "手机号不能为空")]
    [MaxLength(20)]
    public string Phone { get; set; } = string.Empty;

    [MaxLength(512)]
    public string? Remark { get; set; }

    /// <summary>
    /// An omitted commission binds as 0 because of this initializer, and no range check stops a
    /// negative value.
    /// </summary>
    public decimal Commission { get; set; } = 0;

    public decimal? GoodsAmount { get; set; }

    public List<FoodOrderItemRequest>? FoodItems { get; set; }
}

/// <summary>
/// A flat read model of one order with runner details copied in as RunnerNickname and RunnerUid;
/// TotalAmount is a stored field, not computed here from Commission and GoodsAmount.
/// </summary>
public class OrderResponse
{
    public int Id { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string OrderType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string? PickupLocation { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public int OwnerId { get; set; }
    public int? RunnerId { get; set; }
    public string? Remark { get; set; }
    public string Phone { get; set; } = string.Empty;
    public decimal Commission { get; set; }
    public decimal? GoodsAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public string? CompletionProof { get; set; }
    public bool IsReviewed { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime? CompletedAt { get; set; }

    public string? RunnerNickname { get; set; }
    public int? RunnerUid { get; set; }
    public List<FoodOrderItemResponse>? FoodItems { get; set; }
}

public class OrderHallItemResponse
{
    public OrderHallItemResponse() { }

    /// <summary>
    /// Fills twelve properties by position, with dishCount landing in DishItemCount; Status,
    /// GoodsAmount, AcceptedAt, CompletedAt, DeadlineAt and BidCount keep their defaults (empty
    /// string, null, null, null, null and 0) until a caller sets them.
    /// </summary>
    public OrderHallItemResponse(int id, string orderNo, int ownerId, string orderType, string itemName,
        string? pickupLocation, string deliveryLocation, string? remark, decimal commission, DateTime createdAt,
        int shopCount, int dishCount)
    {
        Id = id;
        OrderNo = orderNo;
        OwnerId = ownerId;
        OrderType = orderType;
        ItemName = itemName;
        PickupLocation = pickupLocation;
        DeliveryLocation = deliveryLocation;
        Remark = remark;
        Commission = commission;
        CreatedAt = createdAt;
        ShopCount = shopCount;
        DishItemCount = dishCount;
    }

    public int Id { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string OrderType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string? ItemName { get; set; }
    public string? PickupLocation { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public string? Remark { get; set; }
    public decimal Commission { get; set; }
    public decimal? GoodsAmount { get; set; }
    /// <summary>
    /// Null on objects built with the parameterless constructor; the positional constructor always
    /// sets both counts, so a 0 there means zero, not unknown.
    /// </summary>
    public int? ShopCount { get; set; }
    public int? DishItemCount { get; set; }
    public DateTime CreatedAt { get; set; }
    public int OwnerId { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? DeadlineAt { get; set; }
    public int BidCount { get; set; }
}

/// <summary>
/// Carries the OrderResponse fields minus Phone, CompletionProof, FoodItems, RunnerNickname and
/// RunnerUid.
/// </summary>
public class OrderListItemResponse
{
    public int Id { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string OrderType { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string? PickupLocation { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public int OwnerId { get; set; }
    public int? RunnerId { get; set; }
    public string? Remark { get; set; }
    public decimal Commission { get; set; }
    public decimal? GoodsAmount { get; set; }
    public decimal TotalAmount { get; set; }
    public bool IsReviewed { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? AcceptedAt { get; set; }
    public DateTime? CompletedAt { get; set; }
}



/// <summary>
/// ChangeType must be non-empty, but NewPrice has no range attribute, so 0, which is also its value
/// when omitted, passes validation.
/// </summary>
public class PriceChangeRequest
{
    [Required(ErrorMessage = "改价类型不能为空")]

    public string ChangeType { get; set; } = string.Empty;
    public decimal NewPrice { get; set; }
}

public class RespondPriceChangeRequest
{
    [Required(ErrorMessage = "操作不能为空")]

    public string Action { get; set; } = string.Empty;
}

/// <summary>
/// Difference is a stored field, not derived here; a change from 10 to 12 reads 2 only if the
/// filling code computes NewPrice minus OriginalPrice.
/// </summary>
public class PriceChangeResponse
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string ChangeType { get; set; } = string.Empty;
    public int InitiatorId { get; set; }
    public decimal OriginalPrice { get; set; }
    public decimal NewPrice { get; set; }
    public decimal Difference { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class SubmitReviewRequest
{
    /// <summary>
    /// A non-nullable int always has a value, so the Range check does the rejecting: an omitted
    /// rating binds as 0 and fails, while 1 through 5 inclusive pass.
    /// </summary>
    [Required(ErrorMessage = "评分不能为空")]
    [Range(1, 5, ErrorMessage = "评分必须在 1-5 之间")]
    public int Rating { get; set; }

    [MaxLength(512)]
    public string? Content { get; set; }
}

/// <summary>
/// Carries the same eight scalar fields as the Review entity, without its Order and Runner
/// navigations.
/// </summary>
public class ReviewResponse
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public int RunnerId { get; set; }
    public int Rating { get; set; }
    public string? Content { get; set; }
    public int ScoreChange { get; set; }
    public bool IsDisabled { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class AdminReviewResponse
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public int RunnerId { get; set; }
    public string? RunnerNickname { get; set; }
    public int Rating { get; set; }
    public string? Content { get; set; }
    public int ScoreChange { get; set; }
    public bool IsDisabled { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class BanRunnerRequest
{
    public bool IsBanned { get; set; }
}

/// <summary>
/// Neither field is validated, so both may arrive empty; NewStatus is a free string checked, if at
/// all, by the code that reads it.
/// </summary>
public class ResolveAppealRequest
{
    public string Result { get; set; } = string.Empty;

    public string NewStatus { get; set; } = string.Empty;
}

/// <summary>
/// Only icon, sort order and enabled flag travel in this request; ServiceEntry's Name and PagePath
/// have no field here.
/// </summary>
public class ServiceEntryUpdateRequest
{
    [Required(ErrorMessage = "图标图片地址不能为空")]
    [MaxLength(512)]
    public string IconUrl { get; set; } = string.Empty;

    public int SortOrder { get; set; }

    public bool IsEnabled { get; set; } = true;
}

public class ShopRequest
{
    [Required(ErrorMessage = "门店名称不能为空")]
    [MaxLength(64)]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "门店照片不能为空")]
    [MaxLength(512)]
    public string Photo { get; set; } = string.Empty;

    [Required(ErrorMessage = "门店位置不能为空")]
    [MaxLength(256)]
    public string Location { get; set; } = string.Empty;

    [MaxLength(1024)]
    public string? Notice { get; set; }

    /// <summary>
    /// Sent as text but held on Shop as the PackingFeeType enum, so the string has to be turned
    /// into an enum value before it reaches the entity; only presence is checked here.
    /// </summary>
    [Required(ErrorMessage = "打包费类型不能为空")]

    public string PackingFeeType { get; set; } = string.Empty;

    /// <summary>
    /// No range attribute, so 0 is accepted, and 0 is also the value when the field is omitted.
    /// </summary>
    public decimal PackingFeeAmount { get; set; }

    public bool IsEnabled { get; set; } = true;
}

public class ShopBannerRequest
{
    [Required(ErrorMessage = "图片地址不能为空")]
    [MaxLength(512)]
    public string ImageUrl { get; set; } = string.Empty;

    public int SortOrder { get; set; }
}

public class DishRequest
{
    [Required(ErrorMessage = "菜品名称不能为空")]
    [MaxLength(64)]
    public string Name { get; set; } = string.Empty;

    [Required(ErrorMessage = "菜品照片不能为空")]
    [MaxLength(512)]
    public string Photo { get; set; } = string.Empty;

    public decimal Price { get; set; }

    public bool IsEnabled { get; set; } = true;
}
