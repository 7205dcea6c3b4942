namespace CampusErrand.Services;

/// <summary>
/// The payment provider (billing).
/// </summary>
public interface IPaymentServiceProvider
{
    /// <summary>
    /// The state of the trade with this out-trade number.
    /// </summary>
    Task<PaymentQueryResult> QueryPaymentAsync(string outTradeNo);
}

/// <summary>
/// Neither paid nor failed: still unpaid. Error is set when the query itself went wrong.
/// </summary>
public record PaymentQueryResult(
    bool IsPaid,
    bool IsFailed,
    string? TransactionId = null,
    string? ResultCode = null,
    string? ErrorMessage = null,
    Exception? Error = null);
