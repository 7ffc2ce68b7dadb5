/*
 * Hosts a self-hosted Web API inside a Windows service. On start it launches a background loop
 * that reloads a JSON configuration into CyreraOption every ten minutes and starts the SylaRel
 * service when needed. It then initializes PayStartup and opens an OWIN listener on the URL that
 * Init returns. Startup sets up that listener with JSON-only formatting, two global filters and a
 * controller/action route.
 */
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Owin;
using Cyrera.ShopPay;
using ValraTra;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net.Http.Formatting;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Filters;

namespace BraroNor
{
    class ShopPayService : ServiceBase
    {
        /// <summary>
        /// The background loop checks this flag before each pass. OnStop clears it, but a sleeping
        /// loop only sees the change after its ten-minute wait.
        /// </summary>
        private bool isRun = true;
        private System.ComponentModel.IContainer components = null;

        public ShopPayService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // The loop runs on a thread-pool task that is not awaited, so OnStart goes
                // straight on to the web host.
                Task.Run(() =>
                {
                    while (isRun)
                    {
                        Console.WriteLine("正在监听ShopPayer...");
                        try
                        {
                            //$AppPath
                            var AppPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                            // Steps one directory up from the executable's folder. For example,
                            // C:\app\bin\ becomes C:\app\bin and then C:\app\, so the config is
                            // read from C:\app\shopPayer\systemConfig.json.
                            AppPath = AppPath.Remove(AppPath.LastIndexOf('\\')) + "\\";

                            //读取配置文件
                            var txt = FileHelper.ReadAll(AppPath + "shopPayer\\systemConfig.json");
                            var optInfo = JsonConvert.DeserializeObject<CyreraOptionInfo>(txt);
                            CyreraOption.SetValue(optInfo);

                            System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("SylaRel");
                            try
                            {
                                // A controller that reports it cannot stop is treated as not
                                // running. The service is then started and given up to 30 seconds
                                // to reach Running, and a timeout throws into the catch below.
                                if (!sc.CanStop)
                                {
                                    sc.Start();
                                    sc.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));//等待直到服务运行状态
                                }
                            }
                            finally
                            {
                                sc.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any failure, such as a missing file or bad JSON, is only printed,
                            // and the loop keeps going.
                            Console.WriteLine(ex.Message);
                        }
                        finally
                        {
                            // Waits 600000 ms, which is ten minutes, after every pass, whether it
                            // succeeded or failed.
                            Thread.Sleep(1000 * 60 * 10);
                        }
                    }
                });

                Console.WriteLine("正在启动ShopPayer...");
                string url = PayStartup.Init();

                Console.WriteLine("Init执行完成...");
                PayStartup.Run(true);
                Console.WriteLine("Run执行完成...");

                // Start OWIN host 
                Console.WriteLine("Listening on " + url);
                // OWIN calls Startup.Configuration below to build the request pipeline for this
                // URL.
                WebApp.Start<Startup>(url: url);

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        protected override void OnStop()
        {
            this.isRun = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "ShopPayService";
        }
    }

    public class Startup
    {
        // This code configures Web API. The Startup class is specified as a type
        // parameter in the WebApp.Start method.
        public void Configuration(IAppBuilder appBuilder)
        {
            // Configure Web API for self-host. 
            HttpConfiguration config = new HttpConfiguration();
            // With the XML formatter removed, JSON is the only response format.
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            config.Formatters.JsonFormatter.UseDataContractJsonSerializer = true;

            config.Filters.Clear();
            // The filter list is cleared first so that only these two filters apply, in this
            // order.
            config.Filters.Add(new AuthFilterAttribute());
            config.Filters.Add(new DorvavanActionFilter());

            // For example, a request to shopapi alone falls back to the home controller's Index
            // action.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "shopapi/{controller}/{action}",
                defaults: new { controller = "home", action = "Index" }
            );

            appBuilder.UseWebApi(config);
        }
    }
}
