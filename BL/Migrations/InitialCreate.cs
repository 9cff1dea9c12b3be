/*
 * First schema migration, with a fixed Id and a target model read from this class's resources. Up
 * creates the menu item table, the location table and the detail table. Down removes them in the
 * reverse order: indexes, then foreign keys, then tables.
 */
namespace BL.Migrations
{
    using System;
    using System.Data.Entity.Migrations;
    using System.Data.Entity.Migrations.Infrastructure;
    using System.Resources;
    
    public sealed class InitialCreate : DbMigration, IMigrationMetadata
    {
        private readonly ResourceManager Resources = new ResourceManager(typeof(InitialCreate));

        string IMigrationMetadata.Id
        {
            get { return "201412291642316_InitialCreate"; }
        }

        string IMigrationMetadata.Source
        {
            get { return null; }
        }

        string IMigrationMetadata.Target
        {
            // Reads the resource named Target that is stored with this class.
            get { return Resources.GetString("Target"); }
        }

        public override void Up()
        {
            // Parent_ID is nullable and points back into the same table, so a top-level menu item
            // has no parent.
            CreateTable(
                "dbo.MenuItems",
                c => new
                    {
                        ID = c.Int(nullable: false, identity: true),
                        Name = c.String(),
                        Parent_ID = c.Int(),
                    })
                .PrimaryKey(t => t.ID)
                .ForeignKey("dbo.MenuItems", t => t.Parent_ID)
                .Index(t => t.Parent_ID);
            
            // The nullable Details_ID and MenuItem_ID let a location exist without details or an
            // owning menu item.
            CreateTable(
                "dbo.Locations",
                c => new
                    {
                        ID = c.Int(nullable: false, identity: true),
                        Lat = c.Single(nullable: false),
                        Lng = c.Single(nullable: false),
                        Details_ID = c.Int(),
                        MenuItem_ID = c.Int(),
                    })
                .PrimaryKey(t => t.ID)
                .ForeignKey("dbo.LocationDetails", t => t.Details_ID)
                .ForeignKey("dbo.MenuItems", t => t.MenuItem_ID)
                .Index(t => t.Details_ID)
                .Index(t => t.MenuItem_ID);
            
            // Title is non-nullable and limited to 128 characters.
            CreateTable(
                "dbo.LocationDetails",
                c => new
                    {
                        ID = c.Int(nullable: false, identity: true),
                        Title = c.String(nullable: false, maxLength: 128),
                    })
                .PrimaryKey(t => t.ID);
            
        }
        
        public override void Down()
        {
            DropIndex("dbo.Locations", new[] { "MenuItem_ID" });
            DropIndex("dbo.Locations", new[] { "Details_ID" });
            DropIndex("dbo.MenuItems", new[] { "Parent_ID" });
            // Foreign keys go before the tables they link, because a table cannot be dropped while
            // a key still references it.
            DropForeignKey("dbo.Locations", "MenuItem_ID", "dbo.MenuItems");
            DropForeignKey("dbo.Locations", "Details_ID", "dbo.LocationDetails");
            DropForeignKey("dbo.MenuItems", "Parent_ID", "dbo.MenuItems");
            DropTable("dbo.LocationDetails");
            DropTable("dbo.Locations");
            DropTable("dbo.MenuItems");
        }
    }
}
