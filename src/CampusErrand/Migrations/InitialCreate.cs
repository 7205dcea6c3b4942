/*
 * Builds the MySQL schema for users, shops, dishes, orders, payouts, appeals and messages in one
 * EF Core migration. Up creates eighteen tables, then their foreign keys and an index on each
 * foreign-key column; Down drops the same eighteen tables. Up and Down each run against the state
 * the other leaves, so a table added or renamed in one must be mirrored in the other. The database
 * enforces only some links: shops own their dishes and banners, users are tied to orders, reviews
 * and certifications, and orders own earnings, food lines, price changes and reviews. Other
 * id-like int columns are plain values that the schema does not check.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace CampusErrand.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The tables Down drops, as the model defines them; a table is created after the
            // tables its foreign keys point at.
            migrationBuilder.CreateTable(
                name: "Appeals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    UserId = table.Column<int>(type: "int", nullable: true),
                    AppealType = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Reason = table.Column<string>(type: "varchar(1024)", maxLength: 1024, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EvidenceUrls = table.Column<string>(type: "varchar(2048)", maxLength: 2048, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    VideoUrls = table.Column<string>(type: "varchar(2048)", maxLength: 2048, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    Result = table.Column<string>(type: "varchar(1024)", maxLength: 1024, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PlatformCompensation = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Appeals gets only a primary key. OrderId and UserId carry no foreign key and
                    // no index, so the database accepts ids that match no order or user. Appeal
                    // rows also stay when their order is deleted, and a search for appeals by
                    // order scans the whole table. Result is required while Reason may be null, so
                    // every insert must supply a Result value.
                    table.PrimaryKey("PK_Appeals", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Banners and ServiceEntries share the SortOrder and IsEnabled pair. SortOrder has no
            // unique index, so two rows can hold the same value, and their relative order then
            // depends on the query that reads them. Bool columns map to tinyint(1), so IsEnabled
            // is stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "Banners",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    ImageUrl = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    LinkType = table.Column<int>(type: "int", nullable: false),
                    LinkUrl = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    IsEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // The IdentityColumn annotation makes Id an AUTO_INCREMENT column, so inserts
                    // leave it out and MySQL assigns the next value. The same holds for every
                    // table in this migration except SystemConfigs.
                    table.PrimaryKey("PK_Banners", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each row is an amount band with a rate. MinAmount is required and MaxAmount may be
            // null. The schema has no check that MinAmount is below MaxAmount and no rule against
            // overlapping bands, so code that picks a band must handle gaps, overlaps and a null
            // upper end itself. decimal(10,2) keeps ten digits with two after the point, so the
            // largest amount is 99999999.99. Rate's decimal(10,4) keeps four places, so 0.0525
            // fits exactly but 0.05255 does not fit the scale.
            migrationBuilder.CreateTable(
                name: "CommissionRules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    MinAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    MaxAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    RateType = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Rate = table.Column<decimal>(type: "decimal(10,4)", nullable: false)
                },
                constraints: table =>
                {
                    // RateType is a free string of up to 16 characters rather than an int, so the
                    // schema does not limit which values it takes.
                    table.PrimaryKey("PK_CommissionRules", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // UserId, MessageType and MessageId have no foreign keys and no unique index. The same
            // read can therefore be recorded more than once unless the writing code checks first.
            // MessageId is not tied to SystemMessages or to any other table.
            migrationBuilder.CreateTable(
                name: "MessageReads",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    MessageType = table.Column<int>(type: "int", nullable: false),
                    MessageId = table.Column<int>(type: "int", nullable: false),
                    ReadAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // With no index on UserId, a query for what one user has read scans every row
                    // of this table.
                    table.PrimaryKey("PK_MessageReads", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Every text column here is required. Under utf8mb4, varchar lengths count characters,
            // not bytes, so a 32-character Name fits even when each character takes four bytes.
            migrationBuilder.CreateTable(
                name: "ServiceEntries",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IconUrl = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PagePath = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SortOrder = table.Column<int>(type: "int", nullable: false),
                    IsEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    // The table-level utf8mb4 annotation sets the table default, and the
                    // per-column annotations set the same character set on each string column.
                    // Four-byte characters such as emoji can therefore be stored.
                    table.PrimaryKey("PK_ServiceEntries", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // All text columns except Notice are required, so a shop insert must supply Name,
            // Photo, Location, ManagerName, Phone, AddressPreview and WechatId. PackingFeeType is
            // an int with PackingFeeAmount beside it. The schema does not tie the amount to the
            // type, so the code that reads them decides how the two combine.
            migrationBuilder.CreateTable(
                name: "Shops",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Photo = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Location = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Notice = table.Column<string>(type: "varchar(1024)", maxLength: 1024, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PackingFeeType = table.Column<int>(type: "int", nullable: false),
                    PackingFeeAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    IsEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    ManagerName = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeliveryFee = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    AddressPreview = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    WechatId = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Shops is the principal of Dishes and ShopBanners, both with cascade delete,
                    // so deleting a shop also removes its dishes and banners. Orders.ShopId and
                    // FoodOrderItems.ShopId have no foreign key, so they keep the old id after the
                    // shop is gone.
                    table.PrimaryKey("PK_Shops", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A key-value table whose primary key is the Key string itself, with no identity
            // column. The caller must supply the key, and inserting a key that already exists
            // fails with a duplicate-key error instead of overwriting the row. Value is longtext,
            // so it is not held to a varchar length, but it and UpdatedAt must not be null.
            migrationBuilder.CreateTable(
                name: "SystemConfigs",
                columns: table => new
                {
                    Key = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Value = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // Key comparisons follow the column's collation, so the utf8mb4 collation in
                    // use decides whether two keys that differ only in letter case collide.
                    table.PrimaryKey("PK_SystemConfigs", x => x.Key);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Content and TargetUserIds are longtext, so neither is held to a varchar length.
            // TargetUserIds is a single nullable text value rather than rows in a separate table,
            // so the database neither checks the ids written in it nor indexes them. Any lookup by
            // user has to read and parse this text.
            migrationBuilder.CreateTable(
                name: "SystemMessages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    Title = table.Column<string>(type: "varchar(128)", maxLength: 128, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Content = table.Column<string>(type: "longtext", nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ThumbnailUrl = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    TargetType = table.Column<int>(type: "int", nullable: false),
                    TargetUserIds = table.Column<string>(type: "longtext", nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // CreatedAt is datetime(6), which keeps microseconds and no time zone. The
                    // same holds for every DateTime column in this migration, so the writing code
                    // decides whether the values are UTC or local time.
                    table.PrimaryKey("PK_SystemMessages", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // OpenId, Phone, Nickname and Username are required, while LoginAccount, StudentId,
            // the address columns and others may be null. None of these columns has a unique
            // index, so the schema itself allows two users with the same OpenId, Username or
            // LoginAccount. RunnerScore, ClientCredit, RunnerCredit and RunnerCertifyStatus are
            // non-null ints with no database default, so every insert must carry a value for each.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    OpenId = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Nickname = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AvatarUrl = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Role = table.Column<int>(type: "int", nullable: false),
                    IsBanned = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    RunnerScore = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    LoginAccount = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SchoolCode = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    RunnerCertifyStatus = table.Column<int>(type: "int", nullable: false),
                    Signature = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Username = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    StudentId = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ClientCredit = table.Column<int>(type: "int", nullable: false),
                    RunnerCredit = table.Column<int>(type: "int", nullable: false),
                    AddressPublic = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AddressCampus = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PaymentQrCodePath = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    // Restrict blocks deleting a user while any order names that user as owner or
                    // runner, or any review names them as runner. Otherwise the delete goes
                    // through and cascades to their RunnerCertifications rows. Appeals,
                    // Withdrawals, Earnings and MessageReads hold a UserId with no foreign key, so
                    // they neither block the delete nor are removed by it.
                    table.PrimaryKey("PK_Users", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // UserId has no foreign key and no index, so the schema accepts an id that matches no
            // user, and withdrawals stay when a user is removed. Amount is decimal(10,2), which
            // caps it at 99999999.99, and QrCodeImage is required.
            migrationBuilder.CreateTable(
                name: "Withdrawals",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    Amount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    PaymentMethod = table.Column<int>(type: "int", nullable: false),
                    QrCodeImage = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    // The database accepts any int for Status and PaymentMethod; nothing here
                    // limits them to a known set.
                    table.PrimaryKey("PK_Withdrawals", x => x.Id);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // ShopId is non-null and enforced, so every dish belongs to exactly one existing shop.
            // FoodOrderItems stores DishId and its own UnitPrice without a foreign key to Dishes.
            // Order lines therefore stay after a dish is deleted, and changing a dish's Price
            // leaves lines already written unchanged.
            migrationBuilder.CreateTable(
                name: "Dishes",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    ShopId = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Photo = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Price = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    IsEnabled = table.Column<bool>(type: "tinyint(1)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Dishes", x => x.Id);
                    // With Cascade, a DELETE on Shops also removes every Dishes row with that
                    // ShopId. FoodOrderItems rows that named those dishes are left in place.
                    table.ForeignKey(
                        name: "FK_Dishes_Shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "Shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Images for a single shop, kept apart from the global Banners table. SortOrder has no
            // unique index here either, so two banners of one shop can tie.
            migrationBuilder.CreateTable(
                name: "ShopBanners",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    ShopId = table.Column<int>(type: "int", nullable: false),
                    ImageUrl = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    SortOrder = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ShopBanners", x => x.Id);
                    // Cascade, as for Dishes: removing a shop removes its banners in the same
                    // delete.
                    table.ForeignKey(
                        name: "FK_ShopBanners_Shops_ShopId",
                        column: x => x.ShopId,
                        principalTable: "Shops",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // Each order row requires OrderNo, OwnerId, ItemName, DeliveryLocation, Phone,
            // PublishSource, Commission and TotalAmount. Many other columns are nullable and a row
            // may leave them null, such as most timestamps, Rating and the payment query fields.
            // OrderNo has no unique index, so the database does not reject two orders with the
            // same number. Commission, GoodsAmount, TotalAmount, SubsidyAmount and TipAmount are
            // separate decimal(10,2) columns, and no check relates TotalAmount to the others.
            migrationBuilder.CreateTable(
                name: "Orders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    OrderNo = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    OwnerId = table.Column<int>(type: "int", nullable: false),
                    RunnerId = table.Column<int>(type: "int", nullable: true),
                    OrderType = table.Column<int>(type: "int", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    ItemName = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PickupLocation = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeliveryLocation = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Remark = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Commission = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    GoodsAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    TotalAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    AcceptedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CompletedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CompletionProof = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsReviewed = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CompletionRemark = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PublishSource = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ItemType = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    BuyLocation = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    DeliveryLat = table.Column<double>(type: "double", nullable: true),
                    DeliveryLng = table.Column<double>(type: "double", nullable: true),
                    PickupPlatform = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PickupCode = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ReceiveCode = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    EstimatedTime = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Payer = table.Column<int>(type: "int", nullable: false),
                    SubsidyAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    TipAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    OrderStatusChangedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    PickupConfirmedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    DeliveredAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ConfirmedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CancelledAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    PickupTimeoutAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ConfirmTimeoutAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    AutoRefundAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    AppealDeadline = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    RatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    TipAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    ExceptionAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    DeadlineAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    Rating = table.Column<int>(type: "int", nullable: true),
                    RatingContent = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    IsException = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    ExceptionReason = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ExceptionReportedBy = table.Column<int>(type: "int", nullable: true),
                    HasComplaint = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    ComplaintId = table.Column<int>(type: "int", nullable: true),
                    ComplaintStatus = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    AutoRefundReason = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PayStatus = table.Column<int>(type: "int", nullable: false),
                    OutTradeNo = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    NextPayQueryAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    PayQueryAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    PayFailedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    PayQueryCount = table.Column<int>(type: "int", nullable: false),
                    PayErrorCode = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    PayErrorMessage = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ShopId = table.Column<int>(type: "int", nullable: true),
                    DeliveryOrderId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // Orders has three foreign keys, all Restrict. ShopId, ComplaintId and
                    // ExceptionReportedBy are plain ints with no constraint. DeliveryLat and
                    // DeliveryLng are double columns, so coordinates are stored as binary floating
                    // point rather than fixed decimals. PayQueryCount and Payer are required ints,
                    // so inserts must give them values.
                    table.PrimaryKey("PK_Orders", x => x.Id);
                    // DeliveryOrderId points at another row of Orders. MySQL accepts this
                    // self-reference inside the same CREATE TABLE. Under Restrict, an order that
                    // another order names as its DeliveryOrderId cannot be deleted until that
                    // reference is cleared or the referencing order is deleted first.
                    table.ForeignKey(
                        name: "FK_Orders_Orders_DeliveryOrderId",
                        column: x => x.DeliveryOrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // OwnerId is non-null, so every order must name an existing user, and Restrict
                    // stops that user from being deleted while the order exists.
                    table.ForeignKey(
                        name: "FK_Orders_Users_OwnerId",
                        column: x => x.OwnerId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // RunnerId is nullable, so an order can exist with no runner. Once RunnerId is
                    // set, it must match a user, and that user cannot be deleted while the order
                    // refers to them.
                    table.ForeignKey(
                        name: "FK_Orders_Users_RunnerId",
                        column: x => x.RunnerId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // UserId is required and cascades, so removing a user removes all of their
            // certification rows. The index on UserId is not unique, so one user may have several
            // rows. VerifiedBy is a plain nullable int with no foreign key. HealthCommitment and
            // SafetyCommitment are required 0/1 flags.
            migrationBuilder.CreateTable(
                name: "RunnerCertifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    RealName = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Phone = table.Column<string>(type: "varchar(20)", maxLength: 20, nullable: false)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false),
                    ReviewedAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    StudentId = table.Column<string>(type: "varchar(32)", maxLength: 32, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    School = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    Major = table.Column<string>(type: "varchar(64)", maxLength: 64, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    GradeLevel = table.Column<string>(type: "varchar(16)", maxLength: 16, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    HealthCommitment = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    SafetyCommitment = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    VerifiedBy = table.Column<int>(type: "int", nullable: true),
                    RejectReason = table.Column<string>(type: "varchar(256)", maxLength: 256, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RunnerCertifications", x => x.Id);
                    table.ForeignKey(
                        name: "FK_RunnerCertifications_Users_UserId",
                        column: x => x.UserId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // OrderId is enforced and cascades from Orders, while UserId has no foreign key. The
            // index on OrderId is not unique, so one order may have several earnings rows.
            // Commission, PlatformFee and NetEarning are three separate required decimals. The
            // schema does not compute NetEarning or check it against the other two, so the code
            // that writes them must keep them consistent.
            migrationBuilder.CreateTable(
                name: "Earnings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    UserId = table.Column<int>(type: "int", nullable: false),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    GoodsAmount = table.Column<decimal>(type: "decimal(10,2)", nullable: true),
                    Commission = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    PlatformFee = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    NetEarning = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    FrozenUntil = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    AvailableAt = table.Column<DateTime>(type: "datetime(6)", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Earnings", x => x.Id);
                    // Deleting an order deletes its earnings. Orders themselves are held by
                    // Restrict from Users, so this cascade runs only when an order is deleted
                    // directly.
                    table.ForeignKey(
                        name: "FK_Earnings_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // OrderId is the only enforced link. ShopId and DishId are plain ints, so a line keeps
            // its ids after the shop or dish is gone. Quantity has no range check. UnitPrice is
            // stored on the line itself, so the schema does not derive it from Dishes.Price.
            migrationBuilder.CreateTable(
                name: "FoodOrderItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    ShopId = table.Column<int>(type: "int", nullable: false),
                    DishId = table.Column<int>(type: "int", nullable: false),
                    Quantity = table.Column<int>(type: "int", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "decimal(10,2)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FoodOrderItems", x => x.Id);
                    // Cascade: removing an order removes all of its lines.
                    table.ForeignKey(
                        name: "FK_FoodOrderItems_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // OrderId cascades from Orders, while InitiatorId has no foreign key. ChangeType and
            // Status accept any int. The index on OrderId is not unique, so one order can collect
            // several price-change rows, each with its own OriginalPrice and NewPrice.
            migrationBuilder.CreateTable(
                name: "PriceChanges",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    InitiatorId = table.Column<int>(type: "int", nullable: false),
                    ChangeType = table.Column<int>(type: "int", nullable: false),
                    OriginalPrice = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    NewPrice = table.Column<decimal>(type: "decimal(10,2)", nullable: false),
                    Status = table.Column<int>(type: "int", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PriceChanges", x => x.Id);
                    // Cascade: deleting an order removes its price-change rows along with it.
                    table.ForeignKey(
                        name: "FK_PriceChanges_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // A review links to an order through a cascade and to a runner user through Restrict.
            // Rating is a required int with no range check in the schema. ScoreChange is a
            // required int stored on the review. Orders has its own Rating and RatingContent
            // columns, and the schema does not keep the two in step.
            migrationBuilder.CreateTable(
                name: "Reviews",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("MySql:ValueGenerationStrategy", MySqlValueGenerationStrategy.IdentityColumn),
                    OrderId = table.Column<int>(type: "int", nullable: false),
                    RunnerId = table.Column<int>(type: "int", nullable: false),
                    Rating = table.Column<int>(type: "int", nullable: false),
                    Content = table.Column<string>(type: "varchar(512)", maxLength: 512, nullable: true)
                        .Annotation("MySql:CharSet", "utf8mb4"),
                    ScoreChange = table.Column<int>(type: "int", nullable: false),
                    IsDisabled = table.Column<bool>(type: "tinyint(1)", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "datetime(6)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reviews", x => x.Id);
                    // Cascade: deleting an order deletes its reviews. The index on OrderId is not
                    // unique, so an order may have more than one review.
                    table.ForeignKey(
                        name: "FK_Reviews_Orders_OrderId",
                        column: x => x.OrderId,
                        principalTable: "Orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Restrict: a user named as runner in any review cannot be deleted until those
                    // reviews are gone. Deleting the reviewed orders removes those reviews through
                    // the cascade above.
                    table.ForeignKey(
                        name: "FK_Reviews_Users_RunnerId",
                        column: x => x.RunnerId,
                        principalTable: "Users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                })
                .Annotation("MySql:CharSet", "utf8mb4");

            // The indexes are created after all tables, one per foreign-key column, and none is
            // unique. InnoDB needs an index on each foreign-key column, and these named indexes
            // provide one. They also serve lookups such as a shop's dishes by ShopId.
            migrationBuilder.CreateIndex(
                name: "IX_Dishes_ShopId",
                table: "Dishes",
                column: "ShopId");

            // Serves both the cascade from Orders and lookups of an order's earnings.
            migrationBuilder.CreateIndex(
                name: "IX_Earnings_OrderId",
                table: "Earnings",
                column: "OrderId");

            migrationBuilder.CreateIndex(
                name: "IX_FoodOrderItems_OrderId",
                table: "FoodOrderItems",
                column: "OrderId");

            // Lets MySQL check, when an order is deleted, whether another order still names it as
            // DeliveryOrderId without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_Orders_DeliveryOrderId",
                table: "Orders",
                column: "DeliveryOrderId");

            // OwnerId and RunnerId get separate single-column indexes, so a query filtering on
            // both can use one of them but not a combined index.
            migrationBuilder.CreateIndex(
                name: "IX_Orders_OwnerId",
                table: "Orders",
                column: "OwnerId");

            migrationBuilder.CreateIndex(
                name: "IX_Orders_RunnerId",
                table: "Orders",
                column: "RunnerId");

            migrationBuilder.CreateIndex(
                name: "IX_PriceChanges_OrderId",
                table: "PriceChanges",
                column: "OrderId");

            // Reviews has two indexes because it holds two foreign keys, OrderId and RunnerId.
            migrationBuilder.CreateIndex(
                name: "IX_Reviews_OrderId",
                table: "Reviews",
                column: "OrderId");

            migrationBuilder.CreateIndex(
                name: "IX_Reviews_RunnerId",
                table: "Reviews",
                column: "RunnerId");

            migrationBuilder.CreateIndex(
                name: "IX_RunnerCertifications_UserId",
                table: "RunnerCertifications",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_ShopBanners_ShopId",
                table: "ShopBanners",
                column: "ShopId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes all eighteen tables and every row in them. Dropping a table also drops
            // its indexes and foreign keys, so no DropIndex or DropForeignKey calls are needed.
            // The first fourteen drops run in alphabetical order. Dishes, Orders, Shops and Users
            // come last, each after every table that references it.
            migrationBuilder.DropTable(
                name: "Appeals");

            migrationBuilder.DropTable(
                name: "Banners");

            migrationBuilder.DropTable(
                name: "CommissionRules");

            // Earnings, FoodOrderItems, PriceChanges and Reviews reference Orders, so they must be
            // gone before Orders is dropped. MySQL refuses to drop a table while another table's
            // foreign key still points at it.
            migrationBuilder.DropTable(
                name: "Earnings");

            migrationBuilder.DropTable(
                name: "FoodOrderItems");

            migrationBuilder.DropTable(
                name: "MessageReads");

            migrationBuilder.DropTable(
                name: "PriceChanges");

            // Reviews also references Users, which is another reason it is dropped before Users.
            migrationBuilder.DropTable(
                name: "Reviews");

            // RunnerCertifications references Users and is dropped before it.
            migrationBuilder.DropTable(
                name: "RunnerCertifications");

            migrationBuilder.DropTable(
                name: "ServiceEntries");

            // ShopBanners references Shops, so it must be dropped before Shops.
            migrationBuilder.DropTable(
                name: "ShopBanners");

            migrationBuilder.DropTable(
                name: "SystemConfigs");

            migrationBuilder.DropTable(
                name: "SystemMessages");

            migrationBuilder.DropTable(
                name: "Withdrawals");

            // Dishes references Shops, so it goes before Shops.
            migrationBuilder.DropTable(
                name: "Dishes");

            // Orders can be dropped here because every table that referenced it is already gone.
            // Its self-reference through DeliveryOrderId disappears with the table itself.
            migrationBuilder.DropTable(
                name: "Orders");

            // Shops has no remaining references once Dishes and ShopBanners are dropped.
            migrationBuilder.DropTable(
                name: "Shops");

            // Users comes last, after Orders, Reviews and RunnerCertifications, each of which
            // referenced it.
            migrationBuilder.DropTable(
                name: "Users");
        }
    }
}
