using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;
using CampusErrand.Data;
using CampusErrand.Models.Dtos;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);
var configuration = builder.Configuration;

builder.Services.AddDbContext<AppDbContext>(options =>
{
    var provider = configuration["Database:Provider"] ?? "MySql";
    var connectionString = provider == "SqlServer" 
        ? configuration.GetConnectionString("SqlServerConnection") 
        : configuration.GetConnectionString("DefaultConnection");
    
    if (string.IsNullOrWhiteSpace(connectionString))
    {
        var errParam = provider == "SqlServer" ? "SqlServerConnection" : "DefaultConnection";
        throw new InvalidOperationException($"Connection string '{errParam}' is missing. Check configuration.");
    }

    options.UseSqlServer(connectionString);
});

builder.Services.AddStackExchangeRedisCache(options =>
{
    options.Configuration = configuration.GetConnectionString("Redis") ?? "localhost:6379";
    options.InstanceName = "CampusErrand_";
});

builder.Services.AddControllers();
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddOpenApi();

builder.Services.AddCors(options =>
{
    options.AddPolicy("LanCors", policy =>
    {
        policy.SetIsOriginAllowed(origin =>
        {
            var host = new Uri(origin).Host;
            return host == "localhost" ||
                   host.StartsWith("192.168.") ||
                   host.StartsWith("10.") ||
                   host.StartsWith("172.");
        })
        .AllowAnyHeader()
        .AllowAnyMethod()
        .AllowCredentials();
    });
});

builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        var jwtKey = configuration["Jwt:Key"] ?? throw new InvalidOperationException("JWT Key is missing in configuration.");
        var jwtIssuer = configuration["Jwt:Issuer"] ?? "CampusErrand";
        var jwtAudience = configuration["Jwt:Audience"] ?? "CampusErrandUsers";

        options.RequireHttpsMetadata = false;
        options.SaveToken = true;
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer = true,
            ValidateAudience = true,
            ValidateLifetime = true,
            ValidateIssuerSigningKey = true,
            ValidIssuer = jwtIssuer,
            ValidAudience = jwtAudience,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey))
        };
    });

builder.Services.AddAuthorization();

var app = builder.Build();
var apiLogger = app.Logger;

using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
    if (db.Database.IsSqlServer())
    {
        db.Database.Migrate();
    }
    else
    {
        db.Database.EnsureCreated();
    }
}

app.UseMiddleware<CampusErrand.Middleware.TokenBlacklistMiddleware>();
app.UseCors();

app.UseStaticFiles();
app.MapControllers();
app.UseExceptionHandler(errApp => errApp.Run(async context =>
{
    var traceId = context.TraceIdentifier;
    apiLogger.LogError("Unhandled API exception. TraceId={TraceId}, Method={Method}, Path={Path}",
        traceId, context.Request.Method, context.Request.Path);

    context.Response.StatusCode = StatusCodes.Status500InternalServerError;
    context.Response.ContentType = "application/json; charset=utf-8";
    var payload = System.Text.Json.JsonSerializer.Serialize(new
    {
        code = 500,
        message = "服务器内部错误，请稍后重试",
        traceId
    });
    await context.Response.WriteAsync(payload);
}));

app.MapGet("/api/orders/hall", async (string? type, string? sort, AppDbContext db) =>
{
    var query = db.Orders.Where(o => o.Status == CampusErrand.Models.OrderStatus.Pending);

    if (!string.IsNullOrEmpty(type) && Enum.TryParse<CampusErrand.Models.OrderType>(type, true, out var orderType))
    {
        query = query.Where(o => o.OrderType == orderType);
    }

    query = sort?.ToLower() == "distance"
        ? query.OrderByDescending(o => o.Commission)
        : query.OrderByDescending(o => o.Commission);

    var orders = await query.ToListAsync();

    var foodOrderIds = orders
        .Where(o => o.OrderType == CampusErrand.Models.OrderType.Food)
        .Select(o => o.Id)
        .ToList();
    var foodOrderStats = new Dictionary<int, (int ShopCount, int DishCount)>();

    if (foodOrderIds.Count > 0)
    {
        var stats = await db.FoodOrderItems
            .Where(fi => foodOrderIds.Contains(fi.OrderId))
            .GroupBy(fi => fi.OrderId)
            .Select(g => new
            {
                OrderId = g.Key,
                ShopCount = g.Select(fi => fi.ShopId).Distinct().Count(),
                DishCount = g.Sum(fi => fi.Quantity)
            })
            .ToListAsync();

        foreach (var stat in stats)
        {
            foodOrderStats[stat.OrderId] = (stat.ShopCount, stat.DishCount);
        }
    }

    var result = orders.Select(o => MapOrderToHallItem(o, foodOrderStats)).ToList();
    return Results.Ok(result);
});

app.MapGet("/api/orders/my", async (string? status, string? type, HttpContext httpContext, AppDbContext db) =>
{
    var userIdClaim = httpContext.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier);
    if (userIdClaim == null)
    {
        return Results.Unauthorized();
    }

    var userId = int.Parse(userIdClaim.Value);
    var query = db.Orders.Where(o => o.OwnerId == userId);

    if (!string.IsNullOrEmpty(status) && Enum.TryParse<CampusErrand.Models.OrderStatus>(status, true, out var orderStatus))
    {
        query = query.Where(o => o.Status == orderStatus);
    }

    if (!string.IsNullOrEmpty(type) && Enum.TryParse<CampusErrand.Models.OrderType>(type, true, out var orderType))
    {
        query = query.Where(o => o.OrderType == orderType);
    }

    var orders = await query
        .OrderByDescending(o => o.CreatedAt)
        .Select(o => new OrderListItemResponse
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
});

app.Run();

static string HashPassword(string passwordOrHash)
{
    var inputBytes = SHA256.HashData(Encoding.UTF8.GetBytes(passwordOrHash));
    return Convert.ToHexString(inputBytes).ToUpperInvariant();
}

static string CreateToken(CampusErrand.Models.User user, string jwtKey, string jwtIssuer, string jwtAudience)
{
    var claims = new[]
    {
        new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.NameIdentifier, user.Id.ToString()),
        new System.Security.Claims.Claim(System.Security.Claims.ClaimTypes.Name, user.Username),
        new System.Security.Claims.Claim("student_id", user.StudentId ?? string.Empty),
        new System.Security.Claims.Claim("role", user.Role == CampusErrand.Models.UserRole.Runner ? "runner" : "client"),
        new System.Security.Claims.Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString())
    };

    var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwtKey));
    var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);
    var expire = DateTime.UtcNow.AddDays(7);

    var token = new JwtSecurityToken(
        issuer: jwtIssuer,
        audience: jwtAudience,
        claims: claims,
        expires: expire,
        signingCredentials: credentials);

    return new JwtSecurityTokenHandler().WriteToken(token);
}

static UserResponse MapUserToResponse(CampusErrand.Models.User user)
{
    return new UserResponse(
        user.Id,
        user.Username,
        user.StudentId,
        user.Role.ToString().ToLowerInvariant(),
        user.ClientCredit,
        user.RunnerCredit,
        user.AddressPublic,
        user.AddressCampus,
        user.PaymentQrCodePath,
        user.PaymentQrCodePath
    );
}

static OrderListItemResponse MapOrderToListItem(CampusErrand.Models.Order order)
{
    return new OrderListItemResponse
    {
        Id = order.Id,
        OrderNo = order.OrderNo,
        OwnerId = order.OwnerId,
        RunnerId = order.RunnerId,
        OrderType = order.OrderType.ToString().ToLowerInvariant(),
        Status = order.Status.ToString().ToLowerInvariant(),
        ItemName = order.ItemName,
        PickupLocation = order.PickupLocation,
        DeliveryLocation = order.DeliveryLocation,
        Remark = order.Remark,
        Commission = order.Commission,
        GoodsAmount = order.GoodsAmount,
        TotalAmount = order.TotalAmount,
        IsReviewed = order.IsReviewed,
        CreatedAt = order.CreatedAt,
        AcceptedAt = order.AcceptedAt,
        CompletedAt = order.CompletedAt
    };
}

static OrderHallItemResponse MapOrderToHallItem(CampusErrand.Models.Order order, Dictionary<int, (int ShopCount, int DishCount)> foodOrderStats)
{
    foodOrderStats.TryGetValue(order.Id, out var stats);

    return new OrderHallItemResponse(
        order.Id,
        order.OrderNo,
        order.OwnerId,
        order.OrderType.ToString().ToLowerInvariant(),
        order.ItemName,
        order.PickupLocation,
        order.DeliveryLocation,
        order.Remark,
        order.Commission,
        order.CreatedAt,
        stats.ShopCount,
        stats.DishCount
    );
}

static string? GetStatusTransitionError(CampusErrand.Models.OrderStatus current, CampusErrand.Models.OrderStatus target)
{
    if (current == CampusErrand.Models.OrderStatus.Completed)
    {
        return "已完成订单不可修改状态";
    }

    if (current == CampusErrand.Models.OrderStatus.Cancelled)
    {
        return "已取消订单不可修改状态";
    }

    var allowed = new Dictionary<CampusErrand.Models.OrderStatus, HashSet<CampusErrand.Models.OrderStatus>>
    {
        [CampusErrand.Models.OrderStatus.Pending] = new()
        {
            CampusErrand.Models.OrderStatus.Accepted,
            CampusErrand.Models.OrderStatus.Cancelled
        },
        [CampusErrand.Models.OrderStatus.Accepted] = new()
        {
            CampusErrand.Models.OrderStatus.Delivering,
            CampusErrand.Models.OrderStatus.Cancelled
        },
        [CampusErrand.Models.OrderStatus.Delivering] = new()
        {
            CampusErrand.Models.OrderStatus.Completed,
            CampusErrand.Models.OrderStatus.Cancelled
        }
    };

    if (!allowed.TryGetValue(current, out var canMove) || !canMove.Contains(target))
    {
        return "订单状态流转不合法";
    }

    return null;
}
