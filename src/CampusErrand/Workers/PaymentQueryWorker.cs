/*
 * Polls the payment provider for PayPending orders whose NextPayQueryAt has passed, 20 per pass in
 * due order, and records each outcome on the order. It works only when CampusErrand:WorkersEnabled
 * is true; otherwise it waits until shutdown. Between passes it waits on a static semaphore for up
 * to 30 seconds, so a Wake call starts the next pass early. Paid orders go through PayFinalizer,
 * failed ones become PayFailed and leave the polling set, and the rest are rescheduled.
 */
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Workers;

public class PaymentQueryWorker(
    ILogger<PaymentQueryWorker> logger,
    IServiceProvider services,
    IConfiguration configuration) : BackgroundService
{
    private readonly bool _enabled = configuration.GetValue<bool?>("CampusErrand:WorkersEnabled") ?? false;
    /// <summary>
    /// The count starts at 0; Wake calls made while a pass is running add up, so that many later
    /// waits return at once.
    /// </summary>
    private static readonly SemaphoreSlim Signal = new(0);
    /// <summary>
    /// Backoff in seconds, indexed by PayQueryCount and capped at the last entry: count 0 waits 30
    /// s, count 3 waits 300 s, and count 10 waits 3600 s.
    /// </summary>
    internal static readonly int[] Delays = { 30, 60, 120, 300, 900, 1800, 3600 };

    public static void Wake() => Signal.Release();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!_enabled) { logger.LogInformation("Worker 禁用"); await Task.Delay(-1, stoppingToken); return; }
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RunQueryAsync(); }
            catch (Exception ex) { logger.LogError(ex, "支付查询异常"); }
            try { await Signal.WaitAsync(TimeSpan.FromSeconds(30), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task RunQueryAsync()
    {
        using var scope = services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var paymentService = scope.ServiceProvider.GetRequiredService<IPaymentServiceProvider>();
        var now = DateTime.UtcNow;

        var orders = await db.Orders
            .Where(x => x.PayStatus == OrderPayStatus.PayPending && x.NextPayQueryAt <= now)
            .OrderBy(x => x.NextPayQueryAt)
            .Take(20)
            .ToListAsync();

        var paidCount = 0; var failedCount = 0;
        foreach (var order in orders)
        {
            // An order with no trade number is checked again in an hour; continue also skips the
            // query count increment below.
            if (order.OutTradeNo == null) { order.NextPayQueryAt = now.AddHours(1); order.UpdatedAt = now; continue; }
            try
            {
                var result = await paymentService.QueryPaymentAsync(order.OutTradeNo);
                if (result.IsPaid)
                {
                    // Finalisation is saved right away, so a paid order is committed even if a
                    // later order in the batch throws.
                    await PayFinalizer.FinalizeOrderPaymentAsync(db, paymentService, OrderNotificationService.Instance, order, result.TransactionId, setConfirmedPending: true);
                    await db.SaveChangesAsync();
                    paidCount++;
                }
                else if (result.IsFailed)
                {
                    order.PayStatus = OrderPayStatus.PayFailed;
                    order.PayFailedAt = now;
                    order.PayErrorCode = result.ResultCode ?? "QUERY_PAY_FAILED";
                    order.PayErrorMessage = result.ErrorMessage;
                    order.NextPayQueryAt = null;
                    order.UpdatedAt = now;
                    await db.SaveChangesAsync();
                    failedCount++;
                }
                else if (result.Error != null)
                {
                    // A query error backs off according to how many queries have already been
                    // made.
                    order.NextPayQueryAt = GetNextQueryAt(order.PayQueryCount);
                    order.UpdatedAt = now;
                }
                else
                {
                    // Neither paid, failed nor errored: check again in an hour.
                    order.NextPayQueryAt = now.AddHours(1);
                    order.UpdatedAt = now;
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "订单 {OrderNo} 查询异常", order.OrderNo);
                // An exception reschedules with backoff but does not change UpdatedAt.
                order.NextPayQueryAt = GetNextQueryAt(order.PayQueryCount);
            }

            // Incremented for every order that was queried, including those whose query threw, so
            // the backoff keeps growing.
            order.PayQueryCount++;
            order.PayQueryAt = now;
        }
        // Saves the reschedules and counters that were not saved inside the loop.
        if (orders.Count > 0) await db.SaveChangesAsync();
        logger.LogInformation("支付查询: {Paid} / {Failed} / {Total}", paidCount, failedCount, orders.Count);
    }

    /// <summary>
    /// Uses the current time when it is called, not the pass's now, for example now + 120 s when
    /// queryCount is 2.
    /// </summary>
    private DateTime GetNextQueryAt(int queryCount) => DateTime.UtcNow.AddSeconds(Delays[Math.Min(queryCount, Delays.Length - 1)]);
}
