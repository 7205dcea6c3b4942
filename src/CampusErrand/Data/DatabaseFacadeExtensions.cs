namespace CampusErrand.Data;

using Microsoft.EntityFrameworkCore.Infrastructure;

/// <summary>
/// Tells which provider the context runs on, without referencing the SQL Server provider package.
/// </summary>
public static class DatabaseFacadeExtensions
{
    public static bool IsSqlServer(this DatabaseFacade database) =>
        database.ProviderName == "Microsoft.EntityFrameworkCore.SqlServer";
}
