/*
 * Drives the pay Web API over HTTP at the ShopServices address held by the shared ServiceFixture,
 * checking the JSON answers and then the rows the repository stored. Every order number is built
 * from a fresh GUID, so tests sharing the database never collide. The constructor installs a
 * two-channel list before each test and Dispose clears it, so a test that changes
 * CyreraOption.ShopRestfuls affects only itself. Pay, PayQuery, Refund and RefundQuery are called
 * in the order an order passes through them, with StandInBankPay.MarkPaid switching an order to
 * paid between calls.
 */
using Cyrera.Core;
using Cyrera.Repository;
using Cyrera.ShopServices;
using Newtonsoft.Json.Linq;
using ShopPayChannel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Cyrera.Tests
{
    /// <summary>
    /// The pay service's Web API through BraroNor's Startup on the OWIN stand-in. Behind the
    /// licence check, CyreraOption.ShopRestfuls is set as a successful authorisation would set it.
    /// </summary>
    [Collection("service")]
    public class PayApiTests : IDisposable
    {
        private readonly ServiceFixture _service;
        /// <summary>
        /// xUnit builds a new instance for each test, so headers one test adds to this client never
        /// reach another.
        /// </summary>
        private readonly HttpClient _http = new HttpClient();

        public PayApiTests(ServiceFixture service)
        {
            _service = service;
            // A payment code such as "134567" matches "^13" and not "^99", so the tests expect
            // StandInBankPay although "Missing" has the higher WeightIndex.
            CyreraOption.ShopRestfuls = new List<VMShopRestful>
            {
                new VMShopRestful { ServiceName = "Missing", WeightIndex = 2, PrefixCode = "^99" },
                new VMShopRestful { ServiceName = "StandInBankPay", WeightIndex = 1, PrefixCode = "^13" }
            };
        }

        public void Dispose()
        {
            // The list is a shared static, so it is cleared before the next test of the collection
            // runs.
            CyreraOption.ShopRestfuls = null;
        }

        private (HttpStatusCode status, JObject body) call(string action, object body = null)
        {
            // A null body sends a GET; any other body is serialised to JSON and POSTed. Both block
            // on .Result.
            var response = body == null
                ? _http.GetAsync(_service.Url + "shopapi/ShopPay/" + action).Result
                : _http.PostAsync(_service.Url + "shopapi/ShopPay/" + action, new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json")).Result;
            // The body is parsed as a JSON object whatever the status code, so even the 500 answer
            // must be JSON.
            return (response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
        }

        private static string order() => "order-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void TestAnswersWithTheTimeAndTheFilterLogsTheLinkId()
        {
            var linkId = "link" + Guid.NewGuid().ToString("N");
            // The filter is expected to write this header's value into the Verbose log checked
            // below, whose file is named by today's date in yyyy-MM-dd form.
            _http.DefaultRequestHeaders.Add("linkId", linkId);
            var (status, body) = call("test");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True((bool)body["result"]);
            Assert.True(DateTime.TryParse((string)body["data"], out _));
            Assert.Contains(linkId, File.ReadAllText(Path.Combine(ServiceFixture.Folder, "logs", "Verbose", DateTime.Now.ToString("yyyy-MM-dd") + ".log")));
        }

        [Fact]
        public void AuthIsRefusedByThePlatformAndSaysThereIsNoChannel()
        {
            // With no channel list, Auth still answers result true with the no-channel message and
            // leaves the list null; Pay and Refund then refuse.
            CyreraOption.ShopRestfuls = null;
            var (_, body) = call("Auth");
            Assert.True((bool)body["result"]);
            Assert.Equal("无有效的通道", (string)body["message"]);
            Assert.Null(CyreraOption.ShopRestfuls);
            var pay = call("Pay", new { orderNo = order(), paymentCode = "134", payMoney = 1m }).body;
            Assert.False((bool)pay["result"]);
            Assert.Contains("未开启任何有效支付通道", (string)pay["message"]);
            Assert.Contains("未开启任何有效支付通道", (string)call("Refund", new { orderNo = order(), refundNo = "r", refundMoney = 1m }).body["message"]);
        }

        [Fact]
        public void PayChecksItsFields()
        {
            // Each body breaks one rule: empty order number, empty payment code or a zero amount.
            // Each gets the same validation message.
            foreach (var bad in new object[] { new { orderNo = "", paymentCode = "134", payMoney = 1m }, new { orderNo = order(), paymentCode = "", payMoney = 1m }, new { orderNo = order(), paymentCode = "134", payMoney = 0m } })
                Assert.Equal("参数校验不通过", (string)call("Pay", bad).body["message"]);
        }

        [Fact]
        public void UnpaidOrderIsLoggedThenPaidOnceAndNotTwice()
        {
            var no = order();
            // The order is not yet marked paid, so the first attempt answers payState 0 but names
            // the channel and stores a log with PayResult false and 12.5.
            var first = call("Pay", new { orderNo = no, paymentCode = "134567", payMoney = 12.5m }).body;
            Assert.False((bool)first["result"]);
            Assert.Equal(0, (int)first["payState"]);
            Assert.Equal("StandInBankPay", (string)first["payChannel"]);
            var log = new ShopPayLogRepository().GetShopPayLog(no).Result;
            Assert.False(log.PayResult);
            Assert.Equal(12.5m, log.PayMoney);

            // StandInBankPay now reports the order paid, so the same request succeeds and the bank
            // order number is "BANK" followed by the order number.
            StandInBankPay.MarkPaid(no);
            var paid = call("Pay", new { orderNo = no, paymentCode = "134567", payMoney = 12.5m }).body;
            Assert.True((bool)paid["result"]);
            Assert.Equal(1, (int)paid["payState"]);
            Assert.Equal("BANK" + no, (string)paid["bankOrderNo"]);
            Assert.True(new ShopPayLogRepository().GetShopPayLog(no).Result.PayResult);

            // A third submit of an order already paid is refused rather than paid again.
            Assert.Equal("不能重复提交已成功的支付订单", (string)call("Pay", new { orderNo = no, paymentCode = "134567", payMoney = 12.5m }).body["message"]);
        }

        [Fact]
        public void PayQueryAsksTheChannelAndFailsAnOrderUnpaidForOverAMinute()
        {
            Assert.Equal("找不到订单号", (string)call("PayQuery", new { orderNo = order() }).body["message"]);

            var paidNo = order();
            // Pay creates the log while the order is unpaid; after MarkPaid the query must ask the
            // channel and set PayResult to true.
            call("Pay", new { orderNo = paidNo, paymentCode = "134", payMoney = 3m });
            StandInBankPay.MarkPaid(paidNo);
            var paid = call("PayQuery", new { orderNo = paidNo }).body;
            Assert.True((bool)paid["result"]);
            Assert.Equal(1, (int)paid["payState"]);
            Assert.True(new ShopPayLogRepository().GetShopPayLog(paidNo).Result.PayResult);

            var lateNo = order();
            // The log is written straight through the service with an order time two minutes back
            // and an empty result, so the query declares it failed with payState -1.
            AutoFacManager.Resolve<IShopPayService>().SavePayLog(new ShopPayLog { UploadState = (short)UploadState.Un },
                new PayRequest { orderNo = lateNo, paymentCode = "134", payMoney = 3m, orderTime = DateTime.Now.AddMinutes(-2) }, new PayResult(), "StandInBankPay");
            var late = call("PayQuery", new { orderNo = lateNo }).body;
            Assert.Equal(-1, (int)late["payState"]);
            Assert.Contains("系统判定为支付失败", (string)late["message"]);
        }

        [Fact]
        public void RefundNeedsThePayLogAndRefundsOnce()
        {
            Assert.Equal("找不到订单号", (string)call("Refund", new { orderNo = order(), refundNo = "r", refundMoney = 1m }).body["message"]);
            // An unknown order with an empty refund number gets the validation message, not the
            // not-found one, so the field check comes first.
            Assert.Equal("参数校验不通过", (string)call("Refund", new { orderNo = order(), refundNo = "", refundMoney = 1m }).body["message"]);

            var no = order();
            var r1 = "r" + no;
            // Marked paid before Pay, so the first Pay succeeds and leaves a log for the refund to
            // find; payOrderNo comes back as "PAY" plus the order number.
            StandInBankPay.MarkPaid(no);
            call("Pay", new { orderNo = no, paymentCode = "134", payMoney = 8m });
            var refund = call("Refund", new { orderNo = no, refundNo = r1, refundMoney = 8m }).body;
            Assert.True((bool)refund["result"]);
            Assert.Equal(1, (int)refund["refundState"]);
            Assert.Equal("PAY" + no, (string)refund["payOrderNo"]);
            Assert.True(new ShopPayLogRepository().GetShopRefundLog(no, r1).Result.RefundResult);
            // The same refund number a second time is refused, and a refund number never used is
            // reported as not found.
            Assert.Equal("此退款单不能重复退", (string)call("Refund", new { orderNo = no, refundNo = r1, refundMoney = 8m }).body["message"]);

            var query = call("RefundQuery", new { orderNo = no, refundNo = r1 }).body;
            Assert.True((bool)query["result"]);
            Assert.Equal(1, (int)query["refundState"]);
            Assert.Equal("找不到退款单", (string)call("RefundQuery", new { orderNo = no, refundNo = "r2" }).body["message"]);
        }

        [Fact]
        public void AnExceptionIsAnsweredByTheFilter()
        {
            // A single channel with PrefixCode "(" and no WeightIndex; the Pay below is expected
            // to throw inside the service.
            CyreraOption.ShopRestfuls = new List<VMShopRestful> { new VMShopRestful { ServiceName = "StandInBankPay", PrefixCode = "(" } };
            var (status, body) = call("Pay", new { orderNo = order(), paymentCode = "134", payMoney = 1m });
            // The exception filter answers HTTP 500 with resultCode 500 and its own message.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Equal(500, (int)body["resultCode"]);
            Assert.Equal("stda系统内部出错", (string)body["message"]);
        }
    }
}
