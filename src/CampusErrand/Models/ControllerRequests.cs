/*
 * Plain request bodies bound from JSON; none carries validation attributes, nullable members let a
 * client leave a field out, and non-nullable strings start empty.
 */
namespace CampusErrand.Models;

// Request bodies of the api/Admin, api/app, api/Complaint and api/Order controllers.

public class UpdateRegistrationSettingsRequest
{
    public string? RegistrationMode { get; set; }
}

public class ReviewRunnerCertificationRequest
{
    public string? Reason { get; set; }
}

public class AdminPreferencesRequest
{
    public string? Nickname { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// Nullable bools let an absent field be told apart from an explicit false.
    /// </summary>
    public bool? AutoReply { get; set; }
    public bool? StartupMarquee { get; set; }
}

/// <summary>
/// Mirrors AppAnnouncement's editable fields except Id and PublishAt, each nullable; Status is an
/// int like AppAnnouncement.Status.
/// </summary>
public class AnnouncementRequest
{
    public string? Title { get; set; }
    public string? Content { get; set; }
    public string? TargetScope { get; set; }
    public string? Channel { get; set; }
    public bool? IsPinned { get; set; }
    public bool? IsMarquee { get; set; }
    public DateTime? StartAt { get; set; }
    public DateTime? EndAt { get; set; }
    public string? EngagementType { get; set; }
    public string? EngagementRuleSummary { get; set; }
    public int? Status { get; set; }
}

public class IdsRequest
{
    /// <summary>
    /// Null when the body omits ids, not an empty list.
    /// </summary>
    public List<int>? Ids { get; set; }
}

public class SubmitComplaintRequest
{
    /// <summary>
    /// An omitted OrderId binds as 0.
    /// </summary>
    public int OrderId { get; set; }
    public string ComplaintType { get; set; } = string.Empty;
    public string? Evidence { get; set; }
}

public class ReportOrderIssueRequest
{
    public int OrderId { get; set; }
    public string? IssueType { get; set; }
    public string? Reason { get; set; }
    public string? Evidence { get; set; }
    /// <summary>
    /// Nullable, so a report can leave the amount out.
    /// </summary>
    public decimal? ExpectedAmount { get; set; }
}

public class PublishOrderRequest
{
    /// <summary>
    /// When the body omits them, the enums take their zero value, Commission becomes 0 and the
    /// coordinates stay null.
    /// </summary>
    public OrderType OrderType { get; set; }
    public string? PublishSource { get; set; }
    public string ItemName { get; set; } = string.Empty;
    public string? ItemType { get; set; }
    public string? BuyLocation { get; set; }
    public string DeliveryLocation { get; set; } = string.Empty;
    public double? DeliveryLat { get; set; }
    public double? DeliveryLng { get; set; }
    public string? PickupPlatform { get; set; }
    public string? PickupCode { get; set; }
    public string? PickupLocation { get; set; }
    public string ContactPhone { get; set; } = string.Empty;
    public string? ReceiveCode { get; set; }
    public decimal Commission { get; set; }
    public string? EstimatedTime { get; set; }
    public OrderPayer Payer { get; set; }
}

/// <summary>
/// No member is read; the accept call sends an empty body.
/// </summary>
public class AcceptOrderRequest
{
}

public class CompleteOrderRequest
{
    /// <summary>
    /// Both optional; an empty body binds both as null.
    /// </summary>
    public string? CompletionProof { get; set; }
    public string? CompletionRemark { get; set; }
}
