using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Cyrera.Core;
using Newtonsoft.Json.Linq;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// 支付请求
    /// </summary>
    public class PayRequest
    {
        /// <summary>
        /// 支付方式码
        /// </summary>
        public string paymentCode { get; set; }
        /// <summary>
        /// 业务系统订单号
        /// </summary>
        public string orderNo { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal payMoney { get; set; }
        /// <summary>
        /// 订单时间
        /// </summary>
        public DateTime orderTime { get; set; }
        /// <summary>
        /// 门店设备
        /// </summary>
        public string deviceCode { get; set; }
        /// <summary>
        /// 收银员
        /// </summary>
        public string cashier { get; set; }
        /// <summary>
        /// 对账id
        /// </summary>
        public string linkId { get; set; } = "";
        /// <summary>
        /// 商家商品信息
        /// </summary>
        public GoogInfo[] goods { get; set; }
    }

    /// <summary>
    /// 商家商品信息
    /// </summary>
    public class GoogInfo {
        /// <summary>
        /// Unlike the other request classes, these properties use snake_case. With default Json.NET
        /// settings the property name becomes the JSON key, so renaming one changes what is sent.
        /// </summary>
        public string goods_id { get; set; }
        public string goods_name { get; set; }
        /// <summary>
        /// Quantity is text, not a number. Nothing here parses or range-checks it, so the caller
        /// decides the format, e.g. "2" for two units.
        /// </summary>
        public string quantity { get; set; }
        /// <summary>
        /// Price is also text and formatted by the caller, e.g. 12.50 passed as "12.50". Nothing
        /// here checks it against payMoney on the request.
        /// </summary>
        public string price { get; set; }
        public string goods_category { get; set; }
    }

    /// <summary>
    /// 支付结果
    /// </summary>
    public class PayResult
    {
        /// <summary>
        /// 业务系统订单号
        /// </summary>
        public string ShopOrderNo { get; set; }
        /// <summary>
        /// 支付金额
        /// </summary>
        public decimal PayMoney { get; set; }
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
        /// 支付请求参数
        /// </summary>
        public string PayRequest { get; set; }
        /// <summary>
        /// 支付响应参数
        /// </summary>
        public string PayResponse { get; set; }
        /// <summary>
        /// 支付结果是否成功
        /// </summary>
        public bool Result { get; set; }
        /// <summary>
        /// 支付状态（成功1，失败0，未知支付2）
        /// </summary>
        public short PayState { get; set; }
        /// <summary>
        /// 返回结果编码
        /// </summary>
        public short ResultCode { get; set; }
        /// <summary>
        /// 返回结果消息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 请求耗时(毫秒)
        /// </summary>
        public long ElapsedSeconds { get; set; }
    }

    /// <summary>
    /// 退款请求
    /// </summary>
    public class RefundRequest
    {
        ///<summary>
        ///业务系统退款单号
        ///</summary>
        public string refundNo { get; set; }
        ///<summary>
        ///订单id
        ///</summary>
        public string orderNo { get; set; }
        /// <summary>
        /// 退款金额
        /// </summary>
        public decimal refundMoney { get; set; }
        ///<summary>
        ///退款日期
        ///</summary>
        public DateTime refundTime { get; set; }

        ///<summary>
        ///原订单支付金额
        ///</summary>
        public decimal payMoney { get; set; }
        ///<summary>
        ///门店设备
        ///</summary>
        public string deviceCode { get; set; }
        ///<summary>
        ///收银员
        ///</summary>
        public string cashier { get; set; }

        /// <summary>
        /// 原交易内部订单号，为空则使用外部订单单号
        /// </summary>
        public string payOrderNo { get; set; }

        ///<summary>
        ///原交易支付时间
        ///</summary>
        public DateTime payOrderTime { get; set; }
        ///<summary>
        ///对账id
        ///</summary>
        public string linkId { get; set; }
    }

    /// <summary>
    /// 退款结果
    /// </summary>
    public class RefundResult
    {
        /// <summary>
        /// 退款单号
        /// </summary>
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
        /// 支付退款时间
        /// </summary>
        public DateTime RefundTime { get; set; }
        /// <summary>
        /// 退款请求参数
        /// </summary>
        public string RefundRequest { get; set; }
        /// <summary>
        /// 退款响应参数
        /// </summary>
        public string RefundResponse { get; set; }
        /// <summary>
        /// 支付退款结果是否成功
        /// </summary>
        public bool Result { get; set; }
        /// <summary>
        /// 支付退款状态（成功1，失败0，未知退款2）
        /// </summary>
        public short RefundState { get; set; }
        /// <summary>
        /// 返回结果编码
        /// </summary>
        public short ResultCode { get; set; }
        /// <summary>
        /// 返回结果消息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 请求耗时(毫秒)
        /// </summary>
        public long ElapsedSeconds { get; set; }
    }
}
