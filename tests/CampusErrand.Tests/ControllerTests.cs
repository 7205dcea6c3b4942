using static System.Net.HttpStatusCode;
using System.Text.Json;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace CampusErrand.Tests;

/// <summary>One test per job of the controllers and the payment query worker, through HTTP.</summary>
[Collection("app")]
public class ControllerTests(AppFixture app)
{
    [Fact]
    public async Task Admin_lists_sets_registration_and_reviews_runner_certifications()
    {
        // The admin login makes the admin online customer service.
        var admin = await app.AdminAsync();
        // The first Admin row is used here. The verifiedBy check at the end holds only if this is
        // the account that AdminAsync signs in as.
        var adminId = app.Db(db => db.Users.First(u => u.Role == UserRole.Admin).Id);
        Task<JsonElement> Get(string path) => admin.Get("/api/Admin/" + path);
        // Both parties start unverified. One certification is approved below and the other is
        // rejected.
        var (userToken, userId) = await app.PartyAsync(verified: false);
        var (_, otherId) = await app.PartyAsync(verified: false);
        await app.Client(userToken).GetAsync("/api/Admin/users").Json(Forbidden);
        var orderId = app.AddOrder(userId, OrderStatus.Pending);
        var phone = app.Db(db =>
        {
            // The second certification has no student id. Only the first one's "S1" is checked
            // later.
            db.RunnerCertifications.AddRange(new RunnerCertification { UserId = userId, RealName = "甲", StudentId = "S1" }, new RunnerCertification { UserId = otherId, RealName = "乙" });
            db.Appeals.Add(new Appeal { OrderId = orderId, UserId = userId, Reason = "未送达" });
            // The checkpoint type is made unique with the order id, so the filter further down
            // matches exactly one row.
            db.FinancialCheckpoints.Add(new FinancialCheckpoint { CheckpointType = "t" + orderId });
            db.SaveChanges();
            return db.Users.Find(userId)!.Phone;
        });

        // The phone identifies the new user, so the search with both filters should return exactly
        // that one user.
        var found = await Get($"users?searchKeyword={phone}&roleType=User&isBanned=false");
        Assert.Equal((1, userId), (found.Int("totalCount"), found.GetProperty("items")[0].Id()));
        // The same phone with isBanned=true finds nothing, because this user has not been banned.
        Assert.Equal(0, (await Get($"users?searchKeyword={phone}&isBanned=true")).Int("totalCount"));
        // Page 2 of size 1 must hold one item. The two parties created above make sure there are
        // at least two users.
        var page = await Get("users?page=2&pageSize=1");
        Assert.Equal((2, 1), (page.Int("page"), page.GetProperty("items").GetArrayLength()));

        // The tests share one database, so a large page size keeps the new order on the first
        // page.
        var orders = (await Get("orders?status=Pending&orderType=Errand&pageSize=500")).GetProperty("items");
        Assert.NotNull(orders.ById(orderId));
        // Every returned item has to match both filters, not just the new order.
        Assert.All(orders.EnumerateArray(), o => Assert.Equal("Pending Errand", $"{o.Str("status")} {o.Str("orderType")}"));
        Assert.Null((await Get("orders?status=Completed&pageSize=500")).GetProperty("items").ById(orderId));
        Assert.Equal("未送达", (await Get("appeals?status=0&pageSize=500")).GetProperty("items").ById(orderId, "orderId")!.Value.Str("reason"));
        // The check uses ">=" because other tests also leave pending orders behind.
        Assert.True((await Get("summary")).Int("pendingOrders") >= 1);
        Assert.True((await Get("finance-summary")).TryGetProperty("pendingRefunds", out _));
        Assert.Equal(1, (await Get($"financial-checkpoints?checkpointType=t{orderId}")).Int("totalCount"));

        // The current mode decides which other valid mode to switch to, so the change can be seen.
        // The original mode is put back afterwards for the other tests.
        var mode = (await Get("registration-settings")).Str("registrationMode");
        await admin.Post("/api/Admin/registration-settings", new { registrationMode = "bogus" }).Json(BadRequest);
        await admin.Post("/api/Admin/registration-settings", new { registrationMode = mode == "open" ? "verify_all" : "open" }).Json();
        Assert.NotEqual(mode, (await Get("registration-settings")).Str("registrationMode"));
        await admin.Post("/api/Admin/registration-settings", new { registrationMode = mode }).Json();

        Assert.Equal("S1", (await Get("runner-certifications?status=0&pageSize=500")).GetProperty("items").ById(userId, "userId")!.Value.Str("studentId"));
        Assert.Equal("Approved", (await admin.Post($"/api/Admin/runner-certifications/{userId}/approve").Json()).Str("status"));
        var approved = (await Get($"users?searchKeyword={phone}")).GetProperty("items")[0];
        // Approval both promotes the role to Runner and sets hasRunnerCertification.
        Assert.Equal(((int)UserRole.Runner, true), (approved.Int("roleType"), approved.Bool("hasRunnerCertification")));
        // Logging in again with the same phone gives the same user a token issued after the
        // promotion. The runner-only route must accept that token.
        await app.Client((await app.LoginAsync(phone!)).Token).GetAsync("/api/orders/my-accepted-by-runner").Json();
        await admin.Post($"/api/Admin/runner-certifications/{otherId}/reject", new { reason = "材料不全" }).Json();
        var rejected = (await Get("runner-certifications?status=2&pageSize=500")).GetProperty("items").ById(otherId, "userId")!.Value;
        // Rejection stores the reason and the id of the admin who reviewed it.
        Assert.Equal(("材料不全", adminId), (rejected.Str("rejectReason"), rejected.Int("verifiedBy")));
    }

    [Fact]
    public async Task App_views_announcements_marks_preferences_recommendations_and_finance()
    {
        // The admin login makes the admin online customer service.
        var admin = await app.AdminAsync();
        // Used only for the adminId in the "user" view, which should be the first Admin row.
        var adminId = app.Db(db => db.Users.First(u => u.Role == UserRole.Admin).Id);
        Task<JsonElement> Get(string path) => admin.Get("/api/app/admin/" + path);
        var user = app.Client((await app.PartyAsync(verified: false)).Token);
        var (_, runnerId) = await app.PartyAsync(runner: true);
        // The runner's score is raised before the recommendations list is read below.
        app.Db(db => { db.Users.Find(runnerId)!.RunnerScore = 100; return db.SaveChanges(); });
        // Eight hex characters make the title unique, so the keyword search matches only this
        // announcement.
        var title = "公告" + Guid.NewGuid().ToString("N")[..8];

        await admin.Post("/api/app/admin/announcements", new { title = " " }).Json(BadRequest);
        await user.Post("/api/app/admin/announcements", new { title }).Json(Forbidden);
        var id = (await admin.Post("/api/app/admin/announcements", new { title, content = "旧" }).Json()).Id();
        await user.Put($"/api/app/admin/announcements/{id}", new { status = 1 }).Json(Forbidden);
        await user.Post($"/api/app/admin/announcements/{id}/publish").Json(Forbidden);
        // This is a partial update that sends only content and isPinned. Status stays 0, so the
        // announcement is not published.
        await admin.Put($"/api/app/admin/announcements/{id}", new { content = "新", isPinned = true }).Json();
        var detail = await Get($"announcements/{id}");
        Assert.Equal("新 True 0", $"{detail.Str("content")} {detail.Bool("isPinned")} {detail.Int("status")}");
        // Users do not see an unpublished announcement at all.
        Assert.Null((await user.Get("/api/app/announcements")).ById(id));
        await admin.Post($"/api/app/admin/announcements/{id}/publish").Json();
        Assert.NotNull((await Get($"announcements?status=1&searchKeyword={title}")).GetProperty("items").ById(id));
        // A plain user may post read, audit and remind, unlike create, update and publish, which
        // return Forbidden.
        foreach (var mark in new[] { "read", "audit", "remind" })
            await user.Post($"/api/app/admin/announcements/{id}/{mark}").Json();
        var seen = (await user.Get("/api/app/announcements")).ById(id)!.Value;
        Assert.Equal((true, true), (seen.Bool("wasRead"), seen.Bool("wasAudited")));
        // After the remind mark, secondsSinceReminded is a number rather than null.
        Assert.Equal(JsonValueKind.Number, seen.GetProperty("secondsSinceReminded").ValueKind);

        await user.GetAsync("/api/app/admin/preferences").Json(Forbidden);
        var signature = Guid.NewGuid().ToString("N");
        await admin.Post("/api/app/admin/preferences", new { signature }).Json();
        Assert.Equal(signature, (await Get("preferences")).Str("signature"));
        var self = await Get("user");
        Assert.Equal((adminId, signature, true), (self.Int("adminId"), self.Str("signature"), self.Bool("isOnline")));

        Assert.NotNull((await Get("recommendations")).ById(runnerId));
        // The response echoes the saved ids in the order they were sent.
        Assert.Equal(runnerId, (await admin.Post("/api/app/admin/recommendations", new { ids = new[] { runnerId } }).Json()).GetProperty("ids")[0].GetInt32());
        await user.Post("/api/app/admin/recommendations", new { ids = new[] { runnerId } }).Json(Forbidden);
        Assert.True((await Get("finance/summary")).GetProperty("revenue").TryGetProperty("thisMonth", out _));
        await user.GetAsync("/api/app/admin/finance/summary").Json(Forbidden);
    }

    [Fact]
    public async Task Complaints_are_submitted_by_parties_reported_and_listed_for_staff()
    {
        var admin = await app.AdminAsync();
        var (ownerToken, ownerId) = await app.PartyAsync();
        var (runnerToken, runnerId) = await app.PartyAsync(runner: true);
        var stranger = app.Client((await app.PartyAsync()).Token);
        var owner = app.Client(ownerToken);
        // The order is InProgress with a runner, so both owner and runner are parties to it.
        var id = app.AddOrder(ownerId, OrderStatus.InProgress, runnerId);

        // A user who is not a party to the order cannot complain about it.
        await stranger.Post("/api/Complaint/submit", new { orderId = id, complaintType = "late" }).Json(Forbidden);
        var complaintId = (await owner.Post("/api/Complaint/submit", new { orderId = id, complaintType = "late", evidence = "图" }).Json()).Int("complaintId");
        Assert.Equal("late", (await owner.Get($"/api/Complaint/order/{id}")).ById(complaintId)!.Value.Str("complaintType"));
        Assert.NotNull((await owner.Get($"/api/Complaint/user/{ownerId}?status=pending")).ById(complaintId));
        await stranger.GetAsync($"/api/Complaint/order/{id}").Json(Forbidden);
        await stranger.GetAsync($"/api/Complaint/user/{ownerId}").Json(Forbidden);

        // The runner, not the owner, reports this issue. The fromUserId check below depends on
        // that.
        var issue = await app.Client(runnerToken).Post("/api/Complaint/report-issue", new { orderId = id, issueType = "lost", reason = "丢件", expectedAmount = 3 }).Json();
        Assert.Equal((3m, "pending"), (issue.Dec("expectedAmount"), issue.Str("status")));
        var flagged = app.Db(db => db.Orders.Find(id)!);
        // Reporting an issue also flags the order itself as an exception and stores the reason.
        Assert.Equal((true, "丢件"), (flagged.IsException, flagged.ExceptionReason));
        var pending = app.AddOrder(ownerId, OrderStatus.Pending);
        // An issue cannot be reported on a pending order that has no runner.
        await owner.Post("/api/Complaint/report-issue", new { orderId = pending, issueType = "lost" }).Json(BadRequest);

        await stranger.GetAsync("/api/Complaint/admin/tickets").Json(Forbidden);
        var tickets = await admin.Get("/api/Complaint/admin/tickets?status=pending");
        Assert.Equal(runnerId, tickets.ById(issue.Int("issueId"))!.Value.Int("fromUserId"));
        // A complaint by the owner is aimed at the other party, the runner.
        Assert.Equal(runnerId, (await admin.Get("/api/Complaint/admin/all")).ById(complaintId)!.Value.Int("toUserId"));
        // A complaint id can be used directly as a ticket id.
        var ticket = await admin.Get($"/api/Complaint/admin/tickets/{complaintId}");
        Assert.Equal((ownerId, "图"), (ticket.Int("fromUserId"), ticket.Str("evidence")));
    }

    [Fact]
    public async Task File_upload_stores_serves_and_records_the_file()
    {
        var (token, userId) = await app.PartyAsync(verified: false);
        var client = app.Client(token);
        // Sixteen random bytes give a known FileSize of 16 and content that no other upload
        // shares.
        var bytes = Guid.NewGuid().ToByteArray();
        await app.Client().PostAsync("/api/File/upload", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "photo.png" } }).Json(Unauthorized);
        // Only the .txt name differs from the good upload, so the extension alone causes the
        // rejection.
        await client.PostAsync("/api/File/upload", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "a.txt" } }).Json(BadRequest);
        var url = (await client.PostAsync("/api/File/upload", new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", "photo.png" } }).Json()).Str("url")!;
        try
        {
            Assert.Equal(bytes, await client.GetByteArrayAsync(url));
            var meta = app.Db(db => db.FileMetadatas.Single(f => f.FileUrl == url));
            Assert.Equal(("photo.png", (int?)userId, 16L), (meta.OriginalFileName, meta.UploadedBy, meta.FileSize));
        }
        finally
        {
            // The url is root-relative. Without TrimStart, Path.Combine would treat it as rooted
            // and drop the web root.
            File.Delete(Path.Combine(app.Factory.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath, url.TrimStart('/')));
        }
    }

    [Fact]
    public async Task Orders_are_published_shown_and_run_from_accept_to_confirm()
    {
        var (ownerToken, ownerId) = await app.PartyAsync();
        var (runnerToken, runnerId) = await app.PartyAsync(runner: true);
        var staff = await app.AdminAsync();
        var (owner, runner, unverified) = (app.Client(ownerToken), app.Client(runnerToken), app.Client((await app.PartyAsync(verified: false)).Token));
        // The same body is used for every call, so only the order type varies between the accepted
        // and refused publishes.
        object Publish(string type) => new { orderType = type, itemName = "快递", deliveryLocation = "宿舍", contactPhone = "13700000000", pickupCode = "A-1", commission = 6, payer = "Runner" };

        await unverified.Post("/api/Order/publish", Publish("Pickup")).Json(Forbidden);
        // "Help" is not an accepted order type.
        await owner.Post("/api/Order/publish", Publish("Help")).Json(BadRequest);
        var id = (await owner.Post("/api/Order/publish", Publish("Pickup")).Json()).Int("orderId");
        // The config can be read without a token.
        Assert.Equal(JsonValueKind.Number, (await app.Client().Get("/api/Order/config")).GetProperty("errand").ValueKind);

        Assert.Equal("A-1", (await owner.Get($"/api/Order/{id}")).Str("pickupCode"));
        var reduced = await staff.Get($"/api/Order/{id}");
        // Staff see the owner id but not the pickup code, which only the owner gets.
        Assert.Equal((ownerId, null), (reduced.Int("ownerId"), reduced.Str("pickupCode")));
        await unverified.GetAsync($"/api/Order/{id}").Json(Forbidden);

        Assert.Equal("Accepted", (await runner.Post($"/api/Order/{id}/accept").Json()).Str("status"));
        Assert.Equal("PickupConfirmed", (await runner.Post($"/api/Order/{id}/pickup").Json()).Str("status"));
        Assert.Equal("Delivered", (await runner.Post($"/api/Order/{id}/send").Json()).Str("status"));
        Assert.Equal("Completed", (await owner.Post($"/api/Order/{id}/confirm").Json()).Str("status"));
        // Confirming the order books the earning for the runner.
        Assert.Equal(runnerId, app.Db(db => db.Earnings.Single(e => e.OrderId == id).UserId));
    }

    [Fact]
    public async Task Payment_query_worker_marks_queried_orders_paid_or_failed()
    {
        // This separate host has workers enabled, so the payment query worker runs. Disposing it
        // stops the worker.
        using var workers = app.Factory.WithWebHostBuilder(b => b.UseSetting("CampusErrand:WorkersEnabled", "true"));
        var (runnerToken, _) = await app.PartyAsync(runner: true);
        var (_, ownerId) = await app.PartyAsync();
        var runner = workers.CreateClient();
        runner.DefaultRequestHeaders.Authorization = new("Bearer", runnerToken);
        int Waiting(bool pay)
        {
            var trade = Guid.NewGuid().ToString("N");
            // Registers the trade number with its outcome, so one order ends up paid and the other
            // failed.
            TencentPayService.MarkTrade(trade, pay);
            // NextPayQueryAt lies an hour ahead, so a result within the wait below can only come
            // from the query triggered by accept.
            return app.AddOrder(ownerId, OrderStatus.Pending, set: o => (o.Payer, o.PayStatus, o.OutTradeNo, o.NextPayQueryAt) = (OrderPayer.Owner, OrderPayStatus.PayPending, trade, DateTime.UtcNow.AddHours(1)));
        }
        var (paid, failed) = (Waiting(true), Waiting(false));

        // Accepting an order still waiting for payment is refused but has it queried at once.
        foreach (var id in new[] { paid, failed })
            await runner.Post($"/api/Order/{id}/accept").Json(BadRequest);
        // Polls every 100 ms, up to 100 times (about 10 s), until neither order is PayPending. If
        // the time runs out, the assertions below fail.
        for (var i = 0; i < 100 && app.Db(db => db.Orders.Count(o => (o.Id == paid || o.Id == failed) && o.PayStatus == OrderPayStatus.PayPending)) > 0; i++)
            await Task.Delay(100);

        var orders = app.Db(db => db.Orders.Where(o => o.Id == paid || o.Id == failed).ToDictionary(o => o.Id));
        // PayQueryCount of 1 shows the order was queried exactly once.
        Assert.Equal((OrderPayStatus.Paid, 1), (orders[paid].PayStatus, orders[paid].PayQueryCount));
        Assert.Equal((OrderPayStatus.PayFailed, "QUERY_PAY_FAILED"), (orders[failed].PayStatus, orders[failed].PayErrorCode));
        // Once the order is paid, the same accept succeeds.
        Assert.Equal("Accepted", (await runner.Post($"/api/Order/{paid}/accept").Json()).Str("status"));
    }
}
