/*
 * Drives the shop, cart, reward and order endpoints over HTTP against the shared app fixture,
 * seeding most data straight into the database through AddShop, AddProduct, AddOrder and Credit.
 * Each test builds fresh shops, products, buyers, and GUID- or random-based tags, categories and
 * kwai values, so rows left by other tests in the "app" collection do not match its queries. Where
 * a list can still hold other tests' rows, it checks with Contains or All, not equality. Role
 * rules are checked by calling each endpoint anonymously, with a plain user's token and with a
 * role token made by UserWithRoleAsync.
 */
using static System.Net.HttpStatusCode;
using System.Net.Http.Json;
using System.Text.Json;
using CampusErrand.Models;
using Microsoft.AspNetCore.Identity;

namespace CampusErrand.Tests;

/// <summary>The shop, cart, reward and order endpoints of src/Program.cs.</summary>
[Collection("app")]
public class ShopOrderApiTests(AppFixture app)
{
    [Fact]
    public async Task SettingNotes_AnswerNotFoundWhenNone_ThenTheNewest()
    {
        // Clears every note first, so the NotFound below does not depend on earlier tests.
        app.Db(db => { db.Notes.RemoveRange(db.Notes); return db.SaveChanges(); });
        await app.Client().GetAsync("setting/notes").Json(NotFound);

        app.Db(db => { db.Notes.AddRange(new Note { Version = "1.0", NotesECDescription = "旧" }, new Note { Version = "1.1", NotesECDescription = "新" }); return db.SaveChanges(); });
        var note = await app.Client().GetAsync("setting/notes").Json();
        // Of the two notes added, the one with version 1.1 is returned.
        Assert.Equal(("1.1", "新"), (note.Str("version"), note.Str("notesECDescription")));
    }

    [Fact]
    public async Task ProvingPreview_NeedsShopAndProducts_AndShowsBoth()
    {
        var c = app.Client((await app.UserAsync()).Token);
        var shop = app.AddShop();
        var p = app.AddProduct(shop, "奶茶", 12, note: "少冰");
        // A shop id of 0 gives NotFound, and so does a product id of 0 on the next call.
        await c.PostAsJsonAsync("api/orders/proving/preview", new { shopId = 0, productIds = new[] { p } }).Json(NotFound);
        await c.PostAsJsonAsync("api/orders/proving/preview", new { shopId = shop, productIds = new[] { 0 } }).Json(NotFound);

        var preview = await c.PostAsJsonAsync("api/orders/proving/preview", new { shopId = shop, productIds = new[] { p, app.AddProduct(shop, "面包", 5) } }).Json();
        // The manager, phone, delivery fee of 3, address and weixin match the shop AddShop creates
        // with no arguments; the note comes from the first product.
        Assert.Equal(("王店长", "13500000000", 3m, "一食堂一楼", "wx_shop", "少冰"), (preview.Str("managerName"), preview.Str("shopPhone"),
            preview.GetProperty("deliveryFee").GetDecimal(), preview.Str("addressPreview"), preview.Str("shopWeixin"), preview.Str("note")));
        Assert.Equal(2, preview.GetProperty("product").GetArrayLength());
    }

    [Fact]
    public async Task ReturnIssue_RecordsARefundEvent_ListedWithRefundEvents()
    {
        var order = app.AddOrder((await app.UserAsync()).UserId, OrderStatus.Completed, shop: app.AddShop(), goods: 18);
        // The anonymous client is used, and an unknown order id gives NotFound.
        await app.Client().PostAsJsonAsync("returnissues/0", new { reason = "x" }).Json(NotFound);

        var issue = await app.Client().PostAsJsonAsync($"returnissues/{order}", new { reason = "少送一杯" }).Json();
        // The issue's amount is the order's goods amount of 18, and its sender is "system".
        Assert.Equal((order, 18m, "少送一杯", "system"), (issue.GetProperty("orderId").GetInt32(), issue.GetProperty("amount").GetDecimal(), issue.Str("reason"), issue.Str("sender")));
        var events = await app.Client().GetAsync("api/orders/refundevents").Json();
        // The new issue appears among the refund events, matched by id.
        Assert.Contains(events.EnumerateArray(), e => e.GetProperty("id").GetInt32() == issue.GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task SwitchRole_AllowsStudentRunnerShop_AndTheNextTokenCarriesIt()
    {
        var phone = Steps.Phone();
        var (own, id) = await app.LoginAsync(phone);
        var admin = await app.AdminAsync();
        // Without a token the call gets 401, and with the user's own token 403, so only an admin
        // may switch roles.
        await app.Client().PostAsync($"/users/{id}/switch-role?role=Runner", null).Json(Unauthorized);
        await app.Client(own).PostAsync($"/users/{id}/switch-role?role=Runner", null).Json(Forbidden);
        // Admin is refused as a target role, and user id 0 gives NotFound.
        await admin.PostAsync($"/users/{id}/switch-role?role=Admin", null).Json(BadRequest);
        await admin.PostAsync("/users/0/switch-role?role=Runner", null).Json(NotFound);

        // The lowercase "runner" is accepted and stored as Runner.
        var switched = await admin.PostAsync($"/users/{id}/switch-role?role=runner", null).Json();
        Assert.Equal("Runner", switched.Str("role"));
        Assert.Equal(UserRole.Runner, app.Db(db => db.Users.Find(id)!.Role));
        // Logs in again for a fresh token, which a Runner-only route then accepts, unlike the
        // plain user's token in the pending-orders test.
        var (token, _) = await app.LoginAsync(phone);
        await app.Client(token).GetAsync("shop/orders/pending").Json();
    }

    [Fact]
    public async Task ShopOrdersByStatus_NeedTheShopRole()
    {
        var (userToken, owner) = await app.UserAsync();
        var shop = app.AddShop();
        var preparing = app.AddOrder(owner, OrderStatus.Preparing, shop: shop);
        var completed = app.AddOrder(owner, OrderStatus.Completed, shop: shop);
        // A plain user is forbidden; only the Shop role may list shop orders.
        await app.Client(userToken).PostAsync("shop/orders/my?filter=Completed", null).Json(Forbidden);

        var c = app.Client((await app.UserWithRoleAsync("Shop")).Token);
        var done = await c.PostAsync("shop/orders/my?filter=Completed", null).Json();
        Assert.Contains(done.Ids(), i => i == completed);
        Assert.All(done.EnumerateArray(), o => Assert.Equal("Completed", o.Str("status")));
        // Without a filter the list also holds the Preparing order.
        Assert.Contains(preparing, (await c.PostAsync("shop/orders/my", null).Json()).Ids());
    }

    [Fact]
    public async Task PendingOrders_ListOpenErrands_ForRunnersAndOnTheOpenRoute()
    {
        var (userToken, owner) = await app.UserAsync();
        var errand = app.AddOrder(owner, OrderStatus.Pending);
        var shopOrder = app.AddOrder(owner, OrderStatus.Pending, shop: app.AddShop());
        // A plain user is forbidden on the runner route.
        await app.Client(userToken).GetAsync("shop/orders/pending").Json(Forbidden);

        // The runner route and the anonymous orders/pending route must both list the shopless
        // errand and leave out the pending shop order.
        foreach (var list in new[] { await app.Client((await app.UserWithRoleAsync("Runner")).Token).GetAsync("shop/orders/pending").Json(), await app.Client().GetAsync("orders/pending").Json() })
        {
            Assert.Contains(errand, list.Ids());
            Assert.DoesNotContain(shopOrder, list.Ids());
        }
    }

    [Fact]
    public async Task MyPlacedOrders_ForStudents_AndMyAcceptedOrders_ForRunners()
    {
        var (userToken, other) = await app.UserAsync();
        var student = await app.UserWithRoleAsync("Student");
        var runner = await app.UserWithRoleAsync("Runner");
        var pending = app.AddOrder(student.UserId, OrderStatus.Pending);
        app.AddOrder(other, OrderStatus.Pending);
        var taken = app.AddOrder(student.UserId, OrderStatus.Accepted, runner: runner.UserId);
        app.AddOrder(other, OrderStatus.Accepted, runner: (await app.UserAsync()).UserId);
        // A plain user is forbidden; the list needs the Student role.
        await app.Client(userToken).GetAsync("/api/orders/my-placed").Json(Forbidden);

        var placed = await app.Client(student.Token).GetAsync("/api/orders/my-placed").Json();
        // Single shows that only the student's Pending order is listed: the Accepted order and the
        // other user's order are left out.
        var mine = placed.EnumerateArray().Single();
        // Each entry carries a URL ending in the order's API path.
        Assert.EndsWith($"/api/orders/{pending}", mine.Str("url"));

        var c = app.Client(runner.Token);
        // Passing the runner's own id and omitting runnerId give the same single accepted order.
        Assert.Equal(new[] { taken }, (await c.GetAsync($"/api/orders/my-accepted-by-runner?runnerId={runner.UserId}").Json()).Ids());
        Assert.Equal(new[] { taken }, (await c.GetAsync("/api/orders/my-accepted-by-runner").Json()).Ids());
        // Asking for another user's accepted orders is forbidden.
        await c.GetAsync($"/api/orders/my-accepted-by-runner?runnerId={other}").Json(Forbidden);
    }

    [Fact]
    public async Task GoodsByTags_AndAShopsGoodTags()
    {
        // A unique tag prefix keeps other tests' products out of the tag queries.
        var tag = "t" + Guid.NewGuid().ToString("N")[..8];
        var shop = app.AddShop();
        var a = app.AddProduct(shop, "可乐", 3, tags: $"{tag}a, 饮料");
        var b = app.AddProduct(shop, "雪碧", 3, tags: $"{tag}b");
        app.AddProduct(shop, "薯片", 5, tags: "零食");
        var c = app.Client((await app.UserAsync()).Token);

        // Products matching any of the comma-separated tags are returned; ids are sorted before
        // comparing.
        Assert.Equal(new[] { a, b }, (await c.GetAsync($"/api/good/by-tags?tags={tag}a,{tag}b").Json()).Ids().Order());
        Assert.Equal(new[] { b }, (await c.GetAsync($"/api/good/by-tags?tags={tag}b").Json()).Ids());
        var tags = await app.Client().GetAsync($"product/offering/goodtags/{shop}").Json();
        // The shop's tags are split on commas and trimmed ("饮料" has no leading space) and listed
        // once each.
        Assert.Equal(new[] { $"{tag}a", $"{tag}b", "零食", "饮料" }.Order(), tags.EnumerateArray().Select(t => t.GetString()!).Order());
    }

    [Fact]
    public async Task ProductSummariesOfACategory_AndTheRestockComparison()
    {
        var category = "c" + Guid.NewGuid().ToString("N")[..8];
        var shop = app.AddShop();
        // A random kwai keeps the restock lookup from matching another test's product.
        var kwai = Random.Shared.NextInt64(1_000_000_000, 9_000_000_000);
        var p = app.AddProduct(shop, "蛋糕", 20, category: category, stock: 1, kwai: kwai);
        var q = app.AddProduct(shop, "面包", 6, category: category);
        // Both products of the fresh category are listed, p before q.
        Assert.Equal(new[] { p, q }, (await app.Client().GetAsync($"product/offering/allsummary/{category}/categories/list").Json()).Ids());

        var c = app.Client();
        await c.PostAsync($"product/offering/addcart/{p}?buyerid={Steps.Buyer()}", null).Json();
        var buyer = Steps.Buyer();
        await c.PostAsync($"product/offering/addcart/{p}?buyerid={buyer}", null).Json();
        await c.PostAsync($"product/offering/addcart/{p}?buyerid={buyer}", null).Json();
        var restock = await c.GetAsync($"product/offering/restock/{shop}/{kwai}").Json();
        // One buyer adds the product once and another twice, so 3 are in carts against a stock of
        // 1, a shortfall of 2.
        Assert.Equal((1, 3, 2), (restock.GetProperty("stock").GetInt32(), restock.GetProperty("cartQuantity").GetInt32(), restock.GetProperty("shortfall").GetInt32()));
        // An unknown kwai in the shop gives BadRequest.
        await c.GetAsync($"product/offering/restock/{shop}/{kwai + 1}").Json(BadRequest);
    }

    [Fact]
    public async Task ShopSummary_CountsProductsOrdersAndCompletedGoods()
    {
        var owner = (await app.UserAsync()).UserId;
        var shop = app.AddShop();
        app.AddProduct(shop, "A", 1);
        app.AddProduct(shop, "B", 1);
        app.AddOrder(owner, OrderStatus.Completed, shop: shop, goods: 10);
        app.AddOrder(owner, OrderStatus.Completed, shop: shop, goods: 5);
        app.AddOrder(owner, OrderStatus.Pending, shop: shop, goods: 7);

        var s = await app.Client().GetAsync($"/shop/summary?shopId={shop}").Json();
        // Two products and three orders; completed goods are 10 + 5 = 15, and the Pending order's
        // 7 is left out.
        Assert.Equal((2, 3, 2, 1, 15m), (s.GetProperty("productCount").GetInt32(), s.GetProperty("orderCount").GetInt32(),
            s.GetProperty("statusCounts").GetProperty("Completed").GetInt32(), s.GetProperty("statusCounts").GetProperty("Pending").GetInt32(),
            s.GetProperty("completedGoodsAmount").GetDecimal()));
        Assert.StartsWith("店", s.Str("shopName"));
    }

    [Fact]
    public async Task ShopRewards_SummaryClaimAndSettlementSummary()
    {
        var shop = app.AddShop();
        var c = app.Client((await app.UserWithRoleAsync("Shop")).Token);
        // Anonymous claims get 401; with no balance credited the Shop user's claim gets 400.
        await app.Client().PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null).Json(Unauthorized);
        await c.PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null).Json(BadRequest);
        app.Credit(RewardAccountType.Shop, shop, 12.5m);

        Assert.Equal(12.5m, (await c.GetAsync($"/api/delivery/shops/{shop}/rewards/summary").Json()).GetProperty("withdrawableBalance").GetDecimal());
        var claim = await c.PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null).Json();
        Assert.Equal(12.5m, claim.GetProperty("withdrawnAmount").GetDecimal());
        var after = await c.GetAsync($"/api/delivery/shops/{shop}/rewards/summary").Json();
        // After the claim the whole 12.5 is withdrawn and nothing is left to claim.
        Assert.Equal((12.5m, 0m), (after.GetProperty("totalWithdrawn").GetDecimal(), after.GetProperty("withdrawableBalance").GetDecimal()));
        await c.PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null).Json(BadRequest);

        var settlements = await c.GetAsync($"/shop/settlements/summary?shopId={shop}").Json();
        // The settlement summary lists the one claim, matched by its id.
        Assert.Equal((1, 12.5m, claim.GetProperty("id").GetInt32()), (settlements.GetProperty("settlementCount").GetInt32(),
            settlements.GetProperty("totalWithdrawn").GetDecimal(), settlements.GetProperty("settlements")[0].GetProperty("id").GetInt32()));
    }

    [Fact]
    public async Task RunnerRewardClaim_WithdrawsTheBalanceOnce()
    {
        var (token, runner) = await app.UserWithRoleAsync("Runner");
        var c = app.Client(token);
        app.Credit(RewardAccountType.Runner, runner, 4m);
        // The two credits add up to a balance of 6.5.
        app.Credit(RewardAccountType.Runner, runner, 2.5m);
        // A different runner is forbidden to claim this runner's balance.
        await app.Client((await app.UserWithRoleAsync("Runner")).Token).PostAsync($"/api/delivery/runners/rewards/claim?runnerId={runner}", null).Json(Forbidden);
        var claim = await c.PostAsync($"/api/delivery/runners/rewards/claim?runnerId={runner}", null).Json();
        // The claim withdraws 6.5, and its account id is the runner's user id.
        Assert.Equal((6.5m, runner), (claim.GetProperty("withdrawnAmount").GetDecimal(), claim.GetProperty("accountId").GetInt32()));
        // The balance is now empty, so a second claim gets BadRequest.
        await c.PostAsync($"/api/delivery/runners/rewards/claim?runnerId={runner}", null).Json(BadRequest);
    }

    [Fact]
    public async Task AcceptOrder_TakesAPendingShopOrderIntoPreparing()
    {
        var owner = (await app.UserAsync()).UserId;
        var order = app.AddOrder(owner, OrderStatus.Pending, shop: app.AddShop());
        // Anonymous callers get 401 and a Student gets 403; only the Shop role may accept.
        await app.Client().PostAsync($"/api/auth/accept-order/{order}", null).Json(Unauthorized);
        await app.Client((await app.UserWithRoleAsync("Student")).Token).PostAsync($"/api/auth/accept-order/{order}", null).Json(Forbidden);
        var c = app.Client((await app.UserWithRoleAsync("Shop")).Token);
        await c.PostAsync("/api/auth/accept-order/0", null).Json(NotFound);
        // A Pending order with no shop cannot be accepted this way.
        await c.PostAsync($"/api/auth/accept-order/{app.AddOrder(owner, OrderStatus.Pending)}", null).Json(BadRequest);

        Assert.Equal("Preparing", (await c.PostAsync($"/api/auth/accept-order/{order}", null).Json()).Str("status"));
        // The order is no longer Pending, so accepting it again gets BadRequest.
        await c.PostAsync($"/api/auth/accept-order/{order}", null).Json(BadRequest);
    }

    [Fact]
    public async Task Cart_AddRemoveClear_AndClearAShopsReadyCarts()
    {
        var (shopA, shopB) = (app.AddShop(), app.AddShop());
        var (a, b) = (app.AddProduct(shopA, "A", 1), app.AddProduct(shopB, "B", 1));
        var (buyer, other) = (Steps.Buyer(), Steps.Buyer());
        var c = app.Client();
        // An unknown product id gives BadRequest here, not NotFound.
        await c.PostAsync($"product/offering/addcart/0?buyerid={buyer}", null).Json(BadRequest);

        await c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null).Json();
        // Adding the same product again raises the line's quantity to 2.
        Assert.Equal(2, (await c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null).Json()).GetProperty("quantity").GetInt32());
        Assert.Equal(a, (await c.PostAsync($"product/offering/remove/{a}?buyerId={buyer}", null).Json()).GetProperty("productId").GetInt32());
        // The line had quantity 2, yet this second remove fails, so one remove drops the whole
        // line.
        await c.PostAsync($"product/offering/remove/{a}?buyerId={buyer}", null).Json(BadRequest);

        await c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null).Json();
        await c.PostAsync($"product/offering/addcart/{b}?buyerid={buyer}", null).Json();
        // Clearing returns the number of lines removed, one per product.
        Assert.Equal(2, (await c.PostAsync($"product/offering/cartclear/{buyer}", null).Json()).GetInt32());

        await c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null).Json();
        await c.PostAsync($"product/offering/addcart/{b}?buyerid={other}", null).Json();
        // Only shop A's ready carts are cleared: one line, while the other buyer's shop B line
        // stays, as the next clear shows.
        Assert.Equal(1, (await c.PostAsync($"product/offering/cartreadyclear/{shopA}/clear", null).Json()).GetInt32());
        Assert.Equal(1, (await c.PostAsync($"product/offering/cartclear/{other}", null).Json()).GetInt32());
    }

    [Fact]
    public async Task CheckoutFromCart_MakesAShopOrderWithItsDelivery()
    {
        var (token, buyer) = await app.UserAsync();
        var shop = app.AddShop();
        var (tea, bread) = (app.AddProduct(shop, "奶茶", 10), app.AddProduct(shop, "面包", 5));
        var c = app.Client(token);
        // Two teas at 10 and one bread at 5 make the goods amount of 25.
        foreach (var p in new[] { tea, tea, bread }) await c.PostAsync($"product/offering/addcart/{p}?buyerid={buyer}", null).Json();

        var delivery = new { deliveryLocation = "3号楼", phone = "13500001111", remark = "放门口" };
        var order = await c.PostAsJsonAsync($"product/offering/cartreadycreate/{buyer}/{shop}", delivery).Json();
        Assert.Equal((shop, "Pending", 25m, "3号楼"), (order.GetProperty("shopId").GetInt32(), order.Str("status"), order.GetProperty("goodsAmount").GetDecimal(), order.Str("deliveryLocation")));
        // The cart was used up by the checkout, so a second checkout gets BadRequest.
        await c.PostAsJsonAsync($"product/offering/cartreadycreate/{buyer}/{shop}", delivery).Json(BadRequest);

        Assert.Equal(new[] { order.GetProperty("id").GetInt32() }, (await c.PostAsync($"api/orders/getshoporder/{shop}", null).Json()).Ids());
        // The shop order links to an Errand order with commission 3 and the same delivery
        // location.
        var errand = await c.GetAsync($"/api/orders/{order.GetProperty("deliveryOrderId").GetInt32()}/summary").Json();
        Assert.Equal(("Errand", 3m, "3号楼"), (errand.Str("orderType"), errand.GetProperty("commission").GetDecimal(), errand.Str("deliveryLocation")));
        await c.GetAsync("/api/orders/0/summary").Json(NotFound);
    }

    [Fact]
    public async Task ManualCheckout_MakesOneInShopOrderPerBuyer()
    {
        var buyers = new[] { (await app.UserAsync()).UserId, (await app.UserAsync()).UserId };
        var shop = app.AddShop();
        var p = app.AddProduct(shop, "饭团", 4);
        var c = app.Client();
        foreach (var b in buyers) await c.PostAsync($"product/offering/addcart/{p}?buyerid={b}", null).Json();

        var orders = await c.PostAsync($"product/{shop}/checkout/manual", null).Json();
        // Each buyer gets exactly one order from the shop's carts.
        Assert.Equal(buyers.Order(), orders.EnumerateArray().Select(o => o.GetProperty("ownerId").GetInt32()).Order());
        // Manual checkout makes in-shop orders with no linked delivery order.
        Assert.All(orders.EnumerateArray(), o => Assert.Equal(JsonValueKind.Null, o.GetProperty("deliveryOrderId").ValueKind));
        // The carts are used up, so a second manual checkout gets BadRequest.
        await c.PostAsync($"product/{shop}/checkout/manual", null).Json(BadRequest);
    }

    [Fact]
    public async Task AllOrdersOfAStatus_ByName_UnknownIsAnError()
    {
        var order = app.AddOrder((await app.UserAsync()).UserId, OrderStatus.Delivering, shop: app.AddShop());
        // The status is named in the path; an unknown name gives BadRequest.
        var list = await app.Client().PostAsync("api/orders/allorders/Delivering", null).Json();
        Assert.Contains(order, list.Ids());
        Assert.All(list.EnumerateArray(), o => Assert.Equal("Delivering", o.Str("status")));
        await app.Client().PostAsync("api/orders/allorders/Nope", null).Json(BadRequest);
    }

    [Fact]
    public async Task ConfirmPickedGoods_AndCancel_EachOnlyFromTheirStates()
    {
        var (ownerToken, owner) = await app.UserAsync();
        var runner = (await app.UserAsync()).UserId;
        var shop = app.AddShop();
        var c = app.Client((await app.UserWithRoleAsync("Shop")).Token);
        // A Pending shop order whose delivery order has no runner yet.
        var pending = app.AddOrder(owner, OrderStatus.Pending, shop: shop, delivery: Steps.Delivery(owner, null));
        await app.Client().PostAsync($"/api/auth/confirm-picked-goods/{pending}", null).Json(Unauthorized);
        await app.Client().PostAsync($"/api/auth/cancel-order/{pending}", null).Json(Unauthorized);
        // Another user may not cancel the owner's order.
        await app.Client((await app.UserAsync()).Token).PostAsync($"/api/auth/cancel-order/{pending}", null).Json(Forbidden);
        // Confirming pickup is refused while the order is still Pending.
        await c.PostAsync($"/api/auth/confirm-picked-goods/{pending}", null).Json(BadRequest);
        Assert.Equal("Cancelled", (await app.Client(ownerToken).PostAsync($"/api/auth/cancel-order/{pending}", null).Json()).Str("status"));
        // Cancelling the shop order also cancels its linked delivery order.
        Assert.Equal(OrderStatus.Cancelled, app.Db(db => db.Orders.Where(o => o.Id == pending).Select(o => o.DeliveryOrder!.Status).Single()));
        await c.PostAsync($"/api/auth/cancel-order/{pending}", null).Json(BadRequest);

        var inShop = app.AddOrder(owner, OrderStatus.Preparing, shop: shop, goods: 8);
        // An in-shop Preparing order completes on pickup, and the shop is credited its goods
        // amount of 8.
        Assert.Equal("Completed", (await c.PostAsync($"/api/auth/confirm-picked-goods/{inShop}", null).Json()).Str("status"));
        Assert.Equal(8m, app.Db(db => db.RewardEarnings.Single(e => e.OrderId == inShop && e.AccountType == RewardAccountType.Shop).Amount));

        var delivered = app.AddOrder(owner, OrderStatus.Preparing, shop: shop, delivery: Steps.Delivery(owner, null));
        // Pickup is refused while the delivery has no runner; after one is set, the order moves to
        // Delivering.
        await c.PostAsync($"/api/auth/confirm-picked-goods/{delivered}", null).Json(BadRequest);
        app.Db(db => { db.Orders.Where(o => o.Id == delivered).Select(o => o.DeliveryOrder!).Single().RunnerId = runner; return db.SaveChanges(); });
        Assert.Equal("Delivering", (await c.PostAsync($"/api/auth/confirm-picked-goods/{delivered}", null).Json()).Str("status"));
        // A Delivering order can no longer be cancelled.
        await c.PostAsync($"/api/auth/cancel-order/{delivered}", null).Json(BadRequest);
    }

    [Fact]
    public async Task RewardConfirm_CompletesADeliveringOrder_AndCreditsShopAndRunner()
    {
        var (ownerToken, owner) = await app.UserAsync();
        var runner = (await app.UserAsync()).UserId;
        var shop = app.AddShop();
        var c = app.Client(ownerToken);
        var order = app.AddOrder(owner, OrderStatus.Delivering, shop: shop, goods: 20, delivery: Steps.Delivery(owner, runner));
        await app.Client().PostAsync($"/api/delivery/orders/{order}/rewards/confirm", null).Json(Unauthorized);
        // Another user is forbidden; only the order's owner may confirm.
        await app.Client((await app.UserAsync()).Token).PostAsync($"/api/delivery/orders/{order}/rewards/confirm", null).Json(Forbidden);
        await c.PostAsync("/api/delivery/orders/0/rewards/confirm", null).Json(NotFound);
        // A Delivering order with no delivery order gets BadRequest.
        await c.PostAsync($"/api/delivery/orders/{app.AddOrder(owner, OrderStatus.Delivering, shop: shop)}/rewards/confirm", null).Json(BadRequest);

        var s = await c.PostAsync($"/api/delivery/orders/{order}/rewards/confirm", null).Json();
        // Confirming completes the order, rewards the shop the goods amount of 20 and the
        // delivery's runner 4.
        Assert.Equal(("Completed", 20m, 4m, runner), (s.Str("status"), s.GetProperty("shopReward").GetDecimal(), s.GetProperty("runnerReward").GetDecimal(), s.GetProperty("runnerId").GetInt32()));
        // The order is already Completed, so confirming again gets BadRequest.
        await c.PostAsync($"/api/delivery/orders/{order}/rewards/confirm", null).Json(BadRequest);
    }

    [Fact]
    public async Task ShopOrderSettlement_AndCompletedOrdersWithSettlement()
    {
        var owner = (await app.UserAsync()).UserId;
        var shop = app.AddShop();
        var done = app.AddOrder(owner, OrderStatus.Completed, shop: shop, goods: 9);
        app.AddOrder(owner, OrderStatus.Preparing, shop: shop, goods: 4);
        app.Credit(RewardAccountType.Shop, shop, 9, done);
        var c = app.Client();
        await c.GetAsync("/shop/orders/0").Json(NotFound);

        var s = await c.GetAsync($"/shop/orders/{done}").Json();
        // The completed order credited above reports its goods and reward of 9 as settled.
        Assert.Equal((9m, 9m, true), (s.GetProperty("goodsAmount").GetDecimal(), s.GetProperty("shopReward").GetDecimal(), s.GetProperty("settled").GetBoolean()));
        var summary = await c.GetAsync($"/api/orders/completed-and-settlement/shop?shopId={shop}").Json();
        // Only the completed order is counted; the Preparing one is left out.
        Assert.Equal((1, 9m, 9m, done), (summary.GetProperty("completedCount").GetInt32(), summary.GetProperty("goodsAmount").GetDecimal(),
            summary.GetProperty("shopReward").GetDecimal(), summary.GetProperty("orders")[0].GetProperty("orderId").GetInt32()));
    }

    [Fact]
    public async Task PageSummaryAndShopSummary_CountAndTotalTheOrders()
    {
        var owner = (await app.UserAsync()).UserId;
        var shop = app.AddShop();
        app.AddOrder(owner, OrderStatus.Completed, shop: shop, goods: 10);
        app.AddOrder(owner, OrderStatus.Completed, shop: shop, goods: 5);
        var pending = app.AddOrder(owner, OrderStatus.Pending, shop: shop, goods: 3);
        var c = app.Client();

        var page = await c.GetAsync($"order/pagesummary/Completed/Purchase?shopId={shop}&pageSize=1").Json();
        // pageSize 1 limits the page to one order, while total and totalAmount still cover both
        // completed orders: 2 and 10 + 5 = 15.
        Assert.Equal((2, 15m, 1), (page.GetProperty("total").GetInt32(), page.GetProperty("totalAmount").GetDecimal(), page.GetProperty("orders").GetArrayLength()));
        var shopSummary = await c.GetAsync($"api/order/shopsummary/?status=Pending&shopId={shop}").Json();
        Assert.Equal(new[] { pending }, shopSummary.GetProperty("orders").Ids());
        // An unknown status gives BadRequest, and so does an unknown orderType on the shop
        // summary.
        await c.GetAsync("order/pagesummary/Nope").Json(BadRequest);
        await c.GetAsync("api/order/shopsummary/?orderType=Nope").Json(BadRequest);
    }

    [Fact]
    public void Roles_AreSeeded()
    {
        var roles = app.Db(db => db.Set<IdentityRole>().Select(r => r.Name).ToList());
        // Assert.Subset checks that all four role names are among the seeded roles.
        Assert.Subset(roles.ToHashSet(), new HashSet<string?> { "Admin", "Student", "Runner", "Shop" });
    }
}
