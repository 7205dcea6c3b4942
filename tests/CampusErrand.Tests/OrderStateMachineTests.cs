using System.Net;
using static System.Net.HttpStatusCode;
using CampusErrand.Models;

namespace CampusErrand.Tests;

/// <summary>The rules the order steps rest on: the state machine's transitions and refusals, and the settlement paid once.</summary>
[Collection("app")]
public class OrderStateMachineTests(AppFixture app)
{
    [Fact]
    public async Task Each_step_leaves_only_from_its_own_statuses()
    {
        var owner = await app.PartyAsync();
        var runner = await app.PartyAsync(runner: true);
        OrderStatus[] all = [OrderStatus.Pending, OrderStatus.Accepted, OrderStatus.PickupConfirmed, OrderStatus.InProgress, OrderStatus.Delivered, OrderStatus.Completed, OrderStatus.Cancelled];
        (string Step, bool ByOwner, OrderStatus[] From, string To)[] steps =
        [
            ("accept", false, [OrderStatus.Pending], "Accepted"),
            ("pickup", false, [OrderStatus.Accepted], "PickupConfirmed"),
            ("send", false, [OrderStatus.PickupConfirmed, OrderStatus.InProgress], "Delivered"),
            ("confirm", true, [OrderStatus.Delivered], "Completed"),
            ("complete", false, [OrderStatus.Delivered, OrderStatus.InProgress], "Completed")
        ];

        foreach (var (step, byOwner, from, to) in steps)
        {
            var client = app.Client(byOwner ? owner.Token : runner.Token);
            foreach (var status in all)
            {
                var id = app.Order(owner.Id, step == "accept" ? null : runner.Id, status);
                var allowed = from.Contains(status);
                var answer = await client.Call("POST", $"/api/Order/{id}/{step}", new { }, allowed ? OK : BadRequest);
                Assert.Equal($"{step} {status}: {(allowed ? to : "INVALID_STATUS")}", $"{step} {status}: {answer.S(allowed ? "status" : "code")}");
                Assert.Equal(allowed ? Enum.Parse<OrderStatus>(to) : status, app.Db(db => db.Orders.Find(id)!.Status));
            }
        }
    }

    [Fact]
    public async Task Steps_are_refused_to_the_wrong_person_and_unpaid_orders_to_runners()
    {
        var owner = await app.PartyAsync();
        var runner = await app.PartyAsync(runner: true);
        var (ownerClient, runnerClient) = (app.Client(owner.Token), app.Client(runner.Token));
        var uncertified = app.Client((await app.PartyAsync()).Token);
        var unverified = app.Client((await app.PartyAsync(verified: false, runner: true)).Token);
        var pending = app.Order(owner.Id, null, OrderStatus.Pending);
        var accepted = app.Order(owner.Id, runner.Id, OrderStatus.Accepted);
        var pickedUp = app.Order(owner.Id, runner.Id, OrderStatus.PickupConfirmed);
        var delivered = app.Order(owner.Id, runner.Id, OrderStatus.Delivered);
        var unpaid = app.Order(owner.Id, null, OrderStatus.Pending, OrderType.Errand, set: o => o.Payer = OrderPayer.Owner);

        await ownerClient.Call("POST", $"/api/Order/{pending}/accept", new { }, BadRequest);
        await unverified.Call("POST", $"/api/Order/{pending}/accept", new { }, Forbidden);
        Assert.Equal("RUNNER_CERT_REQUIRED", (await uncertified.Call("POST", $"/api/Order/{pending}/accept", new { }, BadRequest)).S("code"));
        await runnerClient.Call("POST", $"/api/Order/{unpaid}/accept", new { }, BadRequest);
        foreach (var (client, step, id) in new[] { (ownerClient, "pickup", accepted), (uncertified, "pickup", accepted), (ownerClient, "send", pickedUp), (runnerClient, "confirm", delivered), (uncertified, "confirm", delivered) })
            Assert.Equal("FORBIDDEN_ACTOR", (await client.Call("POST", $"/api/Order/{id}/{step}", null, BadRequest)).S("code"));

        List<int> ids = [pending, accepted, pickedUp, delivered, unpaid];
        var statuses = app.Db(db => db.Orders.Where(o => ids.Contains(o.Id)).OrderBy(o => o.Id).Select(o => o.Status).ToArray());
        Assert.Equal([OrderStatus.Pending, OrderStatus.Accepted, OrderStatus.PickupConfirmed, OrderStatus.Delivered, OrderStatus.Pending], statuses);
    }

    [Fact]
    public async Task Completion_releases_the_runners_settlement_once()
    {
        var owner = await app.PartyAsync();
        var runner = await app.PartyAsync(runner: true);
        var id = app.Order(owner.Id, runner.Id, OrderStatus.Delivered, commission: 10);

        await app.Client(runner.Token).Call("POST", $"/api/Order/{id}/complete", new { completionRemark = "放门口" });
        // The order is delivered again (as a replayed step would find it) and the owner confirms: no second settlement.
        app.Db(db => { db.Orders.Find(id)!.Status = OrderStatus.Delivered; return db.SaveChanges(); });
        await app.Client(owner.Token).Call("POST", $"/api/Order/{id}/confirm");

        var earning = Assert.Single(app.Db(db => db.Earnings.Where(e => e.OrderId == id).ToList()));
        Assert.Equal((runner.Id, 10m, EarningStatus.Frozen), (earning.UserId, earning.Commission, earning.Status));
        Assert.True(earning.FrozenUntil > DateTime.UtcNow && earning.NetEarning <= 10m);
        Assert.Equal("放门口", app.Db(db => db.Orders.Find(id)!.CompletionRemark));
    }
}
