// Stand-in for the payment provider: no payment server can be reached here. It keeps trades in memory
// and answers every trade as unpaid; only a test's own call to MarkTrade marks a trade paid or failed.
namespace CampusErrand.Services;

using System.Collections.Concurrent;

public class TencentPayService : IPaymentServiceProvider
{
    private static readonly ConcurrentDictionary<string, PaymentQueryResult> Trades = new();

    /// <summary>
    /// For tests only: marks the trade paid (with a new transaction id) or failed.
    /// </summary>
    public static void MarkTrade(string outTradeNo, bool paid)
        => Trades[outTradeNo] = paid
            ? new PaymentQueryResult(true, false, TransactionId: Guid.NewGuid().ToString("N"))
            : new PaymentQueryResult(false, true);

    public Task<PaymentQueryResult> QueryPaymentAsync(string outTradeNo)
        => Task.FromResult(Trades.GetOrAdd(outTradeNo, new PaymentQueryResult(false, false)));
}
