/*
 * Dispatches built-in jobs by JobCode to the shop payment service and blocks on each call.
 * PushShopPay pushes payments and then refunds, in that order. PushShopLog pushes logs. Any other
 * code does nothing, and every path returns 1.
 */
using Cyrera.Core;
using Cyrera.ShopServices;

namespace Cyrera.Dispatcher
{
    /// <summary>
    /// 任务执行器
    /// </summary>
    [InjectionService]
    public class JobActuator:IBusActuator
    {
        public JobActuator() {

        }
        public short Execute(CyreraJobInfo job)
        {
            var payService = AutoFacManager.Resolve<IShopPayService>();
           
            if (job.JobCode == "PushShopPay")
            {
                //推送全部支付单截止当前时间
                var pay = payService.PushShopPay().Result;
                //推送退款单
                var refund = payService.PushShopRefund().Result;
            }
            else if (job.JobCode == "PushShopLog")
            {
                var log = payService.PushShopLog().Result;
            }
            return 1;
        }
    }
}
