/*
 * Immutable user profile returned to clients, with credits, addresses and payment QR code fields.
 */
namespace CampusErrand.Models.Dtos;

public record UserResponse(
    int Id,
    string Username,
    string? StudentId,
    string Role,
    int ClientCredit,
    int RunnerCredit,
    string? AddressPublic,
    string? AddressCampus,
    string? PaymentQrCodePath,
    string? PaymentQrCodeUrl);
