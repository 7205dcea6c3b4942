namespace CampusErrand.Service.Delivery;

public static class RewardClaimAppService
{
    /// <summary>
    /// A 400 response whose body repeats the code alongside the message.
    /// </summary>
    public static IResult Fail(string message) => Results.BadRequest(new { code = 400, message });
}
