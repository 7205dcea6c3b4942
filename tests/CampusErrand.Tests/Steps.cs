using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using CampusErrand.Models;

namespace CampusErrand.Tests;

/// <summary>Steps the tests share: users, runners, orders, earnings, and reading answers.</summary>
internal static class Steps
{
    public static string Phone() => "17" + Random.Shared.NextInt64(100_000_000, 999_999_999);

    public static Task<(string Token, int UserId)> UserAsync(this AppFixture app) => app.LoginAsync(Phone());

    public static async Task<HttpClient> AdminAsync(this AppFixture app) => app.Client(await app.AdminTokenAsync());

    /// <summary>A user whose runner certification the admin approved.</summary>
    public static async Task<(string Token, int UserId)> RunnerAsync(this AppFixture app)
    {
        var runner = await app.UserAsync();
        var cert = await app.Client(runner.Token).Post("/api/runner/certification", new { realName = "跑腿", phone = Phone() }).Json(HttpStatusCode.Created);
        await (await app.AdminAsync()).Put($"/api/admin/certifications/{cert.Id()}", new { status = "Approved" }).Json();
        return runner;
    }

    public static async Task<int> OrderAsync(this AppFixture app, string token, decimal commission = 5, string type = "Errand", decimal? goodsAmount = null, object? foodItems = null) =>
        (await app.Client(token).Post("/api/orders", new { orderType = type, itemName = "快递", deliveryLocation = "宿舍", phone = "13800000000", commission, goodsAmount, foodItems })
            .Json(HttpStatusCode.Created)).Id();

    /// <summary>An order of <paramref name="owner"/> taken, done and confirmed with <paramref name="runner"/>.</summary>
    public static async Task<int> ConfirmedAsync(this AppFixture app, string owner, string runner, decimal commission = 5)
    {
        var id = await app.OrderAsync(owner, commission);
        await app.Client(runner).Post($"/api/orders/{id}/accept").Json();
        await app.Client(runner).Post($"/api/orders/{id}/complete").Json();
        await app.Client(owner).Post($"/api/orders/{id}/confirm").Json();
        return id;
    }

    public static void Earn(this AppFixture app, int userId, int orderId, decimal net, EarningStatus status, DateTime? frozenUntil = null, int ageMinutes = 0) =>
        app.Db(db =>
        {
            db.Earnings.Add(new Earning { UserId = userId, OrderId = orderId, Commission = net, NetEarning = net, Status = status, FrozenUntil = frozenUntil, CreatedAt = DateTime.UtcNow.AddMinutes(-ageMinutes) });
            return db.SaveChanges();
        });

    public static object Rule(decimal min, decimal? max, string rateType, decimal rate) => new { minAmount = min, maxAmount = max, rateType, rate };

    public static Task<HttpResponseMessage> Post(this HttpClient c, string url, object? body = null) => c.PostAsJsonAsync(url, body ?? new { });

    public static Task<HttpResponseMessage> Put(this HttpClient c, string url, object? body = null) => c.PutAsJsonAsync(url, body ?? new { });

    public static Task<JsonElement> Get(this HttpClient c, string url) => c.GetAsync(url).Json();

    /// <summary>Checks the status code (showing the answer if it differs) and returns the JSON body.</summary>
    public static async Task<JsonElement> Json(this Task<HttpResponseMessage> call, HttpStatusCode expected = HttpStatusCode.OK)
    {
        var r = await call;
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == expected, $"{r.RequestMessage!.Method} {r.RequestMessage.RequestUri} → {(int)r.StatusCode} {text}");
        return text.Length > 0 ? JsonDocument.Parse(text).RootElement : default;
    }

    public static int Id(this JsonElement e) => e.GetProperty("id").GetInt32();

    public static string? Str(this JsonElement e, string name) => e.GetProperty(name).GetString();

    public static decimal Dec(this JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    public static int Int(this JsonElement e, string name) => e.GetProperty(name).GetInt32();

    public static JsonElement? ById(this JsonElement list, int id, string key = "id") =>
        list.EnumerateArray().Where(e => e.Int(key) == id).Cast<JsonElement?>().FirstOrDefault();

    public static int[] Ids(this JsonElement list) => list.EnumerateArray().Select(Id).Order().ToArray();
}
