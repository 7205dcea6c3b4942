/*
 * Resolves the calling user for controllers in two steps. GetCurrentUserIdAsync asks
 * UserContextHelper for an id and turns none into a 401. GetOnlineCustomerServiceAsync builds on
 * it and requires an online CustomerServiceStaff row, else it returns a 403. Both return a tuple
 * of id and result; when the result is not null the caller must return it, and the id is then 0.
 * The partial controllers get private shortcuts that pass themselves and their db field.
 */
namespace CampusErrand.Controllers;

using System.Security.Claims;
using CampusErrand.Data;
using CampusErrand.Helpers;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

public static class ControllerBaseExtensions
{
    /// <summary>
    /// The signed-in user's id from the NameIdentifier claim, or null.
    /// </summary>
    public static int? GetUserId(this ControllerBase controller)
        => int.TryParse(controller.User.FindFirstValue(ClaimTypes.NameIdentifier), out var userId) ? userId : null;

    /// <summary>
    /// The signed-in user's id if that user exists, else a 401 result.
    /// </summary>
    internal static async Task<(int, IActionResult?)> GetCurrentUserIdAsync(ControllerBase controller, AppDbContext db)
    {
        var userId = await UserContextHelper.GetUserIdAsync(controller.HttpContext, db);
        // The 0 is only paired with an error, so callers test the second item first.
        return userId == null ? (0, controller.Unauthorized(new { message = "未授权" })) : (userId.Value, null);
    }

    /// <summary>
    /// The signed-in user's id if that user is an online customer-service staff member, else a 401 or 403 result.
    /// </summary>
    internal static async Task<(int, IActionResult?)> GetOnlineCustomerServiceAsync(ControllerBase controller, AppDbContext db)
    {
        var (userId, error) = await GetCurrentUserIdAsync(controller, db);
        // A 401 from the first step is passed on unchanged, so a caller who is not signed in never
        // reaches the staff lookup.
        if (error != null) return (0, error);

        // IsOnline must be true, so an offline staff row gets the same 403 as a user with no staff
        // row.
        return await db.CustomerServiceStaffs.AnyAsync(x => x.UserId == userId && x.IsOnline)
            ? (userId, null)
            : (0, controller.StatusCode(StatusCodes.Status403Forbidden, new { message = "需要在线客服权限" }));
    }
}

public partial class AdminController
{
    /// <summary>
    /// Each shortcut binds this controller and its db field, so call sites pass no arguments.
    /// </summary>
    private Task<(int, IActionResult?)> GetOnlineCustomerServiceAsync() => ControllerBaseExtensions.GetOnlineCustomerServiceAsync(this, db);
}

public partial class AppViewController
{
    private Task<(int, IActionResult?)> GetCurrentUserIdAsync() => ControllerBaseExtensions.GetCurrentUserIdAsync(this, db);

    private Task<(int, IActionResult?)> GetOnlineCustomerServiceAsync() => ControllerBaseExtensions.GetOnlineCustomerServiceAsync(this, db);
}

public partial class ComplaintController
{
    private Task<(int, IActionResult?)> GetCurrentUserIdAsync() => ControllerBaseExtensions.GetCurrentUserIdAsync(this, db);

    private Task<(int, IActionResult?)> GetOnlineCustomerServiceAsync() => ControllerBaseExtensions.GetOnlineCustomerServiceAsync(this, db);
}

public partial class OrderController
{
    private Task<(int, IActionResult?)> GetCurrentUserIdAsync() => ControllerBaseExtensions.GetCurrentUserIdAsync(this, db);
}
