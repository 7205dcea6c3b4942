/*
 * SignalR hub with no methods; a client can connect but invoke nothing.
 */
namespace CampusErrand.Hubs.RunnerHub;

using Microsoft.AspNetCore.SignalR;

public class RunnerHub : Hub
{
}
