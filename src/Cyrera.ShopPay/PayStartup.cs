/*
 * Brings up the pay service in two steps that run in order. Init sets up logging, loads
 * systemConfig.json into CyreraOption and returns the base URL to listen on. Run then loads the
 * shop authorization, builds the Autofac container and starts a TimingWheel on three recurring
 * jobs. Init fills PayAddress from the first IPv4 host address when the config leaves it blank,
 * and it tries to record the WAN IP. A failure in Init is logged and falls back to port 8888 on
 * the local IP, while failures in Run are logged and swallowed.
 */
using Newtonsoft.Json;
using Cyrera.Core;
using Cyrera.Dispatcher;
using Cyrera.ShopServices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Cyrera.ShopPay
{
    public class PayStartup
    {
        /// <summary>
        /// 初始化
        /// </summary>
        public static string Init()
        {
            try
            {
                var sDir = AppDomain.CurrentDomain.BaseDirectory;

                #region 初始化日志

                // Every level records locally. Retention drops from 30 days for Verbose and Debug
                // to 7 for Info and Warning and to 3 for Error and Cancel.
                DorvavanLogOption logOption = new DorvavanLogOption()
                {
                    LogPath = AppDomain.CurrentDomain.BaseDirectory,
                    MinLogLevel = EnumLogLevel.Cancel,
                    LogLevelRecords = new List<DorvavanLogLevel>{
                     new DorvavanLogLevel{ LogLevel=EnumLogLevel.Verbose,LogRecord=EnumRecord.Local,RetentionDays=30 },
                     new DorvavanLogLevel{ LogLevel=EnumLogLevel.Debug,LogRecord=EnumRecord.Local,RetentionDays=30},
                     new DorvavanLogLevel{ LogLevel=EnumLogLevel.Info,LogRecord=EnumRecord.Local,RetentionDays=7},
                     new DorvavanLogLevel{ LogLevel=EnumLogLevel.Warning,LogRecord=EnumRecord.Local,RetentionDays=7},
                     new DorvavanLogLevel{  LogLevel=EnumLogLevel.Error,LogRecord=EnumRecord.Local,RetentionDays=3},
                     new DorvavanLogLevel{  LogLevel=EnumLogLevel.Cancel,LogRecord=EnumRecord.Local,RetentionDays=3}}
                };

                // The logger is set up before anything else, so the later steps and the catch
                // below can write to it.
                DorvavanLogger.Init(logOption);
                DorvavanLogger.LogInfo("PayStartup", "初始化开始");
                #endregion

                #region 系统配置
                // The file is read from the application base directory. Malformed JSON makes
                // DeserializeObject throw, which sends control to the fallback URL in the catch.
                var sConfigString = FileHelper.ReadAll(Path.Combine(sDir, "systemConfig.json"));
                var systemOption = JsonConvert.DeserializeObject<CyreraOptionInfo>(sConfigString);
                CyreraOption.SetValue(systemOption);

                #endregion

                #region 获取参数
                //获取IP地址
                if (string.IsNullOrWhiteSpace(CyreraOption.PayAddress))
                    CyreraOption.PayAddress = getLocalIP();

                // WAN lookup errors are swallowed so a failed network call cannot abort Init.
                // WanIp keeps its configured value when the lookup returns blank.
                try
                {
                    //试着获取卖场外网地址
                    var wanIp = HttpClientHelper.GetWanIp();
                    if (!string.IsNullOrWhiteSpace(wanIp))
                        CyreraOption.WanIp = wanIp;
                }
                catch (Exception)
                {
                }
                #endregion

                DorvavanLogger.LogInfo("PayStartup", "初始化完成");
                return "http://" + CyreraOption.PayAddress + ":" + CyreraOption.PayPort + "/";
            }
            catch (Exception e)
            {
                DorvavanLogger.LogError("PayStartup", "", "初始化异常", e);
                return "http://" + getLocalIP() + ":8888/";
            }

        }

        /// <summary>
        /// 启动
        /// </summary>
        public static void Run(bool download=true)
        {
            try
            {
                DorvavanLogger.LogInfo("PayStartup", "开始执行");

                #region 远程授权
                IShopAuthFileService fileService = new ShopAuthFileService();

                    // The authorization is loaded for ShopClientId before the ShopMAC check below
                    // reads CyreraOption.
                    fileService.GetShopAuth(CyreraOption.ShopClientId);
                        //判断是否需要机器授权
                        if (!string.IsNullOrWhiteSpace(CyreraOption.ShopMAC))
                        {
                            CyreraOption.ClientShopMAC = MacAddressHelper.GetMacByIpConfig();
                            // Contains is a substring test of this machine's MAC against the
                            // configured ShopMAC string.
                            if (!CyreraOption.ShopMAC.Contains(CyreraOption.ClientShopMAC))
                            {
                                DorvavanLogger.LogInfo("PayStartup", "机器码不对，退出程序");
                            }
                        }
                #endregion

                #region 整体启动
                //初始化自动注入
                AutoFacManager.RegisterAssembly(AppDomain.CurrentDomain.BaseDirectory);
                //注入线程任务类
                AutoFacManager.RegisterType<TimingWheel>();
                // The container is built only after every registration, TimingWheel included, so
                // the Resolve call in the task below can find it.
                AutoFacManager.AutofacBuild();


                //工作
                CyreraBusData.AddJob(new CyreraJobInfo
                {
                    ClientType = CyreraClientType.Http,
                    CronStr = "0 10 3 1/24 * * ?",
                    JobCode = "shopAuth",
                    JobIndex = 0,
                    JobName = "1",
                    RealStatus = 1,
                    StatusFlag = 1,
                    ExecuteParam = "授权"
                });

                //支付流水推送
                CyreraBusData.AddJob(new CyreraJobInfo
                {
                    ClientType = CyreraClientType.Job,
                    CronStr = "0 1/1 * * * * ?",
                    JobCode = "PushShopPay",
                    JobIndex = 0,
                    JobName = "1",
                    RealStatus = 1,
                    StatusFlag = 1,
                    ExecuteParam = "支付流水推送"
                });

                //支付日志推送
                CyreraBusData.AddJob(new CyreraJobInfo
                {
                    ClientType = CyreraClientType.Job,
                    CronStr = "0 1/1 * * * * ?",
                    JobCode = "PushShopLog",
                    JobIndex = 0,
                    JobName = "1",
                    RealStatus = 1,
                    StatusFlag = 1,
                    ExecuteParam = "支付日志推送"
                });
                //启动定时任务
                Task.Factory.StartNew(() =>
                {
                    //开启定时任务
                    var timingWheel = AutoFacManager.Resolve<TimingWheel>();
                    //配置
                    timingWheel.RunConfig(60);
                    //动态工作
                    timingWheel.RunJob();
                });
                #endregion
            }
            catch (Exception e)
            {
                DorvavanLogger.LogError("PayStartup", "", "执行异常", e);
            }
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        private static void initDB()
        {
        }

        /// <summary>
        /// 获取本地IP
        /// </summary>
        /// <returns></returns>
        private static string getLocalIP()
        {
            try
            {
                string hostName = Dns.GetHostName();   //获取本机名
                IPHostEntry localhost = Dns.GetHostEntry(hostName);
                // Scans the host's DNS addresses in order and returns the first IPv4 one, skipping
                // IPv6 entries. It returns an empty string when none exists or when resolution
                // throws.
                for (int i = 0; i < localhost.AddressList.Length; i++)
                {
                    if (localhost.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        return localhost.AddressList[i].ToString();
                    }
                }
                return "";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
