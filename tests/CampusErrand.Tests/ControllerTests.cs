using System.Net;
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using System.Text.Json;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace CampusErrand.Tests;

/// <summary>Users, orders and calls the controller tests share.</summary>
internal static class ControllerSteps
{
    /// <summary>A signed-in user; verified users may take the order steps, runners hold an approved certification too.</summary>
    public static async Task<(string Token, int Id)> PartyAsync(this AppFixture app, bool verified = true, bool runner = false)
    {
        var user = await app.LoginAsync("137" + Random.Shared.NextInt64(10_000_000, 99_999_999));
        app.Db(db =>
        {
            if (verified) db.AppUserIdentities.Add(new AppUserIdentity { UserId = user.UserId, IsVerified = true });
            if (runner) db.RunnerCertifications.Add(new RunnerCertification { UserId = user.UserId, RealName = "跑腿", Status = CertificationStatus.Approved });
            return db.SaveChanges();
        });
        return user;
    }

    /// <summary>The admin's client, the admin being online customer service.</summary>
    public static async Task<(HttpClient Client, int Id)> StaffAdminAsync(this AppFixture app)
    {
        var client = app.Client(await app.AdminTokenAsync());
        return (client, app.Db(db =>
        {
            var id = db.Users.First(u => u.Role == UserRole.Admin).Id;
            if (!db.CustomerServiceStaffs.Any(s => s.UserId == id && s.IsOnline))
                db.CustomerServiceStaffs.Add(new CustomerServiceStaff { UserId = id, IsOnline = true });
            db.SaveChanges();
            return id;
        }));
    }

    /// <summary>An order in the given state; a runner-paid pickup may be accepted unpaid.</summary>
    public static int Order(this AppFixture app, int owner, int? runner, OrderStatus status, OrderType type = OrderType.Pickup, decimal commission = 5, Action<Order>? set = null) =>
        app.Db(db =>
        {
            var order = new Order { OrderNo = Guid.NewGuid().ToString("N")[..24], OwnerId = owner, RunnerId = runner, Status = status, OrderType = type, Payer = OrderPayer.Runner, Commission = commission };
            set?.Invoke(order);
            db.Orders.Add(order);
            db.SaveChanges();
            return order.Id;
        });

    /// <summary>Checks the status code (showing the answer if it differs) and returns the JSON body.</summary>
    public static async Task<JsonElement> Call(this HttpClient client, string method, string url, object? body = null, HttpStatusCode expected = OK)
    {
        var r = await client.SendAsync(new(new HttpMethod(method), url) { Content = body as HttpContent ?? (body == null ? null : JsonContent.Create(body)) });
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.StatusCode == expected, $"{method} {url} → {(int)r.StatusCode} {text}");
        return text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }

    public static string? S(this JsonElement e, string name) => e.GetProperty(name).ValueKind == JsonValueKind.Null ? null : e.GetProperty(name).ToString();

    public static int I(this JsonElement e, string name) => e.GetProperty(name).GetInt32();

    /// <summary>The element of a list (or of its items) whose <paramref name="key"/> is <paramref name="id"/>, if any.</summary>
    public static JsonElement? Find(this JsonElement list, int id, string key = "id") =>
        (list.ValueKind == JsonValueKind.Array ? list : list.GetProperty("items")).EnumerateArray()
            .Where(e => e.I(key) == id).Cast<JsonElement?>().FirstOrDefault();
}

/// <summary>One test per job of the controllers and the payment query worker, through HTTP.</summary>
[Collection("app")]
public class ControllerTests(AppFixture app)
{
    [Fact]
    public async Task Admin_lists_sets_registration_and_reviews_runner_certifications()
    {
        var (admin, adminId) = await app.StaffAdminAsync();
        Task<JsonElement> Get(string path) => admin.Call("GET", "/api/Admin/" + path);
        var (userToken, userId) = await app.PartyAsync(verified: false);
        var (_, otherId) = await app.PartyAsync(verified: false);
        await app.Client(userToken).Call("GET", "/api/Admin/users", null, Forbidden);
        var orderId = app.Order(userId, null, OrderStatus.Pending, OrderType.Errand);
        var phone = app.Db(db =>
        {
            db.RunnerCertifications.AddRange(new RunnerCertification { UserId = userId, RealName = "甲", StudentId = "S1" }, new RunnerCertification { UserId = otherId, RealName = "乙" });
            db.Appeals.Add(new Appeal { OrderId = orderId, UserId = userId, Reason = "未送达" });
            db.FinancialCheckpoints.Add(new FinancialCheckpoint { CheckpointType = "t" + orderId });
            db.SaveChanges();
            return db.Users.Find(userId)!.Phone;
        });

        var found = await Get($"users?searchKeyword={phone}&roleType=User&isBanned=false");
        Assert.Equal((1, userId), (found.I("totalCount"), found.GetProperty("items")[0].I("id")));
        Assert.Equal(0, (await Get($"users?searchKeyword={phone}&isBanned=true")).I("totalCount"));
        var page = await Get("users?page=2&pageSize=1");
        Assert.Equal((2, 1), (page.I("page"), page.GetProperty("items").GetArrayLength()));

        var orders = await Get("orders?status=Pending&orderType=Errand&pageSize=500");
        Assert.NotNull(orders.Find(orderId));
        Assert.All(orders.GetProperty("items").EnumerateArray(), o => Assert.Equal("Pending Errand", $"{o.S("status")} {o.S("orderType")}"));
        Assert.Null((await Get("orders?status=Completed&pageSize=500")).Find(orderId));
        Assert.Equal("未送达", (await Get("appeals?status=0&pageSize=500")).Find(orderId, "orderId")!.Value.S("reason"));
        Assert.True((await Get("summary")).I("pendingOrders") >= 1);
        Assert.True((await Get("finance-summary")).TryGetProperty("pendingRefunds", out _));
        Assert.Equal(1, (await Get($"financial-checkpoints?checkpointType=t{orderId}")).I("totalCount"));

        var mode = (await Get("registration-settings")).S("registrationMode");
        await admin.Call("POST", "/api/Admin/registration-settings", new { registrationMode = "bogus" }, BadRequest);
        await admin.Call("POST", "/api/Admin/registration-settings", new { registrationMode = mode == "open" ? "verify_all" : "open" });
        Assert.NotEqual(mode, (await Get("registration-settings")).S("registrationMode"));
        await admin.Call("POST", "/api/Admin/registration-settings", new { registrationMode = mode });

        Assert.Equal("S1", (await Get("runner-certifications?status=0&pageSize=500")).Find(userId, "userId")!.Value.S("studentId"));
        Assert.Equal("Approved", (await admin.Call("POST", $"/api/Admin/runner-certifications/{userId}/approve", new { })).S("status"));
        var approved = (await Get($"users?searchKeyword={phone}")).GetProperty("items")[0];
        Assert.Equal(((int)UserRole.RunnerCertified, true), (approved.I("roleType"), approved.GetProperty("hasRunnerCertification").GetBoolean()));
        await admin.Call("POST", $"/api/Admin/runner-certifications/{otherId}/reject", new { reason = "材料不全" });
        var rejected = (await Get("runner-certifications?status=2&pageSize=500")).Find(otherId, "userId")!.Value;
        Assert.Equal(("材料不全", adminId), (rejected.S("rejectReason"), rejected.I("verifiedBy")));
    }

    [Fact]
    public async Task App_views_announcements_marks_preferences_recommendations_and_finance()
    {
        var (admin, adminId) = await app.StaffAdminAsync();
        Task<JsonElement> Get(string path) => admin.Call("GET", "/api/app/admin/" + path);
        var user = app.Client((await app.PartyAsync(verified: false)).Token);
        var (_, runnerId) = await app.PartyAsync(runner: true);
        app.Db(db => { db.Users.Find(runnerId)!.RunnerScore = 100; return db.SaveChanges(); });
        var title = "公告" + Guid.NewGuid().ToString("N")[..8];

        await admin.Call("POST", "/api/app/admin/announcements", new { title = " " }, BadRequest);
        var id = (await admin.Call("POST", "/api/app/admin/announcements", new { title, content = "旧" })).I("id");
        await admin.Call("PUT", $"/api/app/admin/announcements/{id}", new { content = "新", isPinned = true });
        var detail = await Get($"announcements/{id}");
        Assert.Equal("新 True 0", $"{detail.S("content")} {detail.GetProperty("isPinned").GetBoolean()} {detail.I("status")}");
        Assert.Null((await user.Call("GET", "/api/app/announcements")).Find(id));
        await admin.Call("POST", $"/api/app/admin/announcements/{id}/publish");
        Assert.NotNull((await Get($"announcements?status=1&searchKeyword={title}")).Find(id));
        foreach (var mark in new[] { "read", "audit", "remind" })
            await user.Call("POST", $"/api/app/admin/announcements/{id}/{mark}");
        var seen = (await user.Call("GET", "/api/app/announcements")).Find(id)!.Value;
        Assert.Equal("True True", $"{seen.GetProperty("wasRead").GetBoolean()} {seen.GetProperty("wasAudited").GetBoolean()}");
        Assert.NotNull(seen.S("secondsSinceReminded"));

        await user.Call("GET", "/api/app/admin/preferences", null, Forbidden);
        var signature = Guid.NewGuid().ToString("N");
        await admin.Call("POST", "/api/app/admin/preferences", new { signature });
        Assert.Equal(signature, (await Get("preferences")).S("signature"));
        var self = await Get("user");
        Assert.Equal((adminId, signature, true), (self.I("adminId"), self.S("signature"), self.GetProperty("isOnline").GetBoolean()));

        Assert.NotNull((await Get("recommendations")).Find(runnerId));
        Assert.Equal(runnerId, (await admin.Call("POST", "/api/app/admin/recommendations", new { ids = new[] { runnerId } })).GetProperty("ids")[0].GetInt32());
        await user.Call("POST", "/api/app/admin/recommendations", new { ids = new[] { runnerId } }, Forbidden);
        Assert.True((await Get("finance/summary")).GetProperty("revenue").TryGetProperty("thisMonth", out _));
    }

    [Fact]
    public async Task Complaints_are_submitted_by_parties_reported_and_listed_for_staff()
    {
        var (admin, _) = await app.StaffAdminAsync();
        var (ownerToken, ownerId) = await app.PartyAsync();
        var (runnerToken, runnerId) = await app.PartyAsync(runner: true);
        var stranger = app.Client((await app.PartyAsync()).Token);
        var owner = app.Client(ownerToken);
        var id = app.Order(ownerId, runnerId, OrderStatus.InProgress);

        await stranger.Call("POST", "/api/Complaint/submit", new { orderId = id, complaintType = "late" }, Forbidden);
        var complaintId = (await owner.Call("POST", "/api/Complaint/submit", new { orderId = id, complaintType = "late", evidence = "图" })).I("complaintId");
        Assert.Equal("late", (await owner.Call("GET", $"/api/Complaint/order/{id}")).Find(complaintId)!.Value.S("complaintType"));
        Assert.NotNull((await owner.Call("GET", $"/api/Complaint/user/{ownerId}?status=pending")).Find(complaintId));

        var issue = await app.Client(runnerToken).Call("POST", "/api/Complaint/report-issue", new { orderId = id, issueType = "lost", reason = "丢件", expectedAmount = 3 });
        Assert.Equal((3m, "pending"), (issue.GetProperty("expectedAmount").GetDecimal(), issue.S("status")));
        var flagged = app.Db(db => db.Orders.Find(id)!);
        Assert.Equal((true, "丢件"), (flagged.IsException, flagged.ExceptionReason));
        var pending = app.Order(ownerId, null, OrderStatus.Pending);
        await owner.Call("POST", "/api/Complaint/report-issue", new { orderId = pending, issueType = "lost" }, BadRequest);

        await stranger.Call("GET", "/api/Complaint/admin/tickets", null, Forbidden);
        var tickets = await admin.Call("GET", "/api/Complaint/admin/tickets?status=pending");
        Assert.Equal(runnerId, tickets.Find(issue.I("issueId"))!.Value.I("fromUserId"));
        Assert.Equal(runnerId, (await admin.Call("GET", "/api/Complaint/admin/all")).Find(complaintId)!.Value.I("toUserId"));
        var ticket = await admin.Call("GET", $"/api/Complaint/admin/tickets/{complaintId}");
        Assert.Equal((ownerId, "图"), (ticket.I("fromUserId"), ticket.S("evidence")));
    }

    [Fact]
    public async Task File_upload_stores_serves_and_records_the_file()
    {
        var (token, userId) = await app.PartyAsync(verified: false);
        var client = app.Client(token);
        var bytes = Guid.NewGuid().ToByteArray();
        await client.Call("POST", "/api/File/upload", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "a.txt" } }, BadRequest);
        var url = (await client.Call("POST", "/api/File/upload", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "photo.png" } })).S("url")!;
        try
        {
            Assert.Equal(bytes, await client.GetByteArrayAsync(url));
            var meta = app.Db(db => db.FileMetadatas.Single(f => f.FileUrl == url));
            Assert.Equal(("photo.png", (int?)userId, 16L), (meta.OriginalFileName, meta.UploadedBy, meta.FileSize));
        }
        finally
        {
            File.Delete(Path.Combine(app.Factory.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, url.TrimStart('/')));
        }
    }

    [Fact]
    public async Task Orders_are_published_shown_and_run_from_accept_to_confirm()
    {
        var (ownerToken, ownerId) = await app.PartyAsync();
        var (runnerToken, runnerId) = await app.PartyAsync(runner: true);
        var (staff, _) = await app.StaffAdminAsync();
        var (owner, runner, unverified) = (app.Client(ownerToken), app.Client(runnerToken), app.Client((await app.PartyAsync(verified: false)).Token));
        object Publish(string type) => new { orderType = type, itemName = "快递", deliveryLocation = "宿舍", contactPhone = "13700000000", pickupCode = "A-1", commission = 6, payer = "Runner" };

        await unverified.Call("POST", "/api/Order/publish", Publish("Pickup"), Forbidden);
        await owner.Call("POST", "/api/Order/publish", Publish("Help"), BadRequest);
        var id = (await owner.Call("POST", "/api/Order/publish", Publish("Pickup"))).I("orderId");
        Assert.Equal(JsonValueKind.Number, (await app.Client().Call("GET", "/api/Order/config")).GetProperty("errand").ValueKind);

        Assert.Equal("A-1", (await owner.Call("GET", $"/api/Order/{id}")).S("pickupCode"));
        var reduced = await staff.Call("GET", $"/api/Order/{id}");
        Assert.Equal((ownerId, null), (reduced.I("ownerId"), reduced.S("pickupCode")));
        await unverified.Call("GET", $"/api/Order/{id}", null, Forbidden);

        Assert.Equal("Accepted", (await runner.Call("POST", $"/api/Order/{id}/accept", new { })).S("status"));
        Assert.Equal("PickupConfirmed", (await runner.Call("POST", $"/api/Order/{id}/pickup")).S("status"));
        Assert.Equal("Delivered", (await runner.Call("POST", $"/api/Order/{id}/send")).S("status"));
        Assert.Equal("Completed", (await owner.Call("POST", $"/api/Order/{id}/confirm")).S("status"));
        Assert.Equal(runnerId, app.Db(db => db.Earnings.Single(e => e.OrderId == id).UserId));
    }

    [Fact]
    public async Task Payment_query_worker_marks_queried_orders_paid_or_failed()
    {
        using var workers = app.Factory.WithWebHostBuilder(b => b.UseSetting("CampusErrand:WorkersEnabled", "true"));
        var (runnerToken, _) = await app.PartyAsync(runner: true);
        var (_, ownerId) = await app.PartyAsync();
        var runner = workers.CreateClient();
        runner.DefaultRequestHeaders.Authorization = new("Bearer", runnerToken);
        int Waiting(bool pay)
        {
            var trade = Guid.NewGuid().ToString("N");
            TencentPayService.MarkTrade(trade, pay);
            return app.Order(ownerId, null, OrderStatus.Pending, OrderType.Errand, set: o => (o.Payer, o.PayStatus, o.OutTradeNo, o.NextPayQueryAt) = (OrderPayer.Owner, OrderPayStatus.PayPending, trade, DateTime.UtcNow.AddHours(1)));
        }
        var (paid, failed) = (Waiting(true), Waiting(false));

        // Accepting an order still waiting for payment is refused but has it queried at once.
        foreach (var id in new[] { paid, failed })
            await runner.Call("POST", $"/api/Order/{id}/accept", new { }, BadRequest);
        for (var i = 0; i < 100 && app.Db(db => db.Orders.Count(o => (o.Id == paid || o.Id == failed) && o.PayStatus == OrderPayStatus.PayPending)) > 0; i++)
            await Task.Delay(100);

        var orders = app.Db(db => db.Orders.Where(o => o.Id == paid || o.Id == failed).ToDictionary(o => o.Id));
        Assert.Equal((OrderPayStatus.Paid, 1), (orders[paid].PayStatus, orders[paid].PayQueryCount));
        Assert.Equal((OrderPayStatus.PayFailed, "QUERY_PAY_FAILED"), (orders[failed].PayStatus, orders[failed].PayErrorCode));
        Assert.Equal("Accepted", (await runner.Call("POST", $"/api/Order/{paid}/accept", new { })).S("status"));
    }
}
