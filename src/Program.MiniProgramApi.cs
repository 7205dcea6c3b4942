/*
 * Registers the mini-program's HTTP API on the built WebApplication: WeChat and admin login, home
 * banners and service entries, shops with their dishes and banners, the order life cycle, runner
 * certification, reviews, price changes, earnings and withdrawals, messages, appeals, image upload
 * and system configuration. Every handler gets a fresh AppDbContext per request. Handlers acting
 * for a user read the caller's integer id from the NameIdentifier claim of the bearer token, check
 * ownership and status, change tracked entities and call SaveChangesAsync. Orders move Pending →
 * InProgress → WaitConfirm → Completed, with Cancelled and Appealing as side branches. Confirming
 * an order, or resolving an appeal as Completed, is the step that creates or releases runner
 * money.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using CampusErrand.Data;
using CampusErrand.Helpers;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;
using Services = CampusErrand.Services;

    public partial class Program
    {
        /// <summary>
        /// Runs once at startup. It registers endpoints and the upload static-file provider and
        /// does nothing per request outside the lambdas. Endpoints without RequireAuthorization are
        /// public: WeChat login, the banner and service-entry lists, the shop pages, the config
        /// readers and admin login. Every "/api/admin" route except admin login uses the AdminOnly
        /// policy. Other user routes only need a valid token and check ownership themselves.
        /// </summary>
        private static void MapMiniProgramApi(WebApplication app)
        {
            // ==================== 中间件管道 ====================

            // 开发环境提供 OpenAPI 文档
            if (app.Environment.IsDevelopment())
            {
                // The {documentName} placeholder lets each registered OpenAPI document be served
                // at its own path. It is only mapped in Development, so other environments return
                // 404 for it.
                app.MapOpenApi("/openapi/{documentName}.json");
            }

            // ==================== 公开接口 ====================

            // 微信登录
            app.MapPost("/api/auth/login", async (
                WeChatLoginRequest request,
                Services.IWeChatService weChatService,
                Services.JwtService jwtService,
                AppDbContext db) =>
            {
                // 1. code 换 openid
                var sessionResult = await weChatService.Code2SessionAsync(request.Code);
                // If the code-for-session exchange fails, the handler stops here and returns the
                // service's own error text. Nothing has been read from or written to the database
                // yet.
                if (!sessionResult.Success)
                {
                    return Results.BadRequest(new { code = 400, message = sessionResult.ErrorMessage });
                }

                // 2. 解密手机号
                string phoneNumber;
                try
                {
                    // SessionKey is null-forgiven on the assumption that a successful exchange
                    // carries one. Any exception thrown while decrypting, whatever its cause,
                    // becomes the same 400, so the client cannot tell a bad IV from bad encrypted
                    // data.
                    phoneNumber = weChatService.DecryptPhoneNumber(
                        sessionResult.SessionKey!,
                        request.EncryptedData,
                        request.Iv);
                }
                catch (Exception)
                {
                    return Results.BadRequest(new { code = 400, message = "手机号解密失败" });
                }

                // 3. 查找或创建用户
                var user = await db.Users.FirstOrDefaultAsync(u => u.Phone == phoneNumber);
                // Users are matched on the decrypted phone number, not on openid. The same phone
                // therefore resolves to the same user row whichever WeChat identity it arrives
                // from.
                if (user == null)
                {
                    // The default nickname is "用户" plus the last four characters of the phone, so
                    // a number ending in 1234 becomes 用户1234. The ^4.. range needs the phone to be
                    // at least four characters long.
                    user = new User
                    {
                        OpenId = sessionResult.OpenId!,
                        Phone = phoneNumber,
                        Nickname = "用户" + phoneNumber[^4..],
                        CreatedAt = DateTime.UtcNow
                    };
                    db.Users.Add(user);
                    // This save is what fills user.Id with the database key, which GenerateToken
                    // needs further down.
                    await db.SaveChangesAsync();
                }
                else if (string.IsNullOrEmpty(user.OpenId) && !string.IsNullOrEmpty(sessionResult.OpenId))
                {
                    // Only an empty stored OpenId is filled from this session. An existing
                    // non-empty OpenId is never overwritten, even when a later login reports a
                    // different one.
                    user.OpenId = sessionResult.OpenId;
                    await db.SaveChangesAsync();
                }

                // 4. 生成 JWT
                var token = jwtService.GenerateToken(user.Id, user.Role.ToString());

                // The token is built from just the user id and the role name. UserInfo returns the
                // profile fields in the same response, so the client needs no follow-up call after
                // login.
                return Results.Ok(new LoginResponse
                {
                    Token = token,
                    UserInfo = new UserInfo
                    {
                        Id = user.Id,
                        Phone = user.Phone,
                        Nickname = user.Nickname,
                        AvatarUrl = user.AvatarUrl,
                        Role = user.Role.ToString()
                    }
                });
            });

            // ==================== 需认证接口 ====================

            app.MapGet("/api/protected", () => Results.Ok("ok")).RequireAuthorization();

            // Goes with the probe route above it. One needs any valid token and this one needs the
            // AdminOnly policy, so calling both shows whether authentication and the admin role
            // check are working.
            app.MapGet("/api/admin/protected", () => Results.Ok("admin ok")).RequireAuthorization("AdminOnly");

            // ==================== Admin Banner 管理 ====================

            app.MapGet("/api/admin/dashboard", async (AppDbContext db) =>
            {
                // Dates are compared as UTC calendar days. "Today" and the seven-day trend
                // therefore roll over at UTC midnight, not at the server's local midnight.
                var today = DateTime.UtcNow.Date;
                // Each count is its own awaited query, run one after another on the one context.
                // The figures are read at slightly different moments and do not form a single
                // snapshot.
                var totalOrders = await db.Orders.CountAsync();
                var pendingOrders = await db.Orders.CountAsync(o => o.Status == OrderStatus.Pending);
                var inProgressOrders = await db.Orders.CountAsync(o => o.Status == OrderStatus.InProgress);
                var completedOrders = await db.Orders.CountAsync(o => o.Status == OrderStatus.Completed);
                var todayOrders = await db.Orders.CountAsync(o => o.CreatedAt.Date == today);
                var totalUsers = await db.Users.CountAsync();
                var pendingCertifications = await db.RunnerCertifications.CountAsync(c => c.Status == CertificationStatus.Pending);
                // "Pending appeals" means orders currently in Appealing status. The Appeals table
                // is not read here, and resolved appeals are not counted.
                var pendingAppeals = await db.Orders.CountAsync(o => o.Status == OrderStatus.Appealing);
                var totalShops = await db.Shops.CountAsync();
                var enabledShops = await db.Shops.CountAsync(s => s.IsEnabled);

                // 统计近7天订单趋势
                var weekAgo = today.AddDays(-6);
                // weekAgo is six days back, so offsets 0..6 cover seven days ending today: day D-6
                // up to day D. Inside Select, each day runs its own synchronous Count query, so
                // building the list issues seven more queries after the async counts above.
                var dailyOrders = Enumerable.Range(0, 7)
                    .Select(i => weekAgo.AddDays(i))
                    .Select(date => new { date = date.ToString("yyyy-MM-dd"), count = db.Orders.Count(o => o.CreatedAt.Date == date) })
                    .ToList();

                return Results.Ok(new DashboardResponse
                {
                    TotalOrders = totalOrders,
                    PendingOrders = pendingOrders,
                    InProgressOrders = inProgressOrders,
                    CompletedOrders = completedOrders,
                    TodayOrders = todayOrders,
                    TotalUsers = totalUsers,
                    PendingCertifications = pendingCertifications,
                    PendingAppeals = pendingAppeals,
                    TotalShops = totalShops,
                    EnabledShops = enabledShops,
                    DailyOrders = dailyOrders
                });
            }).RequireAuthorization("AdminOnly");

            // A public endpoint. Only enabled banners are returned, ordered by SortOrder
            // ascending. Rows are loaded first and mapped in memory, so LinkType.ToString()
            // produces the enum member name, not a number.
            app.MapGet("/api/banners", async (AppDbContext db) =>
            {
                var banners = await db.Banners
                    .Where(b => b.IsEnabled)
                    .OrderBy(b => b.SortOrder)
                    .ToListAsync();

                var response = banners.Select(b => new BannerResponse
                {
                    Id = b.Id,
                    ImageUrl = b.ImageUrl,
                    LinkType = b.LinkType.ToString(),
                    LinkUrl = b.LinkUrl,
                    SortOrder = b.SortOrder,
                    IsEnabled = b.IsEnabled,
                    CreatedAt = b.CreatedAt
                }).ToList();

                return Results.Ok(response);
            });

            // The admin view of the same data. It includes disabled banners, so the console can
            // switch them back on, and keeps the same order and response shape.
            app.MapGet("/api/admin/banners", async (AppDbContext db) =>
            {
                var banners = await db.Banners
                    .OrderBy(b => b.SortOrder)
                    .ToListAsync();

                var response = banners.Select(b => new BannerResponse
                {
                    Id = b.Id,
                    ImageUrl = b.ImageUrl,
                    LinkType = b.LinkType.ToString(),
                    LinkUrl = b.LinkUrl,
                    SortOrder = b.SortOrder,
                    IsEnabled = b.IsEnabled,
                    CreatedAt = b.CreatedAt
                }).ToList();

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            app.MapPost("/api/admin/banners", async (BannerRequest request, AppDbContext db) =>
            {
                // ValidateBannerRequest returns a list of field errors. Any entry rejects the
                // request before the link type is parsed, so a request with several problems
                // reports the validator's errors first.
                var errors = ValidateBannerRequest(request);
                if (errors.Count > 0)
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors });
                }

                // Enum.TryParse with ignoreCase accepts a member name in any casing, and also any
                // numeric string, so "99" parses successfully. Enum.IsDefined then turns away
                // numbers that match no declared member.
                if (!Enum.TryParse<LinkType>(request.LinkType, true, out var linkType) || !Enum.IsDefined(linkType))
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = new[] { new { field = "linkType", message = "链接类型不合法" } } });
                }

                // CreatedAt is stamped on the server in UTC. The request cannot set it, and the
                // update endpoint never changes it.
                var banner = new Banner
                {
                    ImageUrl = request.ImageUrl,
                    LinkType = linkType,
                    LinkUrl = request.LinkUrl,
                    SortOrder = request.SortOrder,
                    IsEnabled = request.IsEnabled,
                    CreatedAt = DateTime.UtcNow
                };

                db.Banners.Add(banner);
                // The save assigns banner.Id, which the Location header and the response body both
                // use.
                await db.SaveChangesAsync();

                var response = new BannerResponse
                {
                    Id = banner.Id,
                    ImageUrl = banner.ImageUrl,
                    LinkType = banner.LinkType.ToString(),
                    LinkUrl = banner.LinkUrl,
                    SortOrder = banner.SortOrder,
                    IsEnabled = banner.IsEnabled,
                    CreatedAt = banner.CreatedAt
                };

                return Results.Created($"/api/admin/banners/{banner.Id}", response);
            }).RequireAuthorization("AdminOnly");

            app.MapPut("/api/admin/banners/{id}", async (int id, BannerRequest request, AppDbContext db) =>
            {
                // The banner is looked up before the body is validated. An unknown id therefore
                // returns 404 even when the body is also invalid.
                var banner = await db.Banners.FindAsync(id);
                if (banner == null)
                {
                    return Results.NotFound(new { code = 404, message = "Banner 不存在" });
                }

                var errors = ValidateBannerRequest(request);
                if (errors.Count > 0)
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors });
                }

                if (!Enum.TryParse<LinkType>(request.LinkType, true, out var linkType) || !Enum.IsDefined(linkType))
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = new[] { new { field = "linkType", message = "链接类型不合法" } } });
                }

                // All five editable fields are replaced from the request; there is no partial
                // update. A client that wants to change one field must send the current values of
                // the others. CreatedAt is left as stored.
                banner.ImageUrl = request.ImageUrl;
                banner.LinkType = linkType;
                banner.LinkUrl = request.LinkUrl;
                banner.SortOrder = request.SortOrder;
                banner.IsEnabled = request.IsEnabled;

                await db.SaveChangesAsync();

                var response = new BannerResponse
                {
                    Id = banner.Id,
                    ImageUrl = banner.ImageUrl,
                    LinkType = banner.LinkType.ToString(),
                    LinkUrl = banner.LinkUrl,
                    SortOrder = banner.SortOrder,
                    IsEnabled = banner.IsEnabled,
                    CreatedAt = banner.CreatedAt
                };

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            app.MapDelete("/api/admin/banners/{id}", async (int id, AppDbContext db) =>
            {
                // A hard delete: the row is removed, and 204 is returned with no body. A second
                // delete of the same id returns 404.
                var banner = await db.Banners.FindAsync(id);
                if (banner == null)
                {
                    return Results.NotFound(new { code = 404, message = "Banner 不存在" });
                }

                db.Banners.Remove(banner);
                await db.SaveChangesAsync();

                return Results.NoContent();
            }).RequireAuthorization("AdminOnly");

            // ==================== 服务入口接口 ====================

            app.MapGet("/api/service-entries", async (AppDbContext db) =>
            {
                // A public list that returns only enabled entries, ordered by SortOrder ascending,
                // in the same shape as the admin list below.
                var entries = await db.ServiceEntries
                    .Where(e => e.IsEnabled)
                    .OrderBy(e => e.SortOrder)
                    .ToListAsync();

                var response = entries.Select(e => new ServiceEntryResponse
                {
                    Id = e.Id,
                    Name = e.Name,
                    IconUrl = e.IconUrl,
                    PagePath = e.PagePath,
                    SortOrder = e.SortOrder,
                    IsEnabled = e.IsEnabled
                }).ToList();

                return Results.Ok(response);
            });

            // The admin list returns every entry, disabled ones included, so they can be
            // re-enabled through the PUT below.
            app.MapGet("/api/admin/service-entries", async (AppDbContext db) =>
            {
                var entries = await db.ServiceEntries
                    .OrderBy(e => e.SortOrder)
                    .ToListAsync();

                var response = entries.Select(e => new ServiceEntryResponse
                {
                    Id = e.Id,
                    Name = e.Name,
                    IconUrl = e.IconUrl,
                    PagePath = e.PagePath,
                    SortOrder = e.SortOrder,
                    IsEnabled = e.IsEnabled
                }).ToList();

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            app.MapPut("/api/admin/service-entries/{id}", async (int id, ServiceEntryUpdateRequest request, AppDbContext db) =>
            {
                // Only IconUrl, SortOrder and IsEnabled can be edited. Name and PagePath keep
                // their stored values whatever the request holds, and no route here creates or
                // deletes entries.
                var entry = await db.ServiceEntries.FindAsync(id);
                if (entry == null)
                {
                    return Results.NotFound(new { code = 404, message = "服务入口不存在" });
                }

                // A blank or whitespace-only icon URL is rejected in the same errors shape the
                // validators use. SortOrder and IsEnabled are taken as sent.
                if (string.IsNullOrWhiteSpace(request.IconUrl))
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = new[] { new { field = "iconUrl", message = "图标图片地址不能为空" } } });
                }

                entry.IconUrl = request.IconUrl;
                entry.SortOrder = request.SortOrder;
                entry.IsEnabled = request.IsEnabled;
                await db.SaveChangesAsync();

                return Results.Ok(new ServiceEntryResponse
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    IconUrl = entry.IconUrl,
                    PagePath = entry.PagePath,
                    SortOrder = entry.SortOrder,
                    IsEnabled = entry.IsEnabled
                });
            }).RequireAuthorization("AdminOnly");

            // ==================== 订单管理接口 ====================

            // 创建订单
            app.MapPost("/api/orders", async (
                CreateOrderRequest request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                // 从 JWT 获取当前用户 ID
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                // With no id claim the request gets 401. int.Parse expects the claim to hold the
                // integer user id and throws on anything else. Each user endpoint below repeats
                // this pattern.
                if (userIdClaim == null)
                    return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // Same TryParse plus IsDefined pair as elsewhere: the name may be in any casing,
                // and a numeric string is accepted only if it equals a declared member.
                if (!Enum.TryParse<OrderType>(request.OrderType, true, out var orderType) || !Enum.IsDefined(orderType))
                {
                    return Results.BadRequest(new { code = 400, message = "订单类型不合法" });
                }

                // The commission floor is checked before the decimal-place rule, so a value of 0.5
                // gets the floor message, not the precision one.
                if (request.Commission < 1.0m)
                {
                    return Results.BadRequest(new { code = 400, message = "跑腿佣金不可低于1.0元" });
                }

                // Math.Round(x, 1) equals x only when x has at most one decimal place. 2.5 passes.
                // 2.57 rounds to 2.6, differs from the input, and is rejected.
                if (request.Commission != Math.Round(request.Commission, 1))
                {
                    return Results.BadRequest(new { code = 400, message = "跑腿佣金最多支持小数点后1位" });
                }

                // packingFee stays 0 unless a Food order arrives with item lines. Help and
                // Purchase orders therefore never carry a packing fee.
                decimal packingFee = 0;
                decimal totalAmount;
                // Help, Purchase and Food orders carry a goods amount on top of the commission.
                // Every other order type has a total equal to the commission alone.
                if (orderType is OrderType.Help or OrderType.Purchase or OrderType.Food)
                {
                    // 服饭商品：后端校验 + 计算打包费 + 总价
                    if (orderType == OrderType.Food && request.FoodItems != null && request.FoodItems.Count > 0)
                    {
                        // The distinct shop ids are fetched in one query. The loop below then
                        // works only on shops that were found.
                        var shopIds = request.FoodItems.Select(fi => fi.ShopId).Distinct().ToList();
                        var shops = await db.Shops.Where(s => shopIds.Contains(s.Id)).ToListAsync();
                        foreach (var shop in shops)
                        {
                            // The fee for each shop is based on the total quantity across that
                            // shop's lines. Lines with quantities 2 and 1 pass 3 to
                            // CalculatePackingFee, together with that shop's fee type and amount,
                            // and the fees for all shops are added up.
                            var shopItems = request.FoodItems.Where(fi => fi.ShopId == shop.Id).ToList();
                            var totalQuantity = shopItems.Sum(fi => fi.Quantity);
                            packingFee += CalculatePackingFee(shop.PackingFeeType, shop.PackingFeeAmount, totalQuantity);
                        }

                        // goodsAmount 自动计算 = 菜品总价 + 打包费
                        var dishTotal = request.FoodItems.Sum(fi => fi.Quantity * fi.UnitPrice);
                        // For Food orders with lines, any GoodsAmount sent by the client is
                        // replaced. Lines of 2 × 10 and 1 × 5 give a dish total of 25, and the
                        // packing fee is added to that. A Food order without lines keeps the
                        // client's value.
                        request.GoodsAmount = dishTotal + packingFee;
                    }

                    // The goods amount must be present and non-negative for all three
                    // goods-carrying types. For Food orders with lines, this checks the amount
                    // computed above.
                    if (request.GoodsAmount == null || request.GoodsAmount < 0)
                    {
                        return Results.BadRequest(new { code = 400, message = "商品总金额不能为空或负数" });
                    }
                    // Example: goods 27 plus commission 3 gives a stored total of 30. The
                    // commission has already passed the floor and precision checks.
                    totalAmount = request.GoodsAmount.Value + request.Commission;
                }
                else
                {
                    totalAmount = request.Commission;
                }

                // 生成订单编号
                var orderNo = Services.OrderService.GenerateOrderNo();

                // New orders always start Pending with no runner. RunnerId, AcceptedAt and
                // CompletedAt are filled in later by the accept and complete endpoints.
                // TotalAmount is the value computed above, not anything sent by the client.
                var order = new Order
                {
                    OrderNo = orderNo,
                    OwnerId = userId,
                    OrderType = orderType,
                    Status = OrderStatus.Pending,
                    ItemName = request.ItemName,
                    PickupLocation = request.PickupLocation,
                    DeliveryLocation = request.DeliveryLocation,
                    Remark = request.Remark,
                    Phone = request.Phone,
                    Commission = request.Commission,
                    GoodsAmount = request.GoodsAmount,
                    TotalAmount = totalAmount,
                    CreatedAt = DateTime.UtcNow
                };

                db.Orders.Add(order);
                // The order is saved before its item lines because FoodOrderItem needs order.Id,
                // which exists only after this save.
                await db.SaveChangesAsync();

                // 保存服饭订单项
                if (orderType == OrderType.Food && request.FoodItems != null)
                {
                    // Each requested line is stored with the client's ShopId, DishId, Quantity and
                    // UnitPrice exactly as sent. They are written in a second SaveChangesAsync.
                    foreach (var item in request.FoodItems)
                    {
                        db.FoodOrderItems.Add(new FoodOrderItem
                        {
                            OrderId = order.Id,
                            ShopId = item.ShopId,
                            DishId = item.DishId,
                            Quantity = item.Quantity,
                            UnitPrice = item.UnitPrice
                        });
                    }
                    await db.SaveChangesAsync();
                }

                // The create response includes Phone because the caller is always the owner.
                // Fields that belong to later states are left at their defaults.
                var response = new OrderResponse
                {
                    Id = order.Id,
                    OrderNo = order.OrderNo,
                    OwnerId = order.OwnerId,
                    RunnerId = order.RunnerId,
                    OrderType = order.OrderType.ToString(),
                    Status = order.Status.ToString(),
                    ItemName = order.ItemName,
                    PickupLocation = order.PickupLocation,
                    DeliveryLocation = order.DeliveryLocation,
                    Remark = order.Remark,
                    Phone = order.Phone,
                    Commission = order.Commission,
                    GoodsAmount = order.GoodsAmount,
                    TotalAmount = order.TotalAmount,
                    CreatedAt = order.CreatedAt
                };

                return Results.Created($"/api/orders/{order.Id}", response);
            }).RequireAuthorization();

            // 订单详情（需认证）
            app.MapGet("/api/orders/{id}", async (
                int id,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var currentUserId = int.Parse(userIdClaim.Value);

                // Food lines and the runner are eager-loaded in the same query, so the runner
                // nickname and item list need no further round trips.
                var order = await db.Orders
                    .Include(o => o.FoodOrderItems)
                    .Include(o => o.Runner)
                    .FirstOrDefaultAsync(o => o.Id == id);

                if (order == null)
                {
                    return Results.NotFound(new { code = 404, message = "订单不存在" });
                }

                // 仅单主和接单跑腿可见联系电话
                string? visiblePhone = null;
                // Any authenticated user can read an order. Only the owner and the assigned runner
                // see the contact phone; everyone else gets null in that field.
                if (currentUserId == order.OwnerId || currentUserId == order.RunnerId)
                {
                    visiblePhone = order.Phone;
                }

                DateTime? visibleAcceptedAt = null;
                string? runnerNickname = null;
                int? runnerUid = null;
                DateTime? visibleCompletedAt = null;
                string? visibleCompletionProof = null;

                // 已接单后展示接单信息
                if (order.Status != OrderStatus.Pending && order.Status != OrderStatus.Cancelled)
                {
                    // Acceptance details are shown for every status except Pending and Cancelled.
                    // Runner is null-checked because it may not have loaded even when RunnerId is
                    // set.
                    visibleAcceptedAt = order.AcceptedAt;
                    runnerNickname = order.Runner?.Nickname;
                    runnerUid = order.RunnerId;
                }

                // 提交完成后展示完成信息
                if (order.Status == OrderStatus.Completed || order.Status == OrderStatus.WaitConfirm)
                {
                    // Completion time and proof show only in WaitConfirm or Completed. An order
                    // sent back to InProgress, or moved to Appealing, therefore hides them even if
                    // values were stored.
                    visibleCompletedAt = order.CompletedAt;
                    visibleCompletionProof = order.CompletionProof;
                }

                var response = new OrderResponse
                {
                    Id = order.Id,
                    OrderNo = order.OrderNo,
                    OwnerId = order.OwnerId,
                    RunnerId = order.RunnerId,
                    OrderType = order.OrderType.ToString(),
                    Status = order.Status.ToString(),
                    ItemName = order.ItemName,
                    PickupLocation = order.PickupLocation,
                    DeliveryLocation = order.DeliveryLocation,
                    Remark = order.Remark,
                    Phone = visiblePhone,
                    Commission = order.Commission,
                    GoodsAmount = order.GoodsAmount,
                    TotalAmount = order.TotalAmount,
                    CompletionProof = visibleCompletionProof,
                    IsReviewed = order.IsReviewed,
                    CreatedAt = order.CreatedAt,
                    AcceptedAt = visibleAcceptedAt,
                    CompletedAt = visibleCompletedAt,
                    RunnerNickname = runnerNickname,
                    RunnerUid = runnerUid
                };

                // FoodItems is filled only for Food orders that have stored lines. Otherwise it
                // keeps the DTO's default value.
                if (order.OrderType == OrderType.Food && order.FoodOrderItems.Count > 0)
                {
                    response.FoodItems = order.FoodOrderItems
                        .Select(fi => new FoodOrderItemResponse
                        {
                            Id = fi.Id,
                            ShopId = fi.ShopId,
                            DishId = fi.DishId,
                            Quantity = fi.Quantity,
                            UnitPrice = fi.UnitPrice
                        })
                        .ToList();
                }

                return Results.Ok(response);
            }).RequireAuthorization();

            // 当前用户发布的订单列表
            app.MapGet("/api/orders/mine", async (
                string? status,
                string? orderType,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                // In endpoint routing a literal segment outranks a parameter segment.
                // /api/orders/mine and /api/orders/taken therefore reach their own handlers
                // instead of the {id} detail route.
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // The query is limited to orders the caller owns. The optional filters below
                // narrow it further and are combined with AND.
                var query = db.Orders.Where(o => o.OwnerId == userId).AsQueryable();

                // A missing or empty status means no filter. A value that does not parse returns
                // 400 instead of being silently ignored.
                if (!string.IsNullOrEmpty(status))
                {
                    if (Enum.TryParse<OrderStatus>(status, true, out var parsedStatus))
                        query = query.Where(o => o.Status == parsedStatus);
                    else
                        return Results.BadRequest(new { code = 400, message = "无效的订单状态" });
                }

                if (!string.IsNullOrEmpty(orderType))
                {
                    if (Enum.TryParse<OrderType>(orderType, true, out var parsedOrderType))
                        query = query.Where(o => o.OrderType == parsedOrderType);
                    else
                        return Results.BadRequest(new { code = 400, message = "无效的订单类型" });
                }

                // The projection runs in the database. List rows leave out Phone, CompletionProof
                // and the runner fields that the detail endpoint fills. Newest orders come first.
                var orders = await query
                    .OrderByDescending(o => o.CreatedAt)
                    .Select(o => new OrderResponse
                    {
                        Id = o.Id,
                        OrderNo = o.OrderNo,
                        OwnerId = o.OwnerId,
                        RunnerId = o.RunnerId,
                        OrderType = o.OrderType.ToString(),
                        Status = o.Status.ToString(),
                        ItemName = o.ItemName,
                        PickupLocation = o.PickupLocation,
                        DeliveryLocation = o.DeliveryLocation,
                        Remark = o.Remark,
                        Commission = o.Commission,
                        GoodsAmount = o.GoodsAmount,
                        TotalAmount = o.TotalAmount,
                        IsReviewed = o.IsReviewed,
                        CreatedAt = o.CreatedAt,
                        AcceptedAt = o.AcceptedAt,
                        CompletedAt = o.CompletedAt
                    })
                    .ToListAsync();

                return Results.Ok(orders);
            }).RequireAuthorization();

            // 当前用户接取的订单列表
            app.MapGet("/api/orders/taken", async (
                string? status,
                string? orderType,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // The same listing as above, but for orders where the caller is the assigned
                // runner.
                var query = db.Orders.Where(o => o.RunnerId == userId).AsQueryable();

                if (!string.IsNullOrEmpty(status))
                {
                    if (Enum.TryParse<OrderStatus>(status, true, out var parsedStatus))
                        query = query.Where(o => o.Status == parsedStatus);
                    else
                        return Results.BadRequest(new { code = 400, message = "无效的订单状态" });
                }

                if (!string.IsNullOrEmpty(orderType))
                {
                    if (Enum.TryParse<OrderType>(orderType, true, out var parsedOrderType))
                        query = query.Where(o => o.OrderType == parsedOrderType);
                    else
                        return Results.BadRequest(new { code = 400, message = "无效的订单类型" });
                }

                // Sorted by AcceptedAt, newest first, because that is when each order joined the
                // runner's list.
                var orders = await query
                    .OrderByDescending(o => o.AcceptedAt)
                    .Select(o => new OrderResponse
                    {
                        Id = o.Id,
                        OrderNo = o.OrderNo,
                        OwnerId = o.OwnerId,
                        RunnerId = o.RunnerId,
                        OrderType = o.OrderType.ToString(),
                        Status = o.Status.ToString(),
                        ItemName = o.ItemName,
                        PickupLocation = o.PickupLocation,
                        DeliveryLocation = o.DeliveryLocation,
                        Remark = o.Remark,
                        Commission = o.Commission,
                        GoodsAmount = o.GoodsAmount,
                        TotalAmount = o.TotalAmount,
                        IsReviewed = o.IsReviewed,
                        CreatedAt = o.CreatedAt,
                        AcceptedAt = o.AcceptedAt,
                        CompletedAt = o.CompletedAt
                    })
                    .ToListAsync();

                return Results.Ok(orders);
            }).RequireAuthorization();

            // ==================== Shop 管理接口 ====================

            // C 端：门店列表（只返回 IsEnabled=true）
            app.MapGet("/api/shops", async (AppDbContext db) =>
            {
                // The public shop list returns enabled shops only, with the packing fee type as
                // its enum name. Dishes and banners come from the detail endpoint.
                var shops = await db.Shops
                    .Where(s => s.IsEnabled)
                    .Select(s => new ShopResponse
                    {
                        Id = s.Id,
                        Name = s.Name,
                        Photo = s.Photo,
                        Location = s.Location,
                        Notice = s.Notice,
                        PackingFeeType = s.PackingFeeType.ToString(),
                        PackingFeeAmount = s.PackingFeeAmount,
                        IsEnabled = s.IsEnabled
                    })
                    .ToListAsync();
                return Results.Ok(shops);
            });

            // C 端：门店详情（含轮播图和菜品，菜品只返回 IsEnabled=true）
            app.MapGet("/api/shops/{id}", async (int id, AppDbContext db) =>
            {
                // Banners and dishes are eager-loaded. In memory, banners are then ordered by
                // SortOrder and only enabled dishes are kept.
                var shop = await db.Shops
                    .Include(s => s.ShopBanners)
                    .Include(s => s.Dishes)
                    .FirstOrDefaultAsync(s => s.Id == id);

                if (shop == null)
                {
                    return Results.NotFound(new { code = 404, message = "门店不存在" });
                }

                var response = new ShopDetailResponse
                {
                    Id = shop.Id,
                    Name = shop.Name,
                    Photo = shop.Photo,
                    Location = shop.Location,
                    Notice = shop.Notice,
                    PackingFeeType = shop.PackingFeeType.ToString(),
                    PackingFeeAmount = shop.PackingFeeAmount,
                    IsEnabled = shop.IsEnabled,
                    Banners = shop.ShopBanners
                        .OrderBy(b => b.SortOrder)
                        .Select(b => new ShopBannerResponse
                        {
                            Id = b.Id,
                            ImageUrl = b.ImageUrl,
                            SortOrder = b.SortOrder
                        })
                        .ToList(),
                    Dishes = shop.Dishes
                        .Where(d => d.IsEnabled)
                        .Select(d => new DishResponse
                        {
                            Id = d.Id,
                            ShopId = d.ShopId,
                            Name = d.Name,
                            Photo = d.Photo,
                            Price = d.Price,
                            IsEnabled = d.IsEnabled
                        })
                        .ToList()
                };

                return Results.Ok(response);
            });

            // Admin：门店列表（返回全字段）
            app.MapGet("/api/admin/shops", async (AppDbContext db) =>
            {
                // DishCount becomes a count subquery per shop. It counts all of a shop's dishes,
                // disabled ones included.
                var shops = await db.Shops
                    .Select(s => new AdminShopResponse
                    {
                        Id = s.Id,
                        Name = s.Name,
                        Photo = s.Photo,
                        Location = s.Location,
                        Notice = s.Notice,
                        PackingFeeType = s.PackingFeeType.ToString(),
                        PackingFeeAmount = s.PackingFeeAmount,
                        IsEnabled = s.IsEnabled,
                        DishCount = s.Dishes.Count
                    })
                    .ToListAsync();
                return Results.Ok(shops);
            }).RequireAuthorization("AdminOnly");

            // Admin：创建门店
            app.MapPost("/api/admin/shops", async (ShopRequest request, AppDbContext db) =>
            {
                // Field validation runs before the enum parse. A request with both kinds of
                // problem reports only the validator's errors.
                var errors = ValidateShopRequest(request);
                if (errors.Count > 0)
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = errors });
                }

                // The packing fee type takes the same case-insensitive name parse plus IsDefined
                // check as the other enum fields here.
                if (!Enum.TryParse<PackingFeeType>(request.PackingFeeType, true, out var feeType) || !Enum.IsDefined(feeType))
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = new[] { new { field = "packingFeeType", message = "打包费类型不合法" } } });
                }

                var shop = new Shop
                {
                    Name = request.Name,
                    Photo = request.Photo,
                    Location = request.Location,
                    Notice = request.Notice,
                    PackingFeeType = feeType,
                    PackingFeeAmount = request.PackingFeeAmount,
                    IsEnabled = request.IsEnabled
                };

                db.Shops.Add(shop);
                await db.SaveChangesAsync();

                // A new shop cannot have dishes yet, so DishCount is set to 0 without querying.
                var response = new AdminShopResponse
                {
                    Id = shop.Id,
                    Name = shop.Name,
                    Photo = shop.Photo,
                    Location = shop.Location,
                    Notice = shop.Notice,
                    PackingFeeType = shop.PackingFeeType.ToString(),
                    PackingFeeAmount = shop.PackingFeeAmount,
                    IsEnabled = shop.IsEnabled,
                    DishCount = 0
                };

                return Results.Created($"/api/admin/shops/{shop.Id}", response);
            }).RequireAuthorization("AdminOnly");

            // Admin：更新门店
            app.MapPut("/api/admin/shops/{id}", async (int id, ShopRequest request, AppDbContext db) =>
            {
                // The shop must exist before validation runs, so an unknown id returns 404
                // whatever the body holds. Every editable field is then replaced.
                var shop = await db.Shops.FindAsync(id);
                if (shop == null)
                {
                    return Results.NotFound(new { code = 404, message = "门店不存在" });
                }

                var errors = ValidateShopRequest(request);
                if (errors.Count > 0)
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = errors });
                }

                if (!Enum.TryParse<PackingFeeType>(request.PackingFeeType, true, out var feeType) || !Enum.IsDefined(feeType))
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = new[] { new { field = "packingFeeType", message = "打包费类型不合法" } } });
                }

                shop.Name = request.Name;
                shop.Photo = request.Photo;
                shop.Location = request.Location;
                shop.Notice = request.Notice;
                shop.PackingFeeType = feeType;
                shop.PackingFeeAmount = request.PackingFeeAmount;
                shop.IsEnabled = request.IsEnabled;

                await db.SaveChangesAsync();

                // DishCount is counted after the save with a separate query, so it reflects the
                // shop's current dishes.
                var response = new AdminShopResponse
                {
                    Id = shop.Id,
                    Name = shop.Name,
                    Photo = shop.Photo,
                    Location = shop.Location,
                    Notice = shop.Notice,
                    PackingFeeType = shop.PackingFeeType.ToString(),
                    PackingFeeAmount = shop.PackingFeeAmount,
                    IsEnabled = shop.IsEnabled,
                    DishCount = await db.Dishes.CountAsync(d => d.ShopId == shop.Id)
                };

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            // Admin：删除门店（级联删除菜品和轮播图）
            app.MapDelete("/api/admin/shops/{id}", async (int id, AppDbContext db) =>
            {
                // Dishes and banners are included so the change tracker knows about them. They are
                // removed explicitly, together with the shop, in a single SaveChangesAsync.
                var shop = await db.Shops
                    .Include(s => s.Dishes)
                    .Include(s => s.ShopBanners)
                    .FirstOrDefaultAsync(s => s.Id == id);

                if (shop == null)
                {
                    return Results.NotFound(new { code = 404, message = "门店不存在" });
                }

                db.Dishes.RemoveRange(shop.Dishes);
                db.ShopBanners.RemoveRange(shop.ShopBanners);
                db.Shops.Remove(shop);
                await db.SaveChangesAsync();

                return Results.NoContent();
            }).RequireAuthorization("AdminOnly");

            // ==================== ShopBanner 管理接口 ====================

            app.MapGet("/api/admin/shops/{shopId}/banners", GetShopBannersAsync).RequireAuthorization("AdminOnly");

            app.MapPost("/api/admin/shops/{shopId}/banners", async (int shopId, ShopBannerRequest request, AppDbContext db) =>
            {
                // The parent shop must exist. Only ImageUrl is checked, and SortOrder is stored as
                // sent.
                var shop = await db.Shops.FindAsync(shopId);
                if (shop == null) return Results.NotFound(new { code = 404, message = "门店不存在" });
                if (string.IsNullOrWhiteSpace(request.ImageUrl)) return Results.BadRequest(new { code = 400, message = "校验失败", errors = new[] { new { field = "imageUrl", message = "图片地址不能为空" } } });

                var banner = new ShopBanner
                {
                    ShopId = shopId,
                    ImageUrl = request.ImageUrl,
                    SortOrder = request.SortOrder
                };
                db.ShopBanners.Add(banner);
                await db.SaveChangesAsync();

                var response = new ShopBannerResponse
                {
                    Id = banner.Id,
                    ImageUrl = banner.ImageUrl,
                    SortOrder = banner.SortOrder
                };
                return Results.Created($"/api/admin/shops/{shopId}/banners/{banner.Id}", response);
            }).RequireAuthorization("AdminOnly");

            app.MapDelete("/api/admin/shops/{shopId}/banners/{bannerId}", async (int shopId, int bannerId, AppDbContext db) =>
            {
                // Both the banner id and the shop id must match. A banner id that belongs to
                // another shop returns 404 here.
                var banner = await db.ShopBanners.FirstOrDefaultAsync(b => b.Id == bannerId && b.ShopId == shopId);
                if (banner == null) return Results.NotFound(new { code = 404, message = "门店 Banner 不存在" });

                db.ShopBanners.Remove(banner);
                await db.SaveChangesAsync();
                return Results.NoContent();
            }).RequireAuthorization("AdminOnly");

            // ==================== Dish 管理接口 ====================

            app.MapGet("/api/admin/shops/{shopId}/dishes", GetShopDishesAsync).RequireAuthorization("AdminOnly");

            app.MapPost("/api/admin/shops/{shopId}/dishes", async (int shopId, DishRequest request, AppDbContext db) =>
            {
                // Existence of the shop is checked first, then dish validation. The new dish is
                // always attached to the shop in the route, not to any shop id in the body.
                var shop = await db.Shops.FindAsync(shopId);
                if (shop == null)
                {
                    return Results.NotFound(new { code = 404, message = "门店不存在" });
                }

                var errors = ValidateDishRequest(request);
                if (errors.Count > 0)
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = errors });
                }

                var dish = new Dish
                {
                    ShopId = shopId,
                    Name = request.Name,
                    Photo = request.Photo,
                    Price = request.Price,
                    IsEnabled = request.IsEnabled
                };

                db.Dishes.Add(dish);
                await db.SaveChangesAsync();

                var response = new DishResponse
                {
                    Id = dish.Id,
                    ShopId = dish.ShopId,
                    Name = dish.Name,
                    Photo = dish.Photo,
                    Price = dish.Price,
                    IsEnabled = dish.IsEnabled
                };

                return Results.Created($"/api/admin/shops/{shopId}/dishes/{dish.Id}", response);
            }).RequireAuthorization("AdminOnly");

            app.MapPut("/api/admin/shops/{shopId}/dishes/{dishId}", async (int shopId, int dishId, DishRequest request, AppDbContext db) =>
            {
                // Matching on both the dish id and the shop id keeps a dish from being edited
                // through another shop's route.
                var dish = await db.Dishes.FirstOrDefaultAsync(d => d.Id == dishId && d.ShopId == shopId);
                if (dish == null)
                {
                    return Results.NotFound(new { code = 404, message = "菜品不存在" });
                }

                var errors = ValidateDishRequest(request);
                if (errors.Count > 0)
                {
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors = errors });
                }

                dish.Name = request.Name;
                dish.Photo = request.Photo;
                dish.Price = request.Price;
                dish.IsEnabled = request.IsEnabled;

                await db.SaveChangesAsync();

                var response = new DishResponse
                {
                    Id = dish.Id,
                    ShopId = dish.ShopId,
                    Name = dish.Name,
                    Photo = dish.Photo,
                    Price = dish.Price,
                    IsEnabled = dish.IsEnabled
                };

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            app.MapDelete("/api/admin/shops/{shopId}/dishes/{dishId}", async (int shopId, int dishId, AppDbContext db) =>
            {
                // The same pairing rule as the update above; then the dish row is removed
                // outright.
                var dish = await db.Dishes.FirstOrDefaultAsync(d => d.Id == dishId && d.ShopId == shopId);
                if (dish == null)
                {
                    return Results.NotFound(new { code = 404, message = "菜品不存在" });
                }

                db.Dishes.Remove(dish);
                await db.SaveChangesAsync();
                return Results.NoContent();
            }).RequireAuthorization("AdminOnly");

            // ==================== 跑腿认证接口 ====================

            // 提交认证申请（C 端 - 需认证）
            app.MapPost("/api/runner/certification", async (
                CertificationRequest request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // Errors are collected instead of returned one by one, so a request with both
                // fields blank reports both at once.
                var errors = new List<object>();
                if (string.IsNullOrWhiteSpace(request.RealName)) errors.Add(new { field = "realName", message = "姓名不能为空" });
                if (string.IsNullOrWhiteSpace(request.Phone)) errors.Add(new { field = "phone", message = "手机号不能为空" });

                if (errors.Count > 0)
                    return Results.BadRequest(new { code = 400, message = "校验失败", errors });

                // A Pending or Approved record blocks a new application. Rejected records do not,
                // so a user who was turned down can apply again.
                var existing = await db.RunnerCertifications
                    .Where(c => c.UserId == userId && (c.Status == CertificationStatus.Pending || c.Status == CertificationStatus.Approved))
                    .FirstOrDefaultAsync();

                if (existing != null)
                {
                    if (existing.Status == CertificationStatus.Approved)
                        return Results.BadRequest(new { code = 400, message = "您已通过跑腿认证" });
                    return Results.BadRequest(new { code = 400, message = "平台审核中" });
                }

                // ReviewedAt stays null until an admin decides through the review endpoint below.
                var certification = new RunnerCertification
                {
                    UserId = userId,
                    RealName = request.RealName,
                    Phone = request.Phone,
                    Status = CertificationStatus.Pending,
                    CreatedAt = DateTime.UtcNow
                };

                db.RunnerCertifications.Add(certification);
                await db.SaveChangesAsync();

                var response = new CertificationResponse
                {
                    Id = certification.Id,
                    UserId = certification.UserId,
                    RealName = certification.RealName,
                    Phone = certification.Phone,
                    Status = certification.Status.ToString(),
                    CreatedAt = certification.CreatedAt,
                    ReviewedAt = certification.ReviewedAt
                };

                // The Location header points at the single-record route, because the GET there
                // returns the caller's latest application.
                return Results.Created("/api/runner/certification", response);
            }).RequireAuthorization();

            // 获取当前用户认证状态（C 端 - 需认证）
            app.MapGet("/api/runner/certification", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // Records are ordered by CreatedAt, newest first. After a rejection and a new
                // application, the newer Pending record is the one reported.
                var certification = await db.RunnerCertifications
                    .Where(c => c.UserId == userId)
                    .OrderByDescending(c => c.CreatedAt)
                    .FirstOrDefaultAsync();

                if (certification == null)
                {
                    // A user who never applied gets 200 with status "None", not 404, so the client
                    // can show the apply form directly.
                    return Results.Ok(new { status = "None", message = "未提交认证" });
                }

                var certResponse = new CertificationResponse
                {
                    Id = certification.Id,
                    UserId = certification.UserId,
                    RealName = certification.RealName,
                    Phone = certification.Phone,
                    Status = certification.Status.ToString(),
                    CreatedAt = certification.CreatedAt,
                    ReviewedAt = certification.ReviewedAt
                };

                return Results.Ok(certResponse);
            }).RequireAuthorization();

            // 获取认证列表（Admin）
            app.MapGet("/api/admin/certifications", GetCertificationsAsync).RequireAuthorization("AdminOnly");

            // 审核认证（Admin）
            app.MapPut("/api/admin/certifications/{id}", async (
                int id,
                ReviewCertificationRequest request,
                AppDbContext db) =>
            {
                // User is included so that approval can change the user's role in the same save as
                // the certification.
                var certification = await db.RunnerCertifications.Include(c => c.User).FirstOrDefaultAsync(c => c.Id == id);
                if (certification == null)
                {
                    return Results.NotFound(new { code = 404, message = "认证记录不存在" });
                }

                // Only Pending records can be reviewed. Deciding a record a second time returns
                // 400 and leaves the first decision in place.
                if (certification.Status != CertificationStatus.Pending)
                {
                    return Results.BadRequest(new { code = 400, message = "该认证已审核" });
                }

                // The target must parse and must be Approved or Rejected. "Pending", or any
                // numeric value, is refused.
                if (!Enum.TryParse<CertificationStatus>(request.Status, true, out var newStatus) ||
                    (newStatus != CertificationStatus.Approved && newStatus != CertificationStatus.Rejected))
                {
                    return Results.BadRequest(new { code = 400, message = "审核结果不合法，仅支持 Approved 或 Rejected" });
                }

                certification.Status = newStatus;
                certification.ReviewedAt = DateTime.UtcNow;

                // Approval promotes the user to the Runner role. Rejection changes only the
                // certification record.
                if (newStatus == CertificationStatus.Approved && certification.User != null)
                {
                    certification.User.Role = CampusErrand.Models.UserRole.Runner;
                }

                await db.SaveChangesAsync();

                var response = new CertificationResponse
                {
                    Id = certification.Id,
                    UserId = certification.UserId,
                    RealName = certification.RealName,
                    Phone = certification.Phone,
                    Status = certification.Status.ToString(),
                    CreatedAt = certification.CreatedAt,
                    ReviewedAt = certification.ReviewedAt
                };

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            // ==================== 跑腿接单管理接口 ====================

            // 跑腿接单（需认证 + 已认证）
            app.MapPost("/api/orders/{id}/accept", async (
                int id,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // 检查跑腿认证状态
                var certification = await db.RunnerCertifications
                    .Where(c => c.UserId == userId && c.Status == CertificationStatus.Approved)
                    .FirstOrDefaultAsync();

                // Taking orders depends on having an Approved certification row. The user's Role
                // value is not checked here.
                if (certification == null)
                {
                    return Results.BadRequest(new { code = 400, message = "您尚未通过跑腿认证，无法接单" });
                }

                // 检查用户是否被封禁
                var user = await db.Users.FindAsync(userId);
                // A ban blocks accepting. A user row that cannot be found does not block, since
                // only a loaded user with IsBanned set is rejected.
                if (user != null && user.IsBanned)
                {
                    return Results.BadRequest(new { code = 400, message = "您的跑腿身份已被封禁，无法接单" });
                }

                // 查订单
                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null)
                {
                    return Results.NotFound(new { code = 404, message = "订单不存在" });
                }

                // 检查订单状态
                if (order.Status == OrderStatus.Cancelled)
                {
                    // A cancelled order gets 400. Any other status besides Pending gets 409,
                    // meaning someone else already holds the order.
                    return Results.BadRequest(new { code = 400, message = "该订单已被取消" });
                }
                if (order.Status != OrderStatus.Pending)
                {
                    return Results.Conflict(new { code = 409, message = "该订单已被接取" });
                }

                // 检查是否是自己的订单
                if (order.OwnerId == userId)
                {
                    // An owner who is also a certified runner still cannot accept their own order.
                    return Results.BadRequest(new { code = 400, message = "不能接取自己的订单" });
                }

                // 更新订单
                order.Status = OrderStatus.InProgress;
                // Status, runner and acceptance time change together in one save. Later steps rely
                // on all three: complete checks RunnerId, and the detail view shows AcceptedAt.
                order.RunnerId = userId;
                order.AcceptedAt = DateTime.UtcNow;

                // If the save raises a concurrency conflict, the client gets the same 409 as an
                // order that was already taken.
                try
                {
                    await db.SaveChangesAsync();
                }
                catch (DbUpdateConcurrencyException)
                {
                    return Results.Conflict(new { code = 409, message = "该订单已被接取" });
                }

                // AcceptedAt was set just above, so the null-forgiving Value cannot fail here.
                var response = new AcceptOrderResponse
                {
                    Id = order.Id,
                    OrderNo = order.OrderNo,
                    Status = order.Status.ToString(),
                    RunnerId = userId,
                    AcceptedAt = order.AcceptedAt!.Value
                };

                return Results.Ok(response);
            }).RequireAuthorization();

            // 取消订单（需认证，仅 Owner，仅 Pending 状态）
            app.MapPost("/api/orders/{id}/cancel", async (
                int id,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // Only the owner may cancel, and only while the order is Pending. Once a runner
                // has accepted, this route always refuses.
                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });
                if (order.OwnerId != userId) return Results.BadRequest(new { code = 400, message = "仅单主可取消订单" });
                if (order.Status != OrderStatus.Pending) return Results.BadRequest(new { code = 400, message = "仅待接单状态的订单可取消" });

                order.Status = OrderStatus.Cancelled;
                await db.SaveChangesAsync();

                return Results.Ok(new { id = order.Id, orderNo = order.OrderNo, status = order.Status.ToString() });
            }).RequireAuthorization();

            // 完成订单（需认证，仅接单跑腿，InProgress 状态）
            app.MapPost("/api/orders/{id}/complete", async (
                int id,
                CompleteOrderRequest? request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });
                // Only the assigned runner may submit completion, and only from InProgress. Any
                // other caller, including the owner, gets 400.
                if (order.RunnerId != userId) return Results.BadRequest(new { code = 400, message = "仅接单跑腿可提交完成" });
                if (order.Status != OrderStatus.InProgress) return Results.BadRequest(new { code = 400, message = "仅进行中的订单可提交完成" });

                // WaitConfirm hands the decision to the owner. The body may be missing; a null
                // request stores a null proof.
                order.Status = OrderStatus.WaitConfirm;
                order.CompletionProof = request?.CompletionProof;
                order.CompletedAt = DateTime.UtcNow;
                await db.SaveChangesAsync();

                return Results.Ok(new { id = order.Id, orderNo = order.OrderNo, status = order.Status.ToString(), completedAt = order.CompletedAt });
            }).RequireAuthorization();

            // Owner 确认完成订单（需认证，仅 Owner，WaitConfirm 状态）
            app.MapPost("/api/orders/{id}/confirm", async (
                int id,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });
                // Only the owner may confirm, and only from WaitConfirm. Any other status returns
                // 400 before any money is recorded.
                if (order.OwnerId != userId) return Results.BadRequest(new { code = 400, message = "仅单主可确认订单完成" });
                if (order.Status != OrderStatus.WaitConfirm) return Results.BadRequest(new { code = 400, message = "仅待确认状态的订单可确认完成" });

                // The status change is saved together with the earning below in the one
                // SaveChangesAsync at the end.
                order.Status = OrderStatus.Completed;

                // 确认完成后创建收益记录（跑腿佣金分润）
                if (order.RunnerId.HasValue)
                {
                    // Rules are passed to CalculatePlatformFee sorted by MinAmount ascending. Only
                    // the commission is split; the goods amount is just copied onto the earning
                    // for the record.
                    var commissionRules = await db.CommissionRules
                        .OrderBy(r => r.MinAmount)
                        .ToListAsync();
                    var platformFee = CalculatePlatformFee(order.Commission, commissionRules);
                    // Example: a commission of 10 with a platform fee of 1.5 leaves a net earning
                    // of 8.5.
                    var netEarning = order.Commission - platformFee;

                    // 获取冻结天数配置
                    var freezeDaysConfig = await db.SystemConfigs
                        .FirstOrDefaultAsync(c => c.Key == "freeze_days");
                    // A freeze_days value that is missing or not an integer falls back to 1. A
                    // stored "3" makes FrozenUntil three days after confirmation.
                    var freezeDays = 1; // 默认1天
                    if (freezeDaysConfig != null && int.TryParse(freezeDaysConfig.Value, out var configDays))
                    {
                        freezeDays = configDays;
                    }

                    // Each confirmed order with a runner adds one earning row, starting Frozen.
                    // Orders without a runner are confirmed but produce no earning.
                    var earning = new Earning
                    {
                        UserId = order.RunnerId.Value,
                        OrderId = order.Id,
                        GoodsAmount = order.GoodsAmount,
                        Commission = order.Commission,
                        PlatformFee = platformFee,
                        NetEarning = netEarning,
                        Status = EarningStatus.Frozen,
                        FrozenUntil = DateTime.UtcNow.AddDays(freezeDays),
                        CreatedAt = DateTime.UtcNow
                    };
                    db.Earnings.Add(earning);
                }

                await db.SaveChangesAsync();

                return Results.Ok(new { id = order.Id, orderNo = order.OrderNo, status = order.Status.ToString() });
            }).RequireAuthorization();

            // Owner 拒绝完成订单，打回 InProgress（需认证，仅 Owner，WaitConfirm 状态）
            app.MapPost("/api/orders/{id}/reject", async (
                int id,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });
                if (order.OwnerId != userId) return Results.BadRequest(new { code = 400, message = "仅单主可拒绝订单完成" });
                if (order.Status != OrderStatus.WaitConfirm) return Results.BadRequest(new { code = 400, message = "仅待确认状态的订单可拒绝" });

                // The order goes back to InProgress. Proof and completion time are cleared so the
                // runner can submit again and the detail view hides the old values.
                order.Status = OrderStatus.InProgress;
                order.CompletedAt = null;
                order.CompletionProof = null;
                await db.SaveChangesAsync();

                return Results.Ok(new { id = order.Id, orderNo = order.OrderNo, status = order.Status.ToString() });
            }).RequireAuthorization();

            // ==================== 评价接口 ====================

            // 提交评价（C 端 - 需认证，仅 Owner，仅已完成订单）
            app.MapPost("/api/orders/{id}/review", async (
                int id,
                SubmitReviewRequest request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });
                if (order.OwnerId != userId) return Results.BadRequest(new { code = 400, message = "仅单主可评价跑腿" });
                // Reviews are allowed only on Completed orders. Together with IsReviewed below,
                // each order gets at most one review.
                if (order.Status != OrderStatus.Completed) return Results.BadRequest(new { code = 400, message = "仅已完成的订单可评价" });
                if (order.IsReviewed) return Results.BadRequest(new { code = 400, message = "该订单已评价" });

                // Ratings outside 1..5 are refused before anything is created or changed.
                if (request.Rating < 1 || request.Rating > 5)
                    return Results.BadRequest(new { code = 400, message = "评分必须在 1-5 之间" });

                // The score delta is centred on 3: a rating of 5 gives +2, 3 gives 0 and 1 gives
                // −2.
                var scoreChange = request.Rating - 3;

                // RunnerId is null-forgiven on the expectation that a Completed order always has a
                // runner.
                var review = new Review
                {
                    OrderId = id,
                    RunnerId = order.RunnerId!.Value,
                    Rating = request.Rating,
                    Content = request.Content,
                    ScoreChange = scoreChange,
                    CreatedAt = DateTime.UtcNow
                };

                db.Reviews.Add(review);

                var runner = await db.Users.FindAsync(order.RunnerId.Value);
                if (runner != null)
                {
                    // The runner score is kept within 0..100. A score of 99 plus 2 becomes 100,
                    // and a score of 1 minus 2 becomes 0.
                    runner.RunnerScore = Math.Clamp(runner.RunnerScore + scoreChange, 0, 100);
                }

                // IsReviewed, the review row and the runner score are saved together in one
                // SaveChangesAsync.
                order.IsReviewed = true;
                await db.SaveChangesAsync();

                var response = new ReviewResponse
                {
                    Id = review.Id,
                    OrderId = review.OrderId,
                    RunnerId = review.RunnerId,
                    Rating = review.Rating,
                    Content = review.Content,
                    ScoreChange = review.ScoreChange,
                    IsDisabled = review.IsDisabled,
                    CreatedAt = review.CreatedAt
                };

                return Results.Ok(response);
            }).RequireAuthorization();

            // ==================== 管理后台评价管理 ====================

            // 禁用评价（Admin）
            app.MapPut("/api/admin/reviews/{id}/disable", async (int id, AppDbContext db) =>
            {
                var review = await db.Reviews.FindAsync(id);
                if (review == null) return Results.NotFound(new { code = 404, message = "评价不存在" });
                // Disabling is one-way here, and a second attempt returns 400. That keeps the
                // score from being reversed twice.
                if (review.IsDisabled) return Results.BadRequest(new { code = 400, message = "该评价已被禁用" });

                review.IsDisabled = true;

                var runner = await db.Users.FindAsync(review.RunnerId);
                if (runner != null)
                {
                    // The stored ScoreChange is subtracted, again clamped to 0..100. A +2 review
                    // disabled on a score of 50 leaves 48; a −2 review adds 2 back.
                    runner.RunnerScore = Math.Clamp(runner.RunnerScore - review.ScoreChange, 0, 100);
                }

                await db.SaveChangesAsync();

                var response = new ReviewResponse
                {
                    Id = review.Id,
                    OrderId = review.OrderId,
                    RunnerId = review.RunnerId,
                    Rating = review.Rating,
                    Content = review.Content,
                    ScoreChange = review.ScoreChange,
                    IsDisabled = review.IsDisabled,
                    CreatedAt = review.CreatedAt
                };

                return Results.Ok(response);
            }).RequireAuthorization("AdminOnly");

            // ==================== 更改价格接口 ====================

            // 发起改价（需认证，Owner 或 Runner，InProgress 或 WaitConfirm 状态）
            app.MapPost("/api/orders/{id}/price-change", async (
                int id,
                PriceChangeRequest request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });

                // Price changes are allowed only while the order is InProgress or WaitConfirm,
                // that is, after acceptance and before confirmation.
                if (order.Status != OrderStatus.InProgress && order.Status != OrderStatus.WaitConfirm)
                    return Results.BadRequest(new { code = 400, message = "当前订单状态不支持改价" });

                // Either the owner or the assigned runner may start a change. The other party
                // answers through the PUT route below.
                if (userId != order.OwnerId && userId != order.RunnerId)
                    return Results.BadRequest(new { code = 400, message = "仅订单相关方可发起改价" });

                // The change type takes the same case-insensitive name parse plus IsDefined check
                // as the other enum fields.
                if (!Enum.TryParse<PriceChangeType>(request.ChangeType, true, out var changeType) || !Enum.IsDefined(changeType))
                    return Results.BadRequest(new { code = 400, message = "改价类型不合法" });

                // Goods amounts can only be changed on the three types that carry goods money. A
                // commission change is allowed on every type.
                if (changeType == PriceChangeType.GoodsAmount && order.OrderType != OrderType.Purchase && order.OrderType != OrderType.Food && order.OrderType != OrderType.Help)
                    return Results.BadRequest(new { code = 400, message = "该订单类型不支持修改商品总额" });

                // Each order may have at most one Pending request at a time, whatever its type and
                // whoever started it.
                var hasPendingChange = await db.PriceChanges
                    .AnyAsync(pc => pc.OrderId == id && pc.Status == PriceChangeStatus.Pending);
                if (hasPendingChange)
                    return Results.BadRequest(new { code = 400, message = "已有待处理的改价申请，请等待对方确认" });

                // The current value is stored as OriginalPrice. An order with no goods amount is
                // treated as 0.
                decimal originalPrice;
                if (changeType == PriceChangeType.Commission)
                    originalPrice = order.Commission;
                else
                    originalPrice = order.GoodsAmount ?? 0;

                // The new price is checked last. A negative price is refused only after the
                // status, party, type and pending-request checks have passed.
                if (request.NewPrice < 0)
                    return Results.BadRequest(new { code = 400, message = "新价格不能为负数" });

                var priceChange = new PriceChange
                {
                    OrderId = id,
                    InitiatorId = userId,
                    ChangeType = changeType,
                    OriginalPrice = originalPrice,
                    NewPrice = request.NewPrice,
                    Status = PriceChangeStatus.Pending,
                    CreatedAt = DateTime.UtcNow
                };

                db.PriceChanges.Add(priceChange);
                await db.SaveChangesAsync();

                // The difference is new minus original. Raising 10 to 12 gives 2, and lowering
                // gives a negative number.
                var difference = request.NewPrice - originalPrice;

                return Results.Created($"/api/orders/{id}/price-change/{priceChange.Id}", new PriceChangeResponse
                {
                    Id = priceChange.Id,
                    OrderId = priceChange.OrderId,
                    InitiatorId = priceChange.InitiatorId,
                    ChangeType = priceChange.ChangeType.ToString(),
                    OriginalPrice = priceChange.OriginalPrice,
                    NewPrice = priceChange.NewPrice,
                    Difference = difference,
                    Status = priceChange.Status.ToString(),
                    CreatedAt = priceChange.CreatedAt
                });
            }).RequireAuthorization();

            // 响应改价（需认证，收到方接受/拒绝，一次性快照规则）
            app.MapPut("/api/orders/{id}/price-change/{changeId}", async (
                int id,
                int changeId,
                RespondPriceChangeRequest request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // Both the change id and the order id must match, and Order is loaded so it can be
                // updated in the same save.
                var priceChange = await db.PriceChanges
                    .Include(pc => pc.Order)
                    .FirstOrDefaultAsync(pc => pc.Id == changeId && pc.OrderId == id);

                if (priceChange == null)
                    return Results.NotFound(new { code = 404, message = "改价记录不存在" });

                if (priceChange.Status != PriceChangeStatus.Pending)
                    return Results.BadRequest(new { code = 400, message = "该改价申请已处理" });

                // The party who started a request cannot answer it; only the other party can.
                if (priceChange.InitiatorId == userId)
                    return Results.BadRequest(new { code = 400, message = "不能响应自己的改价申请" });

                var order = priceChange.Order;
                if (userId != order.OwnerId && userId != order.RunnerId)
                    return Results.BadRequest(new { code = 400, message = "仅订单相关方可响应改价" });

                // The order's status is checked again here, because it may have moved on since the
                // request was made.
                if (order.Status != OrderStatus.InProgress && order.Status != OrderStatus.WaitConfirm)
                    return Results.BadRequest(new { code = 400, message = "当前订单状态不支持改价" });

                // The action must be Accepted or Rejected. Rejected only closes the request and
                // leaves the order's prices unchanged.
                if (!Enum.TryParse<PriceChangeStatus>(request.Action, true, out var action) ||
                    (action != PriceChangeStatus.Accepted && action != PriceChangeStatus.Rejected))
                    return Results.BadRequest(new { code = 400, message = "操作不合法，仅支持 Accepted 或 Rejected" });

                priceChange.Status = action;

                if (action == PriceChangeStatus.Accepted)
                {
                    if (priceChange.ChangeType == PriceChangeType.Commission)
                    {
                        // Accepting writes NewPrice into the field named by the change type. The
                        // total is then recomputed below.
                        order.Commission = priceChange.NewPrice;
                    }
                    else
                    {
                        order.GoodsAmount = priceChange.NewPrice;
                    }

                    // The total follows the same rule as order creation. For a Purchase order with
                    // goods 30 and commission 5, accepting a commission of 8 gives a total of 38.
                    // Other types set the total to the commission.
                    if (order.OrderType != OrderType.Help && order.OrderType != OrderType.Purchase && order.OrderType != OrderType.Food)
                    {
                        order.TotalAmount = order.Commission;
                    }
                    else
                    {
                        order.TotalAmount = (order.GoodsAmount ?? 0) + order.Commission;
                    }
                }

                await db.SaveChangesAsync();

                // The difference is worked out from the stored snapshot, not from the order's
                // values at the moment of answering.
                var difference = priceChange.NewPrice - priceChange.OriginalPrice;

                return Results.Ok(new PriceChangeResponse
                {
                    Id = priceChange.Id,
                    OrderId = priceChange.OrderId,
                    InitiatorId = priceChange.InitiatorId,
                    ChangeType = priceChange.ChangeType.ToString(),
                    OriginalPrice = priceChange.OriginalPrice,
                    NewPrice = priceChange.NewPrice,
                    Difference = difference,
                    Status = priceChange.Status.ToString(),
                    CreatedAt = priceChange.CreatedAt
                });
            }).RequireAuthorization();

            // ==================== 收益管理接口 ====================

            // 获取收益概览（需认证）
            app.MapGet("/api/earnings", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // 先执行一次解冻检查
                await TryUnfreezeEarnings(db);

                // 统计四种状态的金额
                var earnings = await db.Earnings
                    .Where(e => e.UserId == userId)
                    .ToListAsync();

                // TryUnfreezeEarnings runs before the caller's rows are loaded, and the four
                // totals are summed in memory from those rows. A status with no rows sums to 0.
                var overview = new EarningsOverviewResponse
                {
                    FrozenAmount = earnings.Where(e => e.Status == EarningStatus.Frozen).Sum(e => e.NetEarning),
                    AvailableAmount = earnings.Where(e => e.Status == EarningStatus.Available).Sum(e => e.NetEarning),
                    WithdrawingAmount = earnings.Where(e => e.Status == EarningStatus.Withdrawing).Sum(e => e.NetEarning),
                    WithdrawnAmount = earnings.Where(e => e.Status == EarningStatus.Withdrawn).Sum(e => e.NetEarning)
                };

                return Results.Ok(overview);
            }).RequireAuthorization();

            // 获取用户收益明细列表（需认证）
            app.MapGet("/api/earnings/records", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // Earning rows are listed newest first, including the remainder rows that
                // withdrawals split off.
                var records = await db.Earnings
                    .Where(e => e.UserId == userId)
                    .OrderByDescending(e => e.CreatedAt)
                    .Select(e => new EarningRecordResponse
                    {
                        Id = e.Id,
                        OrderId = e.OrderId,
                        GoodsAmount = e.GoodsAmount,
                        Commission = e.Commission,
                        PlatformFee = e.PlatformFee,
                        NetEarning = e.NetEarning,
                        Status = e.Status.ToString(),
                        FrozenUntil = e.FrozenUntil,
                        AvailableAt = e.AvailableAt,
                        CreatedAt = e.CreatedAt
                    })
                    .ToListAsync();

                return Results.Ok(records);
            }).RequireAuthorization();

            // 获取用户提现记录列表（需认证）
            app.MapGet("/api/earnings/withdrawals", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // The withdrawal list leaves out the QR image stored with each request.
                var withdrawals = await db.Withdrawals
                    .Where(w => w.UserId == userId)
                    .OrderByDescending(w => w.CreatedAt)
                    .Select(w => new WithdrawalRecordResponse
                    {
                        Id = w.Id,
                        Amount = w.Amount,
                        PaymentMethod = w.PaymentMethod.ToString(),
                        Status = w.Status.ToString(),
                        CreatedAt = w.CreatedAt
                    })
                    .ToListAsync();

                return Results.Ok(withdrawals);
            }).RequireAuthorization();

            // 发起提现申请（需认证）
            app.MapPost("/api/earnings/withdraw", async (
                WithdrawRequest request,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // 提现金额下限1元
                if (request.Amount < 1.0m)
                    return Results.BadRequest(new { code = 400, message = "提现金额不能低于1元" });

                // 金额最多两位小数
                if (request.Amount != Math.Round(request.Amount, 2))
                    return Results.BadRequest(new { code = 400, message = "请输入正确的提现金额" });

                // 校验收款方式
                if (!Enum.TryParse<PaymentMethod>(request.PaymentMethod, true, out var paymentMethod) || !Enum.IsDefined(paymentMethod))
                    return Results.BadRequest(new { code = 400, message = "收款方式不合法" });

                // 校验二维码图片
                if (string.IsNullOrWhiteSpace(request.QrCodeImage))
                    return Results.BadRequest(new { code = 400, message = "收款二维码不能为空" });

                // 先执行解冻检查
                await TryUnfreezeEarnings(db);

                // 校验余额：可提现金额 = SUM(NetEarning WHERE Status=Available)
                var availableAmount = await db.Earnings
                    .Where(e => e.UserId == userId && e.Status == EarningStatus.Available)
                    .SumAsync(e => e.NetEarning);

                // Only rows in Available status after the unfreeze pass count toward the limit.
                // Before this, 10.5 passed the two-decimal check and 10.005 was refused.
                if (request.Amount > availableAmount)
                    return Results.BadRequest(new { code = 400, message = "超出可提现范围" });

                // 创建提现记录
                var withdrawal = new Withdrawal
                {
                    UserId = userId,
                    Amount = request.Amount,
                    PaymentMethod = paymentMethod,
                    QrCodeImage = request.QrCodeImage,
                    Status = WithdrawalStatus.Pending,
                    CreatedAt = DateTime.UtcNow
                };

                // The withdrawal and the earning status changes below are written in the same
                // SaveChangesAsync.
                db.Withdrawals.Add(withdrawal);

                // 将总计 >= 请求金额的 Available 记录改为 Withdrawing
                // 使用 FIFO 策略：按 CreatedAt 排序，逐条扣减
                var remainingAmount = request.Amount;
                // Available rows are used oldest first (FIFO by CreatedAt).
                var availableEarnings = await db.Earnings
                    .Where(e => e.UserId == userId && e.Status == EarningStatus.Available)
                    .OrderBy(e => e.CreatedAt)
                    .ToListAsync();

                foreach (var earning in availableEarnings)
                {
                    // The loop ends once the requested amount is covered, and any later rows stay
                    // Available.
                    if (remainingAmount <= 0) break;

                    // Example: Available rows of 3 and 5 with a request of 6. The 3 row is fully
                    // within the remaining amount and becomes Withdrawing, which leaves 3 still to
                    // cover.
                    if (earning.NetEarning <= remainingAmount)
                    {
                        // 整条记录都可以提现
                        earning.Status = EarningStatus.Withdrawing;
                        remainingAmount -= earning.NetEarning;
                    }
                    else
                    {
                        // 部分提现：将当前记录标记为 Withdrawing（精确金额）
                        // 将剩余部分拆分为新记录保持 Available 状态
                        var originalNet = earning.NetEarning;
                        earning.Status = EarningStatus.Withdrawing;
                        // Continuing that example: the 5 row becomes Withdrawing with NetEarning
                        // 3, and a new Available row holds the leftover 2.
                        earning.NetEarning = remainingAmount;

                        // 创建的剩余记录
                        var remainingEarning = new Earning
                        {
                            UserId = earning.UserId,
                            OrderId = earning.OrderId,
                            GoodsAmount = earning.GoodsAmount,
                            Commission = earning.Commission,
                            PlatformFee = 0,
                            NetEarning = originalNet - remainingAmount,
                            Status = EarningStatus.Available,
                            FrozenUntil = earning.FrozenUntil,
                            CreatedAt = earning.CreatedAt
                        };
                        // The remainder row copies the order link, CreatedAt and FrozenUntil, so
                        // it keeps its place in FIFO order. Its PlatformFee is 0 because the
                        // original row keeps the fee.
                        db.Earnings.Add(remainingEarning);
                        remainingAmount = 0;
                    }
                }

                await db.SaveChangesAsync();

                var response = new WithdrawalRecordResponse
                {
                    Id = withdrawal.Id,
                    Amount = withdrawal.Amount,
                    PaymentMethod = withdrawal.PaymentMethod.ToString(),
                    Status = withdrawal.Status.ToString(),
                    CreatedAt = withdrawal.CreatedAt
                };

                return Results.Created($"/api/earnings/withdrawals/{withdrawal.Id}", response);
            }).RequireAuthorization();

            // ==================== 佣金规则管理 ====================

            // 获取佣金规则配置（Admin）
            app.MapGet("/api/admin/commission-rules", async (AppDbContext db) =>
            {
                // Rule entities are returned as they are, sorted by MinAmount, which is the same
                // order the confirm endpoint uses.
                var rules = await db.CommissionRules
                    .OrderBy(r => r.MinAmount)
                    .ToListAsync();
                return Results.Ok(rules);
            }).RequireAuthorization("AdminOnly");

            // 批量更新佣金规则（Admin）
            app.MapPut("/api/admin/commission-rules", async (List<CommissionRule> rules, AppDbContext db) =>
            {
                // 先清空所有规则
                var existing = await db.CommissionRules.ToListAsync();
                // Replace-all: existing rules are deleted and the new ones are inserted in one
                // save. Ids in the body are ignored, and an empty list leaves no rules at all.
                db.CommissionRules.RemoveRange(existing);

                // 添加新规则
                foreach (var rule in rules)
                {
                    db.CommissionRules.Add(new CommissionRule
                    {
                        MinAmount = rule.MinAmount,
                        MaxAmount = rule.MaxAmount,
                        RateType = rule.RateType,
                        Rate = rule.Rate
                    });
                }

                await db.SaveChangesAsync();
                // Rules are read back after the save, so the response shows the ids the database
                // assigned.
                return Results.Ok(await db.CommissionRules.OrderBy(r => r.MinAmount).ToListAsync());
            }).RequireAuthorization("AdminOnly");

            // ==================== 消息接口 ====================

            // 获取未读消息统计（需认证）
            app.MapGet("/api/messages/unread-count", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);
                // The user may be null. It is passed to the visibility helper as it is.
                var user = await db.Users.FindAsync(userId);

                // 系统消息可见性：定向消息仅对目标用户可见
                var visibleSystemMessages = await GetVisibleSystemMessagesForUser(db, userId, user);
                // A set of ids is used here because unread counting only needs membership tests.
                var visibleSystemMessageIds = visibleSystemMessages.Select(m => m.Id).ToHashSet();

                // 系统通知：消除 SELECT N+1，一次性加载
                var readSystemIds = await db.MessageReads
                    .Where(r => r.UserId == userId && r.MessageType == MessageType.System)
                    .Select(r => r.MessageId)
                    .ToListAsync();
                // The unread count is the number of visible message ids that have no read row for
                // this user.
                var systemUnread = visibleSystemMessageIds.Count(id => !readSystemIds.Contains(id));

                // 订单通知：查询当前用户相关的订单（非 Pending 状态）
                var relatedOrderIds = await db.Orders
                    .Where(o => (o.OwnerId == userId || o.RunnerId == userId)
                        && o.Status != OrderStatus.Pending)
                    .Select(o => o.Id)
                    .ToListAsync();

                // Order notifications are keyed by order id: one per non-Pending order where the
                // caller is owner or runner. Once a read row exists, later status changes on that
                // order do not make it unread again.
                var readOrderNotificationIds = await db.MessageReads
                    .Where(r => r.UserId == userId && r.MessageType == MessageType.OrderNotification)
                    .Select(r => r.MessageId)
                    .ToListAsync();
                var orderNotificationUnread = relatedOrderIds.Count(id => !readOrderNotificationIds.Contains(id));

                return Results.Ok(new UnreadCountResponse
                {
                    SystemUnread = systemUnread,
                    OrderNotificationUnread = orderNotificationUnread,
                    TotalUnread = systemUnread + orderNotificationUnread
                });
            }).RequireAuthorization();

            // 获取系统消息列表（需认证）
            app.MapGet("/api/messages/system", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);
                var user = await db.Users.FindAsync(userId);

                var messages = await GetVisibleSystemMessagesForUser(db, userId, user);

                // 获取已读状态
                var readIds = await db.MessageReads
                    .Where(r => r.UserId == userId && r.MessageType == MessageType.System)
                    .Select(r => r.MessageId)
                    .ToListAsync();

                // Previews cut content at 100 characters and add "…". A 150-character message
                // shows its first 100 characters plus the ellipsis.
                var result = messages
                    .OrderByDescending(m => m.CreatedAt)
                    .Select(m => new SystemMessageResponse
                    {
                        Id = m.Id,
                        Title = m.Title,
                        ContentPreview = m.Content.Length > 100 ? m.Content.Substring(0, 100) + "…" : m.Content,
                        ThumbnailUrl = m.ThumbnailUrl,
                        CreatedAt = m.CreatedAt,
                        IsRead = readIds.Contains(m.Id)
                    })
                    .ToList();

                // 自动将未读消息标记为已读
                var unreadMessages = messages.Where(m => !readIds.Contains(m.Id)).ToList();
                // Read rows are added after the result is built. This response still shows the
                // newly seen messages as unread, and the next call shows them as read.
                foreach (var msg in unreadMessages)
                {
                    db.MessageReads.Add(new MessageRead
                    {
                        UserId = userId,
                        MessageType = MessageType.System,
                        MessageId = msg.Id,
                        ReadAt = DateTime.UtcNow
                    });
                }
                await db.SaveChangesAsync();

                return Results.Ok(result);
            }).RequireAuthorization();

            // 获取系统消息详情（需认证）
            app.MapGet("/api/messages/system/{id}", async (
                int id,
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var message = await db.SystemMessages.FindAsync(id);
                // A missing message and one not visible to the caller both return the same 404.
                if (message == null || !IsSystemMessageVisibleTo(message, userId, await db.Users.FindAsync(userId)))
                    return Results.NotFound(new { code = 404, message = "消息不存在" });

                return Results.Ok(new SystemMessageDetailResponse
                {
                    Id = message.Id,
                    Title = message.Title,
                    Content = message.Content,
                    ThumbnailUrl = message.ThumbnailUrl,
                    CreatedAt = message.CreatedAt
                });
            }).RequireAuthorization();

            // 获取订单通知列表（需认证）
            app.MapGet("/api/messages/order-notifications", async (
                HttpContext httpContext,
                AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                // 查询与当前用户相关的订单（非 Pending 状态）
                var relatedOrders = await db.Orders
                    .Where(o => (o.OwnerId == userId || o.RunnerId == userId)
                        && o.Status != OrderStatus.Pending)
                    .OrderByDescending(o => o.CreatedAt)
                    .ToListAsync();

                // The ids are kept separately so that read marks can be written for every listed
                // order after the response is built.
                var orderIds = relatedOrders.Select(o => o.Id).ToList();

                var readIds = await db.MessageReads
                    .Where(r => r.UserId == userId && r.MessageType == MessageType.OrderNotification)
                    .Select(r => r.MessageId)
                    .ToListAsync();

                // Text depends only on the current status, and Pending orders never appear.
                // CreatedAt is when the order was created, not when its status last changed.
                var result = relatedOrders.Select(o => new OrderNotificationResponse
                {
                    Id = o.Id,  // 订单通知 ID 即为 orderId
                    OrderId = o.Id,
                    OrderNo = o.OrderNo,
                    OrderStatus = o.Status.ToString(),
                    NotificationType = "StatusChange",
                    Title = $"订单#{o.OrderNo}状态更新",
                    ContentPreview = o.Status switch
                    {
                        OrderStatus.InProgress => $"您的订单#{o.OrderNo}已被跑腿接取",
                        OrderStatus.WaitConfirm => $"您的订单#{o.OrderNo}已完成，请确认",
                        OrderStatus.Completed => $"您的订单#{o.OrderNo}已确认完成",
                        OrderStatus.Cancelled => $"您的订单#{o.OrderNo}已被取消",
                        OrderStatus.Appealing => $"您的订单#{o.OrderNo}状态已更新：申诉中",
                        _ => $"您的订单#{o.OrderNo}状态已更新：{o.Status}"
                    },
                    ItemName = o.ItemName,
                    CreatedAt = o.CreatedAt,
                    IsRead = readIds.Contains(o.Id)
                }).ToList();

                // 自动将未读通知标记为已读
                var unreadIds = orderIds.Where(id => !readIds.Contains(id)).ToList();
                // Only orders without a read row get one, so repeat calls do not create duplicate
                // marks.
                foreach (var orderId in unreadIds)
                {
                    db.MessageReads.Add(new MessageRead
                    {
                        UserId = userId,
                        MessageType = MessageType.OrderNotification,
                        MessageId = orderId,
                        ReadAt = DateTime.UtcNow
                    });
                }
                await db.SaveChangesAsync();

                return Results.Ok(result);
            }).RequireAuthorization();

            // ==================== 管理后台消息接口 ====================

            // 管理员推送通知
            app.MapPost("/api/admin/notifications", async (CreateNotificationRequest request, AppDbContext db) =>
            {
                var errors = new List<object>();
                if (string.IsNullOrWhiteSpace(request.Title)) errors.Add(new { field = "title", message = "标题不能为空" });
                if (string.IsNullOrWhiteSpace(request.Content)) errors.Add(new { field = "content", message = "正文不能为空" });
                if (errors.Count > 0) return Results.BadRequest(new { code = 400, message = "校验失败", errors });

                // Title and content are checked before the target type, so a request with all
                // three wrong reports only the field errors.
                if (!Enum.TryParse<MessageTargetType>(request.TargetType, true, out var targetType) || !Enum.IsDefined(targetType))
                    return Results.BadRequest(new { code = 400, message = "目标类型不合法" });

                // Target user ids are stored as a serialized JSON array such as [3,7]. They stay
                // null when the request has none.
                var message = new SystemMessage
                {
                    Title = request.Title,
                    Content = request.Content,
                    ThumbnailUrl = request.ThumbnailUrl,
                    TargetType = targetType,
                    TargetUserIds = request.TargetUserIds != null
                        ? System.Text.Json.JsonSerializer.Serialize(request.TargetUserIds)
                        : null,
                    CreatedAt = DateTime.UtcNow
                };

                db.SystemMessages.Add(message);
                await db.SaveChangesAsync();

                return Results.Created($"/api/admin/notifications/{message.Id}", new SystemMessageDetailResponse
                {
                    Id = message.Id,
                    Title = message.Title,
                    Content = message.Content,
                    ThumbnailUrl = message.ThumbnailUrl,
                    CreatedAt = message.CreatedAt
                });
            }).RequireAuthorization("AdminOnly");

            // ==================== 管理后台管理接口 ====================

            // 获取已认证跑腿列表（Admin）
            app.MapGet("/api/admin/runners", async (AppDbContext db) =>
            {
                // The list is built from Approved certifications joined to their users, most
                // recently approved first, with the real name taken from the certification.
                var runners = await db.RunnerCertifications
                    .Where(c => c.Status == CertificationStatus.Approved)
                    .Include(c => c.User)
                    .OrderByDescending(c => c.ReviewedAt)
                    .Select(c => new
                    {
                        userId = c.UserId,
                        nickname = c.User.Nickname,
                        phone = c.User.Phone,
                        runnerScore = c.User.RunnerScore,
                        isBanned = c.User.IsBanned,
                        certificationId = c.Id,
                        realName = c.RealName,
                        reviewedAt = c.ReviewedAt
                    })
                    .ToListAsync();

                return Results.Ok(runners);
            }).RequireAuthorization("AdminOnly");

            // 封禁/解封跑腿（Admin）
            app.MapPut("/api/admin/runners/{id}/ban", async (int id, BanRunnerRequest request, AppDbContext db) =>
            {
                var user = await db.Users.FindAsync(id);
                if (user == null) return Results.NotFound(new { code = 404, message = "用户不存在" });

                // Only users with an Approved certification can be banned. The same route also
                // unbans, since IsBanned is copied from the request either way.
                var hasCert = await db.RunnerCertifications
                    .AnyAsync(c => c.UserId == id && c.Status == CertificationStatus.Approved);
                if (!hasCert) return Results.BadRequest(new { code = 400, message = "该用户不是已认证的跑腿" });

                user.IsBanned = request.IsBanned;
                await db.SaveChangesAsync();

                return Results.Ok(new { id = user.Id, nickname = user.Nickname, phone = user.Phone, runnerScore = user.RunnerScore, isBanned = user.IsBanned });
            }).RequireAuthorization("AdminOnly");

            // Admin 处理申诉
            app.MapPost("/api/admin/orders/{id}/appeal", async (int id, AppDbContext db) =>
            {
                var order = await db.Orders.FindAsync(id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });

                // An admin can move only InProgress or WaitConfirm orders into Appealing.
                if (order.Status != OrderStatus.InProgress && order.Status != OrderStatus.WaitConfirm)
                    return Results.BadRequest(new { code = 400, message = "当前订单状态不支持申诉" });

                order.Status = OrderStatus.Appealing;
                await db.SaveChangesAsync();

                return Results.Ok(new { id = order.Id, orderNo = order.OrderNo, status = order.Status.ToString() });
            }).RequireAuthorization("AdminOnly");

            // Admin 处理申诉（完成裁决，录入处理结果）
            app.MapPost("/api/admin/orders/{id}/appeal/resolve", async (
                int id,
                ResolveAppealRequest request,
                AppDbContext db) =>
            {
                var order = await db.Orders.FindAsync(id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });

                // Only Appealing orders can be resolved, and a written result is required.
                if (order.Status != OrderStatus.Appealing)
                    return Results.BadRequest(new { code = 400, message = "仅申诉中的订单可处理" });

                if (string.IsNullOrWhiteSpace(request.Result))
                    return Results.BadRequest(new { code = 400, message = "处理结果不能为空" });

                // NewStatus 仅支持 Completed / Cancelled
                if (!Enum.TryParse<OrderStatus>(request.NewStatus, true, out var newStatus) ||
                    (newStatus != OrderStatus.Completed && newStatus != OrderStatus.Cancelled))
                    return Results.BadRequest(new { code = 400, message = "目标状态不合法，仅支持 Completed 或 Cancelled" });

                // Each resolution adds an Appeal row, so an order that is appealed and resolved
                // more than once keeps its whole history.
                var appeal = new Appeal
                {
                    OrderId = id,
                    Result = request.Result,
                    CreatedAt = DateTime.UtcNow
                };
                db.Appeals.Add(appeal);

                order.Status = newStatus;
                // An existing CompletedAt, for example from a runner's earlier submission, is
                // kept. Only a missing one is stamped now.
                if (newStatus == OrderStatus.Completed && order.CompletedAt == null)
                {
                    order.CompletedAt = DateTime.UtcNow;
                }

                await db.SaveChangesAsync();
                // The settlement helper runs only after the status has been saved, and only for
                // Completed. A Cancelled result releases nothing.
                if (newStatus == OrderStatus.Completed) await WalletFeeHelper.ReleaseRunnerSettlementAsync(db, id);

                return Results.Ok(new
                {
                    id = order.Id,
                    orderNo = order.OrderNo,
                    status = order.Status.ToString(),
                    appealId = appeal.Id,
                    result = appeal.Result,
                    createdAt = appeal.CreatedAt
                });
            }).RequireAuthorization("AdminOnly");

            // C 端查看订单申诉记录
            app.MapGet("/api/orders/{id}/appeals", async (int id, HttpContext httpContext, AppDbContext db) =>
            {
                var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
                if (userIdClaim == null) return Results.Unauthorized();
                var userId = int.Parse(userIdClaim.Value);

                var order = await db.Orders.FirstOrDefaultAsync(o => o.Id == id);
                if (order == null) return Results.NotFound(new { code = 404, message = "订单不存在" });

                // The owner, the assigned runner or an Admin-role caller may view appeals. Anyone
                // else gets 400, not 403.
                if (userId != order.OwnerId && userId != order.RunnerId && !httpContext.User.IsInRole("Admin"))
                    return Results.BadRequest(new { code = 400, message = "仅订单相关方可查看申诉记录" });

                var appeals = await db.Appeals
                    .Where(a => a.OrderId == id)
                    .OrderByDescending(a => a.CreatedAt)
                    .Select(a => new { a.Id, a.OrderId, a.Result, a.CreatedAt })
                    .ToListAsync();
                return Results.Ok(appeals);
            }).RequireAuthorization();

            // ==================== 图片上传接口 ====================

            app.MapPost("/api/upload/image", async (
                IFormFile file,
                IConfiguration config
            ) =>
            {
                // Form-file binding in minimal APIs expects an antiforgery token by default.
                // DisableAntiforgery on this route turns that requirement off for authenticated
                // uploads.
                if (file == null || file.Length == 0)
                    return Results.BadRequest(new { code = 400, message = "请选择要上传的图片" });

                // The size limit defaults to 5 × 1024 × 1024 = 5242880 bytes. The message divides
                // with integers, so 5242880 shows as 5MB.
                var maxSize = config.GetValue<long>("Upload:MaxFileSizeBytes", 5 * 1024 * 1024);
                if (file.Length > maxSize)
                    return Results.BadRequest(new { code = 400, message = $"图片大小不能超过 {maxSize / 1024 / 1024}MB" });

                var allowedExtensions = config.GetSection("Upload:AllowedExtensions").Get<string[]>()
                    ?? new[] { ".jpg", ".jpeg", ".png", ".gif", ".webp" };
                // The extension is lowercased before it is compared, so "photo.JPG" matches
                // ".jpg". Only the file name's extension is checked.
                var ext = Path.GetExtension(file.FileName).ToLowerInvariant();
                if (!allowedExtensions.Contains(ext))
                    return Results.BadRequest(new { code = 400, message = "不支持的图片格式，仅支持 " + string.Join(", ", allowedExtensions) });

                // The upload directory is relative to the current working directory and is created
                // if missing. It must match the static-file mapping at the end of this method.
                var uploadDir = config.GetValue<string>("Upload:Directory") ?? "uploads";
                var fullDir = Path.Combine(Directory.GetCurrentDirectory(), uploadDir);
                Directory.CreateDirectory(fullDir);

                // The stored name is a new GUID plus the checked extension, so the client's file
                // name never reaches the file system.
                var fileName = $"{Guid.NewGuid()}{ext}";
                var filePath = Path.Combine(fullDir, fileName);

                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    await file.CopyToAsync(stream);
                }

                // The URL returned is relative and served by the static-file provider below under
                // the same directory name.
                var url = $"/{uploadDir}/{fileName}";
                return Results.Ok(new UploadImageResponse { Url = url });
            }).RequireAuthorization().DisableAntiforgery();

            // 配置静态文件服务
            var uploadPath = Path.Combine(Directory.GetCurrentDirectory(), app.Configuration.GetValue<string>("Upload:Directory") ?? "uploads");
            // The directory is created at startup too, because PhysicalFileProvider needs it to
            // exist. Files are served at "/" plus the configured directory name.
            Directory.CreateDirectory(uploadPath);
            app.UseStaticFiles(new Microsoft.AspNetCore.Builder.StaticFileOptions
            {
                FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(uploadPath),
                RequestPath = "/" + (app.Configuration.GetValue<string>("Upload:Directory") ?? "uploads")
            });

            // ==================== 系统配置管理接口 ====================

            // C 端：获取 QR 码配置
            app.MapGet("/api/config/qrcode", async (AppDbContext db) =>
            {
                // A missing key returns 200 with an empty Value and DateTime.MinValue, not 404.
                // The three readers below behave the same way.
                var config = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == "qrcode");
                return Results.Ok(new ConfigResponse
                {
                    Key = "qrcode",
                    Value = config?.Value ?? "",
                    UpdatedAt = config?.UpdatedAt ?? DateTime.MinValue
                });
            });

            // C 端：获取协议文本
            app.MapGet("/api/config/agreement", async (AppDbContext db) =>
            {
                var config = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == "agreement");
                return Results.Ok(new ConfigResponse
                {
                    Key = "agreement",
                    Value = config?.Value ?? "",
                    UpdatedAt = config?.UpdatedAt ?? DateTime.MinValue
                });
            });

            // C 端：获取隐私协议
            app.MapGet("/api/config/privacy", async (AppDbContext db) =>
            {
                var config = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == "privacy");
                return Results.Ok(new ConfigResponse
                {
                    Key = "privacy",
                    Value = config?.Value ?? "",
                    UpdatedAt = config?.UpdatedAt ?? DateTime.MinValue
                });
            });

            // C 端：获取提现指引
            app.MapGet("/api/config/withdrawal-guide", async (AppDbContext db) =>
            {
                var config = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == "withdrawal_guide");
                return Results.Ok(new ConfigResponse
                {
                    Key = "withdrawal_guide",
                    Value = config?.Value ?? "",
                    UpdatedAt = config?.UpdatedAt ?? DateTime.MinValue
                });
            });

            // Admin：获取指定配置
            app.MapGet("/api/admin/config/{key}", async (string key, AppDbContext db) =>
            {
                // Admins can read any key, including keys that only exist in the database. Unknown
                // keys return an empty value.
                var config = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == key);
                return Results.Ok(new ConfigResponse
                {
                    Key = key,
                    Value = config?.Value ?? "",
                    UpdatedAt = config?.UpdatedAt ?? DateTime.MinValue
                });
            }).RequireAuthorization("AdminOnly");

            // Admin：更新配置（upsert）
            app.MapPut("/api/admin/config/{key}", async (string key, UpdateConfigRequest request, AppDbContext db) =>
            {
                // Writes are limited to these five keys. freeze_days is read by the confirm
                // endpoint as the number of days earnings stay frozen.
                var allowedKeys = new HashSet<string> { "qrcode", "agreement", "privacy", "withdrawal_guide", "freeze_days" };
                if (!allowedKeys.Contains(key))
                    return Results.BadRequest(new { code = 400, message = "不支持的配置键: " + key });

                var config = await db.SystemConfigs.FirstOrDefaultAsync(c => c.Key == key);
                // An upsert: the row is created on first write and updated afterwards, with
                // UpdatedAt stamped in UTC each time.
                if (config == null)
                {
                    config = new SystemConfig { Key = key, Value = request.Value, UpdatedAt = DateTime.UtcNow };
                    db.SystemConfigs.Add(config);
                }
                else
                {
                    config.Value = request.Value;
                    config.UpdatedAt = DateTime.UtcNow;
                }
                await db.SaveChangesAsync();

                return Results.Ok(new ConfigResponse
                {
                    Key = config.Key,
                    Value = config.Value,
                    UpdatedAt = config.UpdatedAt
                });
            }).RequireAuthorization("AdminOnly");

            // ==================== 管理后台账号密码登录 ====================

            app.MapPost("/api/admin/auth/login", async (
                AdminLoginRequest request,
                Services.JwtService jwtService,
                AppDbContext db,
                IConfiguration configuration) =>
            {
                // 校验账号密码（从配置文件读取）
                var adminUsername = configuration["Admin:Username"] ?? "admin";
                // The username defaults to "admin". With no configured password, every login
                // attempt fails.
                var adminPassword = configuration["Admin:Password"];

                // Wrong username and wrong password give the same message, so the response does
                // not say which one was wrong.
                if (adminPassword == null || request.Username != adminUsername || request.Password != adminPassword)
                {
                    return Results.BadRequest(new { code = 400, message = "账号或密码错误" });
                }

                // 查找或创建管理员用户（设置 Role=Admin）
                var admin = await db.Users.FirstOrDefaultAsync(u => u.Role == UserRole.Admin);
                // The first user with the Admin role is reused. One is created only if no admin
                // user exists, so every admin login maps to that single user.
                if (admin == null)
                {
                    admin = new User
                    {
                        OpenId = "admin",
                        Phone = "admin",
                        Nickname = "管理员",
                        Role = UserRole.Admin,
                        CreatedAt = DateTime.UtcNow
                    };
                    db.Users.Add(admin);
                    await db.SaveChangesAsync();
                }

                // 管理员兼任在线客服
                if (!await db.CustomerServiceStaffs.AnyAsync(s => s.UserId == admin.Id))
                {
                    // The admin is given a customer service staff row, marked online, the first
                    // time one is missing.
                    db.CustomerServiceStaffs.Add(new CustomerServiceStaff { UserId = admin.Id, IsOnline = true });
                    await db.SaveChangesAsync();
                }

                // The admin token is built the same way as the WeChat login token, with the Admin
                // role name.
                var token = jwtService.GenerateToken(admin.Id, admin.Role.ToString());
                return Results.Ok(new { token });
            });
        }
    }
