/*
 * Defines the executor contract and the three client kinds that TimingWheel uses to pick an
 * executor.
 */
namespace Cyrera.Dispatcher
{
    public interface IBusActuator
    {
         short Execute(CyreraJobInfo job);
    }

    /// <summary>
    /// 来源执行器类型
    /// </summary>
    public enum CyreraClientType : int
    {
        Job = 1,
        Http = 2,
        Sql = 3
    }
}
