namespace Cyrera.Repository
{
    /// <summary>
    /// 商城定时任务数据层
    /// </summary>
    public interface IShopJobRepository : IBaseRepository, IDependency
    {
    }
}
