/*
 * One line of a food order: the dish, its quantity and unit price, tied to an order and shop by
 * id.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class FoodOrderItem
{
    [Key]
    public int Id { get; set; }

    public int OrderId { get; set; }

    public int ShopId { get; set; }

    public int DishId { get; set; }

    public int Quantity { get; set; }

    [Column(TypeName = "decimal(10,2)")]
    public decimal UnitPrice { get; set; }
}
