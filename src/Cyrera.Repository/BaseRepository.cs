/*
 * Gives repositories a generic SQL Server data-access layer in which each database method wraps
 * one Dapper call, or one entity extension method from the imported Cyrera namespaces, in its own
 * SqlConnection. Reads cover lookup by id, all rows, predicate, optional sort and stored
 * procedure, each with a row count. Writes take either a single entity for insert, update or
 * delete, or CommandDefinitions that subclasses build themselves or through the
 * Create*CommandDefinition helpers. The NowExecuteCommand family sends failures through
 * DataAccessExceptionHandler, which rethrows SQL Server errors as DataAccessCustomException or
 * DataAccessException with code -2. The list forms run all their commands in one transaction and
 * report one SaveResult per command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using Dapper;
using System.Data.SqlClient;
using Cyrera.Core;
using System.Threading.Tasks;


namespace Cyrera.Repository
{
    /// <summary>
    /// Each call opens its own connection from CyreraOption.DBConnStr() and disposes it before
    /// returning, so no connection or transaction is shared between calls on this class.
    /// </summary>
    public abstract class BaseRepository : IBaseRepository
    {
        public T GetById<T>(decimal id) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetByID<T>(id);
            }
        }
        public async Task<T> GetByIdAsync<T>(decimal id) where T : class
        {
            // In the Async variants the await sits inside the using block, so the connection is
            // disposed only after the query task has finished.
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetByIDAsync<T>(id);
            }
        }

        public IEnumerable<T> Get<T>() where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetAll<T>();
            }

        }
        public async Task<IEnumerable<T>> GetAsync<T>() where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetAllAsync<T>();
            }

        }
        public IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetByCondition<T>(predicate);
            }
        }
        public async Task<IEnumerable<T>> GetAsync<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetByConditionAsync<T>(predicate);
            }
        }
        /// <summary>
        /// The sort expression is handed to the extension together with the predicate; no ordering
        /// is applied in this class.
        /// </summary>
        public IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetByCondition<T>(predicate, sort);
            }
        }
        public async Task<IEnumerable<T>> GetAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetByConditionAsync<T>(predicate, sort);
            }
        }
        /// <summary>
        /// commandTimeout is passed on; null keeps the provider's default timeout.
        /// </summary>
        public IEnumerable<T> GetByStoredProcedure<T>(string name, object param, int? commandTimeout = default(int?)) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetByStoredProcedure<T>(name, param, commandTimeout);
            }
        }
        public async Task<IEnumerable<T>> GetByStoredProcedureAsync<T>(string name, object param, int? commandTimeout = default(int?)) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetByStoredProcedureAsync<T>(name, param, commandTimeout);
            }
        }

        public int Count<T>() where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetAllCount<T>();
            }
        }
        public async Task<int> CountAsync<T>() where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetAllCountAsync<T>();
            }
        }
        public int Count<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetByConditionCount<T>(predicate);
            }
        }
        public async Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetByConditionCountAsync<T>(predicate);
            }
        }
        public int Count<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.GetByConditionCount<T>(predicate, sort);
            }
        }
        public async Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.GetByConditionCountAsync<T>(predicate, sort);
            }
        }
        /// <summary>
        /// The whole CommandDefinition goes to Dapper: text, parameters, transaction, timeout,
        /// command type and flags.
        /// </summary>
        public IEnumerable<T> Query<T>(CommandDefinition command) where T : class
        {
            // Dapper buffers rows by default, so with default flags the rows are read into a list
            // before the using block disposes the connection.
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return con.Query<T>(command);
            }
        }
        public async Task<IEnumerable<T>> QueryAsync<T>(CommandDefinition command) where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                return await con.QueryAsync<T>(command);
            }
        }
        /// <summary>
        /// The connection is not opened here; the whole CommandDefinition goes to Dapper.
        /// </summary>
        public void Execute(CommandDefinition command)
        {
            // Dapper's affected-row count is dropped because this method returns void.
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                SqlMapper.Execute(con, command);
            }
        }
        public void Insert<T>(T entity)
            where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                con.Insert(entity);
            }
        }
        public void Update<T>(T entity, bool ignoreNullValue = true)
            where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                // The two nulls fill the extension's middle arguments so that ignoreNullValue,
                // which defaults to true, reaches the fourth position.
                con.Update(entity, null, null, ignoreNullValue);
            }
        }
        public void Delete<T>(T entity)
            where T : class
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                con.Delete<T>(entity);
            }
        }
        /// <summary>
        /// Runs raw SQL text through ADO.NET instead of Dapper; SqlDataAdapter.Fill opens the
        /// closed connection itself and closes it again when it is done.
        /// </summary>
        public DataTable QueryDataTable(string sql)
        {
            using (SqlConnection conn = new SqlConnection(CyreraOption.DBConnStr()))
            {
                SqlCommand comm = new SqlCommand(sql, conn);
                // The timeout is in seconds: 120 here, against SqlCommand's default of 30.
                comm.CommandTimeout = 120;
                DataSet dataSet = new DataSet();
                SqlDataAdapter adapter = new SqlDataAdapter(comm);
                adapter.Fill(dataSet);
                // Only the first result set is returned; any later result sets from the same batch
                // are filled into the DataSet but discarded.
                return dataSet.Tables[0];
            }
        }

        public async Task<T> QuerySingleOrDefaultAsync<T>(CommandDefinition command) where T : class, new()
        {
            using (IDbConnection con = new SqlConnection(CyreraOption.DBConnStr()))
            {
                // Dapper returns null when no row matches and throws InvalidOperationException
                // when more than one row comes back.
                return await SqlMapper.QuerySingleOrDefaultAsync<T>(con, command);
            }

        }
        /// <summary>
        /// Opens the connection explicitly and passes the text, parameters, transaction, timeout
        /// and command type from the CommandDefinition to ExcuteSQL; its flags and cancellation
        /// token are not forwarded.
        /// </summary>
        public long NowExecuteCommand(CommandDefinition command)
        {
            using (IDbConnection conn = new SqlConnection(CyreraOption.DBConnStr()))
            {

                string strSql = command.CommandText;
                try
                {
                    conn.Open();

                    return conn.ExcuteSQL(strSql, command.Parameters, command.Transaction, command.CommandTimeout, command.CommandType);
                }
                catch (Exception ex)
                {
                    // HandleException always throws, so a failed command leaves this method as an
                    // exception, never as a returned value.
                    DataAccessExceptionHandler.HandleException(ex);
                }


            }

            return 0;
        }
        /// <summary>
        /// Same steps as NowExecuteCommand, with the ExcuteSQL call awaited inside the try so that
        /// asynchronous failures are also wrapped by HandleException.
        /// </summary>
        public async Task<long> NowExecuteCommandAsync(CommandDefinition command)
        {
            using (IDbConnection conn = new SqlConnection(CyreraOption.DBConnStr()))
            {

                string strSql = command.CommandText;
                try
                {
                    conn.Open();

                    return await conn.ExcuteSQLAsync(strSql, command.Parameters, command.Transaction, command.CommandTimeout, command.CommandType);
                }
                catch (Exception ex)
                {
                    DataAccessExceptionHandler.HandleException(ex);
                }


            }

            return 0;
        }
        /// <summary>
        /// Runs the commands one after another on a single connection inside a single transaction,
        /// returning per-command counts only if every command succeeds.
        /// </summary>
        public List<SaveResult> NowExecuteCommand(IEnumerable<CommandDefinition> commands)
        {
            List<SaveResult> rowLists = new List<SaveResult>();

            using (IDbConnection conn = new SqlConnection(CyreraOption.DBConnStr()))
            {
                conn.Open();
                IDbTransaction trans = conn.BeginTransaction();
                try
                {
                    foreach (var command in commands)
                    {
                        string strSql = command.CommandText;
                        // Each command keeps its own parameters, timeout and command type, but
                        // trans replaces any transaction it carried, so all commands join the same
                        // unit of work.
                        var rowCount = conn.ExcuteSQL(strSql, command.Parameters, trans, command.CommandTimeout, command.CommandType);
                        // One SaveResult is added per command in input order, so rowLists[i]
                        // belongs to the i-th command; Operate.Command with an empty SaveType
                        // marks it as a raw command result.
                        rowLists.Add(new SaveResult() { Count = rowCount, Operate = Operate.Command, SaveType = "" });

                    }
                }
                catch (Exception ex)
                {
                    // Rollback undoes every command already run, and HandleException then throws,
                    // so the Commit below runs only after all commands succeed.
                    trans.Rollback();
                    DataAccessExceptionHandler.HandleException(ex);
                }

                // An empty sequence commits a transaction that did no work and returns an empty
                // list.
                trans.Commit(); //提交事务
            }
            return rowLists;


        }

        public async Task<List<SaveResult>> NowExecuteCommandAsync(IEnumerable<CommandDefinition> commands)
        {
            List<SaveResult> rowLists = new List<SaveResult>();

            using (IDbConnection conn = new SqlConnection(CyreraOption.DBConnStr()))
            {
                conn.Open();
                IDbTransaction trans = conn.BeginTransaction();
                try
                {
                    foreach (var command in commands)
                    {
                        string strSql = command.CommandText;
                        // Each command is awaited before the next starts, so the commands run
                        // strictly in sequence on the shared connection and transaction.
                        var rowCount = await conn.ExcuteSQLAsync(strSql, command.Parameters, trans, command.CommandTimeout, command.CommandType);
                        rowLists.Add(new SaveResult() { Count = rowCount, Operate = Operate.Command, SaveType = "" });

                    }
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    DataAccessExceptionHandler.HandleException(ex);
                }

                trans.Commit(); //提交事务
            }
            return rowLists;
        }


        public List<SaveResult> NowExecuteCommand(params CommandDefinition[] commands)
        {
            // The cast selects the IEnumerable overload; without it the array would bind to this
            // params overload again and call itself forever.
            return NowExecuteCommand((IEnumerable<CommandDefinition>)commands);
        }
        public async Task<List<SaveResult>> NowExecuteCommandAsync(params CommandDefinition[] commands)
        {
            return await NowExecuteCommandAsync((IEnumerable<CommandDefinition>)commands);
        }
        /// <summary>
        /// 创建实体的update操作
        /// </summary>
        public CommandDefinition CreateUpdateCommandDefinition<T>(T entity, bool ignoreNullValue = true) where T : class
        {
            // The entity is the parameter object, so Dapper binds its public properties as the
            // parameters of the generated statement.
            string strSql = entity.BuildUpdateSql(ignoreNullValue);
            return new CommandDefinition(strSql, entity, commandType: CommandType.Text);
        }
        /// <summary>
        /// 创建实体的insert操作
        /// </summary>
        public CommandDefinition CreateInsertCommandDefinition<T>(T entity) where T : class
        {


            string strSql = entity.BuildInsertSql();

            // Commands built by these helpers can be passed together to the list form of
            // NowExecuteCommand to save several entities in one transaction.
            return new CommandDefinition(strSql, entity, commandType: CommandType.Text);
        }


        /// <summary>
        /// 创建实体的Delete操作
        /// </summary>
        public CommandDefinition CreateDeleteCommandDefinition<T>(T entity) where T : class
        {
            string strSql = entity.BuildDeleteSql();

            return new CommandDefinition(strSql, entity, commandType: CommandType.Text);
        }
    }

    /// <summary>
    /// Result of one command in a NowExecuteCommand batch; Count holds the value ExcuteSQL returned
    /// for it.
    /// </summary>
    public class SaveResult
    {
        public string SaveType { get; set; }
        public Operate Operate { get; set; }
        public long Count { get; set; }

    }

    public static class DataAccessExceptionHandler
    {
        /// <summary>
        /// Never returns normally, because every path ends in the throw below; exceptions other
        /// than SqlException are rethrown unchanged.
        /// </summary>
        public static bool HandleException(Exception ex)
        {
            if ((ex is SqlException))
            {
                SqlException sqlEx = (SqlException)ex;
                // SQL Server numbers user-defined errors from 50000 up, such as RAISERROR with a
                // custom message, so these map to DataAccessCustomException and system errors map
                // to DataAccessException. The original exception is attached as inner.
                if (sqlEx.Number >= 50000)
                {
                    ex = new DataAccessCustomException(ex.Message, ex);
                }
                else
                {
                    ex = new DataAccessException(ex.Message, ex);
                }
            }
            throw ex;
        }
    }
    [Serializable()]
    public class DataAccessCustomException : BaseException
    {
        public DataAccessCustomException()
        {
        }
        public DataAccessCustomException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// Code -2 is shared by both wrapper classes for exceptions built from a database error.
        /// </summary>
        public DataAccessCustomException(string message, Exception inner)
            : base(message, -2, inner)
        {
        }
        protected DataAccessCustomException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable()]
    public class DataAccessException : BaseException
    {
        public DataAccessException()
        {
        }
        public DataAccessException(string message)
            : base(message)
        {
        }
        public DataAccessException(string message, Exception inner)
            : base(message, -2, inner)
        {
        }
        protected DataAccessException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable()]
    public class BaseException : Exception
    {
        /// <summary>
        /// Stays 0 when a constructor without a code is used.
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Mirrors the message for the constructors that take one and stays null for the
        /// parameterless constructor.
        /// </summary>
        public string CustomMsg { get; set; }
        public BaseException()
        {
        }
        public BaseException(string message)
            : base(message)
        {
            this.CustomMsg = message;
        }
        public BaseException(string message, int code)
            : base(message)
        {
            this.CustomMsg = message;
            this.Code = code;
        }

        public BaseException(string message, int code, Exception inner)
            : base(message, inner)
        {
            this.Code = code;
            this.CustomMsg = message;
        }
        protected BaseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {

        }
    }
}
