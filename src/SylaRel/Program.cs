/*
 * Entry point that hands one MonitorService instance to the service control manager.
 * ServiceBase.Run blocks until the service stops.
 */
using ValraTra;
using System.Runtime.Serialization.Json;
using System.ServiceProcess;

namespace SylaRel
{
    /// <summary>
    /// 简单概述:启动本地监听服务写这个BeeCloudMonitor（看门狗）是防止本地监听服务异常关闭的情况下，自动开启本地监听服务
    /// 详细说明:本地监听服务：负责监听商户服务的请求。商户服务会把订单等请求发送到本地监听服务，本地监听服务会与云端服务交互，保证支付顺利使用
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] 
            { 
                new MonitorService()
            };

            ServiceBase.Run(ServicesToRun);
        }
    }
}
