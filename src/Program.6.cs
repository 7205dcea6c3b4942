using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using CampusErrand.Data;
using CampusErrand.Helpers;
using CampusErrand.Models;
using CampusErrand.Services;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.IdentityModel.Tokens;
using Microsoft.OpenApi;
using StackExchange.Redis;

var builder = WebApplication.CreateBuilder(args);

// CORS configuration for frontend
builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowAll", policy =>
    {
        policy.AllowAnyOrigin()
            .AllowAnyMethod()
            .AllowAnyHeader();
    });
});

// Database
builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseSqlServer(builder.Configuration.GetConnectionString("DefaultConnection")));

// Redis (optional - fallback to memory cache if not available)
var jwtSecret = builder.Configuration["Jwt:Secret"] ?? throw new InvalidOperationException("Jwt:Secret is not configured");
var accessTokenMinutes = builder.Configuration.GetValue<int>("Jwt:ExpiryMinutes", 60);
var refreshTokenDays = builder.Configuration.GetValue<int>("Jwt:RefreshExpiryDays", 30);

Environment.SetEnvironmentVariable("CAMPUS_ERRAND_JWT_SECRET", jwtSecret);
Environment.SetEnvironmentVariable("CAMPUS_ERRAND_JWT_ISSUER", builder.Configuration["Jwt:Issuer"] ?? "CampusErrand");
Environment.SetEnvironmentVariable("CAMPUS_ERRAND_JWT_AUDIENCE", builder.Configuration["Jwt:Audience"] ?? "CampusErrand");
Environment.SetEnvironmentVariable("CAMPUS_ERRAND_JWT_EXPIRY", accessTokenMinutes.ToString());
Environment.SetEnvironmentVariable("CAMPUS_ERRAND_JWT_REFRESH_EXPIRY", refreshTokenDays.ToString());

var redisConnection = builder.Configuration.GetConnectionString("Redis") ?? builder.Configuration["Redis:Connection"];
Console.WriteLine($"[DEBUG] Redis connection string configured: {!string.IsNullOrEmpty(redisConnection)}");
if (!string.IsNullOrEmpty(redisConnection))
{
    try
    {
        builder.Services.AddStackExchangeRedisCache(options =>
        {
            options.Configuration = redisConnection;
        });
        Console.WriteLine("Redis configured");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Redis not available, using memory cache: {ex.Message}");
    }
}
else
{
    builder.Services.AddMemoryCache();
    Console.WriteLine("Redis not configured, using memory cache");
}

// JWT Authentication
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(
                Encoding.UTF8.GetBytes(builder.Configuration["Jwt:Secret"]!)),
            ValidateIssuer = true,
            ValidIssuer = builder.Configuration["Jwt:Issuer"],
            ValidateAudience = true,
            ValidAudience = builder.Configuration["Jwt:Audience"],
            ValidateLifetime = true
        };

        options.Events = new JwtBearerEvents
        {
            OnTokenValidated = async context =>
            {
                var db = context.HttpContext.RequestServices.GetRequiredService<AppDbContext>();
                var userIdClaim = context.Principal?.FindFirstValue(ClaimTypes.NameIdentifier);
                if (!int.TryParse(userIdClaim, out var userId))
                {
                    context.Fail("Invalid user identifier.");
                    return;
                }

                var user = await db.Users.FirstOrDefaultAsync(x => x.Id == userId);
                if (user == null || user.IsBanned)
                {
                    context.Fail("User not found or banned.");
                }
            }
        };
    });

builder.Services.AddAuthorization();

builder.Services.AddControllers()
    .AddJsonOptions(options =>
    {
        options.JsonSerializerOptions.Converters.Add(
            new System.Text.Json.Serialization.JsonStringEnumConverter());
    });

// Add security definitions for Swagger
var jwtScheme = new OpenApiSecurityScheme
{
    Description = @"JWT Authorization header using the Bearer scheme.
Example: ""Bearer {token}""",
    Name = "Authorization",
    In = ParameterLocation.Header,
    Scheme = "Bearer",
    BearerFormat = "JWT"
};

builder.Services.AddSwaggerGen(c =>
{
    c.AddSecurityDefinition("Bearer", jwtScheme);
    c.AddSecurityRequirement((document) => new OpenApiSecurityRequirement
    {
        [new OpenApiSecuritySchemeReference("Bearer", document)] = []
    });
});

// Services with dependencies - 注入Redis缓存服务
builder.Services.AddHttpContextAccessor();
builder.Services.AddScoped<IOrderNotificationService, OrderNotificationService>();
builder.Services.AddScoped<IDeviceTokenStore, RedisDeviceTokenStore>();
builder.Services.AddScoped<IPushNotificationService, ApnsPushNotificationService>();
builder.Services.AddScoped<IPaymentServiceProvider, TencentPayService>();
builder.Services.AddHttpClient();
builder.Services.AddScoped<IRevenueSplitService, RevenueSplitService>();
builder.Services.AddSingleton<IRedisCacheService, RedisCacheService>();

// Phase 2: Bootstrap services for storage migration
builder.Services.AddSingleton<IStorageBackend, LocalStorageBackend>();
builder.Services.AddScoped<IFileMetadataService, FileMetadataService>();

// Phase 3, Step 2: notification outbox, rule engine, multi-channel delivery
builder.Services.AddScoped<INotificationService, NotificationService>();
builder.Services.AddScoped<IOutboxPublisher, OutboxPublisher>();
builder.Services.AddScoped<INotificationRuleEngine, NotificationRuleEngine>();
builder.Services.AddScoped<IMultiChannelNotificationSender, MultiChannelNotificationSender>();
builder.Services.AddScoped<ISmsProvider, SmsProvider>();
builder.Services.AddScoped<IEmailProvider, EmailProvider>();

var app = builder.Build();

// Redis connectivity check
using (var scope = app.Services.CreateScope())
{
    var cache = scope.ServiceProvider.GetRequiredService<IRedisCacheService>();
    try
    {
        var testKey = "redis:health:check";
        var testValue = DateTime.UtcNow.ToString("O");
        await cache.SetStringAsync(testKey, testValue);
        var retrieved = await cache.GetStringAsync(testKey);
        Console.WriteLine(retrieved == testValue
            ? "Redis connectivity verified."
            : "Redis connectivity check failed (value mismatch).");
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Redis connectivity check failed: {ex.Message}");
    }
}

await EnsureDatabaseSchemaAsync(app);
App.SeedBaseModules(app.Services);

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI(c =>
    {
        c.SwaggerEndpoint("/swagger/v1/swagger.json", "Campus Errand API v1");
        c.ConfigObject.PersistAuthorization = true;
    });
}

// 请求日志中间件 - 记录请求响应时间
app.Use(async (context, next) =>
{
    var startTime = DateTime.UtcNow;

    // 调用下一个中间件
    await next();

    var elapsed = (DateTime.UtcNow - startTime).TotalMilliseconds;
    var statusCode = context.Response.StatusCode;
    var method = context.Request.Method;
    var path = context.Request.Path;

    Console.WriteLine($"[HTTP] {method} {path} -> {statusCode} ({elapsed:F0}ms)");
});

app.UseStaticFiles(); // Serve uploaded images
app.UseCors("AllowAll");
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

// 已认证跑腿员列表
app.MapGet("/api/runners/certified", async (AppDbContext db) =>
{
    var runners = await db.Users
        .Where(u => db.RunnerCertifications.Any(c => c.UserId == u.Id && c.Status == RunnerCertificationStatus.Approved))
        .Select(u => new
        {
            u.Id,
            u.Nickname,
            u.Phone,
            u.RunnerScore,
            u.IsBanned,
            u.CreatedAt
        })
        .ToListAsync();

    return Results.Ok(runners);
});

// 订单列表（可按状态、类型筛选）
app.MapGet("/api/orders/all", async (string? status, string? orderType, AppDbContext db) =>
{
    var query = db.Orders.AsQueryable();

    if (!string.IsNullOrEmpty(status) && Enum.TryParse<OrderStatus>(status, true, out var orderStatus))
    {
        query = query.Where(o => o.Status == orderStatus);
    }

    if (!string.IsNullOrEmpty(orderType) && Enum.TryParse<OrderType>(orderType, true, out var orderTypeValue))
    {
        query = query.Where(o => o.OrderType == orderTypeValue);
    }

    var orders = await query
        .OrderByDescending(o => o.CreatedAt)
        .Select(o => new
        {
            o.Id,
            o.OrderNo,
            o.OwnerId,
            o.RunnerId,
            OrderType = o.OrderType.ToString(),
            Status = o.Status.ToString(),
            o.ItemName,
            o.DeliveryLocation,
            o.Commission,
            o.GoodsAmount,
            o.TotalAmount,
            o.CreatedAt,
            o.AcceptedAt,
            o.CompletedAt
        })
        .ToListAsync();

    return Results.Ok(orders);
});

// 订单的申诉记录
app.MapGet("/api/orders/{id}/appeals", async (int id, AppDbContext db) =>
{
    var appeals = await db.Appeals
        .Where(a => a.OrderId == id)
        .OrderByDescending(a => a.CreatedAt)
        .Select(a => new
        {
            a.Id,
            a.OrderId,
            a.Result,
            a.CreatedAt
        })
        .ToListAsync();

    return Results.Ok(appeals);
});

app.Run();

static async Task EnsureDatabaseSchemaAsync(WebApplication app)
{
    using var scope = app.Services.CreateScope();
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    var pendingMigrations = await db.Database.GetPendingMigrationsAsync();
    if (pendingMigrations.Any())
    {
        await db.Database.MigrateAsync();
    }

    var revenueService = scope.ServiceProvider.GetRequiredService<IRevenueSplitService>();
    await revenueService.SeedDefaultRulesIfNeededAsync();
}
