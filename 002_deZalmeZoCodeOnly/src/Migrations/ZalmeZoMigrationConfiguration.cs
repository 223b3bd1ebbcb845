using System.Data.Entity.Migrations;

namespace de.ZalmeZo.CodeOnly.Migrations
{
    internal sealed class ZalmeZoMigrationConfiguration : DbMigrationsConfiguration<FluggesellschaftContext>
    {
        public ZalmeZoMigrationConfiguration()
        {
            // Schema changes require explicit migration steps; none are applied automatically.
            base.AutomaticMigrationsEnabled = false;
        }

        /// <summary>
        /// Left empty, so migrating inserts no seed data.
        /// </summary>
        protected override void Seed(FluggesellschaftContext context)
        {
        }
    }
}
