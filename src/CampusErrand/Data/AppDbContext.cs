/*
 * Entity Framework Core context for the app. Each DbSet property returns Set<T>() for its entity
 * type. OnModelCreating adds explicit mappings on top of the defaults. It maps IdentityRole to
 * AspNetRoles with unique normalized names. It wires each Order to its owner, runner, food items
 * and optional delivery order, and links shop banners, dishes, reviews, runner certifications,
 * price changes and earnings to their parents.
 */
namespace CampusErrand.Data;

using CampusErrand.Models;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;

public class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    /// <summary>
    /// The expression-bodied properties hand out the context's own set for each type, so no field
    /// or setter is needed.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<FoodOrderItem> FoodOrderItems => Set<FoodOrderItem>();
    public DbSet<Banner> Banners => Set<Banner>();
    public DbSet<ServiceEntry> ServiceEntries => Set<ServiceEntry>();
    public DbSet<Shop> Shops => Set<Shop>();
    public DbSet<ShopBanner> ShopBanners => Set<ShopBanner>();
    public DbSet<Dish> Dishes => Set<Dish>();
    public DbSet<RunnerCertification> RunnerCertifications => Set<RunnerCertification>();
    public DbSet<Review> Reviews => Set<Review>();
    public DbSet<PriceChange> PriceChanges => Set<PriceChange>();
    public DbSet<Earning> Earnings => Set<Earning>();
    public DbSet<Withdrawal> Withdrawals => Set<Withdrawal>();
    public DbSet<CommissionRule> CommissionRules => Set<CommissionRule>();
    public DbSet<SystemConfig> SystemConfigs => Set<SystemConfig>();
    public DbSet<SystemMessage> SystemMessages => Set<SystemMessage>();
    public DbSet<MessageRead> MessageReads => Set<MessageRead>();
    public DbSet<Appeal> Appeals => Set<Appeal>();

    public DbSet<ApiKey> ApiKeys => Set<ApiKey>();
    public DbSet<RunnerBid> RunnerBids => Set<RunnerBid>();

    public DbSet<FileMetadata> FileMetadatas => Set<FileMetadata>();
    public DbSet<FileAccessLog> FileAccessLogs => Set<FileAccessLog>();
    public DbSet<Complaint> Complaints => Set<Complaint>();
    public DbSet<AppRegistrationSetting> AppRegistrationSettings => Set<AppRegistrationSetting>();
    public DbSet<AppAnnouncement> AppAnnouncements => Set<AppAnnouncement>();
    public DbSet<SystemLog> SystemLogs => Set<SystemLog>();
    public DbSet<CheckinIncentive> CheckinIncentives => Set<CheckinIncentive>();
    public DbSet<CustomerServiceStaff> CustomerServiceStaffs => Set<CustomerServiceStaff>();
    public DbSet<WalletTransaction> WalletTransactions => Set<WalletTransaction>();
    public DbSet<WalletWithdrawRequest> WalletWithdrawRequests => Set<WalletWithdrawRequest>();
    public DbSet<RevenueSplitRule> RevenueSplitRules => Set<RevenueSplitRule>();
    public DbSet<RevenueSplitLog> RevenueSplitLogs => Set<RevenueSplitLog>();
    public DbSet<ReferralCommission> ReferralCommissions => Set<ReferralCommission>();
    public DbSet<AdminRole> AdminRoles => Set<AdminRole>();
    public DbSet<FinancialCheckpoint> FinancialCheckpoints => Set<FinancialCheckpoint>();
    public DbSet<AppUserIdentity> AppUserIdentities => Set<AppUserIdentity>();

    public DbSet<Note> Notes => Set<Note>();
    public DbSet<ProductOrder> ProductOrders => Set<ProductOrder>();
    public DbSet<RefundEvent> RefundEvents => Set<RefundEvent>();
    // Cart and reward sets
    public DbSet<CartItem> CartItems => Set<CartItem>();
    public DbSet<RewardEarning> RewardEarnings => Set<RewardEarning>();
    public DbSet<RewardSettlement> RewardSettlements => Set<RewardSettlement>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The base call runs first, so the configuration below is applied over EF's defaults.
        base.OnModelCreating(modelBuilder);

        // Roles only, for the role store (IdentityRoleSeeder); users stay in Users.
        modelBuilder.Entity<IdentityRole>(b =>
        {
            b.ToTable("AspNetRoles");
            // Role names are capped at 256 characters. The unique index on NormalizedName stops
            // two roles whose names normalize alike from both being stored.
            b.Property(r => r.Name).HasMaxLength(256);
            b.Property(r => r.NormalizedName).HasMaxLength(256);
            // As a concurrency token, ConcurrencyStamp is checked on update and delete, so a save
            // over a stale role raises a concurrency exception.
            b.Property(r => r.ConcurrencyStamp).IsConcurrencyToken();
            b.HasIndex(r => r.NormalizedName).IsUnique();
        });

        // An order has two users, the owner who placed it and the runner who took it; a shop order
        // may point at the errand order that delivers it.
        modelBuilder.Entity<Order>(b =>
        {
            // Restrict blocks deleting a user who still owns or runs orders.
            b.HasOne(o => o.Owner).WithMany().HasForeignKey(o => o.OwnerId).OnDelete(DeleteBehavior.Restrict);
            b.HasOne(o => o.Runner).WithMany().HasForeignKey(o => o.RunnerId).OnDelete(DeleteBehavior.Restrict);
            // FoodOrderItem has no navigation back to its order, hence WithOne() without
            // arguments.
            b.HasMany(o => o.FoodOrderItems).WithOne().HasForeignKey(i => i.OrderId);
            // WithMany() on Order itself makes DeliveryOrderId a self-reference. Restrict blocks
            // deleting an errand order while a shop order still points at it.
            b.HasOne(o => o.DeliveryOrder).WithMany().HasForeignKey(o => o.DeliveryOrderId).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<Shop>(b =>
        {
            // ShopBanner navigates back to its Shop, while Dish has no such navigation.
            b.HasMany(s => s.ShopBanners).WithOne(x => x.Shop).HasForeignKey(x => x.ShopId);
            b.HasMany(s => s.Dishes).WithOne().HasForeignKey(d => d.ShopId);
        });

        modelBuilder.Entity<Review>(b =>
        {
            // Only the runner link of a review is Restrict; the order link keeps EF's default
            // delete behaviour.
            b.HasOne(r => r.Order).WithMany().HasForeignKey(r => r.OrderId);
            b.HasOne(r => r.Runner).WithMany().HasForeignKey(r => r.RunnerId).OnDelete(DeleteBehavior.Restrict);
        });

        // Certifications, price changes and earnings each hang off one parent with EF's default
        // delete behaviour.
        modelBuilder.Entity<RunnerCertification>()
            .HasOne(c => c.User).WithMany().HasForeignKey(c => c.UserId);

        modelBuilder.Entity<PriceChange>()
            .HasOne(p => p.Order).WithMany().HasForeignKey(p => p.OrderId);

        modelBuilder.Entity<Earning>()
            .HasOne(e => e.Order).WithMany().HasForeignKey(e => e.OrderId);
    }
}
