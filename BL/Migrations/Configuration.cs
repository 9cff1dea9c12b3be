/*
 * Settings for the context's initializer: model changes are applied automatically, even ones that
 * lose data, and seeding adds nothing.
 */
namespace BL.Migrations
{
    using System.Data.Entity;
    using System.Data.Entity.Migrations;

    internal sealed class Configuration : DbMigrationsConfiguration<Context>
    {
        public Configuration()
        {
            AutomaticMigrationsEnabled = true;
            AutomaticMigrationDataLossAllowed = true;
        }

        protected override void Seed(Context context)
        {
        }
    }

    
}
