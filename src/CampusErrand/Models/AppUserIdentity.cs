namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// A user's identity verification.
/// </summary>
public class AppUserIdentity
{
    [Key]
    public int Id { get; set; }

    public int UserId { get; set; }

    public bool IsVerified { get; set; }
}
