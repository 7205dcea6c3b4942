/*
 * Database entity for a user: login identity, profile, role, ban flag, runner score and
 * certification, credits, addresses and payment QR code path.
 */
namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

public class User
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Limited to 64 characters, the same as Nickname and Username.
    /// </summary>
    [MaxLength(64)]
    public string OpenId { get; set; } = string.Empty;

    [MaxLength(20)]
    public string Phone { get; set; } = string.Empty;

    [MaxLength(64)]
    public string Nickname { get; set; } = string.Empty;

    [MaxLength(512)]
    public string? AvatarUrl { get; set; }

    /// <summary>
    /// New users start as User, the first member.
    /// </summary>
    public UserRole Role { get; set; }

    /// <summary>
    /// False by default, so new users start unbanned.
    /// </summary>
    public bool IsBanned { get; set; }

    /// <summary>
    /// Reviews move it within 0..100.
    /// </summary>
    public int RunnerScore { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [MaxLength(64)]
    public string? LoginAccount { get; set; }

    [MaxLength(32)]
    public string? SchoolCode { get; set; }

    /// <summary>
    /// Defaults to Pending, the enum's 0 member, until set.
    /// </summary>
    public CertificationStatus RunnerCertifyStatus { get; set; }

    [MaxLength(256)]
    public string? Signature { get; set; }

    [MaxLength(64)]
    public string Username { get; set; } = string.Empty;

    [MaxLength(32)]
    public string? StudentId { get; set; }

    /// <summary>
    /// Client and runner credit are separate integers that both start at 0.
    /// </summary>
    public int ClientCredit { get; set; }

    public int RunnerCredit { get; set; }

    [MaxLength(256)]
    public string? AddressPublic { get; set; }

    [MaxLength(256)]
    public string? AddressCampus { get; set; }

    /// <summary>
    /// Only the path is stored here; the user response also has a separate URL field.
    /// </summary>
    [MaxLength(512)]
    public string? PaymentQrCodePath { get; set; }
}
