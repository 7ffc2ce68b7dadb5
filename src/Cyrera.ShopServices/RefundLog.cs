using System;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// 门店实付退款日志模型
    /// </summary>
    public class RefundLog
    {
        /// <summary>
        /// 退款日志id
        /// </summary>
        public long ShopRefundId { get; set; }
        /// <summary>
        /// 门店退款时间
        /// </summary>
        public DateTime ShopRefundTime { get; set; }
        /// <summary>
        /// 退款方式code
        /// </summary>
        public string PaymentCode { get; set; }
        ///<summary>
        ///业务系统退款单号
        ///</summary>
        public string ShopRefundNo { get; set; }
        /// <summary>
        /// 业务系统订单号
        /// </summary>
        public string ShopOrderNo { get; set; }
        /// <summary>
        /// 退款金额
        /// </summary>
        public decimal RefundMoney { get; set; }
        /// <summary>
        /// 内部退款单号
        /// </summary>
        public string RefundOrderNo { get; set; }
        /// <summary>
        /// 内部交易号
        /// </summary>
        public string PayOrderNo { get; set; }
        /// <summary>
        /// 银行交易流水号
        /// </summary>
        public string BankOrderNo { get; set; }
        /// <summary>
        /// 支付时间
        /// </summary>
        public DateTime PayTime { get; set; }
        /// <summary>
        /// 退款系统时间
        /// </summary>
        public DateTime RefundTime { get; set; }
        /// <summary>
        /// 支付退款结果是否成功
        /// </summary>
        public bool RefundResult { get; set; }
        /// <summary>
        /// 退款状态（成功1，失败0，未知退款2）
        /// </summary>
        public short RefundState { get; set; }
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
