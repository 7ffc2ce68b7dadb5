using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrera.Repository
{
    /// <summary>
    /// Lookups and saving of shop payment and refund logs, keyed by shop order number, refund
    /// number or id.
    /// </summary>
    public interface IShopPayLogRepository:IBaseRepository,IDependency
    {

        /// <summary>
        /// 通过商家订单号查询商家支付日志内容
        /// </summary>
        Task<ShopPayLog> GetShopPayLog(string shopOrderNo);

       /// <summary>
       /// 通过商家订单号和商家退款编号 查询商家退款日志
       /// </summary>
        Task<ShopRefundLog> GetShopRefundLog(string shopOrderNo,string shopRefundNo);

        /// <summary>
        /// 查询商家支付编号下的所有支付日志，  根据创建时间的倒序排列
        /// </summary>
        Task<IEnumerable<ShopPayLog>> GetShopPayLogs(long payId);

        /// <summary>
        /// 根据ID 查询日志信息， 无状态限制
        /// </summary>
        Task<IEnumerable< ShopRefundLog>> GetShopRefundLogs(long refundId);

        /// <summary>
        /// 保存支付日志
        /// </summary>
        bool SaveShopPayLog(ShopPayLog log);

        /// <summary>
        /// 保存退款日志
        /// </summary>
        bool SaveShopRefundLog(ShopRefundLog log);

        /// <summary>
        /// Takes a batch of log ids and returns a bool for the whole batch.
        /// </summary>
        bool UpdateShopPayLog(long[] logIds);
        bool UpdateShopRefundLog(long[] logIds);
    }
}
