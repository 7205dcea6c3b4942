/*
 * Drives the order-step endpoints (send, accept, confirm, complete) through HTTP clients holding
 * different parties' tokens, then reads the database to see what each call left behind. The first
 * test collects refusals for a wrong status, a wrong party, an unverified user, an uncertified
 * user and an owner-paid pending order. It then checks that none of those refusals moved an
 * order's status. The second test completes a delivered order, forces it back to Delivered and has
 * the owner confirm it. It then expects exactly one frozen earning row for the runner.
 */
using static System.Net.HttpStatusCode;
using CampusErrand.Models;

namespace CampusErrand.Tests;

/// <summary>The rules the order steps rest on: the state machine's refusals, who may take a step, and the settlement paid once.</summary>
[Collection("app")]
public class OrderStateMachineTests(AppFixture app)
{
    /// <summary>
    /// A 400 or 403 alone would not show that a refused step left its order untouched, so the test
    /// ends by reading every order's status back.
    /// </summary>
    [Fact]
    public async Task Steps_are_refused_from_other_statuses_to_the_wrong_person_and_unpaid_orders_to_runners()
    {
        var owner = await app.PartyAsync();
        var runner = await app.PartyAsync(runner: true);
        var (ownerClient, runnerClient) = (app.Client(owner.Token), app.Client(runner.Token));
        var uncertified = app.Client((await app.PartyAsync()).Token);
        var unverified = app.Client((await app.PartyAsync(verified: false, runner: true)).Token);
        // Every accept attempt below targets this one order and differs only in who calls, so each
        // refusal comes from the caller rather than from the order.
        var pending = app.AddOrder(owner.UserId, OrderStatus.Pending, type: OrderType.Pickup);
        var accepted = app.AddOrder(owner.UserId, OrderStatus.Accepted, runner.UserId);
        var delivered = app.AddOrder(owner.UserId, OrderStatus.Delivered, runner.UserId);
        // Only this order has the owner as payer; the runner's accept on it below is the
        // unpaid-order case named in the test.
        var unpaid = app.AddOrder(owner.UserId, OrderStatus.Pending, set: o => o.Payer = OrderPayer.Owner);

        // The order's own runner tries send on an Accepted order, so only the status rule is left
        // to refuse it, giving INVALID_STATUS.
        Assert.Equal("INVALID_STATUS", (await runnerClient.Post($"/api/Order/{accepted}/send").Json(BadRequest)).Str("code"));
        await ownerClient.Post($"/api/Order/{pending}/accept").Json(BadRequest);
        await unverified.Post($"/api/Order/{pending}/accept").Json(Forbidden);
        Assert.Equal("RUNNER_CERT_REQUIRED", (await uncertified.Post($"/api/Order/{pending}/accept").Json(BadRequest)).Str("code"));
        await runnerClient.Post($"/api/Order/{unpaid}/accept").Json(BadRequest);
        Assert.Equal("FORBIDDEN_ACTOR", (await runnerClient.Post($"/api/Order/{delivered}/confirm").Json(BadRequest)).Str("code"));

        List<int> ids = [pending, accepted, delivered, unpaid];
        // Sorting by Id lines the array up with the expected statuses only if ids rise in the
        // order the four orders were added.
        var statuses = app.Db(db => db.Orders.Where(o => ids.Contains(o.Id)).OrderBy(o => o.Id).Select(o => o.Status).ToArray());
        Assert.Equal([OrderStatus.Pending, OrderStatus.Accepted, OrderStatus.Delivered, OrderStatus.Pending], statuses);
    }

    [Fact]
    public async Task Completion_releases_the_runners_settlement_once()
    {
        var owner = await app.PartyAsync();
        var runner = await app.PartyAsync(runner: true);
        // A commission of 10 is the figure the earning row must carry later.
        var id = app.AddOrder(owner.UserId, OrderStatus.Delivered, runner.UserId, set: o => o.Commission = 10);

        var stranger = app.Client((await app.PartyAsync()).Token);
        // A party with no role on the order is refused while it is still Delivered, before the
        // runner's complete call.
        Assert.Equal("FORBIDDEN_ACTOR", (await stranger.Post($"/api/Order/{id}/complete").Json(BadRequest)).Str("code"));
        await app.Client(runner.Token).Post($"/api/Order/{id}/complete", new { completionRemark = "放门口" }).Json();
        // The order is delivered again (as a replayed step would find it) and the owner confirms: no second settlement.
        app.Db(db => { db.Orders.Find(id)!.Status = OrderStatus.Delivered; return db.SaveChanges(); });
        // This confirm runs on an order that was already completed; the Assert.Single below
        // requires that it adds no second earning for the order.
        await app.Client(owner.Token).Post($"/api/Order/{id}/confirm").Json();

        var earning = Assert.Single(app.Db(db => db.Earnings.Where(e => e.OrderId == id).ToList()));
        Assert.Equal((runner.UserId, 10m, EarningStatus.Frozen), (earning.UserId, earning.Commission, earning.Status));
        // The net amount is only bounded by the 10 commission, not pinned to it, and the freeze
        // must end at a future time.
        Assert.True(earning.FrozenUntil > DateTime.UtcNow && earning.NetEarning <= 10m);
        // The remark sent with the runner's complete call ends up stored on the order.
        Assert.Equal("放门口", app.Db(db => db.Orders.Find(id)!.CompletionRemark));
    }
}
