/*
 * Result shapes for payment and refund calls. Each extends VMResult with the shop, pay and bank
 * order numbers, the channel, the amount, times kept as strings and a short-typed state.
 */
namespace Cyrera.Core
{
    /// <summary>
    /// 支付结果
    /// </summary>
    public class VMPayResult : VMResult
    {
        public string shopOrderNo { get; set; }
        public string payChannel { get; set; }
        public decimal payMoney { get; set; }
        public string bankOrderNo { get; set; }
        public string payOrderNo { get; set; }
        public string payTime { get; set; }
        public short payState { get; set; }
    }

    /// <summary>
    /// 退款结果
    /// </summary>
    public class VMRefundResult : VMResult
    {
        public string shopOrderNo { get; set; }
        public string shopRefundNo { get; set; }
        public string payChannel { get; set; }
        public decimal refundMoney { get; set; }
        public string refundOrderNo { get; set; }
        public string payOrderNo { get; set; }
        public string bankOrderNo { get; set; }
        public string payTime { get; set; }
        public string refundTime { get; set; }
        public short refundState { get; set; }
    }
}
