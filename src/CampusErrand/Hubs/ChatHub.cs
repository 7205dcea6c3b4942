namespace CampusErrand.Hubs;

using Microsoft.AspNetCore.SignalR;

/// <summary>
/// Chat: relays a message to every connected client.
/// </summary>
public class ChatHub : Hub
{
    public async Task SendMessage(string user, string message)
    {
        await Clients.All.SendAsync("ReceiveMessage", user, message);
    }
}
