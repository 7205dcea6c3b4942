namespace CampusErrand.Entities.Identity;

using Microsoft.AspNetCore.Identity;

/// <summary>
/// The Identity user type; the app's own users stay in AppDbContext.Users.
/// </summary>
public class ApplicationUser : IdentityUser
{
}
