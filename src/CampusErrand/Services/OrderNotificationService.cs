namespace CampusErrand.Services;

public interface IOrderNotificationService
{
}

/// <summary>
/// Tells an order's participants about its steps; each notice is written to the console log.
/// </summary>
public class OrderNotificationService : IOrderNotificationService
{
    public static OrderNotificationService Instance { get; } = new();

    public Task NotifyOrderAccepted(int orderId, int ownerId, string orderNo) => Notify(ownerId, orderId, orderNo, "已被接单");

    public Task NotifyPickupConfirmed(int orderId, int ownerId, string orderNo) => Notify(ownerId, orderId, orderNo, "跑腿员已取货");

    public Task NotifyDelivered(int orderId, int ownerId, string orderNo) => Notify(ownerId, orderId, orderNo, "已送达，请确认");

    public Task NotifyOrderCompleted(int orderId, int userId, string orderNo) => Notify(userId, orderId, orderNo, "已完成");

    private static Task Notify(int userId, int orderId, string orderNo, string text)
    {
        Console.WriteLine($"[Notify] user {userId}: 订单 {orderNo} (#{orderId}) {text}");
        return Task.CompletedTask;
    }
}
