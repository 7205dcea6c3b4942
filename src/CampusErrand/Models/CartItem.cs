namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

/// <summary>
/// A product in a buyer's cart. OrderId stays null while the item is in the ready cart; checkout sets it to
/// the order the item went into.
/// </summary>
public class CartItem
{
    [Key]
    public int Id { get; set; }

    public int BuyerId { get; set; }

    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public int? OrderId { get; set; }

    [ForeignKey("ProductId")]
    public ProductOrder? Product { get; set; }

    [ForeignKey("OrderId")]
    public Order? Order { get; set; }
}
