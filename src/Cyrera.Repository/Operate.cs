namespace Cyrera.Repository
{
    /// <summary>
    /// The kind of database operation a command stands for. Command is a deferred command, while
    /// ExecCommand runs immediately.
    /// </summary>
    public enum Operate
    {
        /// <summary>
        /// 新增
        /// </summary>
        Add = 0,
        /// <summary>
        /// 编辑
        /// </summary>
        Edit = 1,
        /// <summary>
        /// 删除
        /// </summary>
        Delete = 2,
        /// <summary>
        /// 命令
        /// </summary>
        Command = 3,

        /// <summary>
        /// 立即执行命令
        /// </summary>
        ExecCommand = 4,

    }
}
