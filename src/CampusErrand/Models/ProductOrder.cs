/*
 * A shop's product: name, category, sale price, format, tags, stock and market flag.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class ProductOrder
{
    [Key]
    public int Id { get; set; }

    [MaxLength(128)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(64)]
    public string? Category { get; set; }

    /// <summary>
    /// Sale price, kept to two decimal places.
    /// </summary>
    [Column(TypeName = "decimal(10,2)")]
    public decimal Sale { get; set; }

    [MaxLength(64)]
    public string? ListFormat { get; set; }

    [MaxLength(512)]
    public string? Note { get; set; }

    public bool IsMarket { get; set; }

    /// <summary>
    /// The shop that owns the product; product summaries copy it.
    /// </summary>
    public int ShopId { get; set; }

    /// <summary>
    /// Comma-separated.
    /// </summary>
    [MaxLength(256)]
    public string? Tags { get; set; }

    /// <summary>
    /// A plain integer with no lower bound in the model, so nothing here stops it from going below
    /// 0.
    /// </summary>
    public int Stock { get; set; }

    /// <summary>
    /// The product's id in the shop's Kwai store.
    /// </summary>
    public long? KwaiProductId { get; set; }
}
