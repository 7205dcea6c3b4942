/*
 * Makes sure the four role names exist in Identity's role store, checking each before creating it,
 * so running the seeder again adds nothing.
 */
namespace CampusErrand.Entities.Identity;

using Microsoft.AspNetCore.Identity;

/// <summary>
/// Creates each role of Roles that does not exist yet.
/// </summary>
public class IdentityRoleSeeder
{
    private readonly RoleManager<IdentityRole> _roleManager;

    public IdentityRoleSeeder(RoleManager<IdentityRole> roleManager)
    {
        _roleManager = roleManager;
    }

    public async Task SeedAsync()
    {
        foreach (var role in new[] { Roles.Admin, Roles.Student, Roles.Runner, Roles.Shop })
        {
            // Checking first keeps a repeated start-up from trying to create a role a second time.
            if (!await _roleManager.RoleExistsAsync(role))
            {
                await _roleManager.CreateAsync(new IdentityRole(role));
            }
        }
    }
}
