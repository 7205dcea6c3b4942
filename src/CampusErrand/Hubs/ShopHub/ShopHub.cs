/*
 * SignalR hub without methods of its own; connected clients can call nothing.
 */
namespace CampusErrand.Hubs.ShopHub;

using Microsoft.AspNetCore.SignalR;

public class ShopHub : Hub
{
}
