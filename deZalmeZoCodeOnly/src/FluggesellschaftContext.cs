/*
 * Defines the Entity Framework 6 context for flights, pilots, persons and passengers, and sets how
 * its model maps to the database. EF calls OnModelCreating when it builds the model. There it
 * stops pluralized table and set names, names each table after its class, and sends inserts,
 * updates and deletes for the four entity types through stored procedures. ExportEDMX writes the
 * built model out as an EDMX file.
 */
using de.ZalmeZo.CodeOnly.Kontext;
using EFModell;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Xml;

namespace de.ZalmeZo.CodeOnly
{
    public class FluggesellschaftContext
        : DbContext
    {
        public DbSet<Flug> Fluege { get; set; }
        public DbSet<Pilot> Piloten { get; set; }
        public DbSet<Person> Personen { get; set; }

        public DbSet<Passagier> Passagiere { get; set; }

        /// <summary>
        /// EF resolves this string as a connection string name from configuration, or otherwise as
        /// a database name.
        /// </summary>
        public FluggesellschaftContext() : base("DB_Fluggesellschaft")
        {
            
        }

        public FluggesellschaftContext(string Connstring) : base(Connstring)
        {

        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Entfernen einer Standardkonvention
            modelBuilder.Conventions.Remove<PluralizingTableNameConvention>();
            modelBuilder.Conventions.Remove<PluralizingEntitySetNameConvention>();
            modelBuilder.Conventions.Add(new ConcurrencyFixedConvention());

            // This rule applies to every entity type, so Flug maps to a table named Flug rather
            // than Flugs.
            modelBuilder.Types().Configure(c => c.ToTable(c.ClrType.Name));

            modelBuilder.Entity<Flug>().MapToStoredProcedures();
            modelBuilder.Entity<Passagier>().MapToStoredProcedures();
            modelBuilder.Entity<Person>().MapToStoredProcedures();
            modelBuilder.Entity<Pilot>().MapToStoredProcedures();

            base.OnModelCreating(modelBuilder);
        }

        /// <summary>
        /// This is an alternative setup on the same model builder. For example, Flug maps to
        /// Flug_Table, a property named FlugNr becomes a key, and every DateTime column is stored
        /// as datetime2.
        /// </summary>
        public void ApplyMyLightweigthConventions(DbModelBuilder modelBuilder)
        {
            modelBuilder.Types().Configure(c => c.ToTable(c.ClrType.Name + "_Table"));
            modelBuilder.Properties()
                .Where(p => p.Name.EndsWith("Nr"))
                .Configure(p => p.IsKey());
            modelBuilder.Properties<DateTime>()
                .Configure(c => c.HasColumnType("datetime2"));
        }


        protected void FluentConfiguration(DbModelBuilder modelBuilder)
        {
            modelBuilder.Configurations.Add(new FlugConfiguration());
        }

        protected void MapToSPs(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Flug>().MapToStoredProcedures();
            modelBuilder.Entity<Passagier>().MapToStoredProcedures();
            modelBuilder.Entity<Person>().MapToStoredProcedures();
            modelBuilder.Entity<Pilot>().MapToStoredProcedures();
        }

        /// <summary>
        /// Creating the context here builds its model. The file is written to the process's working
        /// directory and replaces any existing file with the same name.
        /// </summary>
        public static void ExportEDMX()
        {
            using (FluggesellschaftContext context = new FluggesellschaftContext())
            using (XmlWriter writer = XmlWriter.Create("Fluggesellschaft.edmx"))
            {
                EdmxWriter.WriteEdmx(context, writer);
            }
        }
    }

}
