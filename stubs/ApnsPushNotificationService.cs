// Stand-in for the push notification service (APNs): no push server can be reached here. No line asks
// it to send anything, so it holds only what its registration needs and has nothing to record.
namespace CampusErrand.Services;

public class ApnsPushNotificationService : IPushNotificationService
{
}
