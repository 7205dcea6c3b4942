namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class MessageRead
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    public MessageType MessageType { get; set; }

    /// <summary>
    /// A SystemMessage id or an Order id, as MessageType says.
    /// </summary>
    public int MessageId { get; set; }

    public DateTime ReadAt { get; set; } = DateTime.UtcNow;
}
