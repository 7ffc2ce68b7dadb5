namespace Cyrera.Repository
{
    /// <summary>
    /// 依赖注入的标记接口
    /// </summary>
    public interface IDependency
    {
    }
}
