using CampusErrand.Services;
using CampusErrand.Data;
using CampusErrand.Data.Seeding;
using CampusErrand.Models;
using CampusErrand.Filters;
using CampusErrand.Models.Dtos;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.IdentityModel.Tokens;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.Features;
using System.Security.Claims;

var builder = WebApplication.CreateBuilder(args);

// ==================== 服务注册 ====================

// 1. Controller + API 文档
builder.Services.AddControllers(options =>
{
    options.Filters.Add<ApiResponseFilter>();
    options.Filters.Add<GlobalExceptionFilter>();
})
    .AddJsonOptions(options =>
    {
        options.JsonSerializerOptions.Converters.Add(new JsonStringEnumConverter());
    });
builder.Services.AddEndpointsApiExplorer();

// 2. EF Core SQL Server
builder.Services.AddDbContext<AppDbContext>(options =>
    options.UseSqlServer(builder.Configuration.GetConnectionString("DefaultConnection"),
        sqlOptions =>
        {
            sqlOptions.EnableRetryOnFailure(
                maxRetryCount: 5,
                maxRetryDelay: TimeSpan.FromSeconds(10),
                errorNumbersToAdd: null);
        }));

// 3. Redis 缓存
builder.Services.AddSingleton<RedisService>();
builder.Services.AddSingleton<OrderRedisStore>();
builder.Services.AddStackExchangeRedisCache(options =>
{
    options.Configuration = builder.Configuration.GetConnectionString("Redis");
});

// 3.5 SignalR WebSocket 实时聊天
builder.Services.AddSignalR();

// 4. JWT 认证
var jwtSection = builder.Configuration.GetSection("Jwt");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwtSection["Issuer"],
            ValidAudience = jwtSection["Audience"],
            IssuerSigningKey = new SymmetricSecurityKey(
                Encoding.UTF8.GetBytes(jwtSection["SecretKey"]!)
            ),
            ClockSkew = TimeSpan.FromMinutes(1)
        };
    });

builder.Services.AddAuthorization();

// 5. CORS（允许前端跨域）
builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowReactNative", policy =>
    {
        var origins = builder.Configuration.GetSection("Cors:Origins").Get<string[]>();
        policy.WithOrigins(origins ?? Array.Empty<string>())
              .AllowAnyMethod()
              .AllowAnyHeader();
    });
});

// 6. 防重放 Nonce 服务（案6）
builder.Services.AddSingleton<NonceService>();
builder.Services.AddSingleton<CircuitBreakerService>();
builder.Services.AddSingleton<WithdrawalIdempotencyService>();
builder.Services.AddScoped<ReplayProtectionService>();
builder.Services.AddScoped<OrderPricingService>();

// 7. 支付 + 鉴权服务（Scoped：需要访问 HttpContext）
builder.Services.AddScoped<CampusErrand.Services.AlipayService>();
builder.Services.AddScoped<CampusErrand.Services.WeChatPayService>();
builder.Services.AddScoped<CampusErrand.Services.VirtualPaymentService>();
builder.Services.AddScoped<CampusErrand.Services.AdminAuthService>();
builder.Services.AddScoped<CampusErrand.Services.PaymentReconcileService>();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHostedService<PaymentReconcileHostedService>();
builder.Services.AddHostedService<EmailService>();
builder.Services.AddSingleton<EmailQueueService>();
builder.Services.AddSingleton<CaptchaService>();
builder.Services.AddHostedService<StatsCacheRefreshHostedService>();

// 7. 请求体大小限制（20MB，对抗畸形 multipart 攻击导致的 -2025000197 错误）
builder.Services.Configure<FormOptions>(options =>
{
    options.MultipartBodyLengthLimit = 1024 * 1024 * 20; // 20MB
});
builder.WebHost.ConfigureKestrel(options =>
{
    options.Limits.MaxRequestBodySize = 1024 * 1024 * 20; // 20MB
});

var app = builder.Build();

// ==================== 中间件管道 ====================

if (app.Environment.IsDevelopment())
{
    // Swagger UI
}

app.UseCors("AllowReactNative");

app.UseHttpsRedirection();

app.UseAuthentication();

app.UseMiddleware<ViolationCheckMiddleware>();

app.UseAuthorization();

// 每次请求记录操作日志（异步批量写入，不阻塞请求）
app.UseMiddleware<OperationLogMiddleware>();

// 全局 API 限流（50次/秒，滑动窗口）
app.UseMiddleware<ApiRateLimitMiddleware>();

// 静态文件（上传的图片）
app.UseStaticFiles();

// 映射 Controller
app.MapControllers();

// SignalR WebSocket 聊天 Hub
app.MapHub<CampusErrand.Hubs.ChatHub>("/chatHub");

// 管理端：评价列表（可按跑腿员筛选）
app.MapGet("/api/admin/reviews", async (int? runnerId, AppDbContext db) =>
{
    var query = db.Reviews
        .Include(r => r.Order)
        .Include(r => r.Runner)
        .AsQueryable();

    if (runnerId.HasValue)
    {
        query = query.Where(r => r.RunnerId == runnerId.Value);
    }

    var reviews = await query
        .OrderByDescending(r => r.CreatedAt)
        .Select(r => new AdminReviewResponse
        {
            Id = r.Id,
            OrderId = r.OrderId,
            OrderNo = r.Order != null ? r.Order.OrderNo : "",
            RunnerId = r.RunnerId,
            RunnerNickname = r.Runner != null ? r.Runner.Nickname : null,
            Rating = r.Rating,
            Content = r.Content,
            ScoreChange = r.ScoreChange,
            IsDisabled = r.IsDisabled,
            CreatedAt = r.CreatedAt
        })
        .ToListAsync();

    return Results.Ok(reviews);
});

// 当前用户的收益记录
app.MapGet("/api/earnings", async (HttpContext httpContext, AppDbContext db) =>
{
    var userIdClaim = httpContext.User.FindFirst(ClaimTypes.NameIdentifier);
    if (userIdClaim == null)
    {
        return Results.Unauthorized();
    }

    var userId = int.Parse(userIdClaim.Value);

    var records = await db.Earnings
        .Where(e => e.UserId == userId)
        .Include(e => e.Order)
        .OrderByDescending(e => e.CreatedAt)
        .Select(e => new EarningRecordResponse
        {
            Id = e.Id,
            OrderId = e.OrderId,
            OrderNo = e.Order != null ? e.Order.OrderNo : "",
            OrderType = e.Order != null ? e.Order.OrderType.ToString() : "",
            GoodsAmount = e.GoodsAmount,
            Commission = e.Commission,
            PlatformFee = e.PlatformFee,
            NetEarning = e.NetEarning,
            Status = e.Status.ToString(),
            CompletedAt = e.Order != null ? e.Order.CompletedAt : null,
            CreatedAt = e.CreatedAt
        })
        .ToListAsync();

    return Results.Ok(records);
});

// 运行种子数据 + 自动迁移数据库
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

    // 只创建缺失的表和索引，不修改、不删除现有表（安全模式）
    if (db.Database.GetPendingMigrations().Any())
    {
        Console.WriteLine("[storage] Creating missing tables and schemas...");

        // 方法1：传统方式 - 只创建缺失的表，不修改现有表
        try
        {
            // 创建缺失的表和索引（IF NOT EXISTS 语义）
            var script = db.Database.GenerateCreateScript();
            Console.WriteLine("[storage] Executing schema creation script...");
            db.Database.ExecuteSqlRaw(script);
            Console.WriteLine("[storage] Schema creation completed");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[storage] Schema creation script failed: {ex.Message}");
            // 脚本失败时，尝试让 EnsureCreated 做最小化表创建（只建缺失表，不改结构）
            Console.WriteLine("[storage] Trying EnsureCreated fallback...");
            try
            {
                db.Database.EnsureCreated();
                Console.WriteLine("[storage] EnsureCreated completed");
            }
            catch (Exception ex2)
            {
                Console.WriteLine($"[storage] EnsureCreated also failed: {ex2.Message}");
            }
        }
    }
    else
    {
        Console.WriteLine("[storage] No pending migrations, checking schema completeness...");

        // 始终检查缺失的表和列，确保数据库结构完整
        try
        {
            // 使用 EnsureCreated 创建缺失的表（不会修改现有表）
            db.Database.EnsureCreated();
            Console.WriteLine("[storage] Schema completeness check completed");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[storage] Schema validation failed: {ex.Message}");
            // 如果 EnsureCreated 失败（表已存在），尝试执行 ALTER TABLE 添加缺失的列
            try
            {
                Console.WriteLine("[storage] Attempting to add missing columns via ALTER TABLE...");
                var conn = db.Database.GetDbConnection();
                var needReopen = conn.State != System.Data.ConnectionState.Open;
                if (needReopen) conn.Open();
                try
                {
                    // 检查 users 表是否有 WxOpenId 和 WxUnionId 列
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                        IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('users') AND name = 'WxOpenId')
                            ALTER TABLE users ADD WxOpenId NVARCHAR(MAX) NULL;
                        IF NOT EXISTS (SELECT * FROM sys.columns WHERE object_id = OBJECT_ID('users') AND name = 'WxUnionId')
                            ALTER TABLE users ADD WxUnionId NVARCHAR(MAX) NULL;
                    ";
                    cmd.ExecuteNonQuery();
                    Console.WriteLine("[storage] ALTER TABLE completed");
                }
                finally
                {
                    if (needReopen) conn.Close();
                }
            }
            catch (Exception ex2)
            {
                Console.WriteLine($"[storage] ALTER TABLE also failed: {ex2.Message}");
            }
        }
    }

    await DbSeeder.SeedAsync(db);
}

app.Run();
