/*
 * Database entity for an order, holding its parties, status, prices, locations, timestamps,
 * payment-query state and exception and complaint flags. OwnerId and RunnerId link to User rows
 * through the Owner and Runner navigations. DeliveryOrderId points at another Order through
 * DeliveryOrder. PayStatus holds one of the OrderPayStatus constants.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Order
{
    [Key]
    public int Id { get; set; }

    [MaxLength(32)]
    public string OrderNo { get; set; } = string.Empty;

    public int OwnerId { get; set; }

    /// <summary>
    /// Nullable, so an order can exist with no runner; the Runner navigation reads it as its
    /// foreign key.
    /// </summary>
    public int? RunnerId { get; set; }

    public OrderType OrderType { get; set; }

    /// <summary>
    /// Checked on save, so of two runners accepting the same order only the first save wins.
    /// </summary>
    [ConcurrencyCheck]
    public OrderStatus Status { get; set; } = OrderStatus.Pending;

    [MaxLength(256)]
    public string ItemName { get; set; } = string.Empty;

    [MaxLength(256)]
    public string? PickupLocation { get; set; }

    [MaxLength(256)]
    public string DeliveryLocation { get; set; } = string.Empty;

    [MaxLength(512)]
    public string? Remark { get; set; }

    [MaxLength(20)]
    public string Phone { get; set; } = string.Empty;

    /// <summary>
    /// The decimal(10,2) money columns keep two decimal places and at most 99,999,999.99.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal Commission { get; set; }

    /// <summary>
    /// Nullable, unlike Commission and TotalAmount, so an order can have no goods amount.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal? GoodsAmount { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal TotalAmount { get; set; }

    /// <summary>
    /// Set when the object is built; EF overwrites it with the stored value when loading a row.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime? AcceptedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    [MaxLength(512)]
    public string? CompletionProof { get; set; }

    public bool IsReviewed { get; set; }

    [MaxLength(512)]
    public string? CompletionRemark { get; set; }

    [MaxLength(32)]
    public string PublishSource { get; set; } = string.Empty;

    [MaxLength(64)]
    public string? ItemType { get; set; }

    [MaxLength(256)]
    public string? BuyLocation { get; set; }

    /// <summary>
    /// Latitude and longitude are both nullable, so an order may have no coordinates.
    /// </summary>
    public double? DeliveryLat { get; set; }

    public double? DeliveryLng { get; set; }

    [MaxLength(64)]
    public string? PickupPlatform { get; set; }

    [MaxLength(64)]
    public string? PickupCode { get; set; }

    [MaxLength(64)]
    public string? ReceiveCode { get; set; }

    [MaxLength(64)]
    public string? EstimatedTime { get; set; }

    /// <summary>
    /// Defaults to Owner, the enum's 0 member, when not set.
    /// </summary>
    public OrderPayer Payer { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal? SubsidyAmount { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal? TipAmount { get; set; }

    /// <summary>
    /// Each of these times is nullable and stays null until some code sets it.
    /// </summary>
    public DateTime? UpdatedAt { get; set; }
    public DateTime? OrderStatusChangedAt { get; set; }
    public DateTime? PickupConfirmedAt { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public DateTime? ConfirmedAt { get; set; }
    public DateTime? CancelledAt { get; set; }
    public DateTime? PickupTimeoutAt { get; set; }
    public DateTime? ConfirmTimeoutAt { get; set; }
    public DateTime? AutoRefundAt { get; set; }
    public DateTime? AppealDeadline { get; set; }
    public DateTime? RatedAt { get; set; }
    public DateTime? TipAt { get; set; }
    public DateTime? ExceptionAt { get; set; }
    public DateTime? DeadlineAt { get; set; }

    /// <summary>
    /// Nullable, so an unrated order has no rating rather than 0.
    /// </summary>
    public int? Rating { get; set; }

    [MaxLength(512)]
    public string? RatingContent { get; set; }

    /// <summary>
    /// ExceptionReason and ExceptionReportedBy go with this flag.
    /// </summary>
    public bool IsException { get; set; }

    [MaxLength(512)]
    public string? ExceptionReason { get; set; }

    public int? ExceptionReportedBy { get; set; }

    public bool HasComplaint { get; set; }

    public int? ComplaintId { get; set; }

    /// <summary>
    /// The ComplaintStatus string constants fit within its 32 characters.
    /// </summary>
    [MaxLength(32)]
    public string? ComplaintStatus { get; set; }

    [MaxLength(256)]
    public string? AutoRefundReason { get; set; }

    /// <summary>
    /// One of the OrderPayStatus constants.
    /// </summary>
    public int PayStatus { get; set; } = OrderPayStatus.None;

    [MaxLength(64)]
    public string? OutTradeNo { get; set; }

    public DateTime? NextPayQueryAt { get; set; }
    public DateTime? PayQueryAt { get; set; }
    public DateTime? PayFailedAt { get; set; }

    /// <summary>
    /// Starts at 0 on a new order.
    /// </summary>
    public int PayQueryCount { get; set; }

    [MaxLength(64)]
    public string? PayErrorCode { get; set; }

    [MaxLength(512)]
    public string? PayErrorMessage { get; set; }


    /// <summary>
    /// Declared non-nullable but initialised with null!, so it is null on an order loaded without
    /// including its owner.
    /// </summary>
    [ForeignKey("OwnerId")]
    public User Owner { get; set; } = null!;

    [ForeignKey("RunnerId")]
    public User? Runner { get; set; }

    /// <summary>
    /// Starts as an empty collection, so items can be added before any are loaded. EF links the
    /// collection by naming convention through FoodOrderItem.OrderId.
    /// </summary>
    public ICollection<FoodOrderItem> FoodOrderItems { get; set; } = [];

    /// <summary>
    /// Set on a shop order, one checked out from a cart at the shop.
    /// </summary>
    public int? ShopId { get; set; }

    /// <summary>
    /// The errand order that carries a shop order's goods to the buyer; null when the buyer takes them in the shop.
    /// </summary>
    public int? DeliveryOrderId { get; set; }

    /// <summary>
    /// Self-reference: an order's DeliveryOrder is another row of the same table.
    /// </summary>
    [ForeignKey("DeliveryOrderId")]
    public Order? DeliveryOrder { get; set; }
}
