/*
 * Records payment and refund outcomes as log rows, answers lookups on them, and uploads the rows
 * to the platform at CyreraOption.PlatformUrl. SavePayLog and SaveRefundLog fill a log from the
 * request and result, give it an id and stamp it with getHashCode, an MD5 of the JSON of chosen
 * fields. The push methods read the logs in batches through a growing id cursor and ask the
 * platform for the hash it holds for each id. Rows whose stored hash matches are marked through
 * the repository; the rest are posted as gzip-compressed JSON with a clientId header. The upload
 * therefore depends on the hash being computed the same way when a log is saved and when it is
 * pushed.
 */
using Cyrera.Core;
using Cyrera.Repository;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Cyrera.ShopServices
{
    /// <summary>
    /// With no Lifetime given, the attribute carries its default of Transient.
    /// </summary>
    [InjectionServiceAttribute]
    public class ShopPayService : IShopPayService
    {
        private readonly IShopPayLogRepository _logRepository;
        /// <summary>
        /// Used only for the pause between uploaded batches in PushShopPay and PushShopRefund; each
        /// instance has its own Random.
        /// </summary>
        private readonly Random _r;
        public ShopPayService(IShopPayLogRepository logRepository)
        {
            _r = new Random();
            _logRepository = logRepository;
        }

        /// <summary>
        /// 获取某笔门店业务订单的支付结果记录
        /// </summary>
        /// <param name="shopOrderNo">门店内单号</param>
        /// <param name="restfulName">门店接口</param>
        /// <returns></returns>
        public async Task<PayResult> GetShopPayResult(string shopOrderNo, string restfulName)
        {
            // Fetches every log for this order and interface, failed attempts included; the paid
            // one is picked from them below.
            var payLogs = await _logRepository.GetAsync<ShopPayLog>(x => x.ShopOrderNo == shopOrderNo && x.RestfulName == restfulName);
            // Returns null both when no logs come back and when none of them succeeded, so a
            // caller cannot tell "never logged" from "logged but unpaid".
            if (payLogs != null && payLogs.Any(x => x.PayResult))
            {
                // If several logs succeeded, the first in the order the repository returned wins;
                // no ordering is applied here.
                var payLog = payLogs.FirstOrDefault(x => x.PayResult);
                return new PayResult()
                {
                    BankOrderNo = payLog.BankOrderNo,
                    PayMoney = payLog.PayMoney,
                    PayOrderNo = payLog.PayOrderNo,
                    PayTime = payLog.PayTime,
                    ShopOrderNo = payLog.ShopOrderNo
                };
            }
            return null;
        }

        /// <summary>
        /// 查询门店支付日志
        /// </summary>
        public async Task<ShopPayLog> GetShopPayLog(string shopOrderNo)
        {
            // Passes straight through; if an order has several logs, the choice of row is left to
            // the repository.
            return await _logRepository.GetShopPayLog(shopOrderNo);
        }

        /// <summary>
        /// 查询门店退款支付日志
        /// </summary>
        public async Task<ShopRefundLog> GetShopRefundLog(string shopOrderNo, string shopRefundNo)
        {
            return await _logRepository.GetShopRefundLog(shopOrderNo, shopRefundNo);
        }

        /// <summary>
        /// 保存支付日志
        /// </summary>
        public void SavePayLog(ShopPayLog log, PayRequest request, PayResult result, string restfulName)
        {
            // Every failure, the repository save included, is caught and only logged as a warning,
            // so the caller goes on unaware that the log was not stored.
            try
            {
                // Request and result values overwrite the log only when they look set: dates after
                // MinDate (1753-01-01), amounts above zero, non-blank strings; otherwise a value
                // already on the passed-in log is kept.
                if (request.orderTime > DateTimeHelper.MinDate) log.ShopOrderTime = request.orderTime;
                if (request.payMoney > 0) log.PayMoney = request.payMoney;
                // Elapsed time is kept only for calls slower than ten seconds: 4.2 leaves
                // HttpElapsedSeconds as it was, 12.5 stores 12.5.
                if (result.ElapsedSeconds > 10) log.HttpElapsedSeconds = result.ElapsedSeconds;
                if (!string.IsNullOrWhiteSpace(request.paymentCode)) log.PaymentCode = request.paymentCode;
                if (!string.IsNullOrWhiteSpace(request.orderNo)) log.ShopOrderNo = request.orderNo;
                if (!string.IsNullOrWhiteSpace(result.PayOrderNo)) log.PayOrderNo = result.PayOrderNo;
                if (!string.IsNullOrWhiteSpace(result.BankOrderNo)) log.BankOrderNo = result.BankOrderNo;
                if (result.PayTime > DateTimeHelper.MinDate) log.PayTime = result.PayTime;
                if (!string.IsNullOrWhiteSpace(restfulName)) log.RestfulName = restfulName;
                // A new id is drawn only when the log has none (below 1), so saving the same log
                // object again keeps its id.
                if (log.ShopPayId < 1) log.ShopPayId = IDGenerator.NextId();
                // Falls back to the save time when neither the log nor the result carried a
                // PayTime after MinDate.
                if (log.PayTime <= DateTimeHelper.MinDate) log.PayTime = DateTime.Now;
                // Outcome fields are copied unconditionally, so saving a failed result onto a log
                // object that held a success overwrites it.
                log.PayResult = result.Result;
                log.PayState = result.PayState;
                log.HttpStatusCode = result.ResultCode;
                // Must come after every field above is set, because the push methods compare this
                // value with the platform's copy; taking it earlier would store a hash of stale
                // values.
                log.HashCode = getHashCode(log);
                _logRepository.SaveShopPayLog(log);
            }
            catch (Exception ex)
            {
                // Logged under the savePayLog tag with the request's linkId and both objects.
                DorvavanLogger.LogWarn("savePayLog", request.linkId, new { request = request, result = result }, ex);
            }
        }

        /// <summary>
        /// 保存退款结果日志
        /// </summary>
        public void SaveRefundLog(ShopRefundLog log, RefundRequest request, RefundResult result, string restfulName)
        {
            try
            {
                // Only refund time, refund money and slow elapsed time are guarded; the fields
                // below are copied as they come, so a null or empty value in the result clears
                // what the log held.
                if (request.refundTime > DateTimeHelper.MinDate) log.ShopRefundTime = request.refundTime;
                if (request.refundMoney > 0) log.RefundMoney = request.refundMoney;
                if (result.ElapsedSeconds > 10) log.HttpElapsedSeconds = result.ElapsedSeconds;
                log.ShopRefundNo = request.refundNo;
                log.ShopOrderNo = result.ShopOrderNo;
                log.RefundResult = result.Result;
                log.RefundOrderNo = result.RefundOrderNo;
                log.PayOrderNo = result.PayOrderNo;
                log.BankOrderNo = result.BankOrderNo;
                log.PayTime = result.PayTime;
                log.RefundTime = result.RefundTime;
                log.RefundState = result.RefundState;
                log.HttpStatusCode = result.ResultCode;
                log.RestfulName = restfulName;
                // Same defaults as SavePayLog: a new id when below 1, and the current time when
                // RefundTime is not after MinDate.
                if (log.ShopRefundId < 1) log.ShopRefundId = IDGenerator.NextId();
                if (log.RefundTime <= DateTimeHelper.MinDate) log.RefundTime = DateTime.Now;
                // Taken last for the same reason as in SavePayLog, so the hash covers the final
                // field values.
                log.HashCode = getHashCode(log);
                _logRepository.SaveShopRefundLog(log);
            }
            catch (Exception ex)
            {
                // Failures are swallowed and logged under the same savePayLog tag used for pay
                // logs.
                DorvavanLogger.LogWarn("savePayLog", request.linkId, new { request = request, result = result }, ex);
            }
        }

        /// <summary>
        /// 推送门店支付的日志
        /// </summary>
        /// <returns></returns>
        public async Task<VMResult> PushShopPay()
        {
            // Cursor for the batches: 0 for the first read, then the largest id of each batch; the
            // loop ends only when the repository returns nothing for the current cursor.
            long payId = 0;
            try
            {
                while (true)
                {
                    // Any failure in one batch returns at once with result false and the exception
                    // message; batches already handled keep their state.
                    try
                    {
                        var logs = (await _logRepository.GetShopPayLogs(payId))?.ToList();
                        if (logs == null || logs.Count < 1)
                        {
                            break;
                        }
                        // For a batch with ids 5, 7 and 9 the cursor becomes 9, and the query
                        // string below is ids=5,7,9.
                        payId = logs.Max(x => x.ShopPayId);
                        var shopPayIds = string.Join(",", logs.Select(x => x.ShopPayId).ToArray());
                        // Asks the platform which of these ids it already holds; headers are
                        // cleared first so only the shop's clientId is sent.
                        var syncPay = await HttpClientHelper.GetAsync(CyreraOption.PlatformUrl + "shop/shoppayids?ids=" + shopPayIds, client =>
                        {
                            client.DefaultRequestHeaders.Clear();
                            client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                        });
                        // The reply is read as a map from log id to the hash the platform holds
                        // for that log.
                        var mapId = HttpClientHelper.CheckMessage<Dictionary<long, string>>(syncPay);
                        var data = new List<ShopPayLog>();
                        // With no map, or an empty one, every log in the batch counts as unsent
                        // and is posted.
                        if (mapId != null && mapId.data != null && mapId.data.Count > 0)
                        {
                            var logIds = new List<long>();
                            foreach (var log in logs)
                            {
                                // Example: reply {5:"a1", 7:"b2"}; log 5 with hash a1 is marked,
                                // log 7 with another hash and log 9 with no entry are posted.
                                if (mapId.data.ContainsKey(log.ShopPayId) && log.HashCode == mapId.data[log.ShopPayId])
                                {
                                    logIds.Add(log.ShopPayId);
                                }
                                else
                                {
                                    data.Add(log);
                                }
                            }
                            if (logIds.Count > 0)
                            {
                                // Only logs confirmed with an equal hash are marked here; posted
                                // logs are marked by a later pass once the platform reports their
                                // hash.
                                _logRepository.UpdateShopPayLog(logIds.ToArray());
                            }
                        }
                        else
                        {
                            data = logs;
                        }
                        // When every log was already confirmed nothing is posted, and the next
                        // batch is read at once without the pause of 1000 to 2999 ms (Next
                        // excludes its upper bound) that follows a post.
                        if (data == null || data.Count < 1)
                        {
                            continue;//没有数据，
                        }
                        //处理日志
                        await HttpClientHelper.PostAsync(CyreraOption.PlatformUrl + "shop/ShopPayLog",
                            GZipStreamHelper.Compress(JsonConvert.SerializeObject(data), Encoding.UTF8),
                            client =>
                            {
                                client.DefaultRequestHeaders.Clear();
                                client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                            });
                        //随机等待1-3秒，避免线程堵塞
                        Thread.Sleep(_r.Next(1000, 3000));
                    }
                    catch (Exception ex)
                    {
                        return new VMResult() { result = false, message = ex.Message };
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached once the cursor runs past the last log.
            return new VMResult() { result = true };
        }

        /// <summary>
        /// 推送门店退款退款的日志
        /// </summary>
        /// <returns></returns>
        public async Task<VMResult> PushShopRefund()
        {
            // Same batching, confirm-or-post steps and pause as PushShopPay, keyed by ShopRefundId
            // and the refund endpoints.
            long refundId = 0;
            try
            {
                while (true)
                {
                    try
                    {
                        var logs = (await _logRepository.GetShopRefundLogs(refundId))?.ToList();
                        if (logs == null || logs.Count < 1)
                        {
                            break;
                        }
                        refundId = logs.Max(x => x.ShopRefundId);
                        var shopRefundIds = string.Join(",", logs.Select(x => x.ShopRefundId).ToArray());
                        var syncRefund = await HttpClientHelper.GetAsync(CyreraOption.PlatformUrl + "shop/shoprefundids?ids=" + shopRefundIds, client =>
                        {
                            client.DefaultRequestHeaders.Clear();
                            client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                        });
                        var mapId = HttpClientHelper.CheckMessage<Dictionary<long, string>>(syncRefund);
                        var data = new List<ShopRefundLog>();
                        if (mapId != null && mapId.data != null && mapId.data.Count > 0)
                        {
                            var logIds = new List<long>();
                            foreach (var log in logs)
                            {
                                // A refund log is marked only when the platform knows its id and
                                // holds the same hash; a missing id or a different hash sends it
                                // again.
                                if (mapId.data.ContainsKey(log.ShopRefundId) && log.HashCode == mapId.data[log.ShopRefundId])
                                {
                                    logIds.Add(log.ShopRefundId);
                                }
                                else
                                {
                                    data.Add(log);
                                }
                            }
                            if (logIds.Count > 0)
                            {
                                // Posted refund logs are likewise marked only on a later pass that
                                // sees a matching hash.
                                _logRepository.UpdateShopRefundLog(logIds.ToArray());
                            }
                        }
                        else
                        {
                            data = logs;
                        }
                        if (data == null || data.Count < 1)
                        {
                            continue;//没有数据，
                        }
                        //处理日志
                        await HttpClientHelper.PostAsync(CyreraOption.PlatformUrl + "shop/ShopRefundLog",
                            GZipStreamHelper.Compress(JsonConvert.SerializeObject(data), Encoding.UTF8),
                            client =>
                            {
                                client.DefaultRequestHeaders.Clear();
                                client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                            });
                        //随机等待1-3秒，避免线程堵塞
                        Thread.Sleep(_r.Next(1000, 3000));
                    }
                    catch (Exception ex)
                    {
                        // Returns on the first failing batch, so later refund logs wait for the
                        // next call.
                        return new VMResult() { result = false, message = ex.Message };
                    }
                }
            }
            catch (Exception)
            {
            }
            return new VMResult() { result = true };
        }

        /// <summary>
        /// Runs the pay upload and then the refund upload in one call, with diagnostic logging, no
        /// pause between batches and one catch around both; an error in the pay loop means no
        /// refund logs are pushed on that call.
        /// </summary>
        public async Task<VMResult> PushShopLog()
        {
            long payId = 0;
            long refundId = 0;
            try
            {
                //上传支付日志
                while (true)
                {
                    var logs = (await _logRepository.GetShopPayLogs(payId))?.ToList();
                    if (logs == null || logs.Count < 1)
                    {
                        break;
                    }
                    payId = logs.Max(x => x.ShopPayId);
                    var shopPayIds = string.Join(",", logs.Select(x => x.ShopPayId).ToArray());
                    // Recomputes each pay log's hash from its present fields before the
                    // comparison, logging rows whose stored value differs; the new value is set
                    // only on these in-memory objects and is not written back to the repository
                    // here.
                    logs.ForEach(log =>
                    {
                        var hashCode = getHashCode(log);
                        if (log.HashCode != hashCode)
                        {
                            DorvavanLogger.LogInfo("数据hascode变更", JsonConvert.SerializeObject(log));
                        }
                        log.HashCode = hashCode;
                    });
                    var syncPay = await HttpClientHelper.GetAsync(CyreraOption.PlatformUrl + "shop/shoppayids?ids=" + shopPayIds, client =>
                    {
                        client.DefaultRequestHeaders.Clear();
                        client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                    });
                    var mapId = HttpClientHelper.CheckMessage<Dictionary<long, string>>(syncPay);
                    var data = new List<ShopPayLog>();
                    if (mapId != null && mapId.data != null && mapId.data.Count > 0)
                    {
                        var logIds = new List<long>();
                        foreach (var log in logs)
                        {
                            if (mapId.data.ContainsKey(log.ShopPayId) && log.HashCode == mapId.data[log.ShopPayId])
                            {
                                logIds.Add(log.ShopPayId);
                            }
                            else
                            {
                                var req = new PayLog()
                                {
                                    ShopPayId = log.ShopPayId,
                                    ShopOrderTime = log.ShopOrderTime,
                                    PaymentCode = log.PaymentCode,
                                    ShopOrderNo = log.ShopOrderNo,
                                    PayMoney = log.PayMoney,
                                    BankOrderNo = log.BankOrderNo,
                                    PayOrderNo = log.PayOrderNo,
                                    PayTime = log.PayTime,
                                    PayResult = log.PayResult,
                                    HttpStatusCode = log.HttpStatusCode,
                                    RestfulName = log.RestfulName
                                };
                                // For each mismatch, logs the row, a PayLog copy, the platform's
                                // hash (empty when it does not know the id) and the locally
                                // computed hash.
                                DorvavanLogger.LogInfo("ayLogMd5不相同", JsonConvert.SerializeObject(log)
                                     + "，" + JsonConvert.SerializeObject(req)
                                     + "，MD5值1：" + (mapId.data.ContainsKey(log.ShopPayId) ? mapId.data[log.ShopPayId] : "")
                                     + "，MD5值2：" + getHashCode(log));
                                data.Add(log);
                            }
                        }
                        if (logIds.Count > 0)
                        {
                            DorvavanLogger.LogInfo("ShopPayLogRequest", logIds.Count.ToString(), JsonConvert.SerializeObject(logIds));
                            // Logs how many ids are marked and which ones before marking them.
                            _logRepository.UpdateShopPayLog(logIds.ToArray());
                        }
                    }
                    else
                    {
                        data = logs;
                    }
                    if (data == null || data.Count < 1)
                    {
                        DorvavanLogger.LogInfo("没有数据");
                        // Skips the post and reads the next batch from the advanced cursor.
                        continue;//没有数据，
                    }
                    // Logs the whole batch, rows just marked included, not only the ones about to
                    // be posted.
                    DorvavanLogger.LogInfo("推送日志", logs.Count.ToString(), JsonConvert.SerializeObject(logs));    
                    //处理日志
                    await HttpClientHelper.PostAsync(CyreraOption.PlatformUrl + "shop/ShopPayLog",
                        GZipStreamHelper.Compress(JsonConvert.SerializeObject(data), Encoding.UTF8),
                        client =>
                        {
                            client.DefaultRequestHeaders.Clear();
                            client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                        });
                }

                //上传支付退款日志
                while (true)
                {
                    // Unlike the pay loop, refund hashes are not recomputed; the stored HashCode
                    // is compared as saved.
                    var logs = (await _logRepository.GetShopRefundLogs(refundId))?.ToList();
                    if (logs == null || logs.Count < 1)
                    {
                        break;
                    }
                    refundId = logs.Max(x => x.ShopRefundId);
                    var shopRefundIds = string.Join(",", logs.Select(x => x.ShopRefundId).ToArray());
                    var syncRefund = await HttpClientHelper.GetAsync(CyreraOption.PlatformUrl + "shop/shoprefundids?ids=" + shopRefundIds, client =>
                    {
                        client.DefaultRequestHeaders.Clear();
                        client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                    });
                    var mapId = HttpClientHelper.CheckMessage<Dictionary<long, string>>(syncRefund);
                    var data = new List<ShopRefundLog>();
                    if (mapId != null && mapId.data != null && mapId.data.Count > 0)
                    {
                        var logIds = new List<long>();
                        foreach (var log in logs)
                        {
                            if (mapId.data.ContainsKey(log.ShopRefundId) && log.HashCode == mapId.data[log.ShopRefundId])
                            {
                                logIds.Add(log.ShopRefundId);
                            }
                            else
                            {
                                data.Add(log);
                            }
                        }

                        if (logIds.Count > 0)
                        {
                            _logRepository.UpdateShopRefundLog(logIds.ToArray());
                        }
                    }
                    else
                    {
                        data = logs;
                    }
                    if (data == null || data.Count < 1)
                    {
                        continue;//没有数据，
                    }

                    // As with pay logs, the whole batch is logged, not only the rows in data.
                    DorvavanLogger.LogInfo("推送退款日志", logs.Count.ToString(), JsonConvert.SerializeObject(logs));

                    //处理日志
                    await HttpClientHelper.PostAsync(CyreraOption.PlatformUrl + "shop/ShopRefundLog",
                        GZipStreamHelper.Compress(JsonConvert.SerializeObject(data), Encoding.UTF8),
                        client =>
                        {
                            client.DefaultRequestHeaders.Clear();
                            client.DefaultRequestHeaders.Add("clientId", CyreraOption.ShopClientId);
                        });
                }
            }
            catch (Exception ex)
            {
                // Any error from either loop ends here, is logged with its stack trace and
                // returned as result false.
                DorvavanLogger.LogInfo("推送日志异常", ex.Message, ex.StackTrace);
                return new VMResult() { result = false, message = ex.Message };
            }
            return new VMResult() { result = true };
        }

        /// <summary>
        /// Hashes only the fields copied below, so HttpElapsedSeconds and the stored HashCode never
        /// affect it; changing this field list changes the hash of every row, and a recomputed hash
        /// would no longer match the platform's value for rows sent earlier.
        /// </summary>
        private string getHashCode(ShopPayLog log)
        {
            var req = new PayLog()
            {
                ShopPayId = log.ShopPayId,
                ShopOrderTime = log.ShopOrderTime,
                PaymentCode = log.PaymentCode,
                ShopOrderNo = log.ShopOrderNo,
                PayMoney = log.PayMoney,
                BankOrderNo = log.BankOrderNo,
                PayOrderNo = log.PayOrderNo,
                PayTime = log.PayTime,
                PayResult = log.PayResult,
                HttpStatusCode = log.HttpStatusCode,
                RestfulName = log.RestfulName,
                PayState = log.PayState
            };
            return SecurityHelper.MD5Encrypt32(JsonConvert.SerializeObject(req));
        }

        /// <summary>
        /// Refund counterpart of the pay hash, over the refund fields below; elapsed time is left
        /// out here too, and the same care applies when changing the copied fields.
        /// </summary>
        private string getHashCode(ShopRefundLog log)
        {
            var req = new RefundLog()
            {
                ShopRefundId = log.ShopRefundId,
                RefundMoney = log.RefundMoney,
                RefundOrderNo = log.RefundOrderNo,
                RefundResult = log.RefundResult,
                RefundTime = log.RefundTime,
                ShopRefundNo = log.ShopRefundNo,
                ShopRefundTime = log.ShopRefundTime,
                RefundState = log.RefundState,
                ShopOrderNo = log.ShopOrderNo,
                BankOrderNo = log.BankOrderNo,
                PayOrderNo = log.PayOrderNo,
                PayTime = log.PayTime,
                HttpStatusCode = log.HttpStatusCode,
                RestfulName = log.RestfulName
            };
            return SecurityHelper.MD5Encrypt32(JsonConvert.SerializeObject(req));
        }
    }
}
