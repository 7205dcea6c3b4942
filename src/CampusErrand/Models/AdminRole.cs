/*
 * Entity holding only its key column, with no other data.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class AdminRole
{
    [Key]
    public int Id { get; set; }
}
