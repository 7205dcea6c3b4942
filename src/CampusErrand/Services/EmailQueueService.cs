namespace CampusErrand.Services;

using System.Threading.Channels;

public record EmailMessage(string To, string Subject, string Body);

/// <summary>
/// E-mails waiting to be sent; EmailService drains the queue.
/// </summary>
public class EmailQueueService
{
    private readonly Channel<EmailMessage> _queue = Channel.CreateUnbounded<EmailMessage>();

    public void Enqueue(EmailMessage message) => _queue.Writer.TryWrite(message);

    public IAsyncEnumerable<EmailMessage> ReadAllAsync(CancellationToken cancellationToken) =>
        _queue.Reader.ReadAllAsync(cancellationToken);
}
