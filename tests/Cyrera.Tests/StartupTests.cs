using Cyrera.Dispatcher;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Cyrera.Tests
{
    [Collection("service")]
    public class StartupTests
    {
        private readonly ServiceFixture _service;
        public StartupTests(ServiceFixture service) { _service = service; }

        [Fact]
        public void RunPutsTheThreeJobsOnTheWheelAtTheirCronTimes()
        {
            var jobs = CyreraBusData.JobList.Where(x => string.IsNullOrEmpty(x.GroupCode)).ToDictionary(x => x.JobCode);
            var from = _service.RunAt.AddSeconds(1);
            var minute = new DateTime(from.Year, from.Month, from.Day, from.Hour, from.Minute, 0).AddMinutes(1);
            if (minute.Minute == 0) minute = minute.AddMinutes(1);
            foreach (var code in new[] { "PushShopPay", "PushShopLog" })
            {
                Assert.Equal(CyreraClientType.Job, jobs[code].ClientType);
                Assert.Equal(minute, jobs[code].NextExecutTime);
            }
            var auth = new DateTime(from.Year, from.Month, from.Day, 3, 10, 0);
            while (auth < from || (auth.Day != 1 && auth.Day != 25)) auth = auth.AddDays(1);
            Assert.Equal(CyreraClientType.Http, jobs["shopAuth"].ClientType);
            if ((auth - from).TotalHours <= 22)
                Assert.Equal(auth, jobs["shopAuth"].NextExecutTime);
            else
                Assert.InRange(jobs["shopAuth"].NextExecutTime, _service.RunAt.AddMinutes(59), _service.RunAt.AddMinutes(61));
        }

        [Fact]
        public void InitReadsTheSettingsLogsAndAsksThePlatformForTheOutsideAddress()
        {
            Assert.Equal("http://127.0.0.1:18888/", _service.StartUrl);
            Assert.Equal("127.0.0.1,14330", CyreraOption.DBAddress);
            Assert.Equal("127.0.0.1", CyreraOption.WanIp);
            var log = Path.Combine(ServiceFixture.Folder, "logs", "Info", DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            Assert.Contains("初始化完成", File.ReadAllText(log));
        }
    }
}
