namespace CampusErrand.Services;

// Services that the start-up registers and that no line calls yet: each holds only what its
// registration needs.

public class DeepSeekService
{
    private readonly HttpClient _httpClient;

    public DeepSeekService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }
}

public class WalletService;

public class CustomerService;

public class ImportService;

public class RedisService;

public class OrderRedisStore;

public class NonceService;

public class CircuitBreakerService;

public class WithdrawalIdempotencyService;

public class ReplayProtectionService;

public class OrderPricingService;

public class AlipayService;

public class WeChatPayService;

public class VirtualPaymentService;

public class AdminAuthService;

public class CaptchaService;

public interface IDeviceTokenStore;

public class RedisDeviceTokenStore : IDeviceTokenStore;

public interface IStorageBackend;

public class LocalStorageBackend : IStorageBackend;

public interface INotificationService;

public class NotificationService : INotificationService;

public interface IOutboxPublisher;

public class OutboxPublisher : IOutboxPublisher;

public interface INotificationRuleEngine;

public class NotificationRuleEngine : INotificationRuleEngine;

public interface IMultiChannelNotificationSender;

public class MultiChannelNotificationSender : IMultiChannelNotificationSender;

public interface ISmsProvider;

public interface IPushNotificationService;
