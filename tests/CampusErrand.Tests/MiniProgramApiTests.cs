using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using CampusErrand.Models;
using static System.Net.HttpStatusCode;

namespace CampusErrand.Tests;

/// <summary>The jobs of the mini-program API, one test each, through HTTP.</summary>
[Collection("app")]
public class MiniProgramApiTests(AppFixture app)
{
    [Fact]
    public async Task WeChat_login_creates_user_once_and_rejects_bad_code_or_data()
    {
        var phone = Steps.Phone();
        var first = await app.LoginAsync(phone);
        // Logging in again with the same phone returns the existing user instead of creating one.
        Assert.Equal(first.UserId, (await app.LoginAsync(phone)).UserId);
        Assert.NotEqual(first.UserId, (await app.UserAsync()).UserId);
        await app.Client(first.Token).GetAsync("/api/protected").Json();
        // A code with a space and "!" is refused before anything else.
        await app.Client().Post("/api/auth/login", new { code = "bad code!", encryptedData = "x", iv = "x" }).Json(BadRequest);
        // The code is well formed and both fields are valid Base64, yet the data does not decrypt
        // to usable content, so the login is refused.
        await app.Client().Post("/api/auth/login", new { code = "goodcode", encryptedData = Convert.ToBase64String(new byte[32]), iv = Convert.ToBase64String(new byte[16]) }).Json(BadRequest);
    }

    [Fact]
    public async Task Admin_login_and_auth_checks()
    {
        await app.Client().Post("/api/admin/auth/login", new { username = "admin", password = "wrong" }).Json(BadRequest);
        // A derived host with Admin:Password set to null. Admin login must fail there even with
        // this password.
        using var unset = app.Factory.WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, c) => c.AddInMemoryCollection([new("Admin:Password", null)])));
        await unset.CreateClient().Post("/api/admin/auth/login", new { username = "admin", password = "admin123" }).Json(BadRequest);
        var user = await app.UserAsync();
        await app.Client().GetAsync("/api/protected").Json(Unauthorized);
        // A user token is authenticated but lacks the admin role, so the result is Forbidden
        // rather than Unauthorized.
        await app.Client(user.Token).GetAsync("/api/admin/protected").Json(Forbidden);
        Assert.Equal("admin ok", (await (await app.AdminAsync()).Get("/api/admin/protected")).GetString());
    }

    [Fact]
    public async Task Dashboard_counts_new_order_and_user()
    {
        var admin = await app.AdminAsync();
        // Exact +1 deltas hold only because tests in the "app" collection do not run in parallel.
        var before = await admin.Get("/api/admin/dashboard");
        await app.OrderAsync((await app.UserAsync()).Token);
        var after = await admin.Get("/api/admin/dashboard");
        foreach (var key in new[] { "totalOrders", "pendingOrders", "todayOrders", "totalUsers" })
            Assert.Equal(before.Int(key) + 1, after.Int(key));
        // Index 6 of dailyOrders is the entry that counts the order just created.
        Assert.Equal(before.GetProperty("dailyOrders")[6].Int("count") + 1, after.GetProperty("dailyOrders")[6].Int("count"));
    }

    [Fact]
    public async Task Banners_admin_crud_and_public_list_of_enabled()
    {
        var admin = await app.AdminAsync();
        await admin.Post("/api/admin/banners", new { imageUrl = "", linkType = "Page", linkUrl = "/p" }).Json(BadRequest);
        await admin.Post("/api/admin/banners", new { imageUrl = "/a.png", linkType = "Nowhere", linkUrl = "/p" }).Json(BadRequest);
        // The link type is sent in lowercase; the public list returns it normalised to "Page".
        var id = (await admin.Post("/api/admin/banners", new { imageUrl = "/a.png", linkType = "page", linkUrl = "/p", isEnabled = true }).Json(Created)).Id();
        Assert.Equal("Page", (await app.Client().Get("/api/banners")).ById(id)?.Str("linkType"));
        await admin.Put($"/api/admin/banners/{id}", new { imageUrl = "/b.png", linkType = "Url", linkUrl = "https://x", isEnabled = false }).Json();
        // A disabled banner leaves the public list, but the admin list still shows it with the new
        // image.
        Assert.Null((await app.Client().Get("/api/banners")).ById(id));
        Assert.Equal("/b.png", (await admin.Get("/api/admin/banners")).ById(id)?.Str("imageUrl"));
        await admin.DeleteAsync($"/api/admin/banners/{id}").Json(NoContent);
        Assert.Null((await admin.Get("/api/admin/banners")).ById(id));
    }

    [Fact]
    public async Task Service_entries_public_enabled_and_admin_update()
    {
        // Entries are seeded directly, one enabled and one disabled.
        var (on, off) = app.Db(db =>
        {
            var a = new ServiceEntry { Name = "代取", IconUrl = "/i.png", PagePath = "/p" };
            var b = new ServiceEntry { Name = "代买", IconUrl = "/j.png", PagePath = "/q", IsEnabled = false };
            db.ServiceEntries.AddRange(a, b);
            db.SaveChanges();
            return (a.Id, b.Id);
        });
        var admin = await app.AdminAsync();
        Assert.NotNull((await app.Client().Get("/api/service-entries")).ById(on));
        Assert.Null((await app.Client().Get("/api/service-entries")).ById(off));
        Assert.NotNull((await admin.Get("/api/admin/service-entries")).ById(off));
        // A blank iconUrl is refused, so the entry is neither updated nor enabled.
        await admin.Put($"/api/admin/service-entries/{off}", new { iconUrl = " ", isEnabled = true }).Json(BadRequest);
        await admin.Put($"/api/admin/service-entries/{off}", new { iconUrl = "/k.png", sortOrder = 2, isEnabled = true }).Json();
        Assert.Equal("/k.png", (await app.Client().Get("/api/service-entries")).ById(off)?.Str("iconUrl"));
    }

    [Fact]
    public async Task Order_create_checks_type_commission_and_goods_amount()
    {
        var c = app.Client((await app.UserAsync()).Token);
        object Body(string type, decimal commission, decimal? goods = null) =>
            new { orderType = type, itemName = "x", deliveryLocation = "y", phone = "1", commission, goodsAmount = goods };
        await c.Post("/api/orders", Body("Teleport", 5)).Json(BadRequest);
        // Both 0.9 and 1.25 are refused as commissions, while 2.5 and 3 pass below.
        await c.Post("/api/orders", Body("Errand", 0.9m)).Json(BadRequest);
        await c.Post("/api/orders", Body("Errand", 1.25m)).Json(BadRequest);
        // A purchase needs a goods amount.
        await c.Post("/api/orders", Body("Purchase", 5)).Json(BadRequest);
        // For a purchase, total = commission + goods: 2.5 + 10 = 12.5.
        Assert.Equal(12.5m, (await c.Post("/api/orders", Body("Purchase", 2.5m, 10)).Json(Created)).Dec("totalAmount"));
        // For an errand, the goods amount is ignored: the total is the commission 3, not 13.
        var errand = await c.Post("/api/orders", Body("Errand", 3, 10)).Json(Created);
        Assert.Equal(("Pending", 3m), (errand.Str("status"), errand.Dec("totalAmount")));
    }

    [Fact]
    public async Task Order_detail_phone_for_parties_and_mine_taken_filters()
    {
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var other = app.Client((await app.UserAsync()).Token);
        var taken = await app.OrderAsync(owner.Token);
        var open = await app.OrderAsync(owner.Token, type: "Purchase", goodsAmount: 1);
        await app.Client(runner.Token).Post($"/api/orders/{taken}/accept").Json();
        Assert.Equal("13800000000", (await app.Client(owner.Token).Get($"/api/orders/{taken}")).Str("phone"));
        Assert.Equal("13800000000", (await app.Client(runner.Token).Get($"/api/orders/{taken}")).Str("phone"));
        var seen = await other.Get($"/api/orders/{taken}");
        // A non-party gets a null phone but still sees which runner took the order.
        Assert.Equal((JsonValueKind.Null, runner.UserId), (seen.GetProperty("phone").ValueKind, seen.Int("runnerUid")));
        await other.GetAsync("/api/orders/999999999").Json(NotFound);

        var mine = app.Client(owner.Token);
        // The owner is new, so "mine" holds just these two orders, listed in ascending id order.
        Assert.Equal(new[] { taken, open }.Order(), (await mine.Get("/api/orders/mine")).Ids());
        Assert.Equal([taken], (await mine.Get("/api/orders/mine?status=InProgress")).Ids());
        Assert.Equal([open], (await mine.Get("/api/orders/mine?orderType=Purchase")).Ids());
        // An unknown status value is a BadRequest, not an empty list.
        await mine.GetAsync("/api/orders/mine?status=Nope").Json(BadRequest);
        var runs = app.Client(runner.Token);
        Assert.Equal([taken], (await runs.Get("/api/orders/taken?orderType=Errand")).Ids());
        Assert.Empty((await runs.Get("/api/orders/taken?status=Completed")).Ids());
    }

    [Fact]
    public async Task Order_flow_accept_complete_reject_confirm_and_cancel()
    {
        var admin = await app.AdminAsync();
        // freeze_days is set to 3 before confirming and then set to 1 again, for the tests that
        // follow.
        await admin.Put("/api/admin/config/freeze_days", new { value = "3" }).Json();
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var (o, r) = (app.Client(owner.Token), app.Client(runner.Token));
        var id = await app.OrderAsync(owner.Token, 6);
        Assert.Equal("InProgress", (await r.Post($"/api/orders/{id}/accept").Json()).Str("status"));
        Assert.Equal("WaitConfirm", (await r.Post($"/api/orders/{id}/complete", new { completionProof = "/p.png" }).Json()).Str("status"));
        Assert.Equal("/p.png", (await o.Get($"/api/orders/{id}")).Str("completionProof"));
        // When the owner rejects a completion, the order goes back to InProgress. The runner can
        // then complete again without proof.
        Assert.Equal("InProgress", (await o.Post($"/api/orders/{id}/reject").Json()).Str("status"));
        await r.Post($"/api/orders/{id}/complete").Json();
        Assert.Equal("Completed", (await o.Post($"/api/orders/{id}/confirm").Json()).Str("status"));
        await admin.Put("/api/admin/config/freeze_days", new { value = "1" }).Json();

        var earning = (await r.Get("/api/earnings/records")).ById(id, "orderId")!.Value;
        Assert.Equal("Frozen", earning.Str("status"));
        // Net earning = commission − platform fee, here 6 − platformFee.
        Assert.Equal(6m - earning.Dec("platformFee"), earning.Dec("netEarning"));
        // frozenUntil lies three days after confirmation. The one-minute lower margin covers the
        // time since then.
        Assert.InRange(earning.GetProperty("frozenUntil").GetDateTime(), DateTime.UtcNow.AddDays(3).AddMinutes(-1), DateTime.UtcNow.AddDays(3));

        var cancel = await app.OrderAsync(owner.Token);
        Assert.Equal("Cancelled", (await o.Post($"/api/orders/{cancel}/cancel").Json()).Str("status"));
    }

    [Fact]
    public async Task Review_moves_runner_score_and_disable_moves_it_back()
    {
        var admin = await app.AdminAsync();
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var id = await app.ConfirmedAsync(owner.Token, runner.Token);
        async Task<int> Score() => (await admin.Get("/api/admin/runners")).ById(runner.UserId, "userId")!.Value.Int("runnerScore");
        var start = await Score();
        var review = (await app.Client(owner.Token).Post($"/api/orders/{id}/review", new { rating = 5, content = "好" }).Json()).Id();
        // A 5-star review adds 2 to the score, and disabling the review takes the 2 away again.
        Assert.Equal(start + 2, await Score());
        // An order can be reviewed only once.
        await app.Client(owner.Token).Post($"/api/orders/{id}/review", new { rating = 4 }).Json(BadRequest);
        Assert.NotNull((await admin.Get($"/api/admin/reviews?runnerId={runner.UserId}")).ById(review));
        Assert.True((await admin.Put($"/api/admin/reviews/{review}/disable").Json()).GetProperty("isDisabled").GetBoolean());
        Assert.Equal(start, await Score());
        // A review that is already disabled cannot be disabled again.
        await admin.Put($"/api/admin/reviews/{review}/disable").Json(BadRequest);
    }

    [Fact]
    public async Task Price_change_answered_and_total_recomputed_on_acceptance()
    {
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var (o, r) = (app.Client(owner.Token), app.Client(runner.Token));
        var id = await app.OrderAsync(owner.Token, 5, "Purchase", 10);
        await r.Post($"/api/orders/{id}/accept").Json();
        // The difference is new price − current goods amount: 20 − 10 = 10.
        var change = await r.Post($"/api/orders/{id}/price-change", new { changeType = "GoodsAmount", newPrice = 20 }).Json(Created);
        Assert.Equal(10m, change.Dec("difference"));
        await r.Post($"/api/orders/{id}/price-change", new { changeType = "Commission", newPrice = 8 }).Json(BadRequest);
        // The runner proposed this change, so the runner cannot answer it. Only the owner can.
        await r.Put($"/api/orders/{id}/price-change/{change.Id()}", new { action = "Accepted" }).Json(BadRequest);
        await o.Put($"/api/orders/{id}/price-change/{change.Id()}", new { action = "Accepted" }).Json();
        // After acceptance, the total = commission + new goods amount: 5 + 20 = 25.
        Assert.Equal(25m, (await o.Get($"/api/orders/{id}")).Dec("totalAmount"));

        var second = (await o.Post($"/api/orders/{id}/price-change", new { changeType = "Commission", newPrice = 8 }).Json(Created)).Id();
        Assert.Equal("Rejected", (await r.Put($"/api/orders/{id}/price-change/{second}", new { action = "Rejected" }).Json()).Str("status"));
        // A rejected change leaves the total at 25.
        Assert.Equal(25m, (await o.Get($"/api/orders/{id}")).Dec("totalAmount"));

        // A change still pending when the order is confirmed can no longer be accepted.
        var late = (await o.Post($"/api/orders/{id}/price-change", new { changeType = "Commission", newPrice = 9 }).Json(Created)).Id();
        await r.Post($"/api/orders/{id}/complete").Json();
        await o.Post($"/api/orders/{id}/confirm").Json();
        await r.Put($"/api/orders/{id}/price-change/{late}", new { action = "Accepted" }).Json(BadRequest);
        Assert.Equal(25m, (await o.Get($"/api/orders/{id}")).Dec("totalAmount"));
    }

    [Fact]
    public async Task Shops_admin_crud_with_banners_and_dishes_and_public_views()
    {
        var admin = await app.AdminAsync();
        object Shop(string name, string feeType) => new { name, photo = "/s.png", location = "一食堂", packingFeeType = feeType, packingFeeAmount = 1 };
        // Validation errors name the offending field.
        Assert.Equal("name", (await admin.Post("/api/admin/shops", Shop("", "None")).Json(BadRequest)).GetProperty("errors")[0].Str("field"));
        await admin.Post("/api/admin/shops", Shop("面馆", "Weird")).Json(BadRequest);
        var shop = (await admin.Post("/api/admin/shops", Shop("面馆", "PerOrder")).Json(Created)).Id();
        await admin.Put($"/api/admin/shops/{shop}", Shop("新面馆", "PerItem")).Json();

        var banner = (await admin.Post($"/api/admin/shops/{shop}/banners", new { imageUrl = "/b.png" }).Json(Created)).Id();
        var gone = (await admin.Post($"/api/admin/shops/{shop}/banners", new { imageUrl = "/c.png" }).Json(Created)).Id();
        await admin.DeleteAsync($"/api/admin/shops/{shop}/banners/{gone}").Json(NoContent);
        Assert.Equal([banner], (await admin.Get($"/api/admin/shops/{shop}/banners")).Ids());

        var dishes = $"/api/admin/shops/{shop}/dishes";
        await admin.Post(dishes, new { name = "", photo = "/d.png", price = 1 }).Json(BadRequest);
        var dish = (await admin.Post(dishes, new { name = "拉面", photo = "/d.png", price = 12 }).Json(Created)).Id();
        var hidden = (await admin.Post(dishes, new { name = "炒饭", photo = "/e.png", price = 8 }).Json(Created)).Id();
        await admin.Put($"{dishes}/{hidden}", new { name = "炒饭", photo = "/e.png", price = 9, isEnabled = false }).Json();
        // The admin list and dishCount include the disabled dish: 2.
        Assert.Equal(2, (await admin.Get(dishes)).GetArrayLength());
        Assert.Equal(2, (await admin.Get("/api/admin/shops")).ById(shop)?.Int("dishCount"));

        var detail = await app.Client().Get($"/api/shops/{shop}");
        Assert.Equal(("新面馆", "PerItem"), (detail.Str("name"), detail.Str("packingFeeType")));
        // The public detail shows only the enabled dish.
        Assert.Equal([dish], detail.GetProperty("dishes").Ids());
        Assert.Equal([banner], detail.GetProperty("banners").Ids());
        Assert.NotNull((await app.Client().Get("/api/shops")).ById(shop));

        await admin.DeleteAsync($"{dishes}/{dish}").Json(NoContent);
        await admin.DeleteAsync($"/api/admin/shops/{shop}").Json(NoContent);
        // After the shop is deleted, its public page is NotFound.
        await app.Client().GetAsync($"/api/shops/{shop}").Json(NotFound);
    }

    [Fact]
    public async Task Runner_certification_submit_status_list_and_review()
    {
        var user = await app.UserAsync();
        var c = app.Client(user.Token);
        var admin = await app.AdminAsync();
        Assert.Equal("None", (await c.Get("/api/runner/certification")).Str("status"));
        await c.Post("/api/runner/certification", new { realName = "", phone = "1" }).Json(BadRequest);
        var cert = (await c.Post("/api/runner/certification", new { realName = "张三", phone = "13700000000" }).Json(Created)).Id();
        // A second submission is refused while the first one is pending.
        await c.Post("/api/runner/certification", new { realName = "张三", phone = "13700000000" }).Json(BadRequest);
        Assert.Equal("Pending", (await c.Get("/api/runner/certification")).Str("status"));
        Assert.NotNull((await admin.Get("/api/admin/certifications?status=Pending")).ById(cert));
        await admin.Put($"/api/admin/certifications/{cert}", new { status = "Maybe" }).Json(BadRequest);
        await admin.Put($"/api/admin/certifications/{cert}", new { status = "Approved" }).Json();
        // An approved certification cannot be turned into a rejection.
        await admin.Put($"/api/admin/certifications/{cert}", new { status = "Rejected" }).Json(BadRequest);
        Assert.Equal("Approved", (await c.Get("/api/runner/certification")).Str("status"));
        // Once approved, the certification leaves the Pending list.
        Assert.Null((await admin.Get("/api/admin/certifications?status=Pending")).ById(cert));
        Assert.Equal(UserRole.Runner, app.Db(db => db.Users.Find(user.UserId)!.Role));
    }

    [Fact]
    public async Task Earnings_overview_records_and_withdraw_rejections()
    {
        var user = await app.UserAsync();
        // This earning stays frozen until tomorrow, so the available amount is 0.
        app.Earn(user.UserId, await app.OrderAsync(user.Token), 4.5m, EarningStatus.Frozen, DateTime.UtcNow.AddDays(1));
        var c = app.Client(user.Token);
        var overview = await c.Get("/api/earnings");
        Assert.Equal((4.5m, 0m), (overview.Dec("frozenAmount"), overview.Dec("availableAmount")));
        Assert.Equal("Frozen", (await c.Get("/api/earnings/records"))[0].Str("status"));
        object WithdrawBody(decimal amount, string method = "WeChat", string qr = "/qr.png") => new { amount, paymentMethod = method, qrCodeImage = qr };
        // Refused in turn: 0.5, an amount with three decimals, an unknown method, a blank QR
        // image, and 2 when only 0 is available.
        foreach (var bad in new[] { WithdrawBody(0.5m), WithdrawBody(1.005m), WithdrawBody(2, "Cash"), WithdrawBody(2, qr: " "), WithdrawBody(2) })
            await c.Post("/api/earnings/withdraw", bad).Json(BadRequest);
        // Refused requests leave no withdrawal record.
        Assert.Equal(0, (await c.Get("/api/earnings/withdrawals")).GetArrayLength());
    }

    [Fact]
    public async Task Commission_rules_replaced_and_read_in_min_amount_order()
    {
        var admin = await app.AdminAsync();
        // The rules are sent out of order and read back sorted by minAmount. A null maxAmount
        // means no upper bound.
        await admin.Put("/api/admin/commission-rules", new[] { Steps.Rule(10, null, "Percentage", 0.1m), Steps.Rule(0, 10, "Fixed", 1) }).Json();
        var rules = await admin.Get("/api/admin/commission-rules");
        Assert.Equal([0m, 10m], rules.EnumerateArray().Select(r => r.Dec("minAmount")));
        Assert.Equal(("Percentage", JsonValueKind.Null), (rules[1].Str("rateType"), rules[1].GetProperty("maxAmount").ValueKind));
        // An empty array replaces the rules with none.
        await admin.Put("/api/admin/commission-rules", Array.Empty<object>()).Json();
        Assert.Equal(0, (await admin.Get("/api/admin/commission-rules")).GetArrayLength());
    }

    [Fact]
    public async Task Messages_targeted_and_broadcast_unread_counts_and_order_notices()
    {
        var (a, b, admin) = (await app.UserAsync(), await app.UserAsync(), await app.AdminAsync());
        await admin.Post("/api/admin/notifications", new { title = "", content = "x", targetType = "All" }).Json(BadRequest);
        await admin.Post("/api/admin/notifications", new { title = "t", content = "x", targetType = "Nobody" }).Json(BadRequest);
        var all = (await admin.Post("/api/admin/notifications", new { title = "全体", content = "c", targetType = "All" }).Json(Created)).Id();
        var only = (await admin.Post("/api/admin/notifications", new { title = "定向", content = new string('字', 150), targetType = "Specified", targetUserIds = new[] { a.UserId } }).Json(Created)).Id();

        var ca = app.Client(a.Token);
        // The check uses ">=" because broadcasts from other tests also count as unread.
        Assert.True((await ca.Get("/api/messages/unread-count")).Int("systemUnread") >= 2);
        var list = await ca.Get("/api/messages/system");
        Assert.NotNull(list.ById(all));
        // A 150-character content gives a preview 101 characters long. The detail returns all 150.
        Assert.Equal(101, list.ById(only)?.Str("contentPreview")!.Length);
        // Listing the system messages marks them read.
        Assert.Equal(0, (await ca.Get("/api/messages/unread-count")).Int("systemUnread"));
        Assert.True((await ca.Get("/api/messages/system")).ById(only)!.Value.GetProperty("isRead").GetBoolean());
        Assert.Equal(150, (await ca.Get($"/api/messages/system/{only}")).Str("content")!.Length);
        var seenByB = await app.Client(b.Token).Get("/api/messages/system");
        Assert.NotNull(seenByB.ById(all));
        Assert.Null(seenByB.ById(only));
        // A user who was not targeted gets NotFound for the message, not Forbidden.
        await app.Client(b.Token).GetAsync($"/api/messages/system/{only}").Json(NotFound);

        var order = await app.OrderAsync(a.Token);
        await app.Client((await app.RunnerAsync()).Token).Post($"/api/orders/{order}/accept").Json();
        // The accept gives the owner exactly one order notification.
        Assert.Equal(1, (await ca.Get("/api/messages/unread-count")).Int("orderNotificationUnread"));
        Assert.Equal("InProgress", (await ca.Get("/api/messages/order-notifications")).ById(order)?.Str("orderStatus"));
        // Listing order notifications marks them read. The system messages were already read, so
        // totalUnread is 0.
        Assert.Equal(0, (await ca.Get("/api/messages/unread-count")).Int("totalUnread"));
    }

    [Fact]
    public async Task Admin_runners_ban_and_orders_list()
    {
        var admin = await app.AdminAsync();
        var runner = await app.RunnerAsync();
        var owner = await app.UserAsync();
        async Task<bool> Banned() => (await admin.Get("/api/admin/runners")).ById(runner.UserId, "userId")!.Value.GetProperty("isBanned").GetBoolean();
        Assert.False(await Banned());
        // Only runners can be banned; banning an ordinary user is refused.
        await admin.Put($"/api/admin/runners/{owner.UserId}/ban", new { isBanned = true }).Json(BadRequest);
        await admin.Put($"/api/admin/runners/{runner.UserId}/ban", new { isBanned = true }).Json();
        Assert.True(await Banned());
        var id = await app.OrderAsync(owner.Token);
        // A banned runner gets Unauthorized on accept. After the unban, the same accept works.
        await app.Client(runner.Token).Post($"/api/orders/{id}/accept").Json(Unauthorized);
        await admin.Put($"/api/admin/runners/{runner.UserId}/ban", new { isBanned = false }).Json();
        await app.Client(runner.Token).Post($"/api/orders/{id}/accept").Json();

        async Task<JsonElement> Orders(string query) => (await admin.Get("/api/admin/orders?" + query)).GetProperty("items");
        Assert.Equal(runner.UserId, (await Orders("status=InProgress&orderType=Errand")).ById(id)?.Int("runnerId"));
        Assert.Null((await Orders("status=Pending")).ById(id));
        Assert.Null((await Orders("orderType=Food")).ById(id));
    }

    [Fact]
    public async Task Appeal_resolution_recorded_and_shown_to_order_parties()
    {
        var admin = await app.AdminAsync();
        var owner = await app.UserAsync();
        var runner = await app.RunnerAsync();
        var id = await app.OrderAsync(owner.Token);
        // An appeal cannot be opened on a pending order, and resolve is refused until an appeal is
        // open.
        await admin.Post($"/api/admin/orders/{id}/appeal").Json(BadRequest);
        await app.Client(runner.Token).Post($"/api/orders/{id}/accept").Json();
        await admin.Post($"/api/admin/orders/{id}/appeal/resolve", new { result = "r", newStatus = "Cancelled" }).Json(BadRequest);
        Assert.Equal("Appealing", (await admin.Post($"/api/admin/orders/{id}/appeal").Json()).Str("status"));
        // Pending is not an allowed outcome, and a blank result is refused.
        await admin.Post($"/api/admin/orders/{id}/appeal/resolve", new { result = "r", newStatus = "Pending" }).Json(BadRequest);
        await admin.Post($"/api/admin/orders/{id}/appeal/resolve", new { result = " ", newStatus = "Completed" }).Json(BadRequest);
        Assert.Equal("Completed", (await admin.Post($"/api/admin/orders/{id}/appeal/resolve", new { result = "判给跑腿", newStatus = "Completed" }).Json()).Str("status"));
        // Resolving to Completed books the runner's earning, as a confirmation does.
        Assert.Equal(runner.UserId, app.Db(db => db.Earnings.Single(e => e.OrderId == id).UserId));

        Assert.Equal("判给跑腿", (await app.Client(runner.Token).Get($"/api/orders/{id}/appeals"))[0].Str("result"));
        Assert.Equal(1, (await admin.Get($"/api/orders/{id}/appeals")).GetArrayLength());
        // A user who is not a party gets BadRequest here, not Forbidden.
        await app.Client((await app.UserAsync()).Token).GetAsync($"/api/orders/{id}/appeals").Json(BadRequest);
    }

    [Fact]
    public async Task Upload_image_then_served_and_wrong_extension_rejected()
    {
        var c = app.Client((await app.UserAsync()).Token);
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        MultipartFormDataContent Form(string name) => new() { { new ByteArrayContent(png), "file", name } };
        var url = (await c.PostAsync("/api/upload/image", Form("a.PNG")).Json()).Str("url")!;
        // The upper-case extension is stored in lower case.
        Assert.EndsWith(".png", url);
        // The image is served back byte for byte without a token.
        Assert.Equal(png, await app.Client().GetByteArrayAsync(url));
        await c.PostAsync("/api/upload/image", Form("a.exe")).Json(BadRequest);
    }

    [Fact]
    public async Task Config_public_keys_and_admin_upsert()
    {
        var admin = await app.AdminAsync();
        var value = Guid.NewGuid().ToString();
        await admin.Put("/api/admin/config/withdrawal_guide", new { value }).Json();
        // The admin key uses underscores, while the public route uses hyphens.
        Assert.Equal(value, (await app.Client().Get("/api/config/withdrawal-guide")).Str("value"));
        await admin.Put("/api/admin/config/qrcode", new { value = "v2" }).Json();
        Assert.Equal("v2", (await admin.Get("/api/admin/config/qrcode")).Str("value"));
        // Keys outside the allowed set are refused.
        await admin.Put("/api/admin/config/secret", new { value = "x" }).Json(BadRequest);
    }
}
