/*
 * A runner's bid on an order.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class RunnerBid
{
    [Key]
    public int Id { get; set; }

    public int OrderId { get; set; }

    /// <summary>
    /// BidStatus has only the pending member, which is 0 and the default.
    /// </summary>
    public BidStatus Status { get; set; }
}
