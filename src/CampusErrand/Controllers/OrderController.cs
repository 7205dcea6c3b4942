/*
 * Runs the order lifecycle for the signed-in user: publish, read, accept, pickup, send, confirm
 * and complete, plus the anonymous fee config. Every state-changing action resolves the caller,
 * runs EnsureVerifiedUserAsync, loads the order and asks StateMachine.TryTransition whether this
 * actor may take the action. Only then does it set the new status and timestamps. Accept, pickup
 * and send call BusinessTimeService.Schedule before SaveChangesAsync. Each transition commits
 * first, then broadcasts and notifies, so if those later steps fail the status change is already
 * stored. Confirm and complete release the runner settlement after saving.
 */
using CampusErrand.Data;
using CampusErrand.Helpers;
using CampusErrand.Models;
using CampusErrand.Services;
using CampusErrand.Workers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace CampusErrand.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public partial class OrderController(AppDbContext db, ILogger<OrderController> logger, IPushNotificationService pushNotificationService, ILogger<OrderNotificationService> notificationLogger) : ControllerBase
{
    /// <summary>
    /// Returns null when the caller may act, otherwise the result to return: 401 for a missing or
    /// banned user, and 403 when the identity record is not verified.
    /// </summary>
    private async Task<IActionResult?> EnsureVerifiedUserAsync(int userId)
    {
        var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId);
        if (user == null || user.IsBanned)
        {
            return Unauthorized(new { message = "用户不存在或已被禁用" });
        }

        // A user whose normalised phone equals the test phone skips the identity check entirely.
        if (!string.Equals(VirtualPhoneHelper.Normalize(user.Phone), VirtualPhoneHelper.TestPhone, StringComparison.Ordinal))
        {
            var identity = await db.AppUserIdentities.FirstOrDefaultAsync(x => x.UserId == userId);
            if (!VirtualPhoneHelper.IsVerified(identity))
            {
                return StatusCode(StatusCodes.Status403Forbidden, new { message = VirtualPhoneHelper.VerifiedUserRequiredMessage });
            }
        }

        return null;
    }
    // 发单
    [HttpPost("publish")]
    public async Task<IActionResult> PublishOrder([FromBody] PublishOrderRequest request)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var verifyError = await EnsureVerifiedUserAsync(userId);
        if (verifyError != null) return verifyError;

        // Only errand and pickup orders can be published. They start as Pending, and PayStatus
        // keeps its default here.
        if (request.OrderType != OrderType.Errand && request.OrderType != OrderType.Pickup)
        {
            return BadRequest(new { message = "发单类型仅支持 1-代送 2-代取" });
        }

        // Request fields are copied as sent; the contact phone is stored in Phone and sent back as
        // ContactPhone by GetOrder.
        var order = new Order
        {
            OrderNo = OrderService.GenerateOrderNo(),
            OwnerId = userId,
            OrderType = request.OrderType,
            PublishSource = request.PublishSource ?? "user",
            ItemName = request.ItemName,
            ItemType = request.ItemType,
            BuyLocation = request.BuyLocation,
            DeliveryLocation = request.DeliveryLocation,
            DeliveryLat = request.DeliveryLat,
            DeliveryLng = request.DeliveryLng,
            PickupPlatform = request.PickupPlatform,
            PickupCode = request.PickupCode,
            PickupLocation = request.PickupLocation,
            Phone = request.ContactPhone,
            ReceiveCode = request.ReceiveCode,
            Commission = request.Commission,
            EstimatedTime = request.EstimatedTime,
            Payer = request.Payer,
            Status = OrderStatus.Pending,
            CreatedAt = DateTime.UtcNow
        };

        db.Orders.Add(order);
        await db.SaveChangesAsync();

        logger.LogInformation("Order published: {OrderNo}", order.OrderNo);

        return Ok(new
        {
            message = "订单发布成功",
            orderId = order.Id,
            orderNo = order.OrderNo,
            status = order.Status
        });
    }

    [AllowAnonymous]
    [HttpGet("config")]
    public async Task<IActionResult> GetConfig()
    {
        var config = await OrderService.GetConfigAsync(db);
        return Ok(new
        {
            config.Id,
            config.Errand,
            config.PickupKnown,
            config.PickupUnknown,
            config.TipEnabled,
            config.UpdatedAt
        });
    }

    // 获取订单详情
    [HttpGet("{id}")]
    public async Task<IActionResult> GetOrder(int id, [FromQuery] int? userId = null)
    {
        var (authenticatedUserId, authError) = await GetCurrentUserIdAsync();
        if (authError != null) return authError;

        // A null result, whether the order is missing or not returned for this actor, gives 404.
        var order = await OrderPermissions.GetOrderForActorAsync(db, id, authenticatedUserId, true);
        if (order == null)
        {
            return NotFound(new { message = "订单不存在" });
        }

        var isParticipant = order.OwnerId == authenticatedUserId || order.RunnerId == authenticatedUserId;
        // Non-participants must be online customer-service staff; an offline staff member gets
        // 403.
        if (!isParticipant && !await db.CustomerServiceStaffs.AnyAsync(x => x.UserId == authenticatedUserId && x.IsOnline))
        {
            return StatusCode(403, new { message = "无权查看该订单" });
        }

        if (!isParticipant)
        {
            // Staff see a redacted view with the same field names as the full response, so clients
            // parse both shapes the same way. Runner, item, location, code, contact, amount and
            // exception fields come back null, while commission, status and tip data stay visible.
            return Ok(new
            {
                order.Id,
                order.OrderNo,
                OwnerId = order.OwnerId,
                RunnerId = (int?)null,
                OrderType = order.OrderType,
                PublishSource = order.PublishSource,
                ItemName = (string?)null,
                ItemType = (string?)null,
                BuyLocation = (string?)null,
                DeliveryLocation = (string?)null,
                DeliveryLat = (double?)null,
                DeliveryLng = (double?)null,
                PickupPlatform = (string?)null,
                PickupCode = (string?)null,
                PickupLocation = (string?)null,
                ContactPhone = (string?)null,
                ReceiveCode = (string?)null,
                Commission = order.Commission,
                CreatedAt = order.CreatedAt,
                AcceptedAt = (DateTime?)null,
                PickupConfirmedAt = (DateTime?)null,
                DeliveredAt = (DateTime?)null,
                ConfirmedAt = (DateTime?)null,
                PickupTimeoutAt = (DateTime?)null,
                ConfirmTimeoutAt = (DateTime?)null,
                AutoRefundAt = (DateTime?)null,
                IsException = (bool?)null,
                ExceptionReason = (string?)null,
                ExceptionAt = (DateTime?)null,
                ExceptionReportedBy = (int?)null,
                GoodsAmount = (decimal?)null,
                SubsidyAmount = (decimal?)null,
                TotalAmount = (decimal?)null,
                UpdatedAt = (DateTime?)null,
                CompletedAt = (DateTime?)null,
                CancelledAt = (DateTime?)null,
                AppealDeadline = (DateTime?)null,
                HasComplaint = (bool?)null,
                ComplaintId = (int?)null,
                ComplaintStatus = (string?)null,
                AutoRefundReason = (string?)null,
                CompletionRemark = (string?)null,
                Rating = (int?)null,
                RatingContent = (string?)null,
                RatedAt = (DateTime?)null,
                order.EstimatedTime,
                order.Payer,
                order.Status,
                order.PayStatus,
                order.TipAmount,
                order.TipAt
            });
        }

        return Ok(new
        {
            order.Id,
            order.OrderNo,
            order.OwnerId,
            order.RunnerId,
            order.OrderType,
            order.PublishSource,
            order.ItemName,
            order.ItemType,
            order.BuyLocation,
            order.DeliveryLocation,
            order.DeliveryLat,
            order.DeliveryLng,
            order.PickupPlatform,
            order.PickupCode,
            order.PickupLocation,
            ContactPhone = order.Phone,
            order.ReceiveCode,
            // 费用信息
            order.Commission,
            order.GoodsAmount,
            order.SubsidyAmount,
            order.TotalAmount,
            // 时间戳
            order.CreatedAt,
            order.UpdatedAt,
            order.AcceptedAt,
            order.PickupConfirmedAt,
            order.DeliveredAt,
            order.ConfirmedAt,
            order.CompletedAt,
            order.CancelledAt,
            order.PickupTimeoutAt,
            order.ConfirmTimeoutAt,
            order.AutoRefundAt,
            order.AppealDeadline,
            // 异常信息
            order.IsException,
            order.ExceptionReason,
            order.ExceptionAt,
            order.ExceptionReportedBy,
            // 投诉
            order.HasComplaint,
            order.ComplaintId,
            order.ComplaintStatus,
            order.AutoRefundReason,
            // 评价
            order.Rating,
            order.RatingContent,
            order.RatedAt,
            order.CompletionRemark,
            // 其他
            order.EstimatedTime,
            order.Payer,
            order.Status,
            order.PayStatus,
            order.TipAmount,
            order.TipAt
        });
    }

    // 订单状态流转 - 接单
    [HttpPost("{id}/accept")]
    public async Task<IActionResult> AcceptOrder(int id, [FromBody] AcceptOrderRequest request)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var verifyError = await EnsureVerifiedUserAsync(userId);
        if (verifyError != null) return verifyError;

        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == id);
        if (order == null) return NotFound(new { message = "订单不存在" });
        // An owner cannot accept their own order, whatever the state machine would say.
        if (order.OwnerId == userId)
        {
            return BadRequest(new { message = "不能接自己发布的订单" });
        }
        
        // 使用状态机验证流转
        var transition = StateMachine.TryTransition(order, OrderAction.Accept, userId, order.RunnerId == userId);
        // The first transition check runs on the loaded order, before the certification lookup and
        // any payment side effects.
        if (!transition.Success) 
            return BadRequest(new { message = transition.ErrorMessage, code = transition.ErrorCode });

        var user = await db.Users.AsNoTracking().FirstOrDefaultAsync(x => x.Id == userId);
        // Test-phone users skip the certification requirement; everyone else needs an approved
        // certification row.
        if (!VirtualPhoneHelper.IsTest(user?.Phone))
        {
            var certification = await db.RunnerCertifications.FirstOrDefaultAsync(x => x.UserId == userId && x.Status == RunnerCertificationStatus.Approved);
            if (certification?.Status != RunnerCertificationStatus.Approved)
            {
                return BadRequest(new { message = "接单前需先完成跑腿认证", code = "RUNNER_CERT_REQUIRED" });
            }
        }

        // The service may return a different order to accept. When it does, the transition is
        // checked again against that order.
        var advancedOrder = await OrderService.TryAdvancePayOrderBeforeAcceptAsync(db, OrderNotificationService.Instance, order);
        if (advancedOrder != null)
        {
            var advanceTransition = StateMachine.TryTransition(advancedOrder, OrderAction.Accept, userId, advancedOrder.RunnerId == userId);
            if (!advanceTransition.Success)
                return BadRequest(new { message = advanceTransition.ErrorMessage, code = advanceTransition.ErrorCode });
        }

        var acceptOrder = advancedOrder ?? order;
        if (acceptOrder.Status != OrderStatus.Pending) return BadRequest(new { message = "订单不是待接单" });
        // Accepting needs Pending and either Paid, or a pickup order that the runner pays and that
        // has no payment yet (PayStatus None).
        if (acceptOrder.PayStatus != OrderPayStatus.Paid &&
            !(acceptOrder.OrderType == OrderType.Pickup &&
              acceptOrder.Payer == OrderPayer.Runner &&
              acceptOrder.PayStatus == OrderPayStatus.None))
        {
            return BadRequest(new { message = "订单尚未支付完成，暂时不能接单" });
        }

        // Checked once more on the order actually being accepted, after the payment conditions
        // above.
        transition = StateMachine.TryTransition(acceptOrder, OrderAction.Accept, userId, acceptOrder.RunnerId == userId);
        if (!transition.Success)
            return BadRequest(new { message = transition.ErrorMessage, code = transition.ErrorCode });

        acceptOrder.Status = OrderStatus.Accepted;
        // Given the check above, the stored value ends as Paid, including for a runner-paid pickup
        // that still had None.
        acceptOrder.PayStatus = acceptOrder.PayStatus == OrderPayStatus.PayPending ? OrderPayStatus.PayPending : OrderPayStatus.Paid;
        acceptOrder.OrderStatusChangedAt = DateTime.UtcNow;
        acceptOrder.RunnerId = userId;
        acceptOrder.AcceptedAt = DateTime.UtcNow;
        acceptOrder.UpdatedAt = DateTime.UtcNow;
        // Called before the save, so anything it sets on the tracked order commits with the status
        // change; its AtUtc is returned as pickupTimeoutAt.
        var timeoutRef = BusinessTimeService.Schedule(acceptOrder, OrderTimeoutService.PickupTimeout, BusinessTimeService.PickupPrompt);
        await db.SaveChangesAsync();
        await RealtimeBroadcaster.BroadcastOrderChangedAsync(db, "updated", id);

        // 发送通知
        await OrderNotificationService.Instance.NotifyOrderAccepted(id, acceptOrder.OwnerId, acceptOrder.OrderNo);
        // Releases the payment worker's semaphore, so its next query pass starts now rather than
        // after its 30-second wait.
        PaymentQueryWorker.Wake();

        logger.LogInformation("Order accepted: {OrderNo} by Runner {RunnerId}", acceptOrder.OrderNo, userId);

        return Ok(new
        {
            message = "接单成功",
            status = acceptOrder.Status,
            advancedPayOrder = advancedOrder != null,
            pickupTimeoutAt = timeoutRef.AtUtc
        });
    }

    // 订单状态流转 - 取货
    [HttpPost("{id}/pickup")]
    public async Task<IActionResult> PickupOrder(int id)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var verifyError = await EnsureVerifiedUserAsync(userId);
        if (verifyError != null) return verifyError;

        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == id);
        if (order == null) return NotFound(new { message = "订单不存在" });

        // 验证状态流转
        var transition = StateMachine.TryTransition(order, OrderAction.Pickup, userId, order.RunnerId == userId);
        if (!transition.Success) 
            return BadRequest(new { message = transition.ErrorMessage, code = transition.ErrorCode });

        order.Status = OrderStatus.PickupConfirmed;
        order.OrderStatusChangedAt = DateTime.UtcNow;
        order.PickupConfirmedAt = DateTime.UtcNow;
        order.UpdatedAt = DateTime.UtcNow;
        // The confirm timeout is scheduled from the moment of pickup.
        var timeoutRef = BusinessTimeService.Schedule(order, OrderTimeoutService.ConfirmTimeout, BusinessTimeService.ConfirmPrompt);
        await db.SaveChangesAsync();
        await RealtimeBroadcaster.BroadcastOrderChangedAsync(db, "updated", id);

        // 发送通知
        await OrderNotificationService.Instance.NotifyPickupConfirmed(id, order.OwnerId, order.OrderNo);

        logger.LogInformation("Order pickup confirmed: {OrderNo}", order.OrderNo);

        return Ok(new
        {
            message = "取货确认成功",
            status = order.Status,
            confirmTimeoutAt = timeoutRef.AtUtc
        });
    }

    // 订单状态流转 - 送达（对应公开文档中的“送达确认”阶段）
    [HttpPost("{id}/send")]
    public async Task<IActionResult> SendOrder(int id)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var verifyError = await EnsureVerifiedUserAsync(userId);
        if (verifyError != null) return verifyError;

        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == id);
        if (order == null) return NotFound(new { message = "订单不存在" });

        // 验证状态流转 - 支持 PickupConfirmed 和 InProgress 状态跳转到 Delivered
        var transition = StateMachine.TryTransition(order, OrderAction.Send, userId, order.RunnerId == userId);
        if (!transition.Success) 
            return BadRequest(new { message = transition.ErrorMessage, code = transition.ErrorCode });

        order.Status = OrderStatus.Delivered;
        order.OrderStatusChangedAt = DateTime.UtcNow;
        order.DeliveredAt = DateTime.UtcNow;
        order.UpdatedAt = DateTime.UtcNow;
        // The confirm timeout is scheduled again from delivery, and the same instant is also
        // returned as autoCompleteAt.
        var timeoutRef = BusinessTimeService.Schedule(order, OrderTimeoutService.ConfirmTimeout, BusinessTimeService.ConfirmPrompt);
        await db.SaveChangesAsync();
        await RealtimeBroadcaster.BroadcastOrderChangedAsync(db, "updated", id);

        // 发送通知
        await OrderNotificationService.Instance.NotifyDelivered(id, order.OwnerId, order.OrderNo);

        logger.LogInformation("Order delivered (send): {OrderNo}", order.OrderNo);

        return Ok(new
        {
            message = "送达确认成功",
            status = order.Status,
            confirmTimeoutAt = timeoutRef.AtUtc,
            // 兼容旧前端字段，实际仍对应文档中的 delivered 阶段
            autoCompleteAt = timeoutRef.AtUtc
        });
    }

    // 订单状态流转 - 确认（用户确认送达）
    [HttpPost("{id}/confirm")]
    public async Task<IActionResult> ConfirmOrder(int id)
    {
        var (userId, error) = await GetCurrentUserIdAsync();
        if (error != null) return error;

        var verifyError = await EnsureVerifiedUserAsync(userId);
        if (verifyError != null) return verifyError;

        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == id);
        if (order == null) return NotFound(new { message = "订单不存在" });

        // 验证状态流转
        var transition = StateMachine.TryTransition(order, OrderAction.Confirm, userId, order.OwnerId == userId);
        if (!transition.Success) 
            return BadRequest(new { message = transition.ErrorMessage, code = transition.ErrorCode });

        order.Status = OrderStatus.Completed;
        order.OrderStatusChangedAt = DateTime.UtcNow;
        order.ConfirmedAt = DateTime.UtcNow;
        order.CompletedAt = DateTime.UtcNow;
        order.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync();
        await RealtimeBroadcaster.BroadcastOrderChangedAsync(db, "updated", id);

        // 发放跑腿员收益
        await WalletFeeHelper.ReleaseRunnerSettlementAsync(db, id);

        // 发送通知
        if (order.RunnerId.HasValue)
        {
            // The runner is notified only when one is assigned.
            await OrderNotificationService.Instance.NotifyOrderCompleted(id, order.RunnerId.Value, order.OrderNo);
        }

        logger.LogInformation("Order confirmed: {OrderNo}", order.OrderNo);

        return Ok(new { message = "确认成功", status = order.Status });
    }

    // 订单状态流转 - 完成（系统自动完成）
    [HttpPost("{id}/complete")]
    public async Task<IActionResult> CompleteOrder(int id, [FromBody] CompleteOrderRequest? request = null)
    {

        var (userId, error) = await GetCurrentUserIdAsync();

        if (error != null) return error;



        var verifyError = await EnsureVerifiedUserAsync(userId);

        if (verifyError != null) return verifyError;



        var order = await db.Orders.FirstOrDefaultAsync(x => x.Id == id);

        if (order == null) return NotFound(new { message = "订单不存在" });



        // 验证状态流转

        var transition = StateMachine.TryTransition(order, OrderAction.Complete, userId, order.OwnerId == userId || order.RunnerId == userId);

        if (!transition.Success) 

            return BadRequest(new { message = transition.ErrorMessage, code = transition.ErrorCode });



        // 额外条件：订单必须处于可完成状态，且用户已发起确认

        if (order.Status != OrderStatus.Delivered && order.Status != OrderStatus.InProgress)

        {

            // Beyond the state machine, only Delivered or InProgress orders can complete here; any
            // other status is refused.
            return BadRequest(new { message = "订单状态异常，无法完成" });

        }



        order.Status = OrderStatus.Completed;

        order.OrderStatusChangedAt = DateTime.UtcNow;

        order.CompletedAt = DateTime.UtcNow;

        order.UpdatedAt = DateTime.UtcNow;

        // A missing body or remark sets CompletionRemark to null.
        order.CompletionRemark = request?.CompletionRemark;

        // The runner score is updated by 2.0 with the completion reason before the save.
        await OrderService.UpdateRunnerScore(db, order, 2.0m, "任务完成");

        await db.SaveChangesAsync();

        await RealtimeBroadcaster.BroadcastOrderChangedAsync(db, "updated", id);



        // 发放跑腿员收益

        await WalletFeeHelper.ReleaseRunnerSettlementAsync(db, id);



        // 发送通知

        await OrderNotificationService.Instance.NotifyOrderCompleted(id, order.RunnerId ?? userId, order.OrderNo);



        logger.LogInformation("Order completed: {OrderNo}", order.OrderNo);



        return Ok(new { message = "订单已完成", status = order.Status });

    }
}
