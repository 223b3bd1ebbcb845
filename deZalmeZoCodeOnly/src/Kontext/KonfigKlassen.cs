/*
 * Holds reusable EF6 mapping rules: lightweight conventions that a model builder can register,
 * each applying its rule to every matching type or property, plus an explicit configuration for
 * Flug.
 */
using System;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Reflection;
using EFModell;

namespace de.ZalmeZo.CodeOnly.Kontext
{
    public class DBDateAttributeConvention : Convention
    {
        public DBDateAttributeConvention()
        {
            // Only DateTime properties that carry DBDateAttribute get the SQL date type, which
            // keeps the day but drops the time of day.
            Properties<DateTime>()
                .Where(x => x.GetCustomAttribute<DBDateAttribute>() != null)
                .Configure(c => c.HasColumnType("date"));
        }
    }

    public class TableNameConvention : Convention
    {
        public TableNameConvention()
        {
            Types().Configure(c => c.ToTable(c.ClrType.Name + "_Table"));
        }
    }

    public class NrIsPKConvention : Convention
    {
        public NrIsPKConvention()
        {
            Properties()
                .Where(p => p.Name.EndsWith("Nr"))
                .Configure(p => p.IsKey());
        }
    }

    public class DateTimeColumnTypeConvention : Convention
    {
        public DateTimeColumnTypeConvention()
        {
            Properties<DateTime>()
                .Configure(c => c.HasColumnType("datetime2"));
        }
    }

    public class FlugConfiguration
        : EntityTypeConfiguration<Flug>
    {
        public FlugConfiguration()
        {
            // Both calls target the same property, so Datum becomes a NOT NULL column named
            // Abflugdatum.
            Property(f => f.Datum).IsRequired();

            Property(f => f.Datum).HasColumnName("Abflugdatum");
        }
    }
}
