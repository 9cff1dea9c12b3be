// Stand-in EF6 provider for PostgreSQL (none is served for EF6): services, manifest, query and migration SQL,
// handing the wire work to Npgsql. It covers only what this project's jobs make EF produce.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure.DependencyResolution;
using System.Data.Entity.Migrations.Model;
using System.Data.Entity.Migrations.Sql;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Npgsql;
using static System.Data.Entity.Core.Common.CommandTrees.DbExpressionKind;
using static NpgsqlEF6.SqlGenerator;

namespace NpgsqlEF6
{
    /// <summary>
    /// Database deletion is not overridden here, so it falls to the base DbProviderServices, which
    /// throws ProviderIncompatibleException; the EntityFramework6.Npgsql services drop the
    /// database.
    /// </summary>
    public class NpgsqlServices : DbProviderServices
    {
        public static readonly NpgsqlServices Instance = new NpgsqlServices();

        private NpgsqlServices()
        {
            AddDependencyResolver(new SingletonDependencyResolver<Func<MigrationSqlGenerator>>(() => new NpgsqlMigrationSqlGenerator(), "Npgsql"));
        }

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            // Here the token is the fixed string "15" and the connection is never opened, whereas
            // the EntityFramework6.Npgsql provider reads the server version from the connection.
            return "15";
        }

        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            return new NpgsqlManifest();
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest manifest, DbCommandTree tree)
        {
            var command = new NpgsqlCommand();
            command.CommandText = new SqlGenerator(command.Parameters).Generate(tree);
            foreach (var p in tree.Parameters)
                command.Parameters.Add(new NpgsqlParameter(p.Key, (DbType)Enum.Parse(typeof(DbType), ((PrimitiveType)p.Value.EdmType).PrimitiveTypeKind.ToString())));
            return CreateCommandDefinition(command);
        }

        protected override bool DbDatabaseExists(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            return OnServer(connection, "SELECT 1 FROM pg_database WHERE datname = @name") != null;
        }

        protected override void DbCreateDatabase(DbConnection connection, int? commandTimeout, StoreItemCollection storeItemCollection)
        {
            OnServer(connection, "CREATE DATABASE " + Quote(connection.Database));
        }

        private static object OnServer(DbConnection connection, string sql)
        {
            var server = new NpgsqlConnectionStringBuilder(connection.ConnectionString) { Database = "postgres", Pooling = false };
            using (var command = new NpgsqlCommand(sql, new NpgsqlConnection(server.ConnectionString)))
            using (command.Connection)
            {
                command.Parameters.AddWithValue("name", connection.Database);
                command.Connection.Open();
                return command.ExecuteScalar();
            }
        }
    }

    /// <summary>
    /// Only six store types are declared, so a model property of kind Int64, Decimal or Guid finds
    /// no store type and GetStoreType throws from First. The EntityFramework6.Npgsql manifest maps
    /// those kinds as well.
    /// </summary>
    public class NpgsqlManifest : DbXmlEnabledProviderManifest
    {
        private const string Fixed = "<FixedLength DefaultValue='false' Constant='true'/></FacetDescriptions></Type>";

        public NpgsqlManifest()
            : base(XmlReader.Create(new StringReader("<ProviderManifest Namespace='Npgsql' xmlns='http://schemas.microsoft.com/ado/2006/04/edm/providermanifest'><Types>"
                + "<Type Name='int4' PrimitiveTypeKind='Int32'/><Type Name='bool' PrimitiveTypeKind='Boolean'/><Type Name='float4' PrimitiveTypeKind='Single'/>"
                + "<Type Name='bytea' PrimitiveTypeKind='Binary'><FacetDescriptions><MaxLength DefaultValue='1073741823' Constant='true'/>" + Fixed
                + "<Type Name='timestamp' PrimitiveTypeKind='DateTime'><FacetDescriptions><Precision DefaultValue='6' Constant='true'/></FacetDescriptions></Type>"
                + "<Type Name='text' PrimitiveTypeKind='String'><FacetDescriptions><MaxLength DefaultValue='1073741823' Constant='true'/><Unicode DefaultValue='true' Constant='true'/>" + Fixed
                + "</Types></ProviderManifest>")))
        {
        }

        public override TypeUsage GetStoreType(TypeUsage edmType)
        {
            // The first store type of the same kind wins and all facets of the model type are
            // dropped, so a string with a MaxLength still gets text. The EntityFramework6.Npgsql
            // manifest turns a bounded string into varchar.
            return TypeUsage.CreateDefaultTypeUsage(GetStoreTypes().First(t => t.PrimitiveTypeKind == ((PrimitiveType)edmType.EdmType).PrimitiveTypeKind));
        }

        public override TypeUsage GetEdmType(TypeUsage storeType)
        {
            return TypeUsage.CreateDefaultTypeUsage(PrimitiveType.GetEdmPrimitiveType(((PrimitiveType)storeType.EdmType).PrimitiveTypeKind));
        }

        protected override XmlReader GetDbInformation(string informationType)
        {
            // Every information type throws here, while the EntityFramework6.Npgsql manifest
            // returns its store schema definition and mapping XML.
            throw new NotSupportedException();
        }
    }

    /// <summary>Each relational node becomes a subquery; a join names its columns "binding_column".</summary>
    internal class SqlGenerator
    {
        private readonly NpgsqlParameterCollection parameters;

        /// <param name="parameters">Takes the constants; with null they are written into the text, as migrations need.</param>
        public SqlGenerator(NpgsqlParameterCollection parameters)
        {
            this.parameters = parameters;
        }

        public string Generate(DbCommandTree tree)
        {
            var query = tree as DbQueryCommandTree;
            var insert = tree as DbInsertCommandTree;
            var update = tree as DbUpdateCommandTree;
            if (query != null)
                return "SELECT * FROM " + Sql(query.Query) + " AS t";
            if (insert != null)
                return "INSERT INTO " + Bind(insert.Target) + " (" + Sets(insert.SetClauses, Column) + ") VALUES ("
                    + Sets(insert.SetClauses, s => Sql(s.Value)) + ")" + (insert.Returning == null ? "" : " RETURNING " + Columns(insert.Returning));
            if (update != null)
                return "UPDATE " + Bind(update.Target) + " SET " + Sets(update.SetClauses, s => Column(s) + " = " + Sql(s.Value))
                    + " WHERE " + Sql(update.Predicate);
            // Delete and function trees throw here; the EntityFramework6.Npgsql generator writes
            // SQL for those too.
            throw new NotSupportedException(tree.CommandTreeKind.ToString());
        }

        private static string Sets(IList<DbModificationClause> clauses, Func<DbSetClause, string> part)
        {
            return string.Join(", ", clauses.Cast<DbSetClause>().Select(part));
        }

        private static string Column(DbSetClause clause)
        {
            return Quote(((DbPropertyExpression)clause.Property).Property.Name);
        }

        private string Bind(DbExpressionBinding binding)
        {
            return Sql(binding.Expression) + " AS " + Quote(binding.VariableName);
        }

        private static ReadOnlyMetadataCollection<EdmMember> Members(TypeUsage collection)
        {
            return ((StructuralType)((CollectionType)collection.EdmType).TypeUsage.EdmType).Members;
        }

        private string Columns(DbExpression row)
        {
            var values = row as DbNewInstanceExpression;
            if (values == null) return Sql(row) + " AS t";
            var names = ((RowType)row.ResultType.EdmType).Properties;
            return string.Join(", ", values.Arguments.Select((v, i) => Sql(v) + " AS " + Quote(names[i].Name)));
        }

        private string Sql(DbExpression e)
        {
            var binary = e as DbBinaryExpression;
            var unary = e as DbUnaryExpression;
            switch (e.ExpressionKind)
            {
                case Scan:
                    var set = ((DbScanExpression)e).Target;
                    return Quote(set.Schema) + "." + Quote(set.Table);
                case Filter:
                    var filter = (DbFilterExpression)e;
                    return "(SELECT * FROM " + Bind(filter.Input) + " WHERE " + Sql(filter.Predicate) + ")";
                case Project:
                    var project = (DbProjectExpression)e;
                    return "(SELECT " + Columns(project.Projection) + " FROM " + Bind(project.Input) + ")";
                case NewInstance:
                    return "(SELECT " + Columns(((DbNewInstanceExpression)e).Arguments.Single()) + ")";
                case Limit:
                    var limit = (DbLimitExpression)e;
                    var sort = limit.Argument as DbSortExpression;
                    return "(SELECT * FROM " + (sort == null ? Sql(limit.Argument) + " AS t" : Bind(sort.Input) + " ORDER BY "
                        + string.Join(", ", sort.SortOrder.Select(k => Sql(k.Expression) + (k.Ascending ? "" : " DESC"))))
                        + " LIMIT " + Sql(limit.Limit) + ")";
                case InnerJoin:
                    var join = (DbJoinExpression)e;
                    var columns = new[] { join.Left, join.Right }.SelectMany(b => Members(b.Expression.ResultType).Select(m =>
                        Quote(b.VariableName) + "." + Quote(m.Name) + " AS " + Quote(b.VariableName + "_" + m.Name)));
                    return "(SELECT " + string.Join(", ", columns) + " FROM " + Bind(join.Left) + " INNER JOIN " + Bind(join.Right)
                        + " ON " + Sql(join.JoinCondition) + ")";
                case GroupBy: // only the count of all rows that EF asks for; PostgreSQL's is a bigint, EF reads an int
                    var group = (DbGroupByExpression)e;
                    var count = (DbFunctionAggregate)group.Aggregates.Single();
                    return "(SELECT CAST(COUNT(" + Sql(count.Arguments[0]) + ") AS int4) AS " + Quote(Members(e.ResultType)[0].Name)
                        + " FROM " + Sql(group.Input.Expression) + " AS " + Quote(group.Input.VariableName) + ")";
                case Property:
                    var property = (DbPropertyExpression)e;
                    var variable = property.Instance as DbVariableReferenceExpression;
                    return variable != null ? Quote(variable.VariableName) + "." + Quote(property.Property.Name)
                        : Sql(property.Instance).TrimEnd('"') + "_" + property.Property.Name + "\"";
                case ParameterReference:
                    return "@" + ((DbParameterReferenceExpression)e).ParameterName;
                case Constant:
                    var value = ((DbConstantExpression)e).Value;
                    return parameters == null ? Literal(value) : "@" + parameters.AddWithValue("p" + parameters.Count, value).ParameterName;
                case Null:
                    return "NULL";
                case DbExpressionKind.Equals:
                case And:
                case Or:
                    return "(" + Sql(binary.Left) + (e.ExpressionKind == And ? " AND " : e.ExpressionKind == Or ? " OR " : " = ") + Sql(binary.Right) + ")";
                case Not:
                    return "(NOT " + Sql(unary.Argument) + ")";
                case IsNull:
                    return "(" + Sql(unary.Argument) + " IS NULL)";
                case IsEmpty:
                    return "(NOT EXISTS (SELECT 1 FROM " + Sql(unary.Argument) + " AS t))";
                case Case:
                    var c = (DbCaseExpression)e;
                    return "CASE" + string.Concat(c.When.Select((w, i) => " WHEN " + Sql(w) + " THEN " + Sql(c.Then[i]))) + " ELSE " + Sql(c.Else) + " END";
                case Function:
                    var function = (DbFunctionExpression)e;
                    if (function.Function.FullName == "Edm.ToLower") return "lower(" + Sql(function.Arguments[0]) + ")";
                    break;
            }
            // Any other expression kind, and any function other than Edm.ToLower, throws here. The
            // EntityFramework6.Npgsql generator also translates outer joins, Distinct, Skip,
            // comparisons other than equality, arithmetic and the other canonical functions.
            throw new NotSupportedException(e.ExpressionKind.ToString());
        }

        internal static string Quote(string name)
        {
            return "\"" + name.Replace(".", "\".\"") + "\"";
        }

        internal static string Literal(object value)
        {
            if (value is string) return "'" + ((string)value).Replace("'", "''") + "'";
            if (value is byte[]) return "'\\x" + BitConverter.ToString((byte[])value).Replace("-", "") + "'";
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class NpgsqlMigrationSqlGenerator : MigrationSqlGenerator
    {
        public override IEnumerable<MigrationStatement> Generate(IEnumerable<MigrationOperation> migrationOperations, string providerManifestToken)
        {
            ProviderManifest = new NpgsqlManifest();
            return migrationOperations.SelectMany(Generate).Select(sql => new MigrationStatement { Sql = sql }).ToList();
        }

        /// <summary>
        /// Only table creation, column add and alter, foreign keys, indexes and history rows become
        /// SQL here. Drops, renames and other operations throw, while the EntityFramework6.Npgsql
        /// migration generator handles them.
        /// </summary>
        private IEnumerable<string> Generate(MigrationOperation operation)
        {
            var create = operation as CreateTableOperation;
            var add = operation as AddColumnOperation;
            var alter = operation as AlterColumnOperation;
            var key = operation as AddForeignKeyOperation;
            var index = operation as CreateIndexOperation;
            var history = operation as HistoryOperation;
            if (create != null)
            {
                yield return "CREATE SCHEMA IF NOT EXISTS " + Quote(create.Name.Split('.')[0]);
                yield return "CREATE TABLE " + Quote(create.Name) + " (" + string.Join(", ", create.Columns.Select(c => Column(c, false)))
                    + ", CONSTRAINT " + Quote(create.PrimaryKey.Name.Replace('.', '_')) + " PRIMARY KEY (" + Names(create.PrimaryKey.Columns) + "))";
            }
            else if (add != null)
                yield return "ALTER TABLE " + Quote(add.Table) + " ADD COLUMN " + Column(add.Column, true);
            else if (alter != null)
            {
                var column = " ALTER COLUMN " + Quote(alter.Column.Name);
                yield return "ALTER TABLE " + Quote(alter.Table) + column + " TYPE " + Type(alter.Column) + "," + column
                    + (alter.Column.IsNullable == false ? " SET" : " DROP") + " NOT NULL";
            }
            else if (key != null)
                yield return "ALTER TABLE " + Quote(key.DependentTable) + " ADD CONSTRAINT " + Quote(key.Name.Replace('.', '_')) + " FOREIGN KEY ("
                    + Names(key.DependentColumns) + ") REFERENCES " + Quote(key.PrincipalTable) + " (" + Names(key.PrincipalColumns) + ")"
                    + (key.CascadeDelete ? " ON DELETE CASCADE" : "");
            else if (index != null) // index names are unique per schema, so the table's name goes in front
                yield return "CREATE " + (index.IsUnique ? "UNIQUE " : "") + "INDEX " + Quote(index.Table.Replace('.', '_') + "_" + index.Name)
                    + " ON " + Quote(index.Table) + " (" + Names(index.Columns) + ")";
            else if (history != null)
                foreach (var tree in history.CommandTrees)
                    yield return new SqlGenerator(null).Generate(tree);
            else
                throw new NotSupportedException(operation.GetType().Name);
        }

        private static string Names(IEnumerable<string> columns)
        {
            return string.Join(", ", columns.Select(Quote));
        }

        private string Column(ColumnModel column, bool adding)
        {
            var value = column.DefaultValue ?? (adding && column.IsNullable == false ? column.ClrDefaultValue : null);
            return Quote(column.Name) + " " + (column.IsIdentity ? "serial" : Type(column))
                + (column.IsNullable == false ? " NOT NULL" : "") + (value == null ? "" : " DEFAULT " + Literal(value));
        }

        private string Type(ColumnModel column)
        {
            if (column.Type == PrimitiveTypeKind.String && column.MaxLength != null) return "varchar(" + column.MaxLength + ")";
            return ProviderManifest.GetStoreType(column.TypeUsage).EdmType.Name;
        }
    }
}
