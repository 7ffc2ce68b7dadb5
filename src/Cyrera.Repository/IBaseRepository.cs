/*
 * Declares a generic data-access contract in which every entity method takes the entity class as a
 * type parameter, so one repository instance can serve any mapped type. Reads come as plain,
 * filtered and filtered-plus-sorted forms, each paired with a Task-returning twin. Writes either
 * run directly through Insert, Update, Delete and NowExecuteCommand, or are first built as Dapper
 * CommandDefinition values by the Create methods and then handed to Execute or NowExecuteCommand.
 * That second route lets callers gather several commands and run them as one batch.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Cyrera.Repository
{
    public interface IBaseRepository : IDependency
    {
        /// <summary>
        /// Keys are typed as decimal, so callers holding int or long ids rely on C#'s implicit
        /// widening conversion.
        /// </summary>
        T GetById<T>(decimal id) where T : class;
        Task<T> GetByIdAsync<T>(decimal id) where T : class;

        IEnumerable<T> Get<T>() where T : class;
        Task<IEnumerable<T>> GetAsync<T>() where T : class;

        IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate) where T : class;
        Task<IEnumerable<T>> GetAsync<T>(Expression<Func<T, bool>> predicate) where T : class;

        IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class;
        Task<IEnumerable<T>> GetAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class;

        /// <summary>
        /// Leaving commandTimeout null passes no explicit timeout through this signature, so the
        /// implementation chooses it.
        /// </summary>
        IEnumerable<T> GetByStoredProcedure<T>(string name, object param, int? commandTimeout = null) where T : class;
        Task<IEnumerable<T>> GetByStoredProcedureAsync<T>(string name, object param, int? commandTimeout = null) where T : class;

        int Count<T>() where T : class;
        Task<int> CountAsync<T>() where T : class;

        int Count<T>(Expression<Func<T, bool>> predicate) where T : class;
        Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate) where T : class;

        int Count<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class;
        Task<int> CountAsync<T>(Expression<Func<T, bool>> predicate, Expression<Func<T, object>> sort) where T : class;

        IEnumerable<T> Query<T>(CommandDefinition command) where T : class;
        Task<IEnumerable<T>> QueryAsync<T>(CommandDefinition command) where T : class;

        void Execute(CommandDefinition command);

       
        void Insert<T>(T entity) where T :class;

        /// <summary>
        /// ignoreNullValue defaults to true, so a plain Update(entity) call takes the null-skipping
        /// path described on CreateUpdateCommandDefinition.
        /// </summary>
        void Update<T>(T entity, bool ignoreNullValue = true) where T : class;

        void Delete<T>(T entity) where T : class;

        DataTable QueryDataTable(string sql);


        /// <summary>
        /// Unlike the other generic reads, T here must also have a public parameterless
        /// constructor.
        /// </summary>
        Task<T> QuerySingleOrDefaultAsync<T>(CommandDefinition command) where T : class, new();

        long NowExecuteCommand(CommandDefinition command);

        Task<long> NowExecuteCommandAsync(CommandDefinition command);

        /// <summary>
        /// The multi-command form reports through a list of SaveResult instead of the single long
        /// returned for one command.
        /// </summary>
        List<SaveResult> NowExecuteCommand(IEnumerable<CommandDefinition> commands);
        Task<List<SaveResult>> NowExecuteCommandAsync(IEnumerable<CommandDefinition> commands);

        /// <summary>
        /// A List argument binds to the IEnumerable overload above; these params forms take
        /// commands written inline, and calling with no arguments passes an empty array.
        /// </summary>
        List<SaveResult> NowExecuteCommand(params CommandDefinition[] commands);
        Task<List<SaveResult>> NowExecuteCommandAsync(params CommandDefinition[] commands);

        /// <summary>
        /// 创建修改命令。
        /// 用此命令，因没有执行具体的持久化操作，如需执行持久化，需要调用执行命令
        /// </summary>
        /// <param name="ignoreNullValue">true:忽略空值属性，false:检查空值属性</param>
        CommandDefinition CreateUpdateCommandDefinition<T>(T entity, bool ignoreNullValue = true) where T : class;
        /// <summary>
        /// 创建新增命令；
        /// 用此命令，因没有执行具体的持久化操作，如需执行持久化，需要调用执行命令
        /// </summary>
        CommandDefinition CreateInsertCommandDefinition<T>(T entity) where T : class;
        /// <summary>
        /// 创建删除命令；
        /// 用此命令，因没有执行具体的持久化操作，如需执行持久化，需要调用执行命令
        /// </summary>
        CommandDefinition CreateDeleteCommandDefinition<T>(T entity) where T : class;
    }
}
