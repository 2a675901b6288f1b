/*
 * Creates and drops the plugin's database tables and indexes through FluentMigrator, registered
 * with the Nop migration runner as an installation-time migration. Up first creates six tables
 * from their entity types, each only when its Id column is absent, then adds thirteen named
 * indexes, each skipped when an index of that name already exists. Because of these checks,
 * running Up again leaves existing objects alone. Down drops the same six tables in the reverse of
 * creation order.
 */
using FluentMigrator;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Marketplace.Allegro.Data;

/// <summary>
/// SCHEMA MIGRATION FOR THE ALLEGRO MARKETPLACE PLUGIN
/// <para>Version: 2026/10/12 00:30:00:0000000</para>
/// </summary>
[NopMigration("2026/10/12 00:30:00:0000000",
    "MelveVo.AllegroMarketplace base schema",
    MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Table names are public; Up and Down use them to check for each table before creating or
    /// dropping it.
    /// </summary>
    public const string AccountTableName = "ZENDATRA_AllegroMarketplace_Account";
    public const string CategoryMapTableName = "ZENDATRA_AllegroMarketplace_CategoryMap";
    public const string ListingTableName = "ZENDATRA_AllegroMarketplace_Listing";
    public const string OrderTableName = "ZENDATRA_AllegroMarketplace_Order";
    public const string OrderItemTableName = "ZENDATRA_AllegroMarketplace_OrderItem";
    public const string LogTableName = "ZENDATRA_AllegroMarketplace_Log";

    /// <summary>
    /// Fixed index names let the helper below test for an existing index by name before creating
    /// it.
    /// </summary>
    private const string IX_CategoryMap_AccountId_CategoryId = "IX_ZENDATRA_AllegroMarketplace_CategoryMap_AccountId_CategoryId";
    private const string IX_Listing_AccountId_Sku = "IX_ZENDATRA_AllegroMarketplace_Listing_AccountId_Sku";
    private const string IX_Listing_AccountId_StatusId = "IX_ZENDATRA_AllegroMarketplace_Listing_AccountId_StatusId";
    private const string IX_Listing_ProductId = "IX_ZENDATRA_AllegroMarketplace_Listing_ProductId";
    private const string IX_Listing_OfferId = "IX_ZENDATRA_AllegroMarketplace_Listing_OfferId";
    private const string IX_Order_CheckoutFormId = "IX_ZENDATRA_AllegroMarketplace_Order_CheckoutFormId";
    private const string IX_Order_OrderId = "IX_ZENDATRA_AllegroMarketplace_Order_OrderId";
    private const string IX_Order_AccountId_TrackingStatusId = "IX_ZENDATRA_AllegroMarketplace_Order_AccountId_TrackingStatusId";
    private const string IX_OrderItem_AllegroOrderId = "IX_ZENDATRA_AllegroMarketplace_OrderItem_AllegroOrderId";
    private const string IX_OrderItem_OrderItemId = "IX_ZENDATRA_AllegroMarketplace_OrderItem_OrderItemId";
    private const string IX_Log_CreatedOnUtc = "IX_ZENDATRA_AllegroMarketplace_Log_CreatedOnUtc";
    private const string IX_Log_OrderId = "IX_ZENDATRA_AllegroMarketplace_Log_OrderId";
    private const string IX_Log_ProductId = "IX_ZENDATRA_AllegroMarketplace_Log_ProductId";

    /// <summary>
    /// Adds an ascending, nonclustered index over the given columns in the order passed, with a
    /// unique option when asked; it does nothing if an index with this name already exists on the
    /// table.
    /// </summary>
    private void CreateNamedIndex(string tableName, string indexName, bool unique, params string[] columns)
    {
        // This existence check is what lets Up run more than once without failing on a duplicate
        // index.
        if (Schema.Table(tableName).Index(indexName).Exists())
            return;

        var builder = Create.Index(indexName).OnTable(tableName);

        // Column order sets the index key, so the first column listed is the leading key.
        foreach (var col in columns)
            builder.OnColumn(col).Ascending();

        if (unique)
            builder.WithOptions().Unique().WithOptions().NonClustered();
        else
            builder.WithOptions().NonClustered();
    }

    /// <summary>
    /// Tables are all created before any index, since each index needs its table and columns to
    /// exist.
    /// </summary>
    public override void Up()
    {
        // The Id column serves as the probe for whether the table already exists.
        if (!Schema.Table(AccountTableName).Column(nameof(AllegroAccount.Id)).Exists())
            Create.TableFor<AllegroAccount>();

        if (!Schema.Table(CategoryMapTableName).Column(nameof(AllegroCategoryMap.Id)).Exists())
            Create.TableFor<AllegroCategoryMap>();

        if (!Schema.Table(ListingTableName).Column(nameof(AllegroListing.Id)).Exists())
            Create.TableFor<AllegroListing>();

        if (!Schema.Table(OrderTableName).Column(nameof(AllegroOrder.Id)).Exists())
            Create.TableFor<AllegroOrder>();

        if (!Schema.Table(OrderItemTableName).Column(nameof(AllegroOrderItem.Id)).Exists())
            Create.TableFor<AllegroOrderItem>();

        if (!Schema.Table(LogTableName).Column(nameof(AllegroLog.Id)).Exists())
            Create.TableFor<AllegroLog>();

        CreateNamedIndex(CategoryMapTableName, IX_CategoryMap_AccountId_CategoryId, true, nameof(AllegroCategoryMap.AccountId), nameof(AllegroCategoryMap.CategoryId));
        // Unique on the pair, so one account cannot hold two listings with the same Sku. For
        // example, account 1 with Sku "A" twice is rejected, while accounts 1 and 2 may each have
        // Sku "A".
        CreateNamedIndex(ListingTableName, IX_Listing_AccountId_Sku, true, nameof(AllegroListing.AccountId), nameof(AllegroListing.Sku));
        CreateNamedIndex(ListingTableName, IX_Listing_AccountId_StatusId, false, nameof(AllegroListing.AccountId), nameof(AllegroListing.StatusId));
        CreateNamedIndex(ListingTableName, IX_Listing_ProductId, false, nameof(AllegroListing.ProductId));
        CreateNamedIndex(ListingTableName, IX_Listing_OfferId, false, nameof(AllegroListing.OfferId));
        // Unique on CheckoutFormId alone, so at most one order row can hold any given value,
        // whatever its account.
        CreateNamedIndex(OrderTableName, IX_Order_CheckoutFormId, true, nameof(AllegroOrder.CheckoutFormId));
        CreateNamedIndex(OrderTableName, IX_Order_OrderId, false, nameof(AllegroOrder.OrderId));
        CreateNamedIndex(OrderTableName, IX_Order_AccountId_TrackingStatusId, false, nameof(AllegroOrder.AccountId), nameof(AllegroOrder.TrackingStatusId));
        CreateNamedIndex(OrderItemTableName, IX_OrderItem_AllegroOrderId, false, nameof(AllegroOrderItem.AllegroOrderId));
        CreateNamedIndex(OrderItemTableName, IX_OrderItem_OrderItemId, false, nameof(AllegroOrderItem.OrderItemId));
        // Built inline rather than through CreateNamedIndex, because the helper only makes
        // ascending keys and this one sorts CreatedOnUtc descending.
        if (!Schema.Table(LogTableName).Index(IX_Log_CreatedOnUtc).Exists())
            Create.Index(IX_Log_CreatedOnUtc).OnTable(LogTableName).OnColumn(nameof(AllegroLog.CreatedOnUtc)).Descending().WithOptions().NonClustered();
        CreateNamedIndex(LogTableName, IX_Log_OrderId, false, nameof(AllegroLog.OrderId));
        CreateNamedIndex(LogTableName, IX_Log_ProductId, false, nameof(AllegroLog.ProductId));
    }

    public override void Down()
    {
        // The order is the reverse of creation, with the log table dropped first and the account
        // table last.
        foreach (var name in new[]
        {
            LogTableName, OrderItemTableName, OrderTableName,
            ListingTableName, CategoryMapTableName, AccountTableName
        })
        {
            // nameof(AllegroAccount.Id) is just the text "Id", so the same probe works for every
            // table in the list.
            if (Schema.Table(name).Column(nameof(AllegroAccount.Id)).Exists())
                Delete.Table(name);
        }
    }
}
