// Stand-in for e-mail delivery (no mail server here): records each e-mail it is asked to send.
namespace CampusErrand.Services;

using System.Collections.Concurrent;

public class EmailProvider(ILogger<EmailProvider> logger) : IEmailProvider
{
    public static ConcurrentQueue<EmailMessage> Sent { get; } = new();

    public Task SendAsync(string to, string subject, string body)
    {
        Sent.Enqueue(new EmailMessage(to, subject, body));
        logger.LogInformation("[EmailProvider] recorded e-mail to {To}: {Subject}", to, subject);
        return Task.CompletedTask;
    }
}
