/*
 * Runs as a Windows service that, once a minute on a background task, reloads a JSON config from a
 * folder beside the application directory and starts the service named in it whenever that service
 * reports CanStop as false. OnStart launches the loop and returns at once. OnStop clears the
 * shared isRun flag, and the loop checks that flag only after its sleep, so it can take up to a
 * minute to end. An exception in a pass is printed and the loop keeps going.
 */
using Newtonsoft.Json;
using ValraTra;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;

namespace SylaRel
{
    /// <summary>
    /// 简单概述:启动本地监听服务写这个BeeCloudMonitor（看门狗）是防止本地监听服务异常关闭的情况下，自动开启本地监听服务
    /// 详细说明:本地监听服务：负责监听商户服务的请求。商户服务会把订单等请求发送到本地监听服务，本地监听服务会与云端服务交互，保证支付顺利使用
    /// </summary>
    internal class MonitorService : ServiceBase
    {
        private bool isRun = true;
        private IContainer components = null;
        #region 构造函数
        public MonitorService()
        {
            InitializeComponent();
        }
        #endregion
        #region 重写启动关闭服务方法
        protected override void OnStart(string[] args)
        {
            Task.Run(() =>
            {
                while (isRun)
                {
                    Console.WriteLine("正在监听ShopPayer...");
                    try
                    {
                        string appPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                        // Drops the last directory from the base path: C:\app\bin\ becomes
                        // C:\app\bin, then C:\app\, so the config is read from a shopPayMonitor
                        // folder beside the application directory.
                        appPath = appPath.Remove(appPath.LastIndexOf('\\')) + "\\";
                        #region 更新配置信息
                        CyreraOptionInfo info = JsonConvert.DeserializeObject<CyreraOptionInfo>(FileHelper.ReadAll(appPath + "shopPayMonitor\\systemConfig.json"));
                        CyreraOption.SetValue(info);
                        #endregion
                        ServiceController payService = new ServiceController(CyreraOption.ServiceName);
                        try
                        {
                            if (payService.CanStop == false)//判断本地监听服务是否启动，如果没有启动则启动本地监听服务。
                            {
                                payService.Start();
                                // A timeout here throws and is reported by the outer catch.
                                payService.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                            }
                        }
                        finally
                        {
                            // The handle is released even when Start throws.
                            payService.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                    finally
                    {
                        // Because the sleep sits in finally, failed passes also wait a minute
                        // instead of retrying at once.
                        Thread.Sleep(60000);
                    }
                }
                return;
            });
        }

        protected override void OnStop()
        {
            isRun = false;
        }
        #endregion 
        #region 组件
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "MonitorService";
        }
        #endregion
    }
}
