/*
 * Persisted rating of one order, tied through OrderId and RunnerId to its Order and the User in
 * Runner; CreatedAt takes the UTC time when the object is constructed.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

public class Review
{

    [Key]
    public int Id { get; set; }


    public int OrderId { get; set; }

    public int RunnerId { get; set; }


    public int Rating { get; set; }

    [MaxLength(512)]
    public string? Content { get; set; }


    public int ScoreChange { get; set; }

    public bool IsDisabled { get; set; } = false;

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public Order? Order { get; set; }

    public User? Runner { get; set; }
}
