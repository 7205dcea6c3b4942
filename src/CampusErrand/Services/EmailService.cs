namespace CampusErrand.Services;

/// <summary>
/// Sends the queued e-mails of EmailQueueService, one by one, through the e-mail provider.
/// </summary>
public class EmailService(EmailQueueService queue, IServiceScopeFactory scopeFactory, ILogger<EmailService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await foreach (var message in queue.ReadAllAsync(stoppingToken))
            {
                try
                {
                    // A scope per message lets a scoped provider be resolved from this singleton
                    // service.
                    using var scope = scopeFactory.CreateScope();
                    var provider = scope.ServiceProvider.GetRequiredService<IEmailProvider>();
                    await provider.SendAsync(message.To, message.Subject, message.Body);
                }
                catch (Exception ex)
                {
                    // A failed message is logged and dropped rather than requeued, and the loop
                    // moves on to the next one.
                    logger.LogError(ex, "邮件发送失败: {To}", message.To);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
