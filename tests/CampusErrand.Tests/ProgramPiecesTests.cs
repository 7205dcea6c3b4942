using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CampusErrand.Models;
using CampusErrand.Seeder;
using CampusErrand.Services;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CampusErrand.Tests;

/// <summary>The jobs of the start-up's merged pieces: halls, lists, middleware, hubs, seeding, documents, policies.</summary>
[Collection("app")]
public class ProgramPiecesTests(AppFixture app)
{
    private static string Phone() => "136" + Random.Shared.Next(10_000_000, 99_999_999);

    private int NewOrder(int ownerId, OrderType type, OrderStatus status, decimal commission = 5) => app.Db(db =>
    {
        var order = new Order { OrderNo = "PP" + Guid.NewGuid().ToString("N")[..12], OwnerId = ownerId, OrderType = type, Status = status, ItemName = "件", DeliveryLocation = "宿舍", Commission = commission };
        db.Orders.Add(order);
        db.SaveChanges();
        return order.Id;
    });

    private static async Task<JsonElement> Get(HttpClient client, string url)
    {
        var r = await client.GetAsync(url);
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == HttpStatusCode.OK, $"GET {url} → {(int)r.StatusCode} {text}");
        return JsonDocument.Parse(text).RootElement;
    }

    private static JsonElement[] Mine(JsonElement list, params int[] ids) =>
        list.EnumerateArray().Where(e => ids.Contains(e.GetProperty("id").GetInt32())).ToArray();

    [Fact]
    public async Task AllBannersAndServiceEntries_IncludeDisabledOnes()
    {
        var url = "https://img/" + Guid.NewGuid();
        var name = "停" + Random.Shared.Next(100_000);
        app.Db(db =>
        {
            db.Banners.Add(new Banner { ImageUrl = url, IsEnabled = false });
            db.ServiceEntries.Add(new ServiceEntry { Name = name, IsEnabled = false });
            return db.SaveChanges();
        });
        var banners = await Get(app.Client(), "/api/all-banners");
        Assert.Contains(banners.EnumerateArray(), b => b.GetProperty("imageUrl").GetString() == url && !b.GetProperty("isEnabled").GetBoolean());
        var entries = await Get(app.Client(), "/api/all-service-entries");
        Assert.Contains(entries.EnumerateArray(), e => e.GetProperty("name").GetString() == name && !e.GetProperty("isEnabled").GetBoolean());
    }

    [Fact]
    public async Task RunnerHall_ListsOpenOrdersOfTheType_CheapestFirst_WithPendingBidCounts()
    {
        var (_, owner) = await app.LoginAsync(Phone());
        var cheap = NewOrder(owner, OrderType.Errand, OrderStatus.Pending, 1.5m);
        var counter = NewOrder(owner, OrderType.Errand, OrderStatus.pending_counter, 2.5m);
        var pickup = NewOrder(owner, OrderType.Pickup, OrderStatus.Pending);
        var taken = NewOrder(owner, OrderType.Errand, OrderStatus.Accepted);
        app.Db(db =>
        {
            db.RunnerBids.AddRange(new RunnerBid { OrderId = cheap }, new RunnerBid { OrderId = cheap });
            return db.SaveChanges();
        });

        var hall = await Get(app.Client(), "/api/runner/orders?type=Errand&sort=price_asc");
        var mine = Mine(hall, cheap, counter, pickup, taken);
        Assert.Equal(new[] { cheap, counter }, mine.Select(e => e.GetProperty("id").GetInt32()));
        Assert.Equal(new[] { 2, 0 }, mine.Select(e => e.GetProperty("bidCount").GetInt32()));
        Assert.All(hall.EnumerateArray(), e => Assert.Equal("Errand", e.GetProperty("orderType").GetString()));
        var prices = hall.EnumerateArray().Select(e => e.GetProperty("commission").GetDecimal()).ToList();
        Assert.Equal(prices.Order(), prices);
    }

    [Fact]
    public async Task OrdersHall_GivesFoodOrdersTheirShopAndDishCounts()
    {
        var (_, owner) = await app.LoginAsync(Phone());
        var food = NewOrder(owner, OrderType.Food, OrderStatus.Pending);
        var errand = NewOrder(owner, OrderType.Errand, OrderStatus.Pending);
        app.Db(db =>
        {
            db.FoodOrderItems.AddRange(
                new FoodOrderItem { OrderId = food, ShopId = 1, DishId = 1, Quantity = 2 },
                new FoodOrderItem { OrderId = food, ShopId = 1, DishId = 2, Quantity = 1 },
                new FoodOrderItem { OrderId = food, ShopId = 2, DishId = 3, Quantity = 3 });
            return db.SaveChanges();
        });

        var foodHall = await Get(app.Client(), "/api/orders/hall?type=food");
        Assert.All(foodHall.EnumerateArray(), e => Assert.Equal("food", e.GetProperty("orderType").GetString()));
        var item = Assert.Single(Mine(foodHall, food, errand));
        Assert.Equal((2, 6), (item.GetProperty("shopCount").GetInt32(), item.GetProperty("dishItemCount").GetInt32()));
        var other = Assert.Single(Mine(await Get(app.Client(), "/api/orders/hall"), errand));
        Assert.Equal(0, other.GetProperty("shopCount").GetInt32());
    }

    [Fact]
    public async Task MyOrders_AreTheCallersOwn_FilteredByStatusAndType()
    {
        var (token, me) = await app.LoginAsync(Phone());
        var (_, someone) = await app.LoginAsync(Phone());
        NewOrder(me, OrderType.Errand, OrderStatus.Pending);
        var done = NewOrder(me, OrderType.Pickup, OrderStatus.Completed);
        NewOrder(me, OrderType.Errand, OrderStatus.Completed);
        NewOrder(someone, OrderType.Pickup, OrderStatus.Completed);

        var client = app.Client(token);
        Assert.Equal(3, (await Get(client, "/api/orders/my")).GetArrayLength());
        var filtered = await Get(client, "/api/orders/my?status=completed&type=pickup");
        Assert.Equal(done, Assert.Single(filtered.EnumerateArray()).GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task AdminReviews_CarryOrderNumberAndRunnerNickname_ForAdminsOnly()
    {
        var (student, owner) = await app.LoginAsync(Phone());
        var (_, runner) = await app.LoginAsync(Phone());
        var nick = "跑" + Random.Shared.Next(100_000);
        var order = NewOrder(owner, OrderType.Errand, OrderStatus.Completed);
        var orderNo = app.Db(db =>
        {
            db.Users.Find(runner)!.Nickname = nick;
            db.Reviews.Add(new Review { OrderId = order, RunnerId = runner, Rating = 5, Content = "好" });
            db.SaveChanges();
            return db.Orders.Find(order)!.OrderNo;
        });

        Assert.Equal(HttpStatusCode.Forbidden, (await app.Client(student).GetAsync("/api/admin/reviews")).StatusCode);
        var reviews = await Get(app.Client(await app.AdminTokenAsync()), $"/api/admin/reviews?runnerId={runner}");
        var review = Assert.Single(reviews.EnumerateArray());
        Assert.Equal(orderNo, review.GetProperty("orderNo").GetString());
        Assert.Equal(nick, review.GetProperty("runnerNickname").GetString());
    }

    [Fact]
    public async Task CertifiedRunners_AreThoseWithAnApprovedCertification()
    {
        var (_, approved) = await app.LoginAsync(Phone());
        var (_, pending) = await app.LoginAsync(Phone());
        app.Db(db =>
        {
            db.RunnerCertifications.AddRange(
                new RunnerCertification { UserId = approved, RealName = "甲", Status = CertificationStatus.Approved },
                new RunnerCertification { UserId = pending, RealName = "乙" });
            return db.SaveChanges();
        });
        var runners = await Get(app.Client(), "/api/runners/certified");
        Assert.Single(Mine(runners, approved, pending), r => r.GetProperty("id").GetInt32() == approved);
    }

    [Fact]
    public async Task AllOrders_FilterByStatusAndType()
    {
        var (_, owner) = await app.LoginAsync(Phone());
        var match = NewOrder(owner, OrderType.Help, OrderStatus.Cancelled);
        var otherType = NewOrder(owner, OrderType.Purchase, OrderStatus.Cancelled);
        var otherStatus = NewOrder(owner, OrderType.Help, OrderStatus.Pending);

        var list = await Get(app.Client(), "/api/orders/all?status=cancelled&orderType=help");
        Assert.Equal(match, Assert.Single(Mine(list, match, otherType, otherStatus)).GetProperty("id").GetInt32());
        Assert.All(list.EnumerateArray(), o => Assert.Equal(("Cancelled", "Help"), (o.GetProperty("status").GetString(), o.GetProperty("orderType").GetString())));
    }

    [Fact]
    public async Task AnExceptionInAHandler_IsAnsweredWithJson500()
    {
        var (_, owner) = await app.LoginAsync(Phone());
        var order = NewOrder(owner, OrderType.Errand, OrderStatus.Completed);
        // The reason is longer than its column, so saving the refund event throws.
        var r = await app.Client().PostAsJsonAsync($"/returnissues/{order}", new { reason = new string('x', 300) });
        Assert.Equal(HttpStatusCode.InternalServerError, r.StatusCode);
        Assert.Equal(500, (await r.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task BlacklistedAndBannedUsersTokens_AreRefused()
    {
        var (listed, _) = await app.LoginAsync(Phone());
        var (banned, bannedId) = await app.LoginAsync(Phone());
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client(listed).GetAsync("/api/orders/0/summary")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client(banned).GetAsync("/api/orders/0/summary")).StatusCode);

        var cache = app.Factory.Services.GetRequiredService<IDistributedCache>();
        await cache.SetStringAsync($"blacklist:{listed}", "1", new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(5) });
        var refused = await app.Client(listed).GetAsync("/api/orders/0/summary");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(401, (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetInt32());

        app.Db(db => { db.Users.Find(bannedId)!.IsBanned = true; return db.SaveChanges(); });
        var status = (await app.Client(banned).GetAsync("/api/orders/0/summary")).StatusCode;
        Assert.Contains(status, new[] { HttpStatusCode.Unauthorized, HttpStatusCode.Forbidden });
    }

    [Fact]
    public async Task ABurstPast50RequestsInASecond_Gets429()
    {
        var client = app.Client();
        var answers = await Task.WhenAll(Enumerable.Range(0, 70).Select(_ => client.GetAsync("/api/rate-probe")));
        Assert.Contains(answers, a => a.StatusCode == HttpStatusCode.TooManyRequests);
        Assert.True(answers.Count(a => a.StatusCode != HttpStatusCode.TooManyRequests) >= 50);
        Assert.NotEqual(HttpStatusCode.TooManyRequests, (await app.Client().GetAsync("/api/rate-probe")).StatusCode);
    }

    [Fact]
    public async Task ARequest_IsWrittenToTheOperationLogAndTheRequestLog()
    {
        var lines = new ConcurrentQueue<string>();
        var collector = new Collector(lines);
        app.Factory.Services.GetRequiredService<ILoggerFactory>().AddProvider(collector);
        var path = "/api/log-probe-" + Guid.NewGuid().ToString("N");
        var console = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(console);
        try
        {
            await (await app.Client().GetAsync(path)).Content.ReadAsStringAsync();
            for (var i = 0; i < 50 && !(console.ToString().Contains(path) && lines.Any(l => l.Contains(path))); i++) await Task.Delay(100);
        }
        finally
        {
            Console.SetOut(stdout);
            collector.On = false;
        }
        Assert.Contains($"[HTTP] GET {path} -> 404", console.ToString());
        Assert.Contains(lines, l => l.StartsWith("[OperationLog]") && l.Contains($"GET {path} -> 404"));
    }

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
        var got = new TaskCompletionSource<(string, string)>();
        receiver.On<string, string>("ReceiveMessage", (user, message) => got.TrySetResult((user, message)));
        await receiver.StartAsync();
        await sender.StartAsync();
        await sender.InvokeAsync("SendMessage", "小明", "你好");
        Assert.Equal(("小明", "你好"), await got.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task OrderShopAndRunnerHubs_AcceptConnections()
    {
        foreach (var path in new[] { "hubs/order", "hubs/shop", "hubs/runner" })
        {
            await using var hub = Hub(path);
            await hub.StartAsync();
            Assert.Equal(HubConnectionState.Connected, hub.State);
        }
    }

    [Fact]
    public async Task DefaultApiKeysAndRevenueRules_AreSeededOnce()
    {
        Assert.Equal(ApiKeySeeder.GetDefaultKeys().Select(k => k.Name).Order(), app.Db(db => db.ApiKeys.Select(k => k.Name).ToList()).Order());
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
        Assert.Equal("v1", (await Get(app.Client(), "/swagger/v1/swagger.json")).GetProperty("info").GetProperty("version").GetString());
        Assert.True((await Get(app.Client(), "/openapi/v1.json")).GetProperty("paths").EnumerateObject().Any());
    }

    [Fact]
    public async Task RolePolicies_FollowTheTokensRole()
    {
        var admin = app.Client(await app.AdminTokenAsync());
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/admin/summary")).StatusCode);

        var phone = Phone();
        var (_, id) = await app.LoginAsync(phone);
        app.Db(db => { db.Users.Find(id)!.Role = UserRole.Student; return db.SaveChanges(); });
        var student = app.Client((await app.LoginAsync(phone)).Token);
        Assert.Equal(HttpStatusCode.OK, (await student.GetAsync("/api/orders/my-placed")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync("/shop/orders/pending")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await student.GetAsync("/api/admin/summary")).StatusCode);
    }

    private sealed class Collector(ConcurrentQueue<string> lines) : ILoggerProvider, ILogger
    {
        public bool On = true;
        public ILogger CreateLogger(string categoryName) => this;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => On;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
            if (On) lines.Enqueue(formatter(state, exception));
        }
        public void Dispose() { }
    }
}
