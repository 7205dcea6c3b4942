/*
 * Lets a user change their own UserRole among Student, Runner and Shop, returning an AppResult
 * with code 400 for an unknown role or 404 for an unknown user.
 */
namespace CampusErrand.Entities.Identity;

using CampusErrand.Data;
using CampusErrand.Models;
using CampusErrand.Models.Dtos;

public static class UserRoleAppService
{
    /// <summary>
    /// Roles a user may switch to; Admin is granted elsewhere.
    /// </summary>
    private static readonly string[] SwitchableRoles = [Roles.Student, Roles.Runner, Roles.Shop];

    public static async Task<AppResult<SwitchRoleResponse>> SwitchRoleAsync(int userId, string role, AppDbContext db)
    {
        // A case-insensitive match yields the canonical spelling, e.g. "runner" becomes "Runner",
        // which Enum.Parse then reads and the response returns; "Admin" finds no match here.
        var name = SwitchableRoles.FirstOrDefault(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
        if (name == null)
            return AppResult<SwitchRoleResponse>.Fail(400, "角色不合法，仅支持 Student、Runner 或 Shop");

        var user = await db.Users.FindAsync(userId);
        if (user == null)
            return AppResult<SwitchRoleResponse>.Fail(404, "用户不存在");

        user.Role = Enum.Parse<UserRole>(name);
        await db.SaveChangesAsync();
        return AppResult<SwitchRoleResponse>.Ok(new SwitchRoleResponse { UserId = user.Id, Role = name });
    }
}
