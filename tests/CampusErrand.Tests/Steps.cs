/*
 * Sets up test data, either through the HTTP API as real users would or by writing rows straight
 * into the database through app.Db, and then checks the answers. Setup helpers return tokens and
 * ids that later calls feed back into URLs and bodies. For example, RunnerAsync uses the
 * certification id from one response to approve it in the next call. Every HTTP call goes through
 * Json, which awaits the response, asserts the status code and parses the body. The JsonElement
 * accessors then read single fields or match items in lists.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CampusErrand.Models;
using CampusErrand.Services;

namespace CampusErrand.Tests;

/// <summary>Steps the tests share: users, runners, shops, orders, earnings, and calls and their answers.</summary>
internal static class Steps
{
    /// <summary>
    /// Appends a nine-digit number from 100000000 to 999999998 to "17", giving an eleven-digit
    /// phone such as "17123456789". Repeated calls are likely, but not guaranteed, to differ.
    /// </summary>
    public static string Phone() => "17" + Random.Shared.NextInt64(100_000_000, 999_999_999);

    /// <summary>
    /// Draws from 100000000 up to int.MaxValue minus one, so the result always has nine or ten
    /// digits.
    /// </summary>
    public static int Buyer() => Random.Shared.Next(100_000_000, int.MaxValue);

    public static Task<(string Token, int UserId)> UserAsync(this AppFixture app) => app.LoginAsync(Phone());

    /// <summary>
    /// Fetches the admin token again on every call and wraps it in a new client.
    /// </summary>
    public static async Task<HttpClient> AdminAsync(this AppFixture app) => app.Client(await app.AdminTokenAsync());

    /// <summary>A user whose runner certification the admin approved.</summary>
    public static async Task<(string Token, int UserId)> RunnerAsync(this AppFixture app)
    {
        var runner = await app.UserAsync();
        // The certification is created through the API and must return 201, because its id is
        // needed for the approval below.
        var cert = await app.Client(runner.Token).Post("/api/runner/certification", new { realName = "跑腿", phone = Phone() }).Json(HttpStatusCode.Created);
        // Approval has to come after creation; the admin puts status "Approved" on the id just
        // returned.
        await (await app.AdminAsync()).Put($"/api/admin/certifications/{cert.Id()}", new { status = "Approved" }).Json();
        return runner;
    }

    /// <summary>A signed-in user; verified users may take the api/Order steps, runners hold an approved certification too.</summary>
    public static async Task<(string Token, int UserId)> PartyAsync(this AppFixture app, bool verified = true, bool runner = false)
    {
        var user = await app.UserAsync();
        // Writes the identity and certification rows directly, skipping the API and the admin
        // approval step that RunnerAsync goes through.
        app.Db(db =>
        {
            if (verified) db.AppUserIdentities.Add(new AppUserIdentity { UserId = user.UserId, IsVerified = true });
            if (runner) db.RunnerCertifications.Add(new RunnerCertification { UserId = user.UserId, RealName = "跑腿", Status = CertificationStatus.Approved });
            return db.SaveChanges();
        });
        return user;
    }

    /// <summary>A user switched to the role, with a token from a fresh login.</summary>
    public static async Task<(string Token, int UserId)> UserWithRoleAsync(this AppFixture app, string role)
    {
        var phone = Phone();
        var (_, id) = await app.LoginAsync(phone);
        // The role switch expects 200 and is sent with no body.
        await (await app.AdminAsync()).PostAsync($"/users/{id}/switch-role?role={role}", null).Json();
        // The first token was issued before the switch, so a second login on the same phone
        // supplies the returned token, paired with the unchanged id.
        return ((await app.LoginAsync(phone)).Token, id);
    }

    /// <summary>
    /// Null goodsAmount and foodItems go out as JSON properties like the rest. The call must answer
    /// 201, and the new order's id is read from the body.
    /// </summary>
    public static async Task<int> OrderAsync(this AppFixture app, string token, decimal commission = 5, string type = "Errand", decimal? goodsAmount = null, object? foodItems = null) =>
        (await app.Client(token).Post("/api/orders", new { orderType = type, itemName = "快递", deliveryLocation = "宿舍", phone = "13800000000", commission, goodsAmount, foodItems })
            .Json(HttpStatusCode.Created)).Id();

    /// <summary>An order of <paramref name="owner"/> taken, done and confirmed with <paramref name="runner"/>.</summary>
    public static async Task<int> ConfirmedAsync(this AppFixture app, string owner, string runner, decimal commission = 5)
    {
        var id = await app.OrderAsync(owner, commission);
        // The steps must run in this order: the runner accepts, then completes, then the owner
        // confirms, each expecting 200.
        await app.Client(runner).Post($"/api/orders/{id}/accept").Json();
        await app.Client(runner).Post($"/api/orders/{id}/complete").Json();
        await app.Client(owner).Post($"/api/orders/{id}/confirm").Json();
        return id;
    }

    /// <summary>
    /// An order stored in the given state: an errand (a purchase when it has a shop) whose runner pays (a runner
    /// may accept such a pickup unpaid); <paramref name="set"/> changes the rest.
    /// </summary>
    public static int AddOrder(this AppFixture app, int owner, OrderStatus status, int? runner = null, int? shop = null, decimal goods = 0,
        OrderType? type = null, Order? delivery = null, Action<Order>? set = null) =>
        app.Db(db =>
        {
            // With no type given, a shop makes the order a Purchase and no shop makes it an
            // Errand. TotalAmount equals goods only, without the commission of 5. AcceptedAt is
            // filled only when a runner is set.
            var order = new Order
            {
                OrderNo = OrderService.GenerateOrderNo(), OwnerId = owner, RunnerId = runner, ShopId = shop, Status = status, OrderType = type ?? (shop == null ? OrderType.Errand : OrderType.Purchase),
                Payer = OrderPayer.Runner, ItemName = "货", DeliveryLocation = "宿舍", Commission = 5, GoodsAmount = goods, TotalAmount = goods, DeliveryOrder = delivery,
                AcceptedAt = runner == null ? null : DateTime.UtcNow
            };
            // Runs before the order is saved, so set can override any field chosen above.
            set?.Invoke(order);
            db.Orders.Add(order);
            db.SaveChanges();
            // The id is read after SaveChanges, which is when the store fills it in.
            return order.Id;
        });

    /// <summary>A delivery errand to hang under a shop order.</summary>
    public static Order Delivery(int owner, int? runner) => new()
    {
        OrderNo = OrderService.GenerateOrderNo(), OwnerId = owner, RunnerId = runner, OrderType = OrderType.Errand, Status = OrderStatus.Pending, ItemName = "配送", DeliveryLocation = "宿舍", Commission = 4, TotalAmount = 4
    };

    public static int AddShop(this AppFixture app) => app.Db(db =>
    {
        // The name is "店" plus the first six hex characters of a new Guid, so repeated shops get
        // different names.
        var shop = new Shop { Name = "店" + Guid.NewGuid().ToString("N")[..6], Location = "一食堂", ManagerName = "王店长", Phone = "13500000000", DeliveryFee = 3, AddressPreview = "一食堂一楼", WechatId = "wx_shop" };
        db.Shops.Add(shop);
        db.SaveChanges();
        return shop.Id;
    });

    /// <summary>
    /// The kwai argument lands in KwaiProductId; stock defaults to 0.
    /// </summary>
    public static int AddProduct(this AppFixture app, int shop, string name, decimal sale, string? note = null, string? tags = null, string? category = null, int stock = 0, long? kwai = null) => app.Db(db =>
    {
        var product = new ProductOrder { ShopId = shop, Name = name, Sale = sale, Note = note, Tags = tags, Category = category, Stock = stock, KwaiProductId = kwai };
        db.ProductOrders.Add(product);
        db.SaveChanges();
        return product.Id;
    });

    public static void Credit(this AppFixture app, RewardAccountType type, int account, decimal amount, int order = 0) => app.Db(db =>
    {
        // With no order given, the credit carries OrderId 0.
        db.RewardEarnings.Add(new RewardEarning { AccountType = type, AccountId = account, OrderId = order, Amount = amount });
        return db.SaveChanges();
    });

    public static void Earn(this AppFixture app, int userId, int orderId, decimal net, EarningStatus status, DateTime? frozenUntil = null, int ageMinutes = 0) =>
        app.Db(db =>
        {
            // Commission and NetEarning both get net. CreatedAt is moved back by ageMinutes, so 30
            // stores a time half an hour ago.
            db.Earnings.Add(new Earning { UserId = userId, OrderId = orderId, Commission = net, NetEarning = net, Status = status, FrozenUntil = frozenUntil, CreatedAt = DateTime.UtcNow.AddMinutes(-ageMinutes) });
            return db.SaveChanges();
        });

    /// <summary>
    /// The property names match the JSON body that the rule endpoints read; a null max goes out as
    /// null.
    /// </summary>
    public static object Rule(decimal min, decimal? max, string rateType, decimal rate) => new { minAmount = min, maxAmount = max, rateType, rate };

    /// <summary>
    /// A null body is sent as an empty JSON object, {}, rather than no content.
    /// </summary>
    public static Task<HttpResponseMessage> Post(this HttpClient c, string url, object? body = null) => c.PostAsJsonAsync(url, body ?? new { });

    public static Task<HttpResponseMessage> Put(this HttpClient c, string url, object? body = null) => c.PutAsJsonAsync(url, body ?? new { });

    public static Task<JsonElement> Get(this HttpClient c, string url) => c.GetAsync(url).Json();

    /// <summary>Checks the status code (showing the answer if it differs) and returns the JSON body.</summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var response = await call;
        var text = await response.Content.ReadAsStringAsync();
        // On a mismatch the message shows the method, URL, numeric status and raw body, for
        // example "POST …/api/orders → 400 {…}".
        Assert.True(response.StatusCode == expected, $"{response.RequestMessage!.Method} {response.RequestMessage.RequestUri} → {(int)response.StatusCode} {text}");
        // An empty body returns a default JsonElement, whose ValueKind is Undefined, instead of
        // failing to parse.
        return text.Length > 0 ? JsonDocument.Parse(text).RootElement : default;
    }

    public static int Id(this JsonElement e) => e.GetProperty("id").GetInt32();

    public static string? Str(this JsonElement e, string name) => e.GetProperty(name).GetString();

    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();

    public static bool Bool(this JsonElement e, string name) => e.GetProperty(name).GetBoolean();

    /// <summary>
    /// The cast to a nullable element lets FirstOrDefault return null when nothing matches, rather
    /// than a default element. The key can name another integer field to match on.
    /// </summary>
    public static JsonElement? ById(this JsonElement list, int id, string key = "id") =>
        list.EnumerateArray().Where(e => e.Int(key) == id).Cast<JsonElement?>().FirstOrDefault();

    /// <summary>
    /// The ids are sorted ascending, so comparisons do not depend on the order of the response.
    /// </summary>
    public static int[] Ids(this JsonElement list) => list.EnumerateArray().Select(Id).Order().ToArray();
}
