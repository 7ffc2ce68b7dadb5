using System;

namespace Cyrera.Core
{
    /// <summary>
    /// 服务生命周期
    /// </summary>
    public enum ServiceLifetime
    {
        /// <summary>
        /// 每次解析一个新实例（默认）
        /// </summary>
        Transient = 0,
        /// <summary>
        /// 全局单例
        /// </summary>
        Singleton = 1
    }

    /// <summary>
    /// 标记由容器注册的类
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class InjectionServiceAttribute : Attribute
    {
        public ServiceLifetime Lifetime { get; set; } = ServiceLifetime.Transient;
    }
}
