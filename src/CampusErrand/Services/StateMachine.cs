namespace CampusErrand.Services;

using CampusErrand.Models;

/// <summary>
/// Which status each order action leaves from and who may take it; the caller then sets the new status.
/// </summary>
public static class StateMachine
{
    /// <param name="isActor">Whether the caller is the one the action belongs to (runner, owner); Accept ignores it.</param>
    public static TransitionResult TryTransition(Order order, OrderAction action, int actorUserId, bool isActor)
    {
        OrderStatus[] from = action switch
        {
            OrderAction.Accept => [OrderStatus.Pending],
            OrderAction.Pickup => [OrderStatus.Accepted],
            OrderAction.Send => [OrderStatus.PickupConfirmed, OrderStatus.InProgress],
            OrderAction.Confirm => [OrderStatus.Delivered],
            OrderAction.Complete => [OrderStatus.Delivered, OrderStatus.InProgress],
            _ => []
        };
        if (!from.Contains(order.Status))
            return new(false, $"订单当前状态（{order.Status}）不允许此操作", "INVALID_STATUS");

        // Anyone but the owner may accept; the other actions belong to the order's runner or owner.
        var allowed = action == OrderAction.Accept ? order.OwnerId != actorUserId : isActor;
        if (!allowed)
            return new(false, "无权对该订单执行此操作", "FORBIDDEN_ACTOR");

        return new(true, null, null);
    }
}

public record TransitionResult(bool Success, string? ErrorMessage, string? ErrorCode);
