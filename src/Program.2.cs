using System.Text;
using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using CampusErrand.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;

var builder = WebApplication.CreateBuilder(args);

// CORS：嵌入式微信小程序需要允许跨域（从 Web 视图域名）
builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowAll", policy =>
        policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod());
});

// Controllers
builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(c =>
{
    c.SwaggerDoc("v1", new OpenApiInfo { Title = "校园跑腿 API", Version = "v1" });
    c.AddSecurityDefinition("Bearer", new OpenApiSecurityScheme
    {
        In = ParameterLocation.Header,
        Description = "请输入 JWT Token（格式：Bearer {token}）",
        Name = "Authorization",
        Type = SecuritySchemeType.ApiKey
    });
});

// JWT 认证
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = builder.Configuration["Jwt:Issuer"],
            ValidAudience = builder.Configuration["Jwt:Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(
                Encoding.UTF8.GetBytes(builder.Configuration["Jwt:Key"]!))
        };
    });

builder.Services.AddAuthorization();

// 数据库
builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseSqlServer(builder.Configuration.GetConnectionString("DefaultConnection")));

// Redis 分布式缓存（session/token）
var redisConn = builder.Configuration.GetConnectionString("Redis");
// With no Redis connection string, no distributed cache is registered here at all, and Redis is
// skipped rather than failing at startup.
if (!string.IsNullOrEmpty(redisConn))
{
    builder.Services.AddStackExchangeRedisCache(r => r.Configuration = redisConn);
}

// 服务注册
builder.Services.AddScoped<DeepSeekService>();
builder.Services.AddScoped<WalletService>();
builder.Services.AddScoped<CustomerService>();
builder.Services.AddScoped<ImportService>();
builder.Services.AddHttpClient<DeepSeekService>();

var app = builder.Build();

// 首次运行自动 seed API Key（如果 api_keys 表为空）
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    try
    {
        // Seeding runs only when the table has no rows at all. It runs before the app starts
        // serving, and a second process starting at the same time could also see an empty table.
        if (!await db.ApiKeys.AnyAsync())
        {
            var seed = CampusErrand.Seeder.ApiKeySeeder.GetDefaultKeys();
            db.ApiKeys.AddRange(seed);
            await db.SaveChangesAsync();
            Console.WriteLine($"[ApiKeySeeder] seeded {seed.Length} default keys");
        }
    }
    catch (Exception ex)
    {
        // Any failure here, whether connection, missing table or save, is logged and swallowed, so
        // the app still starts without seeded keys.
        Console.WriteLine($"[ApiKeySeeder] SKIP seed — DB unreachable or table missing: {ex.Message}");
    }
}

// 启动 banner
var env = app.Environment.EnvironmentName.ToLower();
// The banner only; any environment name outside these three, case-insensitive, prints the local
// URLs.
var isProd = env is "production" or "prod" or "staging";
Console.WriteLine("");
if (isProd)
{
    Console.WriteLine("============================================");
    Console.WriteLine("  校园跑腿服务端 已启动（生产模式）");
    Console.WriteLine($"  后台管理: https://<你的域名>/admin/  (建议走 Nginx HTTPS + admin 白名单)");
    Console.WriteLine("============================================");
}
else
{
    Console.WriteLine("============================================");
    Console.WriteLine("  校园跑腿服务端 已启动");
    Console.WriteLine($"  后台管理: {builder.Configuration["Server:LocalUrl"] ?? "http://localhost:10003"}/admin/");
    Console.WriteLine($"  API 文档: {builder.Configuration["Server:LocalUrl"] ?? "http://localhost:10003"}/swagger/");
    Console.WriteLine($"  手机扫码地址: {(builder.Configuration["Server:LocalUrl"] ?? "http://localhost:10003").Replace("http://localhost", $"http://{GetLocalIp()}")}/admin/");
    Console.WriteLine("============================================");
}
Console.WriteLine("");

// Swagger is mapped only in Development, so staging and production never expose /swagger even
// though a URL is printed for other environments.
if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

// 本地开发 http 也方便；生产 Nginx 自己跳 https
app.UseCors("AllowAll");
app.UseStaticFiles();
// Authentication must come before authorization, or the user is not yet known when policies are
// checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

// ==================== Banners ====================
// 公开列表（小程序拉 banner 用）
app.MapGet("/api/banners", async (AppDbContext db) =>
{
    var list = await db.Banners
        .Where(b => b.IsEnabled)
        .OrderBy(b => b.SortOrder)
        .Select(b => new BannerResponse
        {
            Id = b.Id,
            ImageUrl = b.ImageUrl,
            LinkType = b.LinkType.ToString(),
            LinkUrl = b.LinkUrl,
            SortOrder = b.SortOrder,
            IsEnabled = b.IsEnabled,
            CreatedAt = b.CreatedAt
        })
        .ToListAsync();
    return Results.Ok(list);
});

// 管理端：含禁用
app.MapGet("/api/all-banners", async (AppDbContext db) =>
{
    var list = await db.Banners
        .OrderBy(b => b.SortOrder)
        .Select(b => new BannerResponse
        {
            Id = b.Id,
            ImageUrl = b.ImageUrl,
            LinkType = b.LinkType.ToString(),
            LinkUrl = b.LinkUrl,
            SortOrder = b.SortOrder,
            IsEnabled = b.IsEnabled,
            CreatedAt = b.CreatedAt
        })
        .ToListAsync();
    return Results.Ok(list);
});

// ==================== Service Entries ====================
app.MapGet("/api/service-entries", async (AppDbContext db) =>
{
    var list = await db.ServiceEntries
        .Where(e => e.IsEnabled)
        .OrderBy(e => e.SortOrder)
        .Select(e => new ServiceEntryResponse
        {
            Id = e.Id,
            Name = e.Name,
            IconUrl = e.IconUrl,
            PagePath = e.PagePath,
            SortOrder = e.SortOrder,
            IsEnabled = e.IsEnabled
        })
        .ToListAsync();
    return Results.Ok(list);
});

// 管理端：含禁用
app.MapGet("/api/all-service-entries", async (AppDbContext db) =>
{
    var list = await db.ServiceEntries
        .OrderBy(e => e.SortOrder)
        .Select(e => new ServiceEntryResponse
        {
            Id = e.Id,
            Name = e.Name,
            IconUrl = e.IconUrl,
            PagePath = e.PagePath,
            SortOrder = e.SortOrder,
            IsEnabled = e.IsEnabled
        })
        .ToListAsync();
    return Results.Ok(list);
});

// ==================== Runner Hall Orders ====================
app.MapGet("/api/runner/orders", async (
    AppDbContext db,
    string? type,
    string? sort) =>
{
    // Only orders still waiting for a runner or a counter-offer appear in the hall; accepted and
    // finished orders never do.
    var query = db.Orders
        .Where(o => o.Status == OrderStatus.Pending || o.Status == OrderStatus.pending_counter);

    if (!string.IsNullOrEmpty(type))
    {
        // An unrecognised or wrongly cased type is dropped silently and all open orders come back
        // unfiltered, never an error or an empty list.
        if (Enum.TryParse<OrderType>(type, out var t))
            query = query.Where(o => o.OrderType == t);
    }

    // Any sort value other than the two known keys, including null, falls back to newest first by
    // CreatedAt.
    query = sort switch
    {
        "price_asc" => query.OrderBy(o => o.Commission),
        "time_asc" => query.OrderBy(o => o.DeadlineAt),
        _ => query.OrderByDescending(o => o.CreatedAt)
    };

    // There is no paging, so every matching order loads into memory at once.
    var orders = await query.ToListAsync();

    var orderIds = orders.Select(o => o.Id).ToList();
    // Bid counts come from a second query keyed by the loaded order ids, so the hall takes two
    // round trips instead of one join. Only pending bids are counted; an order with no pending
    // bids has no group at all.
    var counts = await db.RunnerBids
        .Where(b => orderIds.Contains(b.OrderId) && b.Status == BidStatus.pending)
        .GroupBy(b => b.OrderId)
        .Select(g => new { OrderId = g.Key, Count = g.Count() })
        .ToListAsync();

    var results = orders.Select(o => new OrderHallItemResponse
    {
        Id = o.Id,
        OrderNo = o.OrderNo,
        OrderType = o.OrderType.ToString(),
        PickupLocation = o.PickupLocation,
        DeliveryLocation = o.DeliveryLocation,
        Commission = o.Commission,
        Remark = o.Remark,
        Status = o.Status.ToString(),
        CreatedAt = o.CreatedAt,
        AcceptedAt = o.AcceptedAt,
        CompletedAt = o.CompletedAt,
        DeadlineAt = o.DeadlineAt,
        BidCount = counts.FirstOrDefault(c => c.OrderId == o.Id)?.Count ?? 0
    }).ToList();

    return Results.Ok(results);
});

app.Run();

public partial class Program
{
}
