/*
 * Exercises the order-pricing, commission, earnings and order-state rules through the HTTP API of
 * the shared app fixture. Each test makes its own users and orders through fixture helpers, or
 * seeds earning rows directly with Earn, then checks JSON fields and status codes. The commission
 * test changes global fee bands and puts back an empty rule list in finally, so the other tests in
 * the "app" collection run with no fee band.
 */
using CampusErrand.Models;
using static System.Net.HttpStatusCode;

namespace CampusErrand.Tests;

/// <summary>The rules the order and earnings jobs rest on, seen through HTTP.</summary>
[Collection("app")]
public class RuleTests(AppFixture app)
{
    [Fact]
    public async Task Food_order_adds_each_shops_packing_fee_by_its_type()
    {
        var admin = await app.AdminAsync();
        async Task<int> Shop(string type, decimal fee) =>
            (await admin.Post("/api/admin/shops", new { name = "店", photo = "/s.png", location = "L", packingFeeType = type, packingFeeAmount = fee }).Json(Created)).Id();
        // The None shop is given a fee of 9, and the expected totals show that fee is never
        // charged.
        var (none, once, each) = (await Shop("None", 9), await Shop("PerOrder", 2), await Shop("PerItem", 0.5m));
        object Item(int shopId, int quantity, decimal unitPrice) => new { shopId, dishId = 1, quantity, unitPrice };
        // dishes 20 + 12 + 6 + 3 = 41; packing 0 + 2 + 0.5 × (1 + 3) = 4
        var items = new[] { Item(none, 2, 10), Item(once, 3, 4), Item(each, 1, 6), Item(each, 3, 1) };
        var owner = await app.UserAsync();
        var order = await app.Client(owner.Token).Get($"/api/orders/{await app.OrderAsync(owner.Token, 3, "Food", foodItems: items)}");
        // goodsAmount is the 41 of dishes plus the 4 of packing; totalAmount is 3 higher, the same
        // as the 3 passed to OrderAsync.
        Assert.Equal((45m, 48m), (order.Dec("goodsAmount"), order.Dec("totalAmount")));
        Assert.Equal(4, order.GetProperty("foodItems").GetArrayLength());
    }

    [Fact]
    public async Task Platform_fee_by_first_band_in_min_amount_order()
    {
        var admin = await app.AdminAsync();
        // The bands are listed higher minimum first, so a fixed fee for 10 shows the server sorts
        // by minimum amount instead of keeping this order.
        await admin.Put("/api/admin/commission-rules", new[] { Steps.Rule(10, null, "Percentage", 0.2m), Steps.Rule(2, 10, "Fixed", 1) }).Json();
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        try
        {
            // below every band: no fee; 10 lies in both bands: the lower one's fixed fee; 25: 20 %
            foreach (var (commission, fee) in new[] { (1.5m, 0m), (10m, 1m), (25m, 5m) })
            {
                var id = await app.ConfirmedAsync(owner.Token, runner.Token, commission);
                var earning = (await app.Client(runner.Token).Get("/api/earnings/records")).ById(id, "orderId")!.Value;
                // Net earning is commission minus fee; for 25 that is a fee of 5 and a net of 20.
                Assert.Equal((fee, commission - fee), (earning.Dec("platformFee"), earning.Dec("netEarning")));
            }
        }
        finally
        {
            // Resets the rules even when an assertion fails, so later orders in the collection
            // carry no fee.
            await admin.Put("/api/admin/commission-rules", Array.Empty<object>()).Json();
        }
    }

    [Fact]
    public async Task Frozen_earnings_past_due_become_available_on_overview()
    {
        var user = await app.UserAsync();
        var order = await app.OrderAsync(user.Token);
        // Frozen until a minute ago, so it is already past due; the next one stays frozen until
        // tomorrow.
        app.Earn(user.UserId, order, 3, EarningStatus.Frozen, DateTime.UtcNow.AddMinutes(-1));
        app.Earn(user.UserId, order, 4, EarningStatus.Frozen, DateTime.UtcNow.AddDays(1));
        var c = app.Client(user.Token);
        var overview = await c.Get("/api/earnings");
        // Reading the overview is enough to move the past-due 3 into available, while the 4 stays
        // frozen.
        Assert.Equal((3m, 4m), (overview.Dec("availableAmount"), overview.Dec("frozenAmount")));
        var due = (await c.Get("/api/earnings/records")).EnumerateArray().Single(e => e.Dec("netEarning") == 3);
        Assert.Equal("Available", due.Str("status"));
        Assert.NotNull(due.Str("availableAt"));
    }

    [Fact]
    public async Task Withdraw_takes_available_earnings_oldest_first_and_splits_the_last()
    {
        var user = await app.UserAsync();
        var order = await app.OrderAsync(user.Token);
        app.Earn(user.UserId, order, 3, EarningStatus.Available, ageMinutes: 120);
        app.Earn(user.UserId, order, 5, EarningStatus.Available, ageMinutes: 60);
        app.Earn(user.UserId, order, 7, EarningStatus.Frozen, DateTime.UtcNow.AddDays(1));
        var c = app.Client(user.Token);
        // 9 exceeds the 3 + 5 = 8 available, and the frozen 7 does not count, so this is refused.
        await c.Post("/api/earnings/withdraw", new { amount = 9, paymentMethod = "Alipay", qrCodeImage = "/qr.png" }).Json(BadRequest);
        await c.Post("/api/earnings/withdraw", new { amount = 4, paymentMethod = "Alipay", qrCodeImage = "/qr.png" }).Json(Created);

        var overview = await c.Get("/api/earnings");
        Assert.Equal((4m, 4m, 7m), (overview.Dec("availableAmount"), overview.Dec("withdrawingAmount"), overview.Dec("frozenAmount")));
        var records = (await c.Get("/api/earnings/records")).EnumerateArray().Select(e => $"{e.Str("status")} {e.Dec("netEarning"):0.00}").Order();
        // Withdrawing 4 takes the older 3 whole, then splits the 5 into 1 withdrawing and 4 left
        // available; the strings are sorted first so record order does not matter.
        Assert.Equal(["Available 4.00", "Frozen 7.00", "Withdrawing 1.00", "Withdrawing 3.00"], records);
        var withdrawal = (await c.Get("/api/earnings/withdrawals")).EnumerateArray().Single();
        Assert.Equal((4m, "Alipay", "Pending"), (withdrawal.Dec("amount"), withdrawal.Str("paymentMethod"), withdrawal.Str("status")));
    }

    [Fact]
    public async Task Accept_needs_certified_runner_not_owner_and_a_pending_order()
    {
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var r = app.Client(runner.Token);
        var id = await app.OrderAsync(owner.Token);
        // A plain user who is not a certified runner is refused.
        await app.Client((await app.UserAsync()).Token).Post($"/api/orders/{id}/accept").Json(BadRequest);
        // A runner cannot accept an order they placed themselves.
        await r.Post($"/api/orders/{await app.OrderAsync(runner.Token)}/accept").Json(BadRequest);
        var cancelled = await app.OrderAsync(owner.Token);
        await app.Client(owner.Token).Post($"/api/orders/{cancelled}/cancel").Json();
        await r.Post($"/api/orders/{cancelled}/accept").Json(BadRequest);
        await r.Post("/api/orders/999999999/accept").Json(NotFound);
        await r.Post($"/api/orders/{id}/accept").Json();
        // A second runner gets Conflict, not BadRequest, once the order is already taken.
        await app.Client((await app.RunnerAsync()).Token).Post($"/api/orders/{id}/accept").Json(Conflict);
    }

    [Fact]
    public async Task Order_steps_only_by_their_party_in_their_state()
    {
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var (o, r, x) = (app.Client(owner.Token), app.Client(runner.Token), app.Client((await app.UserAsync()).Token));
        var id = await app.OrderAsync(owner.Token);
        string Url(string step) => $"/api/orders/{id}/{step}";
        var commission = new { changeType = "Commission", newPrice = 6 };
        // Before acceptance a stranger cannot cancel, and runner and owner cannot take later
        // steps.
        await x.Post(Url("cancel")).Json(BadRequest);
        await r.Post(Url("complete")).Json(BadRequest);
        await o.Post(Url("confirm")).Json(BadRequest);
        await o.Post(Url("price-change"), commission).Json(BadRequest);

        await r.Post(Url("accept")).Json();
        await o.Post(Url("cancel")).Json(BadRequest);
        await x.Post(Url("complete")).Json(BadRequest);
        await o.Post(Url("reject")).Json(BadRequest);
        await x.Post(Url("price-change"), commission).Json(BadRequest);
        // The owner is refused a "Tip" change even in the accepted state.
        await o.Post(Url("price-change"), new { changeType = "Tip", newPrice = 6 }).Json(BadRequest);

        await r.Post(Url("complete")).Json();
        await r.Post(Url("complete")).Json(BadRequest);
        await x.Post(Url("confirm")).Json(BadRequest);
        await x.Post(Url("reject")).Json(BadRequest);
        // Review is refused before the owner confirms.
        await o.Post(Url("review"), new { rating = 5 }).Json(BadRequest);

        await o.Post(Url("confirm")).Json();
        await o.Post(Url("confirm")).Json(BadRequest);
        await r.Post(Url("review"), new { rating = 5 }).Json(BadRequest);
        // After confirmation a rating of 6 is refused, and so is a review by the runner.
        await o.Post(Url("review"), new { rating = 6 }).Json(BadRequest);
        await o.Post(Url("price-change"), commission).Json(BadRequest);
    }
}
