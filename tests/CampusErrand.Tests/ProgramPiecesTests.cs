/*
 * Exercises pieces wired up at start-up through a shared app fixture. These include the public
 * lists, the runner and order halls, admin-only lists, token blacklisting, rate limiting, request
 * logging and error answers, SignalR hubs, seeding and the API documents. Most tests seed rows
 * straight into the database, call the HTTP API as an anonymous, user or admin client, and check
 * the JSON that comes back. The hub tests connect through the in-memory test server using long
 * polling. The logging test hooks a collecting provider into the app's logger factory and
 * redirects the console, so it can catch both log outputs.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using static System.Net.HttpStatusCode;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CampusErrand.Tests;

/// <summary>The jobs of the start-up's merged pieces: halls, lists, middleware, hubs, seeding, documents.</summary>
[Collection("app")]
public class ProgramPiecesTests(AppFixture app)
{
    [Fact]
    public async Task AllBannersAndServiceEntries_IncludeDisabledOnes()
    {
        // The random URL and name let the disabled rows be found among rows that other tests in
        // the shared collection add.
        var url = "https://img/" + Guid.NewGuid();
        var name = "停" + Random.Shared.Next(100_000);
        app.Db(db =>
        {
            db.Banners.Add(new Banner { ImageUrl = url, IsEnabled = false });
            db.ServiceEntries.Add(new ServiceEntry { Name = name, IsEnabled = false });
            return db.SaveChanges();
        });
        var banners = await app.Client().Get("/api/all-banners");
        Assert.Contains(banners.EnumerateArray(), b => b.Str("imageUrl") == url && !b.Bool("isEnabled"));
        var entries = await app.Client().Get("/api/all-service-entries");
        Assert.Contains(entries.EnumerateArray(), e => e.Str("name") == name && !e.Bool("isEnabled"));
    }

    [Fact]
    public async Task RunnerHall_ListsOpenOrdersOfTheType_CheapestFirst_WithPendingBidCounts()
    {
        var (_, owner) = await app.UserAsync();
        // There are two open Errands with different commissions, a Pickup that the type filter
        // must drop, and an Accepted order that must not show as open.
        var cheap = app.AddOrder(owner, OrderStatus.Pending, set: o => o.Commission = 1.5m);
        var counter = app.AddOrder(owner, OrderStatus.pending_counter, set: o => o.Commission = 2.5m);
        var pickup = app.AddOrder(owner, OrderStatus.Pending, type: OrderType.Pickup);
        var taken = app.AddOrder(owner, OrderStatus.Accepted);
        app.Db(db =>
        {
            // Two bids on the cheap order and none on the counter-offer order give the expected
            // counts of 2 and 0.
            db.RunnerBids.AddRange(new RunnerBid { OrderId = cheap }, new RunnerBid { OrderId = cheap });
            return db.SaveChanges();
        });

        var hall = await app.Client().Get("/api/runner/orders?type=Errand&sort=price_asc");
        Assert.Equal((2, 0), (hall.ById(cheap)!.Value.Int("bidCount"), hall.ById(counter)!.Value.Int("bidCount")));
        // The ?? makes this pass only when both lookups return null.
        Assert.Null(hall.ById(pickup) ?? hall.ById(taken));
        Assert.All(hall.EnumerateArray(), e => Assert.Equal("Errand", e.Str("orderType")));
        var prices = hall.EnumerateArray().Select(e => e.Dec("commission")).ToList();
        // The commissions must already be ascending as returned; Order() gives a sorted copy to
        // compare them with.
        Assert.Equal(prices.Order(), prices);
    }

    [Fact]
    public async Task OrdersHall_GivesFoodOrdersTheirShopAndDishCounts()
    {
        var (_, owner) = await app.UserAsync();
        var food = app.AddOrder(owner, OrderStatus.Pending, type: OrderType.Food);
        var errand = app.AddOrder(owner, OrderStatus.Pending);
        app.Db(db =>
        {
            // The items cover shops 1 and 2, so shopCount is 2. The quantities sum to 2 + 1 + 3 =
            // 6, which is the dishItemCount.
            db.FoodOrderItems.AddRange(
                new FoodOrderItem { OrderId = food, ShopId = 1, DishId = 1, Quantity = 2 },
                new FoodOrderItem { OrderId = food, ShopId = 1, DishId = 2, Quantity = 1 },
                new FoodOrderItem { OrderId = food, ShopId = 2, DishId = 3, Quantity = 3 });
            return db.SaveChanges();
        });

        var foodHall = await app.Client().Get("/api/orders/hall?type=food");
        Assert.All(foodHall.EnumerateArray(), e => Assert.Equal("food", e.Str("orderType")));
        Assert.Null(foodHall.ById(errand));
        var item = foodHall.ById(food)!.Value;
        Assert.Equal((2, 6), (item.Int("shopCount"), item.Int("dishItemCount")));
        // Without a type filter the errand appears too, with shopCount 0 because it has no food
        // items.
        Assert.Equal(0, (await app.Client().Get("/api/orders/hall")).ById(errand)!.Value.Int("shopCount"));
    }

    [Fact]
    public async Task MyOrders_AreTheCallersOwn_FilteredByStatusAndType()
    {
        var (token, me) = await app.UserAsync();
        var (_, someone) = await app.UserAsync();
        app.AddOrder(me, OrderStatus.Pending);
        var done = app.AddOrder(me, OrderStatus.Completed, type: OrderType.Pickup);
        app.AddOrder(me, OrderStatus.Completed);
        app.AddOrder(someone, OrderStatus.Completed, type: OrderType.Pickup);

        var client = app.Client(token);
        // Three of the four orders belong to the caller; the other user's completed Pickup must
        // not be counted.
        Assert.Equal(3, (await client.Get("/api/orders/my")).GetArrayLength());
        // Status and type are sent in lower case and still match the stored values; only the
        // completed Pickup passes both filters.
        Assert.Equal([done], (await client.Get("/api/orders/my?status=completed&type=pickup")).Ids());
    }

    [Fact]
    public async Task AdminReviews_CarryOrderNumberAndRunnerNickname_ForAdminsOnly()
    {
        var (student, owner) = await app.UserAsync();
        var (_, runner) = await app.UserAsync();
        var nick = "跑" + Random.Shared.Next(100_000);
        var order = app.AddOrder(owner, OrderStatus.Completed);
        // The nickname and the review are saved together, and the order number is read back for
        // comparison.
        var orderNo = app.Db(db =>
        {
            db.Users.Find(runner)!.Nickname = nick;
            db.Reviews.Add(new Review { OrderId = order, RunnerId = runner, Rating = 5, Content = "好" });
            db.SaveChanges();
            return db.Orders.Find(order)!.OrderNo;
        });

        // A plain user's token is refused with 403 before the admin client is tried.
        await app.Client(student).GetAsync("/api/admin/reviews").Json(Forbidden);
        // Filtering by runnerId narrows the list to this test's runner, so exactly one review
        // comes back.
        var review = Assert.Single((await (await app.AdminAsync()).Get($"/api/admin/reviews?runnerId={runner}")).EnumerateArray());
        Assert.Equal((orderNo, nick), (review.Str("orderNo"), review.Str("runnerNickname")));
    }

    [Fact]
    public async Task CertifiedRunners_AreThoseWithAnApprovedCertification()
    {
        var (_, approved) = await app.UserAsync();
        var (_, pending) = await app.UserAsync();
        app.Db(db =>
        {
            // The second certification leaves Status at its default, which the test expects not to
            // count as approved.
            db.RunnerCertifications.AddRange(
                new RunnerCertification { UserId = approved, RealName = "甲", Status = CertificationStatus.Approved },
                new RunnerCertification { UserId = pending, RealName = "乙" });
            return db.SaveChanges();
        });
        // An anonymous client gets 401, so the list requires authentication.
        await app.Client().GetAsync("/api/runners/certified").Json(Unauthorized);
        var runners = await (await app.AdminAsync()).Get("/api/runners/certified");
        Assert.Equal((true, false), (runners.ById(approved) != null, runners.ById(pending) != null));
    }

    [Fact]
    public async Task AllOrders_FilterByStatusAndType()
    {
        var (_, owner) = await app.UserAsync();
        // One order matches both filters, and each of the other two misses on just one, so each
        // filter is tested on its own.
        var match = app.AddOrder(owner, OrderStatus.Cancelled, type: OrderType.Help);
        var otherType = app.AddOrder(owner, OrderStatus.Cancelled, type: OrderType.Purchase);
        var otherStatus = app.AddOrder(owner, OrderStatus.Pending, type: OrderType.Help);

        await app.Client().GetAsync("/api/orders/all").Json(Unauthorized);
        var list = await (await app.AdminAsync()).Get("/api/orders/all?status=cancelled&orderType=help");
        Assert.NotNull(list.ById(match));
        Assert.Null(list.ById(otherType) ?? list.ById(otherStatus));
        // The filters are sent in lower case, while every entry comes back with its status and
        // type written as enum names.
        Assert.All(list.EnumerateArray(), o => Assert.Equal(("Cancelled", "Help"), (o.Str("status"), o.Str("orderType"))));
    }

    [Fact]
    public async Task BlacklistedTokens_AreRefused()
    {
        var (listed, _) = await app.UserAsync();
        // Before the token is listed it must reach the endpoint, where the missing order 0 gives
        // 404 rather than 401.
        await app.Client(listed).GetAsync("/api/orders/0/summary").Json(NotFound);

        var cache = app.Factory.Services.GetRequiredService<IDistributedCache>();
        // Writing blacklist:{token} into the app's own distributed cache is enough to have the
        // token refused; the entry expires after five minutes.
        await cache.SetStringAsync($"blacklist:{listed}", "1", new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) });
        // The refusal's JSON body carries code 401 alongside the HTTP status.
        Assert.Equal(401, (await app.Client(listed).GetAsync("/api/orders/0/summary").Json(Unauthorized)).Int("code"));
    }

    [Fact]
    public async Task ABurstPast50RequestsInASecond_Gets429()
    {
        var client = app.Client();
        // Seventy requests go out at once; at least 50 must get through and at least one must be
        // refused.
        var answers = await Task.WhenAll(Enumerable.Range(0, 70).Select(_ => client.GetAsync("/api/rate-probe")));
        Assert.Contains(answers, a => a.StatusCode == TooManyRequests);
        Assert.True(answers.Count(a => a.StatusCode != TooManyRequests) >= 50);
        // A later request from a new client must not be refused.
        Assert.NotEqual(TooManyRequests, (await app.Client().GetAsync("/api/rate-probe")).StatusCode);
    }

    [Fact]
    public async Task Requests_AreLogged_AndOneThatThrowsIsAnsweredWithJson500AndLoggedAs500()
    {
        var lines = new ConcurrentQueue<string>();
        var collector = new Collector(lines);
        // While collector.On is true, messages logged through the app's logger factory land in the
        // lines queue.
        app.Factory.Services.GetRequiredService<ILoggerFactory>().AddProvider(collector);
        // The random path is sure to give a 404, and it makes this run's log lines unique.
        var path = "/api/log-probe-" + Guid.NewGuid().ToString("N");
        var user = app.Client((await app.UserAsync()).Token);
        var console = new StringWriter();
        var stdout = Console.Out;
        // The console is redirected to catch the [HTTP] line written there; the finally block
        // restores it even if a step throws.
        Console.SetOut(console);
        try
        {
            await app.Client().GetAsync(path).Json(NotFound);
            // The phone is longer than its column, so saving the order throws.
            var failed = await user.Post("/api/orders", new { orderType = "Errand", itemName = "x", deliveryLocation = "y", phone = new string('1', 30), commission = 5 }).Json(InternalServerError);
            // The failing request is answered with a JSON body carrying code 500, not with an
            // empty 500.
            Assert.Equal(500, failed.Int("code"));
            // Log lines may be written after the response arrives, so the loop polls up to 50
            // times at 100 ms for all three before the asserts run.
            for (var i = 0; i < 50 && !(console.ToString().Contains(path) && lines.Any(l => l.Contains($"GET {path} -> 404")) && lines.Any(l => l.Contains("POST /api/orders -> 500"))); i++)
                await Task.Delay(100);
        }
        finally
        {
            Console.SetOut(stdout);
            // The collector stays registered in the shared factory, so switching it off stops it
            // gathering lines from later tests.
            collector.On = false;
        }
        Assert.Contains($"[HTTP] GET {path} -> 404", console.ToString());
        Assert.Contains(lines, l => l.StartsWith("[OperationLog]") && l.Contains($"GET {path} -> 404"));
        Assert.Contains(lines, l => l.StartsWith("[OperationLog]") && l.Contains("POST /api/orders -> 500"));
    }

    /// <summary>
    /// Each connection goes through the in-memory server's handler, with long polling as the only
    /// transport, so every exchange is a plain HTTP request that this handler serves.
    /// </summary>
    private HubConnection Hub(string path) => new HubConnectionBuilder()
        .WithUrl(new Uri(app.Factory.Server.BaseAddress, path), o =>
        {
            o.HttpMessageHandlerFactory = _ => app.Factory.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
        }).Build();

    [Fact]
    public async Task ChatHub_RelaysAMessageToTheOtherClients()
    {
        await using var receiver = Hub("chatHub");
        await using var sender = Hub("chatHub");
        // The handler is registered before StartAsync so that no message can arrive unheard.
        var got = new TaskCompletionSource<(string, string)>();
        receiver.On<string, string>("ReceiveMessage", (user, message) => got.TrySetResult((user, message)));
        await receiver.StartAsync();
        await sender.StartAsync();
        await sender.InvokeAsync("SendMessage", "小明", "你好");
        // Only the receiver's handler completes the task, and waiting is capped at ten seconds.
        Assert.Equal(("小明", "你好"), await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OrderHub_HearsAnAcceptedOrder_AndShopAndRunnerHubsAcceptConnections()
    {
        var owner = await app.PartyAsync();
        var runner = await app.PartyAsync(runner: true);
        var id = app.AddOrder(owner.UserId, OrderStatus.Pending, type: OrderType.Pickup);
        await using var orders = Hub("hubs/order");
        var got = new TaskCompletionSource<JsonElement>();
        // Other tests' orders may also raise OrderChanged on this hub, so only the event for this
        // order completes the task.
        orders.On<JsonElement>("OrderChanged", change => { if (change.Int("orderId") == id) got.TrySetResult(change); });
        await orders.StartAsync();
        await app.Client(runner.Token).Post($"/api/Order/{id}/accept").Json();
        var heard = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("updated", "Accepted"), (heard.Str("changeType"), heard.Str("status")));

        // The shop and runner hubs are only checked to accept a connection.
        foreach (var path in new[] { "hubs/shop", "hubs/runner" })
        {
            await using var hub = Hub(path);
            await hub.StartAsync();
            Assert.Equal(HubConnectionState.Connected, hub.State);
        }
    }

    [Fact]
    public async Task DefaultApiKeysAndRevenueRules_AreSeededOnce()
    {
        Assert.Equal(["admin", "miniprogram"], app.Db(db => db.ApiKeys.Select(k => k.Name).ToList()).Order());
        // Seeding already ran at start-up; calling the seed method again here must leave exactly
        // one rule.
        Assert.Equal(1, app.Db(db => db.RevenueSplitRules.Count()));
        using (var scope = app.Factory.Services.CreateScope())
        {
            await scope.ServiceProvider.GetRequiredService<IRevenueSplitService>().SeedDefaultRulesIfNeededAsync();
        }
        Assert.Equal(1, app.Db(db => db.RevenueSplitRules.Count()));
    }

    [Fact]
    public async Task SwaggerAndOpenApiDocuments_Serve()
    {
        // Both the Swagger document and the OpenAPI document must be served, and the second must
        // list at least one path.
        Assert.Equal("v1", (await app.Client().Get("/swagger/v1/swagger.json")).GetProperty("info").Str("version"));
        Assert.True((await app.Client().Get("/openapi/v1.json")).GetProperty("paths").EnumerateObject().Any());
    }

    /// <summary>
    /// A logger provider that hands itself out as every logger and queues each formatted message
    /// while On is true.
    /// </summary>
    private sealed class Collector(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        public bool On = true;
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        /// <summary>
        /// IsEnabled follows On, so callers that check it skip logging once the collector is
        /// switched off.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => On;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
            if (On) lines.Enqueue(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
