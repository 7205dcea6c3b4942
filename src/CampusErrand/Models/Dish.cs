/*
 * A dish on a shop's menu with name, photo URL, a two-decimal price and an enabled flag that
 * starts true.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Dish
{
    [Key]
    public int Id { get; set; }

    public int ShopId { get; set; }

    [MaxLength(64)]
    public string Name { get; set; } = string.Empty;

    [MaxLength(512)]
    public string Photo { get; set; } = string.Empty;

    [Column(TypeName = "decimal(10,2)")]
    public decimal Price { get; set; }

    public bool IsEnabled { get; set; } = true;
}
