/*
 * Checks, through a shared ServiceFixture, that the started dispatcher gave each ungrouped job its
 * client type and expected next run time, read its settings and logged completion. Two helpers
 * recompute the expected run times from the fixture's start moments.
 */
using Cyrera.Dispatcher;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Cyrera.Tests
{
    /// <summary>
    /// xUnit gives every class in the "service" collection one fixture instance and runs them one
    /// after another.
    /// </summary>
    [Collection("service")]
    public class StartupTests
    {
        private readonly ServiceFixture _service;
        public StartupTests(ServiceFixture service) { _service = service; }

        /// <summary>
        /// 10:58:59.5 becomes 10:59:00.5, then 10:59, then 11:00, which skips minute zero to 11:01.
        /// </summary>
        private static DateTime nextMinute(DateTime at)
        {
            var from = at.AddSeconds(1);
            var minute = new DateTime(from.Year, from.Month, from.Day, from.Hour, from.Minute, 0).AddMinutes(1);
            return minute.Minute == 0 ? minute.AddMinutes(1) : minute;
        }

        /// <summary>
        /// Steps a day at a time to 03:10 on day 1 or 25; null when over 22 hours away.
        /// </summary>
        private static DateTime? nextAuth(DateTime at)
        {
            var from = at.AddSeconds(1);
            var auth = new DateTime(from.Year, from.Month, from.Day, 3, 10, 0);
            while (auth < from || (auth.Day != 1 && auth.Day != 25)) auth = auth.AddDays(1);
            return (auth - from).TotalHours <= 22 ? auth : (DateTime?)null;
        }

        [Fact]
        public void RunPutsTheThreeJobsOnTheWheelAtTheirCronTimes()
        {
            // The wheel takes its own clock between RunAt and ScheduledAt: either moment's next run time is right.
            var jobs = CyreraBusData.JobList.Where(x => string.IsNullOrEmpty(x.GroupCode)).ToDictionary(x => x.JobCode);
            var moments = new[] { _service.RunAt, _service.ScheduledAt };
            foreach (var code in new[] { "PushShopPay", "PushShopLog" })
            {
                Assert.Equal(CyreraClientType.Job, jobs[code].ClientType);
                Assert.Contains(jobs[code].NextExecutTime, moments.Select(nextMinute));
            }
            Assert.Equal(CyreraClientType.Http, jobs["shopAuth"].ClientType);
            var auths = moments.Select(nextAuth).ToList();
            var next = jobs["shopAuth"].NextExecutTime;
            // If either moment has no such time within 22 hours, any time 59 minutes after RunAt
            // to 61 after ScheduledAt passes.
            Assert.True(auths.Contains(next) || (auths.Contains(null) && next >= _service.RunAt.AddMinutes(59) && next <= _service.ScheduledAt.AddMinutes(61)),
                "shopAuth at " + next);
        }

        [Fact]
        public void InitReadsTheSettingsLogsAndAsksThePlatformForTheOutsideAddress()
        {
            Assert.Equal("http://127.0.0.1:18888/", _service.StartUrl);
            Assert.Equal("127.0.0.1,14330", CyreraOption.DBAddress);
            Assert.Equal("127.0.0.1", CyreraOption.WanIp);
            // One info log file per local date.
            var log = Path.Combine(ServiceFixture.Folder, "logs", "Info", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("初始化完成", File.ReadAllText(log));
        }
    }
}
