using System.Net;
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
        app.Db(db => { db.Notes.RemoveRange(db.Notes); return db.SaveChanges(); });
        await Call(app.Client().GetAsync("setting/notes"), 404);

        app.Db(db => { db.Notes.AddRange(new Note { Version = "1.0", NotesECDescription = "旧" }, new Note { Version = "1.1", NotesECDescription = "新" }); return db.SaveChanges(); });
        var note = await Call(app.Client().GetAsync("setting/notes"));
        Assert.Equal(("1.1", "新"), (Str(note, "version"), Str(note, "notesECDescription")));
    }

    [Fact]
    public async Task ProvingPreview_NeedsShopAndProducts_AndShowsBoth()
    {
        var c = app.Client((await app.LoginAsync(Phone())).Token);
        var shop = AddShop();
        var p = AddProduct(shop, "奶茶", 12, note: "少冰");
        await Call(c.PostAsJsonAsync("api/orders/proving/preview", new { shopId = 0, productIds = new[] { p } }), 404);
        await Call(c.PostAsJsonAsync("api/orders/proving/preview", new { shopId = shop, productIds = new[] { 0 } }), 404);

        var preview = await Call(c.PostAsJsonAsync("api/orders/proving/preview", new { shopId = shop, productIds = new[] { p, AddProduct(shop, "面包", 5) } }));
        Assert.Equal(("王店长", "13500000000", 3m, "一食堂一楼", "wx_shop", "少冰"), (Str(preview, "managerName"), Str(preview, "shopPhone"),
            preview.GetProperty("deliveryFee").GetDecimal(), Str(preview, "addressPreview"), Str(preview, "shopWeixin"), Str(preview, "note")));
        Assert.Equal(2, preview.GetProperty("product").GetArrayLength());
    }

    [Fact]
    public async Task ReturnIssue_RecordsARefundEvent_ListedWithRefundEvents()
    {
        var order = AddOrder((await app.LoginAsync(Phone())).UserId, OrderStatus.Completed, AddShop(), goods: 18);
        await Call(app.Client().PostAsJsonAsync("returnissues/0", new { reason = "x" }), 404);

        var issue = await Call(app.Client().PostAsJsonAsync($"returnissues/{order}", new { reason = "少送一杯" }));
        Assert.Equal((order, 18m, "少送一杯", "system"), (issue.GetProperty("orderId").GetInt32(), issue.GetProperty("amount").GetDecimal(), Str(issue, "reason"), Str(issue, "sender")));
        var events = await Call(app.Client().GetAsync("api/orders/refundevents"));
        Assert.Contains(events.EnumerateArray(), e => e.GetProperty("id").GetInt32() == issue.GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task SwitchRole_AllowsStudentRunnerShop_AndTheNextTokenCarriesIt()
    {
        var phone = Phone();
        var (_, id) = await app.LoginAsync(phone);
        await Call(app.Client().PostAsync($"/users/{id}/switch-role?role=Admin", null), 400);
        await Call(app.Client().PostAsync("/users/0/switch-role?role=Runner", null), 404);

        var switched = await Call(app.Client().PostAsync($"/users/{id}/switch-role?role=runner", null));
        Assert.Equal("Runner", Str(switched, "role"));
        Assert.Equal(UserRole.Runner, app.Db(db => db.Users.Find(id)!.Role));
        var (token, _) = await app.LoginAsync(phone);
        await Call(app.Client(token).GetAsync("shop/orders/pending"));
    }

    [Fact]
    public async Task ShopOrdersByStatus_NeedTheShopRole()
    {
        var (userToken, owner) = await app.LoginAsync(Phone());
        var shop = AddShop();
        var preparing = AddOrder(owner, OrderStatus.Preparing, shop);
        var completed = AddOrder(owner, OrderStatus.Completed, shop);
        await Call(app.Client(userToken).PostAsync("shop/orders/my?filter=Completed", null), 403);

        var c = app.Client((await As("Shop")).Token);
        var done = await Call(c.PostAsync("shop/orders/my?filter=Completed", null));
        Assert.Contains(Ids(done), i => i == completed);
        Assert.All(done.EnumerateArray(), o => Assert.Equal("Completed", Str(o, "status")));
        Assert.Contains(preparing, Ids(await Call(c.PostAsync("shop/orders/my", null))));
    }

    [Fact]
    public async Task PendingOrders_ListOpenErrands_ForRunnersAndOnTheOpenRoute()
    {
        var (userToken, owner) = await app.LoginAsync(Phone());
        var errand = AddOrder(owner, OrderStatus.Pending);
        var shopOrder = AddOrder(owner, OrderStatus.Pending, AddShop());
        await Call(app.Client(userToken).GetAsync("shop/orders/pending"), 403);

        foreach (var list in new[] { await Call(app.Client((await As("Runner")).Token).GetAsync("shop/orders/pending")), await Call(app.Client().GetAsync("orders/pending")) })
        {
            Assert.Contains(errand, Ids(list));
            Assert.DoesNotContain(shopOrder, Ids(list));
        }
    }

    [Fact]
    public async Task MyPlacedOrders_ForStudents_AndMyAcceptedOrders_ForRunners()
    {
        var (userToken, owner) = await app.LoginAsync(Phone());
        var runner = await As("Runner");
        var pending = AddOrder(owner, OrderStatus.Pending);
        var taken = AddOrder(owner, OrderStatus.Accepted, runner: runner.Id);
        await Call(app.Client(userToken).GetAsync("/api/orders/my-placed"), 403);

        var placed = await Call(app.Client((await As("Student")).Token).GetAsync("/api/orders/my-placed"));
        var mine = placed.EnumerateArray().Single(o => o.GetProperty("id").GetInt32() == pending);
        Assert.EndsWith($"/api/orders/{pending}", Str(mine, "url"));
        Assert.DoesNotContain(taken, Ids(placed));

        var accepted = await Call(app.Client(runner.Token).GetAsync($"/api/orders/my-accepted-by-runner?runnerId={runner.Id}"));
        Assert.Equal(new[] { taken }, Ids(accepted));
    }

    [Fact]
    public async Task GoodsByTags_AndAShopsGoodTags()
    {
        var tag = "t" + Guid.NewGuid().ToString("N")[..8];
        var shop = AddShop();
        var a = AddProduct(shop, "可乐", 3, tags: $"{tag}a, 饮料");
        var b = AddProduct(shop, "雪碧", 3, tags: $"{tag}b");
        AddProduct(shop, "薯片", 5, tags: "零食");
        var c = app.Client((await app.LoginAsync(Phone())).Token);

        Assert.Equal(new[] { a, b }, Ids(await Call(c.GetAsync($"/api/good/by-tags?tags={tag}a,{tag}b"))).Order());
        Assert.Equal(new[] { b }, Ids(await Call(c.GetAsync($"/api/good/by-tags?tags={tag}b"))));
        var tags = await Call(app.Client().GetAsync($"product/offering/goodtags/{shop}"));
        Assert.Equal(new[] { $"{tag}a", $"{tag}b", "零食", "饮料" }.Order(), tags.EnumerateArray().Select(t => t.GetString()!).Order());
    }

    [Fact]
    public async Task ProductSummariesOfACategory_AndTheRestockComparison()
    {
        var category = "c" + Guid.NewGuid().ToString("N")[..8];
        var shop = AddShop();
        var kwai = Random.Shared.NextInt64(1_000_000_000, 9_000_000_000);
        var p = AddProduct(shop, "蛋糕", 20, category: category, stock: 1, kwai: kwai);
        var q = AddProduct(shop, "面包", 6, category: category);
        Assert.Equal(new[] { p, q }, Ids(await Call(app.Client().GetAsync($"product/offering/allsummary/{category}/categories/list"))));

        var c = app.Client();
        await Call(c.PostAsync($"product/offering/addcart/{p}?buyerid={Buyer()}", null));
        var buyer = Buyer();
        await Call(c.PostAsync($"product/offering/addcart/{p}?buyerid={buyer}", null));
        await Call(c.PostAsync($"product/offering/addcart/{p}?buyerid={buyer}", null));
        var restock = await Call(c.GetAsync($"product/offering/restock/{shop}/{kwai}"));
        Assert.Equal((1, 3, 2), (restock.GetProperty("stock").GetInt32(), restock.GetProperty("cartQuantity").GetInt32(), restock.GetProperty("shortfall").GetInt32()));
        await Call(c.GetAsync($"product/offering/restock/{shop}/{kwai + 1}"), 400);
    }

    [Fact]
    public async Task ShopSummary_CountsProductsOrdersAndCompletedGoods()
    {
        var owner = (await app.LoginAsync(Phone())).UserId;
        var shop = AddShop();
        AddProduct(shop, "A", 1);
        AddProduct(shop, "B", 1);
        AddOrder(owner, OrderStatus.Completed, shop, goods: 10);
        AddOrder(owner, OrderStatus.Completed, shop, goods: 5);
        AddOrder(owner, OrderStatus.Pending, shop, goods: 7);

        var s = await Call(app.Client().GetAsync($"/shop/summary?shopId={shop}"));
        Assert.Equal((2, 3, 2, 1, 15m), (s.GetProperty("productCount").GetInt32(), s.GetProperty("orderCount").GetInt32(),
            s.GetProperty("statusCounts").GetProperty("Completed").GetInt32(), s.GetProperty("statusCounts").GetProperty("Pending").GetInt32(),
            s.GetProperty("completedGoodsAmount").GetDecimal()));
        Assert.StartsWith("店", Str(s, "shopName"));
    }

    [Fact]
    public async Task ShopRewards_SummaryClaimAndSettlementSummary()
    {
        var shop = AddShop();
        var c = app.Client();
        await Call(c.PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null), 400);
        Credit(RewardAccountType.Shop, shop, 12.5m);

        Assert.Equal(12.5m, (await Call(c.GetAsync($"/api/delivery/shops/{shop}/rewards/summary"))).GetProperty("withdrawableBalance").GetDecimal());
        var claim = await Call(c.PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null));
        Assert.Equal(12.5m, claim.GetProperty("withdrawnAmount").GetDecimal());
        var after = await Call(c.GetAsync($"/api/delivery/shops/{shop}/rewards/summary"));
        Assert.Equal((12.5m, 0m), (after.GetProperty("totalWithdrawn").GetDecimal(), after.GetProperty("withdrawableBalance").GetDecimal()));
        await Call(c.PostAsync($"/api/delivery/shops/{shop}/rewards/claim", null), 400);

        var settlements = await Call(c.GetAsync($"/shop/settlements/summary?shopId={shop}"));
        Assert.Equal((1, 12.5m, claim.GetProperty("id").GetInt32()), (settlements.GetProperty("settlementCount").GetInt32(),
            settlements.GetProperty("totalWithdrawn").GetDecimal(), settlements.GetProperty("settlements")[0].GetProperty("id").GetInt32()));
    }

    [Fact]
    public async Task RunnerRewardClaim_WithdrawsTheBalanceOnce()
    {
        var runner = Buyer();
        Credit(RewardAccountType.Runner, runner, 4m);
        Credit(RewardAccountType.Runner, runner, 2.5m);
        var claim = await Call(app.Client().PostAsync($"/api/delivery/runners/rewards/claim?runnerId={runner}", null));
        Assert.Equal((6.5m, runner), (claim.GetProperty("withdrawnAmount").GetDecimal(), claim.GetProperty("accountId").GetInt32()));
        await Call(app.Client().PostAsync($"/api/delivery/runners/rewards/claim?runnerId={runner}", null), 400);
    }

    [Fact]
    public async Task AcceptOrder_TakesAPendingShopOrderIntoPreparing()
    {
        var owner = (await app.LoginAsync(Phone())).UserId;
        var order = AddOrder(owner, OrderStatus.Pending, AddShop());
        var c = app.Client();
        await Call(c.PostAsync("/api/auth/accept-order/0", null), 404);
        await Call(c.PostAsync($"/api/auth/accept-order/{AddOrder(owner, OrderStatus.Pending)}", null), 400);

        Assert.Equal("Preparing", Str(await Call(c.PostAsync($"/api/auth/accept-order/{order}", null)), "status"));
        await Call(c.PostAsync($"/api/auth/accept-order/{order}", null), 400);
    }

    [Fact]
    public async Task Cart_AddRemoveClear_AndClearAShopsReadyCarts()
    {
        var (shopA, shopB) = (AddShop(), AddShop());
        var (a, b) = (AddProduct(shopA, "A", 1), AddProduct(shopB, "B", 1));
        var (buyer, other) = (Buyer(), Buyer());
        var c = app.Client();
        await Call(c.PostAsync($"product/offering/addcart/0?buyerid={buyer}", null), 400);

        await Call(c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null));
        Assert.Equal(2, (await Call(c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null))).GetProperty("quantity").GetInt32());
        Assert.Equal(a, (await Call(c.PostAsync($"product/offering/remove/{a}?buyerId={buyer}", null))).GetProperty("productId").GetInt32());
        await Call(c.PostAsync($"product/offering/remove/{a}?buyerId={buyer}", null), 400);

        await Call(c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null));
        await Call(c.PostAsync($"product/offering/addcart/{b}?buyerid={buyer}", null));
        Assert.Equal(2, (await Call(c.PostAsync($"product/offering/cartclear/{buyer}", null))).GetInt32());

        await Call(c.PostAsync($"product/offering/addcart/{a}?buyerid={buyer}", null));
        await Call(c.PostAsync($"product/offering/addcart/{b}?buyerid={other}", null));
        Assert.Equal(1, (await Call(c.PostAsync($"product/offering/cartreadyclear/{shopA}/clear", null))).GetInt32());
        Assert.Equal(1, (await Call(c.PostAsync($"product/offering/cartclear/{other}", null))).GetInt32());
    }

    [Fact]
    public async Task CheckoutFromCart_MakesAShopOrderWithItsDelivery()
    {
        var (token, buyer) = await app.LoginAsync(Phone());
        var shop = AddShop();
        var (tea, bread) = (AddProduct(shop, "奶茶", 10), AddProduct(shop, "面包", 5));
        var c = app.Client(token);
        foreach (var p in new[] { tea, tea, bread }) await Call(c.PostAsync($"product/offering/addcart/{p}?buyerid={buyer}", null));

        var delivery = new { deliveryLocation = "3号楼", phone = "13500001111", remark = "放门口" };
        var order = await Call(c.PostAsJsonAsync($"product/offering/cartreadycreate/{buyer}/{shop}", delivery));
        Assert.Equal((shop, "Pending", 25m, "3号楼"), (order.GetProperty("shopId").GetInt32(), Str(order, "status"), order.GetProperty("goodsAmount").GetDecimal(), Str(order, "deliveryLocation")));
        await Call(c.PostAsJsonAsync($"product/offering/cartreadycreate/{buyer}/{shop}", delivery), 400);

        Assert.Equal(new[] { order.GetProperty("id").GetInt32() }, Ids(await Call(c.PostAsync($"api/orders/getshoporder/{shop}", null))));
        var errand = await Call(c.GetAsync($"/api/orders/{order.GetProperty("deliveryOrderId").GetInt32()}/summary"));
        Assert.Equal(("Errand", 3m, "3号楼"), (Str(errand, "orderType"), errand.GetProperty("commission").GetDecimal(), Str(errand, "deliveryLocation")));
        await Call(c.GetAsync("/api/orders/0/summary"), 404);
    }

    [Fact]
    public async Task ManualCheckout_MakesOneInShopOrderPerBuyer()
    {
        var buyers = new[] { (await app.LoginAsync(Phone())).UserId, (await app.LoginAsync(Phone())).UserId };
        var shop = AddShop();
        var p = AddProduct(shop, "饭团", 4);
        var c = app.Client();
        foreach (var b in buyers) await Call(c.PostAsync($"product/offering/addcart/{p}?buyerid={b}", null));

        var orders = await Call(c.PostAsync($"product/{shop}/checkout/manual", null));
        Assert.Equal(buyers.Order(), orders.EnumerateArray().Select(o => o.GetProperty("ownerId").GetInt32()).Order());
        Assert.All(orders.EnumerateArray(), o => Assert.Equal(JsonValueKind.Null, o.GetProperty("deliveryOrderId").ValueKind));
        await Call(c.PostAsync($"product/{shop}/checkout/manual", null), 400);
    }

    [Fact]
    public async Task AllOrdersOfAStatus_ByNameOrNumber_UnknownIsAnError()
    {
        var order = AddOrder((await app.LoginAsync(Phone())).UserId, OrderStatus.Delivering, AddShop());
        foreach (var status in new[] { "Delivering", "23" })
        {
            var list = await Call(app.Client().PostAsync($"api/orders/allorders/{status}", null));
            Assert.Contains(order, Ids(list));
            Assert.All(list.EnumerateArray(), o => Assert.Equal("Delivering", Str(o, "status")));
        }
        await Call(app.Client().PostAsync("api/orders/allorders/Nope", null), 400);
    }

    [Fact]
    public async Task ConfirmPickedGoods_AndCancel_EachOnlyFromTheirStates()
    {
        var owner = (await app.LoginAsync(Phone())).UserId;
        var runner = (await app.LoginAsync(Phone())).UserId;
        var shop = AddShop();
        var c = app.Client();
        var pending = AddOrder(owner, OrderStatus.Pending, shop, delivery: Delivery(owner, null));
        await Call(c.PostAsync($"/api/auth/confirm-picked-goods/{pending}", null), 400);
        Assert.Equal("Cancelled", Str(await Call(c.PostAsync($"/api/auth/cancel-order/{pending}", null)), "status"));
        Assert.Equal(OrderStatus.Cancelled, app.Db(db => db.Orders.Where(o => o.Id == pending).Select(o => o.DeliveryOrder!.Status).Single()));
        await Call(c.PostAsync($"/api/auth/cancel-order/{pending}", null), 400);

        var inShop = AddOrder(owner, OrderStatus.Preparing, shop, goods: 8);
        Assert.Equal("Completed", Str(await Call(c.PostAsync($"/api/auth/confirm-picked-goods/{inShop}", null)), "status"));
        Assert.Equal(8m, app.Db(db => db.RewardEarnings.Single(e => e.OrderId == inShop && e.AccountType == RewardAccountType.Shop).Amount));

        var delivered = AddOrder(owner, OrderStatus.Preparing, shop, delivery: Delivery(owner, null));
        await Call(c.PostAsync($"/api/auth/confirm-picked-goods/{delivered}", null), 400);
        app.Db(db => { db.Orders.Where(o => o.Id == delivered).Select(o => o.DeliveryOrder!).Single().RunnerId = runner; return db.SaveChanges(); });
        Assert.Equal("Delivering", Str(await Call(c.PostAsync($"/api/auth/confirm-picked-goods/{delivered}", null)), "status"));
        await Call(c.PostAsync($"/api/auth/cancel-order/{delivered}", null), 400);
    }

    [Fact]
    public async Task RewardConfirm_CompletesADeliveringOrder_AndCreditsShopAndRunner()
    {
        var owner = (await app.LoginAsync(Phone())).UserId;
        var runner = (await app.LoginAsync(Phone())).UserId;
        var shop = AddShop();
        var c = app.Client();
        var order = AddOrder(owner, OrderStatus.Delivering, shop, goods: 20, delivery: Delivery(owner, runner));
        await Call(c.PostAsync("/api/delivery/orders/0/rewards/confirm", null), 404);
        await Call(c.PostAsync($"/api/delivery/orders/{AddOrder(owner, OrderStatus.Delivering, shop)}/rewards/confirm", null), 400);

        var s = await Call(c.PostAsync($"/api/delivery/orders/{order}/rewards/confirm", null));
        Assert.Equal(("Completed", 20m, 4m, runner), (Str(s, "status"), s.GetProperty("shopReward").GetDecimal(), s.GetProperty("runnerReward").GetDecimal(), s.GetProperty("runnerId").GetInt32()));
        await Call(c.PostAsync($"/api/delivery/orders/{order}/rewards/confirm", null), 400);
    }

    [Fact]
    public async Task ShopOrderSettlement_AndCompletedOrdersWithSettlement()
    {
        var owner = (await app.LoginAsync(Phone())).UserId;
        var shop = AddShop();
        var done = AddOrder(owner, OrderStatus.Completed, shop, goods: 9);
        AddOrder(owner, OrderStatus.Preparing, shop, goods: 4);
        Credit(RewardAccountType.Shop, shop, 9, done);
        var c = app.Client();
        await Call(c.GetAsync("/shop/orders/0"), 404);

        var s = await Call(c.GetAsync($"/shop/orders/{done}"));
        Assert.Equal((9m, 9m, true), (s.GetProperty("goodsAmount").GetDecimal(), s.GetProperty("shopReward").GetDecimal(), s.GetProperty("settled").GetBoolean()));
        var summary = await Call(c.GetAsync($"/api/orders/completed-and-settlement/shop?shopId={shop}"));
        Assert.Equal((1, 9m, 9m, done), (summary.GetProperty("completedCount").GetInt32(), summary.GetProperty("goodsAmount").GetDecimal(),
            summary.GetProperty("shopReward").GetDecimal(), summary.GetProperty("orders")[0].GetProperty("orderId").GetInt32()));
    }

    [Fact]
    public async Task PageSummaryAndShopSummary_CountAndTotalTheOrders()
    {
        var owner = (await app.LoginAsync(Phone())).UserId;
        var shop = AddShop();
        AddOrder(owner, OrderStatus.Completed, shop, goods: 10);
        AddOrder(owner, OrderStatus.Completed, shop, goods: 5);
        var pending = AddOrder(owner, OrderStatus.Pending, shop, goods: 3);
        var c = app.Client();

        var page = await Call(c.GetAsync($"order/pagesummary/Completed/Purchase?shopId={shop}&pageSize=1"));
        Assert.Equal((2, 15m, 1), (page.GetProperty("total").GetInt32(), page.GetProperty("totalAmount").GetDecimal(), page.GetProperty("orders").GetArrayLength()));
        var shopSummary = await Call(c.GetAsync($"api/order/shopsummary/?status=Pending&shopId={shop}"));
        Assert.Equal(new[] { pending }, Ids(shopSummary.GetProperty("orders")));
        await Call(c.GetAsync("order/pagesummary/Nope"), 400);
        await Call(c.GetAsync("api/order/shopsummary/?orderType=Nope"), 400);
    }

    [Fact]
    public void Roles_AreSeeded()
    {
        var roles = app.Db(db => db.Set<IdentityRole>().Select(r => r.Name).ToList());
        Assert.Subset(roles.ToHashSet(), new HashSet<string?> { "Admin", "Student", "Runner", "Shop" });
    }

    // ---- steps ----

    private static string Phone() => "135" + Random.Shared.Next(10_000_000, 99_999_999);

    private static int Buyer() => Random.Shared.Next(100_000_000, int.MaxValue);

    /// <summary>A user switched to the role, with a token from a fresh login.</summary>
    private async Task<(string Token, int Id)> As(string role)
    {
        var phone = Phone();
        var (_, id) = await app.LoginAsync(phone);
        await Call(app.Client().PostAsync($"/users/{id}/switch-role?role={role}", null));
        return ((await app.LoginAsync(phone)).Token, id);
    }

    private int AddShop() => app.Db(db =>
    {
        var shop = new Shop { Name = "店" + Guid.NewGuid().ToString("N")[..6], Location = "一食堂", ManagerName = "王店长", Phone = "13500000000", DeliveryFee = 3, AddressPreview = "一食堂一楼", WechatId = "wx_shop" };
        db.Shops.Add(shop);
        db.SaveChanges();
        return shop.Id;
    });

    private int AddProduct(int shop, string name, decimal sale, string? note = null, string? tags = null, string? category = null, int stock = 0, long? kwai = null) => app.Db(db =>
    {
        var p = new ProductOrder { ShopId = shop, Name = name, Sale = sale, Note = note, Tags = tags, Category = category, Stock = stock, KwaiProductId = kwai };
        db.ProductOrders.Add(p);
        db.SaveChanges();
        return p.Id;
    });

    private static Order Delivery(int owner, int? runner) => new()
    {
        OrderNo = No(), OwnerId = owner, RunnerId = runner, OrderType = OrderType.Errand, Status = OrderStatus.Pending, ItemName = "配送", DeliveryLocation = "宿舍", Commission = 4, TotalAmount = 4
    };

    private int AddOrder(int owner, OrderStatus status, int? shop = null, decimal goods = 0, int? runner = null, Order? delivery = null) => app.Db(db =>
    {
        var o = new Order
        {
            OrderNo = No(), OwnerId = owner, ShopId = shop, RunnerId = runner, OrderType = shop == null ? OrderType.Errand : OrderType.Purchase, Status = status,
            ItemName = "货", DeliveryLocation = "宿舍", GoodsAmount = goods, TotalAmount = goods, DeliveryOrder = delivery, AcceptedAt = runner == null ? null : DateTime.UtcNow
        };
        db.Orders.Add(o);
        db.SaveChanges();
        return o.Id;
    });

    private void Credit(RewardAccountType type, int account, decimal amount, int order = 0) => app.Db(db =>
    {
        db.RewardEarnings.Add(new RewardEarning { AccountType = type, AccountId = account, OrderId = order, Amount = amount });
        return db.SaveChanges();
    });

    private static string No() => Guid.NewGuid().ToString("N")[..20];

    private static string? Str(JsonElement e, string name) => e.GetProperty(name).GetString();

    private static List<int> Ids(JsonElement list) => list.EnumerateArray().Select(o => o.GetProperty("id").GetInt32()).ToList();

    /// <summary>Checks the status code (showing the answer if it differs) and returns the JSON body.</summary>
    private static async Task<JsonElement> Call(Task<HttpResponseMessage> call, int expected = 200)
    {
        var r = await call;
        var text = await r.Content.ReadAsStringAsync();
        Assert.True((int)r.StatusCode == expected, $"{r.RequestMessage!.Method} {r.RequestMessage.RequestUri} → {(int)r.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement;
    }
}
