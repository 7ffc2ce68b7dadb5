// Stand-in for a payment-channel plug-in (see README). It stands in for a bank's payment service,
// a billing service: every order is unpaid unless a test's own call has marked it paid with
// MarkPaid; only then does it answer paid, and only a paid order can be refunded.
using Cyrera.Core;
using Cyrera.ShopServices;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace ShopPayChannel
{
    [InjectionService]
    public class StandInBankPay : IShopPayHttp
    {
        private static readonly ConcurrentDictionary<string, bool> _paid = new ConcurrentDictionary<string, bool>();
        private static readonly ConcurrentDictionary<string, bool> _refunded = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// For tests only: the bank has taken the money for this order.
        /// </summary>
        public static void MarkPaid(string orderNo)
        {
            _paid[orderNo] = true;
        }

        public Task<PayResult> Pay(VMShopRestful restful, PayRequest data)
        {
            return Task.FromResult(payResult(data));
        }

        public Task<PayResult> PayQuery(VMShopRestful restful, PayRequest data, PayResult pay)
        {
            return Task.FromResult(payResult(data));
        }

        public Task<RefundResult> Refund(VMShopRestful restful, RefundRequest data)
        {
            bool paid = _paid.ContainsKey(data.orderNo ?? "");
            if (paid)
                _refunded[data.orderNo + "/" + data.refundNo] = true;
            return Task.FromResult(refundResult(data, paid));
        }

        public Task<RefundResult> RefundQuery(VMShopRestful restful, RefundRequest data, RefundResult refund)
        {
            return Task.FromResult(refundResult(data, _refunded.ContainsKey(data.orderNo + "/" + data.refundNo)));
        }

        private static PayResult payResult(PayRequest data)
        {
            bool paid = _paid.ContainsKey(data.orderNo ?? "");
            return new PayResult
            {
                ShopOrderNo = data.orderNo,
                PayMoney = data.payMoney,
                Result = paid,
                PayState = (short)(paid ? 1 : 0),
                PayOrderNo = paid ? "PAY" + data.orderNo : null,
                BankOrderNo = paid ? "BANK" + data.orderNo : null,
                PayTime = paid ? DateTime.Now : DateTime.MinValue,
                Message = paid ? "支付成功" : "未支付"
            };
        }

        private static RefundResult refundResult(RefundRequest data, bool refunded)
        {
            return new RefundResult
            {
                ShopOrderNo = data.orderNo,
                ShopRefundNo = data.refundNo,
                RefundMoney = data.refundMoney,
                Result = refunded,
                RefundState = (short)(refunded ? 1 : 0),
                RefundOrderNo = refunded ? "REFUND" + data.refundNo : null,
                RefundTime = refunded ? DateTime.Now : DateTime.MinValue,
                Message = refunded ? "退款成功" : "未退款"
            };
        }
    }
}
