namespace CampusErrand.Models;

/// <summary>
/// The order steps StateMachine checks.
/// </summary>
public enum OrderAction
{
    Accept,
    Pickup,
    Send,
    Confirm,
    Complete
}
