/*
 * Checks the service's background work against the platform and the file system: the push jobs
 * that upload unsent pay and refund logs, the push methods while the database cannot be reached,
 * the shop authorisation calls, the download of the channel pack, and the gzip and file-listing
 * helpers. Push tests save logs through IShopPayService, run a job through the JobActuator, then
 * read the platform through platformHash and the local tables through the repository. Tests that
 * change CyreraOption restore it in a finally block, because those options are static and shared
 * by the whole collection.
 */
using Cyrera.Core;
using Cyrera.Dispatcher;
using Cyrera.Repository;
using Cyrera.ShopServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Cyrera.Tests
{
    [Collection("service")]
    public class PlatformTests
    {
        private readonly ShopPayLogRepository _logs = new ShopPayLogRepository();
        /// <summary>
        /// The fixture is only taken so the service is started before any of these tests run.
        /// </summary>
        public PlatformTests(ServiceFixture service) { }

        private static string platformHash(string route, long id)
        {
            // Asks the platform for the hash stored under one id; null when the answer has no data
            // or lacks that id, which is how a missing upload shows.
            var answer = HttpClientHelper.CheckMessage<Dictionary<long, string>>(HttpClientHelper.Get(CyreraOption.PlatformUrl + route + "?ids=" + id));
            return answer.data != null && answer.data.ContainsKey(id) ? answer.data[id] : null;
        }

        private (ShopPayLog pay, ShopRefundLog refund) saveLogs()
        {
            var service = AutoFacManager.Resolve<IShopPayService>();
            var order = "push-" + Guid.NewGuid();
            // Both logs start as UploadState.Un with a successful result, and the shared order
            // number ties the refund to the payment.
            service.SavePayLog(new ShopPayLog { UploadState = (short)UploadState.Un }, new PayRequest { orderNo = order, paymentCode = "134", payMoney = 5m, orderTime = DateTime.Now },
                new PayResult { Result = true, PayState = 1, PayOrderNo = "P" + order, PayTime = DateTime.Now }, "StandInBankPay");
            service.SaveRefundLog(new ShopRefundLog { UploadState = (short)UploadState.Un }, new RefundRequest { orderNo = order, refundNo = "r" + order, refundMoney = 5m, refundTime = DateTime.Now },
                new RefundResult { Result = true, RefundState = 1, ShopOrderNo = order, PayTime = DateTime.Now, RefundTime = DateTime.Now }, "StandInBankPay");
            // Reading back supplies the ids the service generated for both rows.
            return (_logs.GetShopPayLog(order).Result, _logs.GetShopRefundLog(order, "r" + order).Result);
        }

        private void pushTwice(string jobCode)
        {
            var (pay, refund) = saveLogs();
            Assert.Equal((short)UploadState.Un, pay.UploadState);
            // The actuator is resolved by its registration name and runs the job named by JobCode.
            var actuator = AutoFacManager.Resolve<IBusActuator>("JobActuator");
            actuator.Execute(new CyreraJobInfo { JobCode = jobCode });
            // After the first run the platform holds a hash for both ids, yet the local pay log is
            // still Un.
            Assert.NotNull(platformHash("shop/shoppayids", pay.ShopPayId));
            Assert.NotNull(platformHash("shop/shoprefundids", refund.ShopRefundId));
            Assert.Equal((short)UploadState.Un, _logs.GetShopPayLog(pay.ShopOrderNo).Result.UploadState);

            // Only the second run of the same job sets UploadState to 0 on both the pay and the
            // refund log.
            actuator.Execute(new CyreraJobInfo { JobCode = jobCode });
            Assert.Equal(0, _logs.GetShopPayLog(pay.ShopOrderNo).Result.UploadState);
            Assert.Equal(0, _logs.GetShopRefundLog(refund.ShopOrderNo, refund.ShopRefundNo).Result.UploadState);
        }

        [Fact]
        public void PushShopPaySendsUnsentLogsThenMarksThemSent() => pushTwice("PushShopPay");

        [Fact]
        public void PushShopLogSendsUnsentLogsThenMarksThemSent() => pushTwice("PushShopLog");

        [Fact]
        public void PushStopsAndFailsWhileTheDatabaseIsDown()
        {
            var service = AutoFacManager.Resolve<IShopPayService>();
            // Settings builds a new object on each read, so changing this copy leaves
            // ServiceFixture.Settings intact for the finally block to reapply.
            var settings = ServiceFixture.Settings;
            settings.DBPassword = "wrong";
            CyreraOption.SetValue(settings);
            try
            {
                // Each push runs on its own task and, while the password is wrong, must end within
                // 20 seconds and report result false rather than hang.
                foreach (var push in new Func<System.Threading.Tasks.Task<VMResult>>[] { service.PushShopPay, service.PushShopRefund, service.PushShopLog })
                {
                    var run = System.Threading.Tasks.Task.Run(push);
                    Assert.True(run.Wait(TimeSpan.FromSeconds(20)), "the push ends");
                    Assert.False(run.Result.result);
                }
            }
            finally
            {
                CyreraOption.SetValue(ServiceFixture.Settings);
            }
        }

        [Fact]
        public void ShopAuthorisationIsRefusedAndClearsNothing()
        {
            var restfuls = new List<VMShopRestful> { new VMShopRestful { ServiceName = "StandInBankPay" } };
            var before = CyreraOption.ShopRestfuls;
            CyreraOption.ShopRestfuls = restfuls;
            try
            {
                // An empty client id is refused both by the service class and by the static
                // helper.
                Assert.False(new ShopAuthFileService().GetShopAuth("").result);
                Assert.False(ShopAuthFile.GetShopAuth("").result);
                // The shopAuth job through HttpActuator returns 1, and the same list object must
                // still be in place afterwards, so a refused authorisation clears nothing.
                Assert.Equal(1, new HttpActuator().Execute(new CyreraJobInfo { JobCode = "shopAuth" }));
                Assert.Same(restfuls, CyreraOption.ShopRestfuls);
            }
            finally
            {
                CyreraOption.ShopRestfuls = before;
            }
        }

        [Fact]
        public void DownloadRestfulsFilesBacksUpAndLandsTheChannelPackInShopPayerAndStopsWhenTheDownloadFails()
        {
            // A private temp folder ending in a slash, because the paths below are joined by plain
            // concatenation; shopPayer holds an old file and payPack an unrelated one.
            var folder = Path.Combine(Path.GetTempPath(), "pack" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder + "shopPayer");
            Directory.CreateDirectory(folder + "packBak");
            File.WriteAllText(folder + "shopPayer/Old.dll", "old");
            Directory.CreateDirectory(folder + "payPack");
            File.WriteAllText(folder + "payPack/Kept.dll", "kept");
            var before = CyreraOption.ServiceFolder;
            var platform = CyreraOption.PlatformUrl;
            CyreraOption.ServiceFolder = folder;
            try
            {
                // An extra path segment on the platform address makes the download throw
                // HttpRequestException; payPack must stay untouched and no payPack.zip be left.
                CyreraOption.PlatformUrl = platform + "missing/";
                Assert.Throws<System.Net.Http.HttpRequestException>(() => ShopAuthFile.DownloadRestfulsFiles("", 0));
                Assert.True(File.Exists(folder + "payPack/Kept.dll"));
                Assert.False(File.Exists(folder + "payPack.zip"));
                CyreraOption.PlatformUrl = platform;
                // The real download: afterwards Old.dll is in packBak, shopPayer holds a
                // ShopPayChannel.dll byte-equal to the one beside the tests, and the zip is gone.
                ShopAuthFile.DownloadRestfulsFiles("", 0);
            }
            finally
            {
                CyreraOption.ServiceFolder = before;
                CyreraOption.PlatformUrl = platform;
            }
            Assert.True(File.Exists(folder + "packBak/Old.dll"));
            Assert.Equal(File.ReadAllBytes(Path.Combine(ServiceFixture.Folder, "ShopPayChannel.dll")), File.ReadAllBytes(folder + "shopPayer/ShopPayChannel.dll"));
            Assert.False(File.Exists(folder + "payPack.zip"));
        }

        [Fact]
        public void GzipFileRoundTrips()
        {
            var file = Path.Combine(Path.GetTempPath(), "gz" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(file, "支付日志 pay log");
            // Compressing leaves a copy named with ".gz" appended; the original is deleted so that
            // decompressing must recreate it under its old name.
            GZipStreamHelper.Compress(new FileInfo(file));
            File.Delete(file);
            GZipStreamHelper.Decompress(new FileInfo(file + ".gz"));
            Assert.Equal("支付日志 pay log", File.ReadAllText(file));
            // The string overloads round-trip too.
            Assert.Equal("text", GZipStreamHelper.Decompress(GZipStreamHelper.Compress("text")));
        }

        [Fact]
        public void GetFilesGoesIntoSubfoldersOnlyWhenDeep()
        {
            var dir = Path.Combine(Path.GetTempPath(), "files" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.WriteAllText(Path.Combine(dir, "top.txt"), "");
            File.WriteAllText(Path.Combine(dir, "sub", "inner.txt"), "");
            // With deep false only top.txt is listed; with true the file in sub is counted as
            // well, 2 in all.
            Assert.Equal(new[] { "top.txt" }, FileHelper.GetFiles(dir, new List<string>(), false).Select(Path.GetFileName));
            Assert.Equal(2, FileHelper.GetFiles(dir, new List<string>(), true).Count);
        }
    }
}
