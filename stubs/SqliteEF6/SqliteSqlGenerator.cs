// Stand-in EF6 provider over SQLite, doing only what the example and the tests need:
// turns EF's command trees into SQLite SQL for scans, filters, projections, sorts, limits and simple predicates,
// and for inserts, updates and deletes. Any other expression kind throws NotSupportedException.
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;

namespace SqliteEF6
{
    internal sealed class SqliteSqlGenerator
    {
        private readonly List<KeyValuePair<string, object>> _parameters;

        public SqliteSqlGenerator(List<KeyValuePair<string, object>> parameters)
        {
            _parameters = parameters;
        }

        public string Generate(DbCommandTree commandTree)
        {
            switch (commandTree)
            {
                case DbQueryCommandTree query:
                    return Sql(query.Query);
                case DbInsertCommandTree insert:
                    var columns = string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Column(c.Property)));
                    var values = string.Join(", ", insert.SetClauses.Cast<DbSetClause>().Select(c => Sql(c.Value)));
                    var sql = $"INSERT INTO {Table(insert.Target)} ({columns}) VALUES ({values})";
                    return insert.Returning == null ? sql : sql + ";\n" + Returning(insert.Target, insert.Returning, "rowid = last_insert_rowid()");
                case DbUpdateCommandTree update:
                    var sets = string.Join(", ", update.SetClauses.Cast<DbSetClause>().Select(c => Column(c.Property) + " = " + Sql(c.Value)));
                    var where = Sql(update.Predicate);
                    sql = $"UPDATE {Table(update.Target)} AS {Quote(update.Target.VariableName)} SET {sets} WHERE {where}";
                    return update.Returning == null ? sql : sql + ";\n" + Returning(update.Target, update.Returning, "changes() > 0 AND " + where);
                case DbDeleteCommandTree delete:
                    return $"DELETE FROM {Table(delete.Target)} AS {Quote(delete.Target.VariableName)} WHERE {Sql(delete.Predicate)}";
            }
            throw new NotSupportedException("Command tree kind " + commandTree.CommandTreeKind + " is not supported by the SQLite stand-in.");
        }

        private string Returning(DbExpressionBinding target, DbExpression returning, string where)
        {
            return $"SELECT {Row(returning)} FROM {Table(target)} AS {Quote(target.VariableName)} WHERE {where}";
        }

        private string Sql(DbExpression e)
        {
            switch (e)
            {
                case DbScanExpression scan:
                    return "SELECT * FROM " + Quote(scan.Target.Table ?? scan.Target.Name);
                case DbFilterExpression filter:
                    return $"SELECT * FROM {From(filter.Input)} WHERE {Sql(filter.Predicate)}";
                case DbProjectExpression project:
                    return $"SELECT {Row(project.Projection)} FROM {From(project.Input)}";
                case DbLimitExpression limit:
                    return $"SELECT * FROM ({Sql(limit.Argument)}) LIMIT {Sql(limit.Limit)}";
                case DbSortExpression sort:
                    var keys = sort.SortOrder.Select(k => Sql(k.Expression) + (k.Ascending ? "" : " DESC"));
                    return $"SELECT * FROM {From(sort.Input)} ORDER BY {string.Join(", ", keys)}";
                case DbComparisonExpression comparison:
                    return $"({Sql(comparison.Left)} {Operator(comparison.ExpressionKind)} {Sql(comparison.Right)})";
                case DbAndExpression and:
                    return $"({Sql(and.Left)} AND {Sql(and.Right)})";
                case DbOrExpression or:
                    return $"({Sql(or.Left)} OR {Sql(or.Right)})";
                case DbNotExpression not:
                    return $"(NOT {Sql(not.Argument)})";
                case DbIsNullExpression isNull:
                    return $"({Sql(isNull.Argument)} IS NULL)";
                case DbCastExpression cast:
                    return $"CAST({Sql(cast.Argument)} AS {cast.ResultType.EdmType.Name})";
                case DbPropertyExpression property:
                    return Sql(property.Instance) + "." + Quote(property.Property.Name);
                case DbVariableReferenceExpression variable:
                    return Quote(variable.VariableName);
                case DbParameterReferenceExpression parameter:
                    return "@" + parameter.ParameterName;
                case DbNullExpression _:
                    return "NULL";
                case DbConstantExpression constant:
                    var name = "const__" + _parameters.Count;
                    _parameters.Add(new KeyValuePair<string, object>(name, constant.Value));
                    return "@" + name;
            }
            throw new NotSupportedException("Expression kind " + e.ExpressionKind + " is not supported by the SQLite stand-in.");
        }

        private string From(DbExpressionBinding binding)
        {
            return $"({Sql(binding.Expression)}) AS {Quote(binding.VariableName)}";
        }

        private string Row(DbExpression row)
        {
            var properties = ((RowType)row.ResultType.EdmType).Properties;
            var arguments = ((DbNewInstanceExpression)row).Arguments;
            return string.Join(", ", arguments.Select((a, i) => Sql(a) + " AS " + Quote(properties[i].Name)));
        }

        private static string Table(DbExpressionBinding target)
        {
            var set = ((DbScanExpression)target.Expression).Target;
            return Quote(set.Table ?? set.Name);
        }

        private static string Column(DbExpression property)
        {
            return Quote(((DbPropertyExpression)property).Property.Name);
        }

        private static string Operator(DbExpressionKind kind)
        {
            switch (kind)
            {
                case DbExpressionKind.Equals: return "=";
                case DbExpressionKind.NotEquals: return "<>";
                case DbExpressionKind.LessThan: return "<";
                case DbExpressionKind.LessThanOrEquals: return "<=";
                case DbExpressionKind.GreaterThan: return ">";
                default: return ">=";
            }
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }
    }
}
