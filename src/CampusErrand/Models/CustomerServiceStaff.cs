/*
 * Marks a user as customer service staff, with an online flag.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class CustomerServiceStaff
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    public bool IsOnline { get; set; }
}
