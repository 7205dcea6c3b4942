/*
 * One image banner of a shop, tied to its Shop through ShopId and carrying a SortOrder position
 * among that shop's banners.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class ShopBanner
{

    [Key]
    public int Id { get; set; }

    public int ShopId { get; set; }

    [MaxLength(512)]
    public string ImageUrl { get; set; } = string.Empty;

    public int SortOrder { get; set; }


    [ForeignKey("ShopId")]
    public Shop? Shop { get; set; }
}
