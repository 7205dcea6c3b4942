global using RunnerCertificationStatus = CampusErrand.Models.CertificationStatus;

namespace CampusErrand.Models;

/// <summary>
/// 0-7 follow the numbering AppViewController maps; the others sit apart from the 10, 11 and 15 it
/// also maps.
/// </summary>
public enum OrderStatus
{
    Pending = 0,
    Accepted = 1,
    PickupConfirmed = 2,
    InProgress = 3,
    Delivered = 4,
    Completed = 5,
    Cancelled = 6,
    Refunded = 7,
    WaitConfirm = 20,
    Appealing = 21,
    Confirmed = 22,
    Delivering = 23,
    Preparing = 24,
    pending_counter = 25
}

/// <summary>
/// 1-代送 2-代取.
/// </summary>
public enum OrderType
{
    Errand = 1,
    Pickup = 2,
    Help = 3,
    Purchase = 4,
    Food = 5
}

/// <summary>
/// Role claims carry these names; new users get User.
/// </summary>
public enum UserRole
{
    User = 0,
    Runner = 1,
    Admin = 2,
    Student = 3,
    Shop = 4,
    RunnerCertified = 5,
    Staff = 6
}

public enum CertificationStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}

/// <summary>
/// Order.PayStatus values; a new order starts at None.
/// </summary>
public static class OrderPayStatus
{
    public const int None = 0;
    public const int Paid = 1;
    public const int PayPending = 2;
    public const int PayFailed = 3;
    public const int RefundPending = 4;
    public const int RefundFailed = 5;
    public const int NoYe = 6;
    public const int PartialRefunded = 7;
    public const int FullyRefunded = 8;
}

/// <summary>
/// AppAnnouncement.Status values (the admin list filters 0, 1, 2).
/// </summary>
public static class AnnouncementStatus
{
    public const int Editing = 0;
    public const int Published = 1;
}

public static class ComplaintStatus
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Resolved = "resolved";
}

public enum AppealStatus
{
    Pending = 0,
    Approved = 1,
    Rejected = 2
}

/// <summary>
/// Who pays for an order.
/// </summary>
public enum OrderPayer
{
    Owner = 0,
    Runner = 1
}

public enum WalletWithdrawStatus
{
    Pending = 0,
    ManualReview = 1,
    Accepted = 2,
    Processing = 3
}

public enum WalletAccountType
{
    Platform = 0
}

public enum WalletTransactionDirection
{
    Credit = 0
}

public enum EarningStatus
{
    Frozen = 0,
    Available = 1,
    Withdrawing = 2,
    Withdrawn = 3
}

public enum WithdrawalStatus
{
    Pending = 0
}

public enum PriceChangeType
{
    Commission = 0,
    GoodsAmount = 1
}

public enum PriceChangeStatus
{
    Pending = 0,
    Accepted = 1,
    Rejected = 2
}

public enum MessageType
{
    System = 0,
    OrderNotification = 1
}

/// <summary>
/// Where a banner leads: a page of the app or a web address.
/// </summary>
public enum LinkType
{
    Page = 0,
    Url = 1
}

/// <summary>
/// How a shop charges packing: not at all, once per order, or per item.
/// </summary>
public enum PackingFeeType
{
    None = 0,
    PerOrder = 1,
    PerItem = 2
}

/// <summary>
/// The payment app whose QR code a withdrawal is paid to.
/// </summary>
public enum PaymentMethod
{
    WeChat = 0,
    Alipay = 1
}

/// <summary>
/// Who sees a system message: everyone, runners, or the users listed in TargetUserIds.
/// </summary>
public enum MessageTargetType
{
    All = 0,
    Runners = 1,
    Specified = 2
}

public enum BidStatus
{
    pending = 0
}
