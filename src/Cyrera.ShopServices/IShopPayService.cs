using Cyrera.Core;
using Cyrera.Repository;
using System.Threading.Tasks;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// Reads pay results and pay or refund logs by shop order number. Saves pay and refund logs
    /// together with the interface name used, and pushes locally stored pay, refund and general
    /// logs to the platform interface.
    /// </summary>
    public interface IShopPayService
    {
        /// <summary>
        /// 查询某笔门店业务订单的支付结果
        /// </summary>
        /// <param name="shopOrderNo"></param>
        /// <param name="restfulName"></param>
        /// <returns></returns>
        Task<PayResult> GetShopPayResult(string shopOrderNo, string restfulName);

        /// <summary>
        /// 查询门店支付日志
        /// </summary>
        /// <param name="shopOrderNo"></param>
        /// <returns></returns>
        Task<ShopPayLog> GetShopPayLog(string shopOrderNo);

        /// <summary>
        /// 查询门店退款支付日志
        /// </summary>
        /// <param name="shopOrderNo"></param>
        /// <param name="shopRefundNo"></param>
        /// <returns></returns>
        Task<ShopRefundLog> GetShopRefundLog(string shopOrderNo, string shopRefundNo);

        /// <summary>
        /// 保存支付日志
        /// </summary>
        void SavePayLog(ShopPayLog log, PayRequest request, PayResult payResult, string restfulName);

        /// <summary>
        /// 保存退款结果日志
        /// </summary>
        void SaveRefundLog(ShopRefundLog log, RefundRequest request, RefundResult refundResult, string restfulName);

        /// <summary>
        /// 推送本地支付日志到平台接口
        /// </summary>
        /// <returns></returns>
        Task<VMResult> PushShopPay();

        /// <summary>
        /// 推送本地退款日志
        /// </summary>
        /// <returns></returns>
        Task<VMResult> PushShopRefund();

        /// <summary>
        /// 推送日志到接口
        /// </summary>
        /// <returns></returns>
        Task<VMResult> PushShopLog();
    }
}
