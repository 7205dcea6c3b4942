namespace CampusErrand.Models;

using System.ComponentModel.DataAnnotations;

/// <summary>
/// A request to withdraw from a wallet, tracked by its status.
/// </summary>
public class WalletWithdrawRequest
{
    [Key]
    public int Id { get; set; }

    public WalletWithdrawStatus Status { get; set; }
}
