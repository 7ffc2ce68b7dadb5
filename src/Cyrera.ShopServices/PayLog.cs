using Newtonsoft.Json;
using System;
using System.Security.Cryptography;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// 门店实付支付日志模型
    /// </summary>
    public class PayLog
    {
        /// <summary>
        /// 支付日志id
        /// </summary>
        public long ShopPayId { get; set; }
        /// <summary>
        /// 门店订单时间
        /// </summary>
        public DateTime ShopOrderTime { get; set; }
        /// <summary>
        /// 支付方式code
        /// </summary>
        public string PaymentCode { get; set; }
        ///<summary>
        ///业务系统订单号
        ///</summary>
        public string ShopOrderNo { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal PayMoney { get; set; }
        /// <summary>
        /// 交易流水号
        /// </summary>
        public string BankOrderNo { get; set; }
        /// <summary>
        /// 内部交易号
        /// </summary>
        public string PayOrderNo { get; set; }
        /// <summary>
        /// 支付时间
        /// </summary>
        public DateTime PayTime { get; set; }
        /// <summary>
        /// 支付结果是否成功
        /// </summary>
        public bool PayResult { get; set; }
        /// <summary>
        /// 支付状态（成功1，失败0，未知支付2）
        /// </summary>
        public short PayState { get; set; }
        /// <summary>
        /// 返回结果编码
        /// </summary>
        public short HttpStatusCode { get; set; }        
        /// <summary>
        /// 接口名称
        /// </summary>
        public string RestfulName { get; set; }
    }
}
