using Newtonsoft.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyrera.Core;
using System.Threading.Tasks;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// Sends pay and refund requests, and their follow-up queries, to a shop interface described by
    /// a VMShopRestful. The query methods receive the earlier result alongside the original
    /// request.
    /// </summary>
    public interface IShopPayHttp
    {
        /// <summary>
        /// 门店支付请求
        /// </summary>
        /// <param name="restful"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<PayResult> Pay(VMShopRestful restful, PayRequest data);

        /// <summary>
        /// 门店支付查询
        /// </summary>
        /// <param name="restful"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<PayResult> PayQuery(VMShopRestful restful, PayRequest data, PayResult pay);

        /// <summary>
        /// 门店退款请求
        /// </summary>
        /// <param name="restful"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<RefundResult> Refund(VMShopRestful restful, RefundRequest data);

        /// <summary>
        /// 门店退款查询
        /// </summary>
        /// <param name="restful"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        Task<RefundResult> RefundQuery(VMShopRestful restful, RefundRequest data, RefundResult refund);
    }

}
