/*
 * SignalR hub that declares no methods, so clients have nothing to invoke on it.
 */
namespace CampusErrand.Hubs.OrderHub;

using Microsoft.AspNetCore.SignalR;

public class OrderHub : Hub
{
}
