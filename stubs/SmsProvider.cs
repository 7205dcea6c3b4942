// Stand-in for SMS delivery (no SMS gateway here); nothing sends an SMS yet.
namespace CampusErrand.Services;

public class SmsProvider : ISmsProvider;
