namespace CampusErrand.Entities.Context;

/// <summary>
/// Registered at start-up; no line uses it. The data lives in the one AppDbContext.
/// </summary>
public class ApiDbContext
{
}
