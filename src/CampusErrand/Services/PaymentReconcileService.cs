namespace CampusErrand.Services;

using CampusErrand.Data;
using CampusErrand.Models;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Reconciles payments: asks the payment provider about every order still awaiting payment and
/// logs each one the provider reports paid while the order is not.
/// </summary>
public class PaymentReconcileService(
    AppDbContext db,
    IPaymentServiceProvider paymentService,
    ILogger<PaymentReconcileService> logger)
{
    public async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        var orders = await db.Orders
            .Where(o => o.PayStatus == OrderPayStatus.PayPending && o.OutTradeNo != null)
            .ToListAsync(cancellationToken);

        foreach (var order in orders)
        {
            var result = await paymentService.QueryPaymentAsync(order.OutTradeNo!);
            if (result.IsPaid)
            {
                logger.LogWarning("对账不一致: 订单 {OrderNo} 支付方已支付，本地仍为待支付", order.OrderNo);
            }
        }
    }
}
