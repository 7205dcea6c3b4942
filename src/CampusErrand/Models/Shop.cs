/*
 * Persisted shop with its packing-fee rule, contact details and delivery fee, owning child
 * ShopBanners and Dishes through collections that start empty rather than null.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Shop
{

    [Key]
    public int Id { get; set; }

    [MaxLength(64)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(512)]
    public string Photo { get; set; } = string.Empty;

    [MaxLength(256)]
    public string Location { get; set; } = string.Empty;

    [MaxLength(1024)]
    public string? Notice { get; set; }

    public PackingFeeType PackingFeeType { get; set; }

    /// <summary>
    /// The decimal(10,2) column keeps two decimal places and allows at most 99,999,999.99.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal PackingFeeAmount { get; set; }

    public bool IsEnabled { get; set; } = true;

    [MaxLength(32)]
    public string ManagerName { get; set; } = string.Empty;

    [MaxLength(20)]
    public string Phone { get; set; } = string.Empty;

    [Column(TypeName = "decimal(10,2)")]
    public decimal DeliveryFee { get; set; }

    [MaxLength(256)]
    public string AddressPreview { get; set; } = string.Empty;

    [MaxLength(64)]
    public string WechatId { get; set; } = string.Empty;


    /// <summary>
    /// Both collections start empty, so code can add to them on a new Shop without a null check.
    /// </summary>
    public ICollection<ShopBanner> ShopBanners { get; set; } = [];
    public ICollection<Dish> Dishes { get; set; } = [];
}
