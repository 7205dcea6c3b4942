namespace CampusErrand.Services;

/// <summary>
/// E-mail delivery.
/// </summary>
public interface IEmailProvider
{
    Task SendAsync(string to, string subject, string body);
}
