/*
 * Shapes the API writes and reads as JSON, each made of plain properties. Non-nullable strings and
 * lists start empty, so they serialize as "" or [] unless code assigns null. The two shop shapes
 * extend ShopResponse, and AdminCertificationResponse extends CertificationResponse without adding
 * members, so each serializes the base fields plus its own. A few request shapes sit beside the
 * responses.
 */
namespace CampusErrand.Models.Dtos;

public class LoginResponse
{
    public string Token { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty UserInfo, so a LoginResponse always carries the object, with Id 0 and
    /// empty strings until filled.
    /// </summary>
    public UserInfo UserInfo { get; set; } = new();
}

public class UserInfo
{
    public int Id { get; set; }
    public string Phone { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
    public string Role { get; set; } = string.Empty;
}

/// <summary>
/// Counts are plain ints; DailyOrders holds untyped objects, so the item field names come from the
/// code that builds them.
/// </summary>
public class DashboardResponse
{
    public int TotalOrders { get; set; }
    public int PendingOrders { get; set; }
    public int InProgressOrders { get; set; }
    public int CompletedOrders { get; set; }
    public int TodayOrders { get; set; }
    public int TotalUsers { get; set; }
    public int PendingCertifications { get; set; }
    public int PendingAppeals { get; set; }
    public int TotalShops { get; set; }
    public int EnabledShops { get; set; }

    /// <summary>
    /// One { date, count } item per day of the last seven days.
    /// </summary>
    public IEnumerable<object> DailyOrders { get; set; } = [];
}

public class BannerResponse
{
    public int Id { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    /// <summary>
    /// Text form of the link type, where the Banner entity stores a LinkType enum.
    /// </summary>
    public string LinkType { get; set; } = string.Empty;
    public string LinkUrl { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class ServiceEntryResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
    public string PagePath { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsEnabled { get; set; }
}

/// <summary>
/// A request shape: one dish line of a food order, with the unit price the client sends.
/// </summary>
public class FoodOrderItemRequest
{
    public int ShopId { get; set; }
    public int DishId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

public class FoodOrderItemResponse
{
    public int Id { get; set; }
    public int ShopId { get; set; }
    public int DishId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPrice { get; set; }
}

public class ShopResponse
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Photo { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
    public string? Notice { get; set; }
    public string PackingFeeType { get; set; } = string.Empty;
    public decimal PackingFeeAmount { get; set; }
    public bool IsEnabled { get; set; }
}

public class ShopDetailResponse : ShopResponse
{
    /// <summary>
    /// Adds the shop's banners and dishes to the base fields; both lists start empty.
    /// </summary>
    public List<ShopBannerResponse> Banners { get; set; } = [];
    public List<DishResponse> Dishes { get; set; } = [];
}

public class AdminShopResponse : ShopResponse
{
    /// <summary>
    /// The admin view adds a dish count to the base shop fields.
    /// </summary>
    public int DishCount { get; set; }
}

public class ShopBannerResponse
{
    public int Id { get; set; }
    public string ImageUrl { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public class DishResponse
{
    public int Id { get; set; }
    public int ShopId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Photo { get; set; } = string.Empty;
    public decimal Price { get; set; }
    public bool IsEnabled { get; set; }
}

public class CertificationResponse
{
    public int Id { get; set; }
    public int UserId { get; set; }
    /// <summary>
    /// Nullable, unlike RealName and Phone, which start empty.
    /// </summary>
    public string? UserNickname { get; set; }
    public string? UserPhone { get; set; }
    public string RealName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime? ReviewedAt { get; set; }
}

/// <summary>
/// Adds no members, so it serializes exactly like CertificationResponse.
/// </summary>
public class AdminCertificationResponse : CertificationResponse
{
}

public class AcceptOrderResponse
{
    public int Id { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Non-nullable here, unlike the order's RunnerId, which WalletFeeHelper checks for null.
    /// </summary>
    public int RunnerId { get; set; }
    public DateTime AcceptedAt { get; set; }
}

public class EarningRecordResponse
{
    public int Id { get; set; }
    public int OrderId { get; set; }
    public decimal? GoodsAmount { get; set; }
    public decimal Commission { get; set; }
    public decimal PlatformFee { get; set; }
    /// <summary>
    /// On an Earning that WalletFeeHelper writes, NetEarning is Commission less PlatformFee, e.g.
    /// 10.00 − 1.50 = 8.50.
    /// </summary>
    public decimal NetEarning { get; set; }
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// WalletFeeHelper sets FrozenUntil to now plus the freeze_days setting, or 1 day when that
    /// setting is missing or not a number.
    /// </summary>
    public DateTime? FrozenUntil { get; set; }
    public DateTime? AvailableAt { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class WithdrawalRecordResponse
{
    public int Id { get; set; }
    public decimal Amount { get; set; }
    public string PaymentMethod { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}

public class SystemMessageResponse
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// A preview of the content; the detail shape carries the full Content.
    /// </summary>
    public string ContentPreview { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsRead { get; set; }
}

public class SystemMessageDetailResponse
{
    public int Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class OrderNotificationResponse
{
    /// <summary>
    /// An order notification's id is its order's id.
    /// </summary>
    public int Id { get; set; }
    public int OrderId { get; set; }
    public string OrderNo { get; set; } = string.Empty;
    /// <summary>
    /// Order status and notification type are sent as text.
    /// </summary>
    public string OrderStatus { get; set; } = string.Empty;
    public string NotificationType { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ContentPreview { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public bool IsRead { get; set; }
}

public class CreateNotificationRequest
{
    /// <summary>
    /// A request shape kept among the responses; Title and Content start empty.
    /// </summary>
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? ThumbnailUrl { get; set; }
    /// <summary>
    /// Target kind as free text, sent with the optional user list.
    /// </summary>
    public string TargetType { get; set; } = string.Empty;

    /// <summary>
    /// Stored as JSON on the message; null for a broadcast.
    /// </summary>
    public List<int>? TargetUserIds { get; set; }
}

public class ConfigResponse
{
    /// <summary>
    /// Key and value as plain strings, e.g. "freeze_days" with "1", the default DbSeeder inserts.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTime UpdatedAt { get; set; }
}
