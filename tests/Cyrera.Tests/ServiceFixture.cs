using Cyrera.Dispatcher;
using Cyrera.ShopPay;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Cyrera.Tests
{
    /// <summary>
    /// Starts the pay service's own code once, as BraroNor does: settings file in the service
    /// folder, PayStartup.Init and Run, the database made by the configuration tool's set-up, and
    /// the Web API on the OWIN stand-in. The stand-ins must be running (see README).
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Url = "http://127.0.0.1:18888/";
        public readonly string StartUrl;
        public readonly DateTime RunAt;
        public readonly DateTime ScheduledAt;
        private readonly IDisposable _web;

        public static CyreraOptionInfo Settings => new CyreraOptionInfo
        {
            ShopClientId = "",
            PlatformUrl = "http://127.0.0.1:18080/payapi/",
            DBAddress = "127.0.0.1,14330",
            DBAccount = "sa",
            DBPassword = "StandIn2026",
            PayAddress = "127.0.0.1",
            PayPort = 18888,
            ServiceFolder = "",
            ServiceName = "BraroNor",
            VersionCurrent = 1,
            VersionStable = 1
        };

        public ServiceFixture()
        {
            File.WriteAllText(Path.Combine(Folder, "systemConfig.json"), JsonConvert.SerializeObject(Settings));
            StartUrl = PayStartup.Init();
            RunAt = DateTime.Now;
            PayStartup.Run(true);
            // The timed jobs are checked once they stand on the wheel, then disabled so that they
            // do not push logs while other tests run.
            var until = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < until && CyreraBusData.JobList.Where(x => string.IsNullOrEmpty(x.GroupCode)).Count(x => x.NextExecutTime > DateTime.MinValue) < 3)
                System.Threading.Thread.Sleep(100);
            ScheduledAt = DateTime.Now;
            foreach (var job in CyreraBusData.JobList)
                job.StatusFlag = 0;

            RunDatabaseSetUp();

            _web = Microsoft.Owin.Hosting.WebApp.Start<BraroNor.Startup>(url: Url);
        }

        /// <summary>
        /// The configuration tool's database set-up (MainForm.initDataBase) with the test settings.
        /// </summary>
        public static void RunDatabaseSetUp()
        {
            var form = (IxneVik.MainForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(IxneVik.MainForm));
            typeof(IxneVik.MainForm).GetField("option", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, Settings);
            typeof(IxneVik.MainForm).GetMethod("initDataBase", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
        }

        public void Dispose()
        {
            _web.Dispose();
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
