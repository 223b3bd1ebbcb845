// Stand-in for an EF6 provider for PostgreSQL (invariant name "Npgsql"), which NuGet does not serve
// here. It reuses EF's own SQL Server SQL generation, rewrites that SQL for PostgreSQL and hands
// the real work to PostgreSQL through Npgsql.
using System;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.Interception;
using System.Data.Entity.SqlServer;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace PostgresStandIn
{
    public class PostgresConfiguration : DbConfiguration
    {
        public PostgresConfiguration()
        {
            SetProviderFactory("Npgsql", NpgsqlFactory.Instance);
            SetProviderServices("Npgsql", PostgresProviderServices.Instance);
            SetMigrationSqlGenerator("Npgsql", () => new PostgresMigrationSqlGenerator());
            AddInterceptor(new RowCountInterceptor());
        }
    }

    public class PostgresProviderServices : DbProviderServices
    {
        public static readonly PostgresProviderServices Instance = new PostgresProviderServices();

        static readonly Regex SqlServerType = new Regex(@"\b((n?varchar|varbinary)\(max\)|datetime2?\b|bit\b|nvarchar|tinyint\b)", RegexOptions.IgnoreCase);

        /// <summary>Maps the SQL Server type names in a type to PostgreSQL's.</summary>
        internal static string PgType(string type) => SqlServerType.Replace(type, m => m.Value.ToLowerInvariant() switch
        {
            "bit" => "boolean",
            "nvarchar" => "varchar",
            "tinyint" => "smallint",
            "varbinary(max)" => "bytea",
            var t => t.StartsWith("datetime") ? "timestamp" : "text"
        });

        /// <summary>Rewrites SQL Server SQL, as EF generates it, for PostgreSQL.</summary>
        internal static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\b(INSERT|DELETE) (?=\[)", m => m.Value + (m.Groups[1].Value == "INSERT" ? "INTO " : "FROM "));
            sql = Regex.Replace(sql, @"N?'(?:[^']|'')*'|\[([^\]]*)\]|\b0x([0-9A-F]*)", m =>
                m.Groups[1].Success ? "\"" + m.Groups[1].Value + "\""
                : m.Groups[2].Success ? @"'\x" + m.Groups[2].Value + "'::bytea"
                : m.Value.TrimStart('N'));
            sql = Regex.Replace(sql, @"(?<=\bCAST\(.*? AS )\w+(\([\w, ]+\))?(?=\))", m => PgType(m.Value), RegexOptions.IgnoreCase);
            for (Match top; (top = Regex.Match(sql, @"SELECT (TOP \(([^)]+)\) )")).Success;)
            {
                // LIMIT goes where the SELECT ends: at the closing bracket of its subquery, or at the end.
                int end = top.Index + top.Length, depth = 0;
                while (end < sql.Length && (depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0) >= 0)
                    end++;
                sql = sql.Insert(end, " LIMIT " + top.Groups[2].Value).Remove(top.Groups[1].Index, top.Groups[1].Length);
            }
            return sql;
        }

        /// <summary>
        /// This stub always answers "2012" without asking the server, whereas the Npgsql EF6
        /// provider derives its token from the server version it connects to.
        /// </summary>
        protected override string GetDbProviderManifestToken(DbConnection connection) => "2012";

        /// <summary>
        /// The manifest is SQL Server's, so store types carry SQL Server names such as datetime2
        /// and nvarchar; a PostgreSQL provider's own manifest names PostgreSQL types such as
        /// timestamp directly.
        /// </summary>
        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
            => SqlProviderServices.Instance.GetProviderManifest("2012");

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree commandTree)
        {
            DbCommand sqlServer = SqlProviderServices.Instance.CreateCommandDefinition(manifest, commandTree).CreateCommand();
            var parameters = sqlServer.Parameters.Cast<DbParameter>().ToList();
            string sql = sqlServer.CommandType != CommandType.StoredProcedure ? sqlServer.CommandText
                : "SELECT * FROM " + sqlServer.CommandText + "(" + string.Join(", ", parameters.Select(p => "[" + p.ParameterName.TrimStart('@') + "] => @" + p.ParameterName.TrimStart('@'))) + ")";
            var command = new NpgsqlCommand(Rewrite(sql));
            foreach (DbParameter p in parameters)
                command.Parameters.Add(new NpgsqlParameter
                {
                    ParameterName = p.ParameterName,
                    DbType = p.DbType == DbType.DateTime ? DbType.DateTime2 : p.DbType,
                    Direction = p.Direction,
                    Value = p.Value
                });
            return CreateCommandDefinition(command);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
            => Convert.ToInt64(Maintenance(connection, "SELECT count(*) FROM pg_database WHERE datname = @name")) > 0;

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
            => Maintenance(connection, "CREATE DATABASE {0}");

        protected override void DbDeleteDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            NpgsqlConnection.ClearAllPools();
            Maintenance(connection, "DROP DATABASE {0} WITH (FORCE)");
        }

        /// <summary>Runs a statement about the connection's database in the maintenance database "postgres".</summary>
        static object Maintenance(DbConnection connection, string sql)
        {
            var builder = new NpgsqlConnectionStringBuilder(connection.ConnectionString);
            string name = builder.Database;
            builder.Database = "postgres";
            using (var maintenance = new NpgsqlConnection(builder.ConnectionString))
            using (var command = new NpgsqlCommand(sql.Replace("{0}", "\"" + name.Replace("\"", "\"\"") + "\""), maintenance))
            {
                maintenance.Open();
                command.Parameters.AddWithValue("name", name);
                return command.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// EF reads a stored procedure's row count from ExecuteNonQuery, and 0 as a conflict; Npgsql
    /// says -1 for the SELECT that calls the function, so this returns the function's result.
    /// </summary>
    public class RowCountInterceptor : DbCommandInterceptor
    {
        public override void NonQueryExecuting(DbCommand command, DbCommandInterceptionContext<int> interceptionContext)
        {
            if (command.CommandText.StartsWith("SELECT * FROM "))
                interceptionContext.Result = Convert.ToInt32(command.ExecuteScalar());
        }
    }
}
