/*
 * Builds SQL Server statements from entity types by reflection and runs them through Dapper on any
 * IDbConnection. The table is named by TableAttribute or else the class name, and the columns are
 * the public read-write properties. The key is the first such property marked KeyAttribute, and
 * all names are bracket-quoted. Insert, Update and Delete pass the entity itself as the parameter
 * object, so @Name placeholders bind to its properties. Condition queries instead translate a
 * lambda through WhereBuilder, which puts each captured value into a DynamicParameters object that
 * is sent with the query.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Cyrera.Core.Extensions;

namespace Cyrera.Core
{
    /// <summary>
    /// IDbConnection 上的通用数据访问（SQL Server 语法）：表名取自 [Table]，主键取自 [Key]，值一律作为参数
    /// </summary>
    public static class DapperExtensions
    {
        public static T GetByID<T>(this IDbConnection con, object id) where T : class
        {
            // Throws InvalidOperationException when T has no [Key] property, and returns null when
            // no row matches.
            return con.QueryFirstOrDefault<T>(selectSql<T>() + " WHERE " + quote(keyOf(typeof(T)).Name) + "=@id", new { id });
        }
        public static Task<T> GetByIDAsync<T>(this IDbConnection con, object id) where T : class
        {
            return con.QueryFirstOrDefaultAsync<T>(selectSql<T>() + " WHERE " + quote(keyOf(typeof(T)).Name) + "=@id", new { id });
        }
        public static IEnumerable<T> GetAll<T>(this IDbConnection con) where T : class
        {
            return con.Query<T>(selectSql<T>());
        }
        public static Task<IEnumerable<T>> GetAllAsync<T>(this IDbConnection con) where T : class
        {
            return con.QueryAsync<T>(selectSql<T>());
        }
        public static IEnumerable<T> GetByCondition<T>(this IDbConnection con, Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort = null) where T : class
        {
            var param = new DynamicParameters();
            // A null predicate adds no WHERE clause, so the whole table is returned, as GetAll
            // does.
            return con.Query<T>(selectSql<T>() + whereSql(predicate, param) + orderSql(sort), param);
        }
        public static Task<IEnumerable<T>> GetByConditionAsync<T>(this IDbConnection con, Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort = null) where T : class
        {
            var param = new DynamicParameters();
            return con.QueryAsync<T>(selectSql<T>() + whereSql(predicate, param) + orderSql(sort), param);
        }
        public static IEnumerable<T> GetByStoredProcedure<T>(this IDbConnection con, string name, object param, int? commandTimeout = null) where T : class
        {
            return con.Query<T>(name, param, commandTimeout: commandTimeout, commandType: CommandType.StoredProcedure);
        }
        public static Task<IEnumerable<T>> GetByStoredProcedureAsync<T>(this IDbConnection con, string name, object param, int? commandTimeout = null) where T : class
        {
            return con.QueryAsync<T>(name, param, commandTimeout: commandTimeout, commandType: CommandType.StoredProcedure);
        }
        public static int GetAllCount<T>(this IDbConnection con) where T : class
        {
            return con.ExecuteScalar<int>(countSql<T>());
        }
        public static Task<int> GetAllCountAsync<T>(this IDbConnection con) where T : class
        {
            return con.ExecuteScalarAsync<int>(countSql<T>());
        }
        public static int GetByConditionCount<T>(this IDbConnection con, Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort = null) where T : class
        {
            var param = new DynamicParameters();
            return con.ExecuteScalar<int>(countSql<T>() + whereSql(predicate, param), param);
        }
        public static Task<int> GetByConditionCountAsync<T>(this IDbConnection con, Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort = null) where T : class
        {
            var param = new DynamicParameters();
            return con.ExecuteScalarAsync<int>(countSql<T>() + whereSql(predicate, param), param);
        }
        public static int ExcuteSQL(this IDbConnection con, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            return con.Execute(sql, param, transaction, commandTimeout, commandType);
        }
        public static Task<int> ExcuteSQLAsync(this IDbConnection con, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            return con.ExecuteAsync(sql, param, transaction, commandTimeout, commandType);
        }
        public static int Insert<T>(this IDbConnection con, T entity, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return con.Execute(entity.BuildInsertSql(), entity, transaction, commandTimeout);
        }
        public static int Update<T>(this IDbConnection con, T entity, IDbTransaction transaction = null, int? commandTimeout = null, bool ignoreNullValue = true) where T : class
        {
            return con.Execute(entity.BuildUpdateSql(ignoreNullValue), entity, transaction, commandTimeout);
        }
        public static int Delete<T>(this IDbConnection con, T entity, IDbTransaction transaction = null, int? commandTimeout = null) where T : class
        {
            return con.Execute(entity.BuildDeleteSql(), entity, transaction, commandTimeout);
        }

        public static string BuildInsertSql<T>(this T entity) where T : class
        {
            // Every read-write property is listed, the key included. The return value is the
            // affected row count.
            var columns = columnsOf(typeof(T)).Select(x => x.Name).ToList();
            return string.Format("INSERT INTO {0} ({1}) VALUES ({2})", tableOf(typeof(T)),
                string.Join(",", columns.Select(quote)), string.Join(",", columns.Select(x => "@" + x)));
        }
        public static string BuildUpdateSql<T>(this T entity, bool ignoreNullValue = true) where T : class
        {
            var key = keyOf(typeof(T));
            // With ignoreNullValue, properties whose current value is null are left out of SET and
            // keep their stored value. Non-nullable value types are never null, so they are always
            // written. Example: {Id=5, Name=null, Age=3} gives UPDATE [T] SET [Age]=@Age WHERE
            // [Id]=@Id.
            var columns = columnsOf(typeof(T)).Where(x => x != key && (!ignoreNullValue || x.GetValue(entity) != null)).Select(x => x.Name);
            return string.Format("UPDATE {0} SET {1} WHERE {2}=@{3}", tableOf(typeof(T)),
                string.Join(",", columns.Select(x => quote(x) + "=@" + x)), quote(key.Name), key.Name);
        }
        public static string BuildDeleteSql<T>(this T entity) where T : class
        {
            var key = keyOf(typeof(T));
            // Only the key is referenced, so WHERE [Id]=@Id binds to the entity's Id property.
            return string.Format("DELETE FROM {0} WHERE {1}=@{2}", tableOf(typeof(T)), quote(key.Name), key.Name);
        }

        private static string quote(string name)
        {
            return "[" + name + "]";
        }
        private static string tableOf(Type type)
        {
            return quote(type.GetCustomAttribute<TableAttribute>()?.Name ?? type.Name);
        }
        private static PropertyInfo[] columnsOf(Type type)
        {
            // Properties lacking a getter or a setter, such as computed read-only ones, are not
            // treated as columns.
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.CanRead && x.CanWrite).ToArray();
        }
        private static PropertyInfo keyOf(Type type)
        {
            return columnsOf(type).FirstOrDefault(x => x.GetCustomAttribute<KeyAttribute>() != null)
                ?? throw new InvalidOperationException(type.Name + " 没有标记 [Key] 的主键");
        }
        private static string selectSql<T>()
        {
            return "SELECT * FROM " + tableOf(typeof(T));
        }
        private static string countSql<T>()
        {
            return "SELECT COUNT(1) FROM " + tableOf(typeof(T));
        }
        private static string orderSql<T>(Expression<Func<T, object>> sort)
        {
            if (sort == null)
                return "";
            // A value-type member in an object lambda arrives boxed in a Convert node, which is
            // unwrapped here. Anything other than a plain member access fails the cast with
            // InvalidCastException. Example: x => x.CreateTime gives ORDER BY [CreateTime].
            var body = sort.Body is UnaryExpression unary ? unary.Operand : sort.Body;
            return " ORDER BY " + quote(((MemberExpression)body).Member.Name);
        }
        private static string whereSql<T>(Expression<Func<T, bool>> predicate, DynamicParameters param)
        {
            return predicate == null ? "" : " WHERE " + new WhereBuilder(param).Build(predicate.Body);
        }

        /// <summary>
        /// 把条件表达式转成 WHERE 子句：比较、&amp;&amp;、||、! 与捕获的值（作为参数）
        /// </summary>
        private class WhereBuilder
        {
            /// <summary>
            /// The caller creates this and sends it with the query. New parameter names are
            /// numbered from its current count.
            /// </summary>
            private readonly DynamicParameters _param;
            public WhereBuilder(DynamicParameters param)
            {
                _param = param;
            }

            public string Build(Expression node)
            {
                // Example: x => x.State == 1 && !(x.Name == null) becomes ([State]=@w0 AND NOT
                // ([Name] IS NULL)), with w0 = 1.
                switch (node.NodeType)
                {
                    case ExpressionType.AndAlso:
                    case ExpressionType.OrElse:
                        var logic = (BinaryExpression)node;
                        return "(" + Build(logic.Left) + (node.NodeType == ExpressionType.AndAlso ? " AND " : " OR ") + Build(logic.Right) + ")";
                    case ExpressionType.Not:
                        return "NOT (" + Build(((UnaryExpression)node).Operand) + ")";
                    case ExpressionType.Equal:
                    case ExpressionType.NotEqual:
                    case ExpressionType.LessThan:
                    case ExpressionType.LessThanOrEqual:
                    case ExpressionType.GreaterThan:
                    case ExpressionType.GreaterThanOrEqual:
                        return compare((BinaryExpression)node);
                    default:
                        // A bare bool column, possibly wrapped in Convert, is written as column=1.
                        // For example, x => !x.Enabled gives NOT ([Enabled]=1).
                        if (isColumn(node) && strip(node).Type == typeof(bool))
                            return value(node) + "=1";
                        throw new NotSupportedException("不支持的条件: " + node);
                }
            }

            private string compare(BinaryExpression node)
            {
                string left = value(node.Left), right = value(node.Right);
                // SQL's = NULL never matches, so a null on either side turns == into IS NULL and
                // != into IS NOT NULL.
                if (right == null || left == null)
                {
                    var column = left ?? right;
                    if (node.NodeType == ExpressionType.Equal) return column + " IS NULL";
                    if (node.NodeType == ExpressionType.NotEqual) return column + " IS NOT NULL";
                }
                string op;
                switch (node.NodeType)
                {
                    case ExpressionType.Equal: op = "="; break;
                    case ExpressionType.NotEqual: op = "<>"; break;
                    case ExpressionType.LessThan: op = "<"; break;
                    case ExpressionType.LessThanOrEqual: op = "<="; break;
                    case ExpressionType.GreaterThan: op = ">"; break;
                    default: op = ">="; break;
                }
                return left + op + right;
            }

            /// <summary>
            /// 列名，或捕获值的参数名；值为 null 时返回 null
            /// </summary>
            private string value(Expression node)
            {
                if (isColumn(node))
                    return quote(((MemberExpression)strip(node)).Member.Name);
                // A subexpression that does not touch the lambda parameter, such as a constant, a
                // captured local or DateTime.Now, is evaluated once here and sent as @w0, @w1 and
                // so on, in order of appearance. For example, x.Id == id with id = 7 gives
                // [Id]=@w0 with w0 = 7. A subexpression that references the parameter is built
                // recursively instead.
                if (!(node is BinaryExpression) && !(node is ParameterExpression) && !usesParameter(node))
                {
                    var result = Expression.Lambda(node).Compile().DynamicInvoke();
                    if (result == null)
                        return null;
                    var name = "@w" + _param.ParameterNames.Count();
                    _param.Add(name.Substring(1), result);
                    return name;
                }
                return "(" + Build(node) + ")";
            }

            private static Expression strip(Expression node)
            {
                // Convert nodes appear when the compiler widens a column, for example a short
                // compared with an int, or boxes it to object.
                while (node.NodeType == ExpressionType.Convert)
                    node = ((UnaryExpression)node).Operand;
                return node;
            }
            private static bool isColumn(Expression node)
            {
                // Only a member read directly off the lambda parameter counts as a column.
                // x.Owner.Name does not, so it is built recursively and ends in
                // NotSupportedException.
                return strip(node) is MemberExpression member && member.Expression is ParameterExpression;
            }
            private static bool usesParameter(Expression node)
            {
                // Walks the whole subtree. One parameter reference anywhere means the value cannot
                // be computed before the query runs.
                var finder = new ParameterFinder();
                finder.Visit(node);
                return finder.Found;
            }
        }

        private class ParameterFinder : ExpressionVisitor
        {
            public bool Found { get; private set; }
            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }
    }
}
