/*
 * Exposes Web API endpoints that take shop payment and refund requests, pick a configured payment
 * channel, forward the call to a channel handler resolved from the Autofac container by service
 * name, and store the outcome through IShopPayService. Pay and Refund first pass checkAuth against
 * the shared CyreraOption settings (channel list and remaining amount), fall back to reading the
 * raw JSON body when model binding yields null, and refuse to repeat an order or refund already
 * logged as successful. The two query endpoints reload the stored log, reuse the channel recorded
 * there, and turn a result still pending after 60 seconds into a failure. getPayResult and
 * getRefundResult copy each channel result into the view model returned to the caller.
 */
using Newtonsoft.Json;
using Cyrera.Core;
using Cyrera.Repository;
using Cyrera.ShopServices;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Cyrera.ShopPay
{
    /// <summary>
    /// Holds no instance state; every endpoint reads channel configuration from static CyreraOption
    /// members, so a change there affects all later requests.
    /// </summary>
    public class ShopPayController : ApiController
    {
        /// <summary>
        /// Succeeds with resultCode 0 and the server's local time in data, touching no
        /// configuration or services.
        /// </summary>
        [HttpGet]
        public VMResult test()
        {
            VMResult result = new VMResult();
            result.result = true;
            result.resultCode = 0;
            result.data = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            result.message = "测试接口";
            return result;
        }
        /// <summary>
        /// 验证支付请求
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<VMResult> Auth()
        {
            // GetShopAuth is called with the configured client id before the channel and amount
            // checks below read CyreraOption; its return value is not used.
            var service = AutoFacManager.Resolve<IShopAuthFileService>();
            service.GetShopAuth(CyreraOption.ShopClientId);
            VMResult result = new VMResult() { result = false };
            if (CyreraOption.ShopRestfuls == null || !CyreraOption.ShopRestfuls.Any())
            {
                result.message = "无有效的通道"; 
            }
            // When both conditions hold, this message replaces the channel message, so only the
            // later one is returned.
            if (CyreraOption.RemainingAmount != null && CyreraOption.RemainingAmount <= 0)
            {
                result.message = "店铺的额度不足";
            }
            result.result = true;
            return result;

        }

        /// <summary>
        /// 提交支付请求
        /// 二维码支付相关通信开发指引文档 http://example.com/pre/sacn
        /// POST
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<VMPayResult> Pay([FromBody]PayRequest request)
        {
            // Authorisation runs before the body fallback, so request may still be null here;
            // orderNo is passed only for logging.
            VMResult authResult = checkAuth(request?.orderNo);
            if (!authResult.result)
            {
                return new VMPayResult { result = false, payState = -1, resultCode = authResult.resultCode, message = authResult.message };
            }
            // Model binding can leave request null; the raw content is then read and deserialized
            // with Json.NET, and a second null means the body was empty or held JSON null.
            if (request == null)
            {
                var requestData = await Request.Content.ReadAsStringAsync();
                request = JsonConvert.DeserializeObject<PayRequest>(requestData);
            }
            if (request == null)
            {
                return new VMPayResult { result = false, payState = -1,  message = "接收不到入参" };
            }
            // orderTime is stamped by the server, replacing any value sent by the caller. The
            // linkId header is required, because HttpHeaders.GetValues throws when it is absent.
            request.orderTime = DateTime.Now;
            request.linkId = Request.Headers.GetValues("linkId").FirstOrDefault();
            DorvavanLogger.LogNotice("Pay", request.linkId, request, request.orderNo, "收到请求"
                );
            // Zero or negative amounts fail, as do blank order numbers or payment codes; this
            // response sets resultCode but leaves payState at its default.
            if (string.IsNullOrWhiteSpace(request.orderNo) || string.IsNullOrWhiteSpace(request.paymentCode) || request.payMoney <= 0)
            {

                return new VMPayResult { result = false, resultCode = -1, message = "参数校验不通过" };
            }

            // The channel comes from the paymentCode prefix match in factoryShopHttp; when no
            // channel or handler is found, Item1 carries the prepared failure.
            var shopHttp = factoryShopHttp(request);
            if (shopHttp.Item2 == null || shopHttp.Item3 == null)
            {
                DorvavanLogger.LogDebug("Pay", request.linkId, "匹配不到支付通道", request.orderNo);
                return shopHttp.Item1;
            }
            var result = new VMPayResult() { result = false, shopOrderNo = request.orderNo, payChannel = shopHttp.Item2.ServiceName };
            PayResult payResult = new PayResult();
            var payService = AutoFacManager.Resolve<IShopPayService>( );
            // Only an earlier successful attempt blocks the order; a failed or pending log lets
            // the same orderNo be submitted again.
            var log = await payService.GetShopPayLog(request.orderNo);//判断是否已存在交易
            if (log != null && log.PayResult)
            {
                DorvavanLogger.LogDebug("Pay", request.linkId, "不能重复提交已成功的支付订单", request.orderNo);
                return new VMPayResult { result = false, payState = -1, message = "不能重复提交已成功的支付订单" };
            }
            try
            {
                // Timing covers madeGoods as well as the channel call, and an exception from
                // either lands in the catch block below.
                Stopwatch swHttp = new Stopwatch();
                swHttp.Start();
                request = madeGoods(request);
                payResult = await shopHttp.Item3.Pay(shopHttp.Item2, request);
                swHttp.Stop();
                payResult.ElapsedSeconds = swHttp.ElapsedMilliseconds;
                // A fresh log entry with UploadState.Un is written for every channel call that
                // returns, whatever its outcome.
                payService.SavePayLog(new ShopPayLog() { UploadState = (short)UploadState.Un }, request, payResult, shopHttp.Item2.ServiceName);
                result = getPayResult(result, payResult);
            }
            catch (Exception ex)
            {
                // The failure is still saved, with the exception message in the stored PayResult;
                // shopHttp.Item2 is non-null here because of the earlier guard.
                result.payState = -1;
                result.result = false;
                result.message = "支付时出现异常";
                payResult.PayState = -1;
                payResult.Result = false;
                payResult.Message = ex.Message;
                DorvavanLogger.LogError("Pay", request.linkId, result, ex, request?.orderNo);
                payService.SavePayLog(new ShopPayLog() { UploadState = (short)UploadState.Un }, request, payResult, shopHttp.Item2.ServiceName);

            }


            return result;
        }


        /// <summary>
        /// 查询支付结果
        /// 如果支付中指引文档 http://example.com/pre/query
        /// 调查询交易接口查询交易结果
        /// POST
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<VMPayResult> PayQuery(PayRequest request)
        {
            // Unlike Pay, no checkAuth call is made; the query depends only on an existing log.
            if (request == null)
            {
                var requestData = await Request.Content.ReadAsStringAsync();
                request = JsonConvert.DeserializeObject<PayRequest>(requestData);
            }
            if (request == null|| string.IsNullOrWhiteSpace(request.orderNo))
            {
                return new VMPayResult { result = false, payState = -1, message = "接收不到入参" };
            }

            var payService = AutoFacManager.Resolve<IShopPayService>();
            var log = await payService.GetShopPayLog(request.orderNo);//判断是否已存在交易
            if (log == null)
            {
                return new VMPayResult { result = false, payState = -1, shopOrderNo = request.orderNo, message = "找不到订单号" };
            }
            // The loaded log is marked Processing and is the record handed to SavePayLog below,
            // rather than a new ShopPayLog.
            log.UploadState = (short)UploadState.Processing;
            // Passing log.RestfulName sends the query to the channel that handled the payment,
            // whatever the prefix match would pick now.
            var shopHttp = factoryShopHttp(request, log.RestfulName);
            if (shopHttp.Item2 == null || shopHttp.Item3 == null)
            {
                return shopHttp.Item1;
            }
            var result = new VMPayResult() { result = false, shopOrderNo = request.orderNo, payChannel = shopHttp.Item2.ServiceName };
            // The stored channel order number is seeded into the PayResult handed to the handler's
            // PayQuery.
            PayResult payResult = new PayResult() { PayOrderNo = log.PayOrderNo };

            request.linkId = Request.Headers.GetValues("linkId").FirstOrDefault();
            try
            {
                payResult = await shopHttp.Item3.PayQuery(shopHttp.Item2, request, payResult);
                // Pending means Result false with PayState 0. Example: if the helper reports 75
                // seconds since log.ShopOrderTime, 75 > 60 and the state becomes -1; at 45 seconds
                // the pending state is returned unchanged.
                if (payResult.Result == false && payResult.PayState == 0 && DateTimeHelper.SecondsSubtract(DateTime.Now, log.ShopOrderTime) > 60)
                {
                    payResult.PayState = -1;
                    payResult.Message = "支付中时间超过1分钟，系统判定为支付失败";
                    DorvavanLogger.LogDebug("Pay", request.linkId, "支付中时间超过1分钟，系统判定为支付失败", request.orderNo, "查询");
                }
                // Only a successful result with a settled state is saved; pending results and the
                // timed-out failure above leave the stored log untouched.
                if (payResult.Result && payResult.PayState != 0)
                    payService.SavePayLog(log, request, payResult, shopHttp.Item2.ServiceName);
                result = getPayResult(result, payResult);
            }
            catch (Exception ex)
            {
                // A query exception reports payState 0, leaving the order pending for the caller
                // instead of failed, and nothing is saved.
                result.payState = 0;
                result.result = false;
                result.message = "查询支付结果时异常";
                DorvavanLogger.LogError("Pay", request.linkId, result, ex, request?.orderNo, "查询支付结果");
            }
            return result;
        }
        /// <summary>
        /// 退款
        /// 二维码退款相关通信开发指引文档 http://example.com/pre/refund
        /// POST
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<VMRefundResult> Refund(RefundRequest request)
        {
            // Same gate as Pay: authorisation runs before the body is read, so orderNo may be null
            // and is used only for logging.
            VMResult authResult = checkAuth(request?.orderNo);
            if (!authResult.result)
            {
                return new VMRefundResult { result = false, refundState = -1, resultCode = authResult.resultCode, message = authResult.message };
            }
            if (request == null)
            {
                var requestData = await Request.Content.ReadAsStringAsync();
                request = JsonConvert.DeserializeObject<RefundRequest>(requestData);
            }
            if (request == null)
            {
                return new VMRefundResult { result = false, refundState =-1, message = "接收不到入参" };
            }
             
            // linkId is again read from the required header, and refundTime is stamped by the
            // server before validation.
            request.linkId = Request.Headers.GetValues("linkId").FirstOrDefault();
            request.refundTime = DateTime.Now;
            DorvavanLogger.LogNotice("Refund", request.linkId, request, request.orderNo, "收到请求");
            // Blank order or refund numbers and zero or negative refund amounts fail with
            // resultCode -1.
            if (string.IsNullOrWhiteSpace(request.orderNo) || string.IsNullOrWhiteSpace(request.refundNo) || request.refundMoney <= 0)
            {

                return new VMRefundResult { result = false, resultCode = -1, message = "参数校验不通过" };
            }
            var payService = AutoFacManager.Resolve<IShopPayService>();
            // A refund requires the original payment log; its RestfulName routes the refund to the
            // channel that took the payment.
            var log = await payService.GetShopPayLog(request.orderNo);//判断是否已存在交易
            if (log == null)
            {
                return new VMRefundResult { result = false, refundState = -1, shopOrderNo = request.orderNo, shopRefundNo = request.refundNo, message = "找不到订单号" };
            }

            var shopHttp = factoryShopHttp(request, log.RestfulName);
            if (shopHttp.Item2 == null || shopHttp.Item3 == null)
            {
                DorvavanLogger.LogDebug("Refund", request.linkId, "匹配不到支付通道", request.orderNo);
                return shopHttp.Item1;
            }
            var result = new VMRefundResult() { result = false, shopOrderNo = request.orderNo, shopRefundNo = request.refundNo, payChannel = shopHttp.Item2.ServiceName };
            RefundResult refundResult = new RefundResult();

            // Duplicates are keyed on order and refund number together; only a successful earlier
            // refund blocks, so a failed one can be retried with the same refundNo.
            var refundLog = await payService.GetShopRefundLog(request.orderNo, request.refundNo);//判断是否已存在交易
            if (refundLog != null && refundLog.RefundResult)
            {
                DorvavanLogger.LogDebug("Refund", request.linkId, "不能重复提交已成功的退款单", request.orderNo, request.refundNo);
                return new VMRefundResult { result = false, refundState = -1, shopOrderNo = request.orderNo, shopRefundNo = request.refundNo, message = "此退款单不能重复退" };
            }
            // These prefilled values are what the catch block saves if the channel call throws,
            // because the successful path replaces refundResult entirely.
            refundResult.PayOrderNo = log.PayOrderNo;
            refundResult.PayTime = log.PayTime;
            refundResult.ShopOrderNo = log.ShopOrderNo;
            refundResult.RefundTime = DateTime.Now;
            // Payment details come from the stored log, not the caller, so the channel receives
            // the amount and order number recorded for the payment.
            request.payOrderNo = log.PayOrderNo;
            request.payMoney = log.PayMoney;
            request.refundTime = DateTime.Now;
            request.payOrderTime = log.PayTime;
          
            try
            {
                Stopwatch swHttp = new Stopwatch();
                swHttp.Start();
                refundResult = await shopHttp.Item3.Refund(shopHttp.Item2, request);
                swHttp.Stop();
                refundResult.ElapsedSeconds = swHttp.ElapsedMilliseconds;
                // The handler returns a new RefundResult, so the payment identifiers are stamped
                // again from the log before saving and mapping.
                refundResult.PayOrderNo = log.PayOrderNo;
                refundResult.PayTime = log.PayTime;
                refundResult.ShopOrderNo = log.ShopOrderNo;
                payService.SaveRefundLog(new ShopRefundLog() { UploadState = (short)UploadState.Un }, request, refundResult, shopHttp.Item2.ServiceName);
                result = getRefundResult(result, refundResult);
            }
            catch (Exception ex)
            {
                // result.result stays false from its initializer, so only state and message change
                // here before the failure is saved.
                result.refundState = -1;
                result.message = "退款时出现异常";
                refundResult.RefundState = -1;
                refundResult.Result = false;
                refundResult.Message = ex.Message;
                DorvavanLogger.LogError("Refund", request.linkId, result, ex, request?.orderNo);
                payService.SaveRefundLog(new ShopRefundLog() { UploadState = (short)UploadState.Un }, request, refundResult, shopHttp.Item2.ServiceName);
            }


            return result;
        }

        /// <summary>
        /// 查询退款结果
        /// HTTP 如果退款中指引文档 http://example.com/pre/queryRefund
        /// POST
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<VMRefundResult> RefundQuery(RefundRequest request)
        {
            if (request == null)
            {
                var requestData = await Request.Content.ReadAsStringAsync();
                request = JsonConvert.DeserializeObject<RefundRequest>(requestData);
            }
            if (request == null  )
            {
                return new VMRefundResult { result = false,  refundState =-1,    message = "接收不到入参" }; ;
            }

            var payService = AutoFacManager.Resolve<IShopPayService>();
            // Both logs must exist: the payment log by orderNo, then the refund log by orderNo and
            // refundNo together.
            var log = await payService.GetShopPayLog(request.orderNo);//判断是否已存在交易
            if (log == null)
            {
                return new VMRefundResult { result = false, refundState = -1,  shopOrderNo = request.orderNo, shopRefundNo = request.refundNo, message = "找不到订单号" };
            }
            var logRefund = await payService.GetShopRefundLog(request.orderNo, request.refundNo);//判断是否已存在交易
            if (logRefund == null)
            {
                // This failure echoes neither the order number nor the refund number.
                return new VMRefundResult { result = false, refundState = -1,  message = "找不到退款单" };
            }
            // The refund log is marked Processing and is the record passed to SaveRefundLog below.
            logRefund.UploadState = (short)UploadState.Processing;
            // The channel stored on the refund log, not on the payment log, handles the query.
            var shopHttp = factoryShopHttp(request, logRefund.RestfulName);
            if (shopHttp.Item2 == null || shopHttp.Item3 == null)
            {
                return shopHttp.Item1;
            }
            // payOrderNo is taken from the request here, but getRefundResult later overwrites it
            // with the value stamped from logRefund.
            var result = new VMRefundResult() { result = false, shopRefundNo = request.refundNo, payOrderNo = request.payOrderNo, payChannel = shopHttp.Item2.ServiceName };
            RefundResult refundResult = new RefundResult();
            refundResult.PayOrderNo = logRefund.PayOrderNo;
            refundResult.PayTime = logRefund.PayTime;
            refundResult.ShopOrderNo = logRefund.ShopOrderNo;
            refundResult.RefundTime = logRefund.RefundTime;
            request.linkId = Request.Headers.GetValues("linkId").FirstOrDefault();

            try
            {
                refundResult = await shopHttp.Item3.RefundQuery(shopHttp.Item2, request, refundResult);
                // Same 60-second rule as PayQuery, measured from logRefund.ShopRefundTime: a
                // pending result at 90 seconds becomes RefundState -1, at 30 seconds it stays 0.
                if (refundResult.Result == false && refundResult.RefundState == 0 && DateTimeHelper.SecondsSubtract(DateTime.Now, logRefund.ShopRefundTime) > 60)
                {
                    refundResult.RefundState = -1;
                    refundResult.Message = "支付中时间超过1分钟，系统判定为退款失败";
                    DorvavanLogger.LogDebug("Refund", request.linkId, "查询退款结果：支付中时间超过1分钟，系统判定为退款失败", request.orderNo, request.refundNo);
                }
                // Stamped after the query so the returned identifiers and times come from the
                // stored refund log, whatever the handler filled in.
                refundResult.PayOrderNo = logRefund.PayOrderNo;
                refundResult.PayTime = logRefund.PayTime;
                refundResult.ShopOrderNo = logRefund.ShopOrderNo;
                refundResult.RefundTime = logRefund.RefundTime;
                // Only a successful, settled refund is saved; pending and timed-out results leave
                // the stored log unchanged.
                if (refundResult.Result && refundResult.RefundState != 0)
                    payService.SaveRefundLog(logRefund, request, refundResult, shopHttp.Item2.ServiceName);
                result = getRefundResult(result, refundResult);
            }
            catch (Exception ex)
            {
                // An exception reports refundState 0, so the caller sees the refund as still
                // pending; nothing is saved.
                result.refundState = 0;
                result.message = "查询退款结果时异常";
                DorvavanLogger.LogError("Refund", request.linkId, result, ex, request?.orderNo, "查询退款结果");
            }
            return result;
        }

        /// <summary>
        /// 验证支付请求
        /// </summary>
        /// <returns>  </returns>
        private VMResult checkAuth(string orderNo)
        {
            if (!string.IsNullOrWhiteSpace(CyreraOption.ShopMAC) && !CyreraOption.ShopMAC.Contains(CyreraOption.ShopMAC))
            {
                return new VMResult() { result = false, resultCode = -1, message = "请将机器码绑定到平台上" };
            }

            // Each check returns on its first failure, always with resultCode -1; an empty or
            // missing channel list blocks both Pay and Refund.
            if (CyreraOption.ShopRestfuls == null || CyreraOption.ShopRestfuls.Count < 1)
            {
                DorvavanLogger.LogDebug( "checkAuth","","未开启任何有效支付通道", orderNo);
                return new VMResult() { result = false, resultCode = -1, message = "支付服务---未开启任何有效支付通道，请联系代理商开通" };
            }
             
            // A spent balance only blocks when no free channel remains. Example: RemainingAmount 0
            // with one channel at PaymentRate 0 and no Deadline passes; if that channel's Deadline
            // is already past, the request fails.
            if(CyreraOption.RemainingAmount != null && CyreraOption.RemainingAmount <= 0)
            {
                if (!CyreraOption.ShopRestfuls.Any(x => x.PaymentRate <= 0 && (!x.Deadline.HasValue || x.Deadline.Value > DateTime.Now)))
                {   //没有免费的通道
                    DorvavanLogger.LogDebug("checkAuth", "", "余额不足", orderNo);
                    return new VMResult() { result = false, resultCode = -1, message = "支付服务---余额不足，请联系代理商缴费" };
                }

            }
             
            return new VMResult() { result = true };
        }
        /// <summary>
        /// Picks the channel for a payment: prefix match on paymentCode, then a stored service name
        /// override, then the lowest WeightIndex. Item1 holds the failure to return when Item3 is
        /// null.
        /// </summary>
        private Tuple<VMPayResult, VMShopRestful, IShopPayHttp> factoryShopHttp(PayRequest request, string serviceCode = null)
        {
            var result = new VMPayResult() { result = false, shopOrderNo = request.orderNo };
            // Each channel's PrefixCode is compiled as a case-insensitive regex and tested against
            // paymentCode; the first channel in list order that matches wins. IsMatch searches
            // anywhere in the code unless the pattern is anchored.
            var shopRestful = CyreraOption.ShopRestfuls.FirstOrDefault(x => !string.IsNullOrWhiteSpace(request.paymentCode) && !string.IsNullOrWhiteSpace(x.PrefixCode) && new System.Text.RegularExpressions.Regex(x.PrefixCode, System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase).IsMatch(request.paymentCode));
            if (shopRestful != null && shopRestful.Deadline != null && DateTime.Now > shopRestful.Deadline)
                shopRestful = null;//期限已到不能用了
            // A given service name replaces the prefix match entirely, and this lookup ignores
            // Deadline, so queries still reach a channel whose period has ended.
            if (!string.IsNullOrWhiteSpace(serviceCode))
                shopRestful = CyreraOption.ShopRestfuls.FirstOrDefault(x => x.ServiceName == serviceCode);
            // Fallback example: channels with WeightIndex 3 and 1 and no match yields the channel
            // with 1.
            if (shopRestful == null)
                shopRestful = CyreraOption.ShopRestfuls.OrderBy(x => x.WeightIndex).FirstOrDefault();
            if (shopRestful == null)
                return new Tuple<VMPayResult, VMShopRestful, IShopPayHttp>(result, shopRestful, null);
            // Only the weight fallback can still be expired here, since an expired prefix match
            // was cleared above; an expired fallback returns the message with a null handler.
            if (string.IsNullOrWhiteSpace(serviceCode) && shopRestful.Deadline != null && DateTime.Now > shopRestful.Deadline)
            {
                result.resultCode = -1;
                result.message = "支付服务---使用期已到，请让代理商联系我们";
                return new Tuple<VMPayResult, VMShopRestful, IShopPayHttp>(result, shopRestful, null);
            }
            else
            {
                // The handler is resolved using the channel's ServiceName as key.
                var shopHttp = AutoFacManager.Resolve<IShopPayHttp>(shopRestful.ServiceName);
                return new Tuple<VMPayResult, VMShopRestful, IShopPayHttp>(null, shopRestful, shopHttp);
            }
        }
        /// <summary>
        /// Refund variant: no prefix matching and no Deadline check; the lowest WeightIndex is the
        /// default, replaced by the channel named in serviceCode when one is given, and a missing
        /// channel yields refundState -1.
        /// </summary>
        private Tuple<VMRefundResult, VMShopRestful, IShopPayHttp> factoryShopHttp(RefundRequest request, string serviceCode = null)
        {
            var result = new VMRefundResult() { result = false, shopOrderNo = request.orderNo, shopRefundNo = request.refundNo };
            var shopRestful = CyreraOption.ShopRestfuls.OrderBy(x => x.WeightIndex).FirstOrDefault();//按权重
            if (!string.IsNullOrWhiteSpace(serviceCode))
                shopRestful = CyreraOption.ShopRestfuls.FirstOrDefault(x => x.ServiceName == serviceCode);
            if (shopRestful == null)
            {
                return new Tuple<VMRefundResult, VMShopRestful, IShopPayHttp>(new VMRefundResult() { result = false, refundState = -1, message = "找不到通道" }, shopRestful, null);
            }
            var shopHttp = AutoFacManager.Resolve<IShopPayHttp>( shopRestful.ServiceName);
            return new Tuple<VMRefundResult, VMShopRestful, IShopPayHttp>(null, shopRestful, shopHttp);
        }

        /// <summary>
        /// 一个商品的数量不能为小数(1.1)为真因情况，商品数量要改成1， 然后商品价格为1.1 
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        private PayRequest madeGoods(PayRequest request)
        {
            // Rewrites fractional quantities in place. Example: quantity "2.5" and price "4"
            // become quantity "1" and price "10.0", since decimal 2.5 × 4 keeps one decimal place.
            if (request.goods != null && request.goods.Length > 0)
            {

                for (int i = 0; i < request.goods.Length; i++)
                {
                    if (request.goods[i].quantity != null && request.goods[i].quantity.Contains("."))
                    {
                        // Convert.ToDecimal parses with the current culture; an item whose
                        // quantity or price cannot be converted is left unchanged.
                        try
                        {
                            decimal quantity = Convert.ToDecimal(request.goods[i].quantity);
                            decimal price = Convert.ToDecimal(request.goods[i].price);
                            request.goods[i].quantity = "1";
                            request.goods[i].price = (quantity * price).ToString();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            return request;
        }
        /// <summary>
        /// Maps the leading digits of a payment code to a display label; checks run top to bottom,
        /// the first matching prefix wins, and unmatched codes give "未知".
        /// </summary>
        private string paymentMode(string paymentCode)
        {
            if (paymentCode.StartsWith("10") ||
 paymentCode.StartsWith("11") ||
 paymentCode.StartsWith("12") ||
 paymentCode.StartsWith("13") ||
 paymentCode.StartsWith("14") ||
 paymentCode.StartsWith("15")) return "微信";
            if (paymentCode.StartsWith("25") ||
 paymentCode.StartsWith("26") ||
 paymentCode.StartsWith("27") ||
 paymentCode.StartsWith("28") ||
 paymentCode.StartsWith("29") ||
 paymentCode.StartsWith("30")) return "支付宝";
            if (paymentCode.StartsWith("62")) return "银联";
            if (paymentCode.StartsWith("0100")) return "数字人民币";
            if (paymentCode.StartsWith("01002")) return "工行";
            if (paymentCode.StartsWith("01003")) return "农行";
            if (paymentCode.StartsWith("01004")) return "中行";
            if (paymentCode.StartsWith("01005")) return "建行";
            if (paymentCode.StartsWith("01007")) return "网商";
            if (paymentCode.StartsWith("01008")) return "邮储";
            if (paymentCode.StartsWith("01009")) return "交通银行";
            return "未知";
        }

        /// <summary>
        /// Copies every field of the channel result into the response, so shopOrderNo set earlier
        /// is replaced by the handler's value; payTime is formatted as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        private VMPayResult getPayResult(VMPayResult result, PayResult payResult)
        {
            result.shopOrderNo = payResult.ShopOrderNo;
            result.payMoney = payResult.PayMoney;
            result.bankOrderNo = payResult.BankOrderNo;
            result.payOrderNo = payResult.PayOrderNo;
            result.payTime = payResult.PayTime.ToString("yyyy-MM-dd HH:mm:ss");
            result.result = payResult.Result;
            result.resultCode = payResult.ResultCode;
            result.message = payResult.Message;
            result.payState = payResult.PayState;
            return result;
        }
        /// <summary>
        /// Same mapping for refunds; both pay and refund times use the yyyy-MM-dd HH:mm:ss format,
        /// and the earlier identifiers in result are overwritten.
        /// </summary>
        private VMRefundResult getRefundResult(VMRefundResult result, RefundResult refundResult)
        {

            result.shopRefundNo = refundResult.ShopRefundNo;
            result.shopOrderNo = refundResult.ShopOrderNo;
            result.refundMoney = refundResult.RefundMoney;
            result.refundOrderNo = refundResult.RefundOrderNo;
            result.payOrderNo = refundResult.PayOrderNo;
            result.bankOrderNo = refundResult.BankOrderNo;
            result.payTime = refundResult.PayTime.ToString("yyyy-MM-dd HH:mm:ss");
            result.refundTime = refundResult.RefundTime.ToString("yyyy-MM-dd HH:mm:ss");
            result.result = refundResult.Result;
            result.refundState = refundResult.RefundState;
            result.resultCode = refundResult.ResultCode;
            result.message = refundResult.Message;
            return result;
        }
    }
}
