namespace CampusErrand.Service.Delivery;

// Registered at start-up; no line calls a member of these handlers.

public class OrderCreatedToOutboxHandler
{
}

public class OrderRefundRequestedToOutboxHandler
{
}

public class OrderCancelRequestedToOutboxHandler
{
}

public class ShopRewardToOutboxHandler
{
}

public class ShopNewOrderPaidToOutboxHandler
{
}

public class RunnerAutoMatchToOutboxHandler
{
}
