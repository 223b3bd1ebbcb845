using System.Data.Entity.Migrations;

namespace de.ZalmeZo.CodeOnly.Migrations
{
    internal sealed class ZalmeZoMigrationConfiguration : DbMigrationsConfiguration<FluggesellschaftContext>
    {
        public ZalmeZoMigrationConfiguration()
        {
            // The project has no code-based migration, so schema changes are applied automatically.
            base.AutomaticMigrationsEnabled = true;
        }

        /// <summary>
        /// Left empty, so migrating inserts no seed data.
        /// </summary>
        protected override void Seed(FluggesellschaftContext context)
        {
        }
    }
}
