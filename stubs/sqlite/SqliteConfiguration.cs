// Replacement glue: SQL Server can't be had here, so ScContext runs on SQLite through EF6.
// EF6 finds this DbConfiguration in ScContext's assembly. It registers System.Data.SQLite's
// provider and the small migrations SQL generator below, which ScContext's
// MigrateDatabaseToLatestVersion needs to create the schema.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Globalization;
using System.Linq;

namespace Shared.Sqlite
{
    public class SqliteConfiguration : DbConfiguration
    {
        public const string ProviderName = "System.Data.SQLite";
        public static readonly DbProviderServices ProviderServices = (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        public SqliteConfiguration()
        {
            SetProviderFactory(ProviderName, SQLiteFactory.Instance);
            SetProviderFactory(ProviderName + ".EF6", SQLiteProviderFactory.Instance);
            SetProviderServices(ProviderName, ProviderServices);
            SetMigrationSqlGenerator(ProviderName, () => new SqliteMigrationSqlGenerator());
        }
    }

    /// <summary>
    /// Writes the SQL of the operations that a first automatic migration holds: tables, indexes and the history row.
    /// Schemas are dropped (SQLite has none), index names are made unique per database, and text and Guid
    /// columns compare without case, as on SQL Server.
    /// </summary>
    public class SqliteMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            var statements = new List<MigrationStatement>();
            foreach (var operation in migrationOperations)
            {
                if (operation is CreateTableOperation createTable)
                {
                    // Only name, type and nullability are written. Identity and default values are
                    // ignored, whereas EF's SqlServerMigrationSqlGenerator emits both.
                    var columns = createTable.Columns.Select(c => Quote(c.Name) + " " + StoreType(c) + (c.IsNullable == false ? " NOT NULL" : "")).ToList();
                    if (createTable.PrimaryKey != null)
                        columns.Add("PRIMARY KEY (" + string.Join(", ", createTable.PrimaryKey.Columns.Select(Quote)) + ")");
                    statements.Add(Statement("CREATE TABLE " + Quote(TableName(createTable.Name)) + " (" + string.Join(", ", columns) + ")"));
                }
                else if (operation is CreateIndexOperation createIndex)
                {
                    string table = TableName(createIndex.Table);
                    statements.Add(Statement("CREATE " + (createIndex.IsUnique ? "UNIQUE " : "") + "INDEX " + Quote(table + "_" + createIndex.Name) + " ON " + Quote(table) + " (" + string.Join(", ", createIndex.Columns.Select(Quote)) + ")"));
                }
                else if (operation is HistoryOperation history)
                {
                    var services = SqliteConfiguration.ProviderServices;
                    var manifest = services.GetProviderManifest(providerManifestToken);
                    foreach (DbModificationCommandTree commandTree in history.CommandTrees)
                    {
                        DbCommand command = services.CreateCommandDefinition(manifest, commandTree).CreateCommand();
                        string sql = command.CommandText;
                        foreach (DbParameter parameter in command.Parameters.Cast<DbParameter>().OrderByDescending(p => p.ParameterName.Length))
                            sql = sql.Replace(parameter.ParameterName, Literal(parameter.Value));
                        statements.Add(Statement(sql));
                    }
                }
                else
                {
                    // Every other operation, such as AddColumn or DropTable, throws.
                    // SqlServerMigrationSqlGenerator handles these, so a later migration that
                    // changes the schema fails here.
                    throw new NotSupportedException("Migration operation not supported on SQLite: " + operation.GetType().Name);
                }
            }
            return statements;
        }

        private static MigrationStatement Statement(string sql)
        {
            return new MigrationStatement { Sql = sql, SuppressTransaction = false };
        }

        private static string TableName(string name)
        {
            return name.Substring(name.IndexOf('.') + 1);
        }

        private static string Quote(string name)
        {
            return "\"" + name + "\"";
        }

        private static string StoreType(ColumnModel column)
        {
            switch (column.Type)
            {
                case PrimitiveTypeKind.Guid: return "uniqueidentifier COLLATE NOCASE";
                case PrimitiveTypeKind.String: return "nvarchar" + (column.MaxLength != null ? "(" + column.MaxLength + ")" : "") + " COLLATE NOCASE";
                case PrimitiveTypeKind.DateTime: return "datetime";
                case PrimitiveTypeKind.Boolean: return "bit";
                case PrimitiveTypeKind.Int32: return "int";
                case PrimitiveTypeKind.Binary: return "blob";
                // Types such as Int64, Decimal and Double throw here, whereas SQL Server's
                // generator maps them.
                default: throw new NotSupportedException("Column type not supported on SQLite: " + column.Type);
            }
        }

        private static string Literal(object value)
        {
            if (value == null || value == DBNull.Value) return "NULL";
            if (value is byte[] bytes) return "X'" + BitConverter.ToString(bytes).Replace("-", "") + "'";
            if (value is string text) return "'" + text.Replace("'", "''") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
